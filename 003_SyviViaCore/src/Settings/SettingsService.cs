using System.IO;
using System.Text.Json;

namespace SyviVia.Core.Settings;

/// <summary>
/// Service for loading and saving application settings.
/// </summary>
public class SettingsService
{
    private readonly string _settingsFilePath;
    private readonly JsonSerializerOptions _jsonOptions;

    public SettingsService(string? settingsDirectory = null)
    {
        // A null directory falls back to LocalAppData\SyviVia; an explicit path is used as given.
        var directory = settingsDirectory ?? GetDefaultSettingsDirectory();
        _settingsFilePath = Path.Combine(directory, "settings.json");
        _jsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true
        };

    }

    /// <summary>
    /// Gets the default settings directory in LocalAppData.
    /// </summary>
    public static string GetDefaultSettingsDirectory()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SyviVia");
    }

    /// <summary>
    /// Loads settings from file. Creates default settings if file doesn't exist.
    /// </summary>
    public AppSettings Load()
    {
        // A missing file is created with defaults, so the first Load always leaves a settings file
        // on disk.
        if (!File.Exists(_settingsFilePath))
        {
            var defaultSettings = new AppSettings();
            Save(defaultSettings);
            return defaultSettings;
        }

        try
        {
            var json = File.ReadAllText(_settingsFilePath);
            var settings = JsonSerializer.Deserialize<AppSettings>(json, _jsonOptions);
            // A file containing JSON "null" yields defaults but, unlike the other fallbacks, is
            // not overwritten.
            return settings ?? new AppSettings();
        }
        catch
        {
            // Any read or parse error replaces the existing file with defaults, discarding its
            // contents.
            var defaultSettings = new AppSettings();
            Save(defaultSettings);
            return defaultSettings;
        }
    }

    /// <summary>
    /// Saves settings to file.
    /// </summary>
    public void Save(AppSettings settings)
    {
        // The directory is created on demand, so Save works before anything else has created it.
        var directory = Path.GetDirectoryName(_settingsFilePath);
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var json = JsonSerializer.Serialize(settings, _jsonOptions);
        // The file is overwritten in full; a failure here throws to the caller.
        File.WriteAllText(_settingsFilePath, json);
    }

    /// <summary>
    /// Gets the settings file path.
    /// </summary>
    public string SettingsFilePath => _settingsFilePath;
}
