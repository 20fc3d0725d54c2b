/*
 * Tests SettingsService in its own temp folder. The first Load creates the settings file with
 * defaults, and Load reads nested JSON keys, including "presets_days", into AppSettings. A file
 * that fails to parse throws and is not overwritten, and Save followed by Load on a new instance
 * round-trips values.
 */
using SyviVia.Core.Settings;

namespace SyviVia.Tests;

public class SettingsTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("syvivia-settings-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void FirstLoad_WritesDefaults()
    {
        var service = new SettingsService(_folder);

        // No file exists yet, so Load writes one and returns defaults, with AI off and an empty
        // storage path.
        var settings = service.Load();

        Assert.True(File.Exists(service.SettingsFilePath));
        Assert.False(settings.AI.Enabled);
        Assert.Equal("local_stub_for_tests", settings.AI.Provider);
        Assert.Equal(string.Empty, settings.Data.Storage.Path);
    }

    [Fact]
    public void Load_ReadsValuesFromFile_AndKeepsBrokenFile()
    {
        var service = new SettingsService(_folder);
        File.WriteAllText(service.SettingsFilePath,
            """{ "ai": { "enabled": true, "audit": { "enabled": false } }, "diagnostics": { "logging": { "level": "Debug" } }, "filters": { "lastUsed": { "presets_days": [3] } } }""");

        var settings = service.Load();

        Assert.True(settings.AI.Enabled);
        Assert.False(settings.AI.Audit.Enabled);
        Assert.Equal("Debug", settings.Diagnostics.Logging.Level);
        // The JSON key "presets_days" fills PresetsDays.
        Assert.Equal(new List<int> { 3 }, settings.Filters.LastUsed.PresetsDays);

        // A string where Volume expects a number makes the next Load throw
        // InvalidOperationException.
        File.WriteAllText(service.SettingsFilePath, """{ "ai": { "enabled": true }, "ui": { "sound": { "volume": "høy" } } }""");

        Assert.Throws<InvalidOperationException>(() => service.Load());
        // The broken file is left exactly as written, so the user's text is not replaced by
        // defaults.
        Assert.Contains("\"høy\"", File.ReadAllText(service.SettingsFilePath));
    }

    [Fact]
    public void SaveAndLoad_RoundTrip()
    {
        var service = new SettingsService(_folder);
        var settings = new AppSettings();
        settings.Data.Storage.Path = "/data/syvivia.sqlite";
        settings.Data.Backup.KeepLastN = 2;
        settings.Ui.Sound.Volume = 0.25;
        settings.Twilio.Sms.MaxLength = 160;

        service.Save(settings);
        // A new service instance reads from disk, so the values come from the saved file and not
        // from memory.
        var loaded = new SettingsService(_folder).Load();

        Assert.Equal("/data/syvivia.sqlite", loaded.Data.Storage.Path);
        Assert.Equal(2, loaded.Data.Backup.KeepLastN);
        Assert.Equal(0.25, loaded.Ui.Sound.Volume);
        Assert.Equal(160, loaded.Twilio.Sms.MaxLength);
    }
}
