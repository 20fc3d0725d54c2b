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
    /// Loads settings from file. Creates default settings if file doesn't exist; a file that
    /// can't be read or parsed is left as it is and reported to the caller.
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
            // A file containing JSON "null" yields defaults and is not overwritten.
            return settings ?? new AppSettings();
        }
        catch (Exception ex)
        {
            // A read or parse error keeps the user's file untouched: a locked file can be read
            // on the next try, and a malformed value can be corrected where the message points.
            throw new InvalidOperationException($"Kunne ikke lese innstillingene i {_settingsFilePath}: {ex.Message}", ex);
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
