/*
 * Checks three file-writing services in a throwaway temp folder. They are LocalLogger's level
 * filter, PerformanceLogger's JSON-lines output, and DatabaseBackupService's retention of only the
 * newest copies.
 */
using System.Text.Json;
using SyviVia.Core.Logging;
using SyviVia.Core.Services;
using SyviVia.Core.Telemetry;

namespace SyviVia.Tests;

public class LoggingTelemetryBackupTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("syvivia-log-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void Logger_DropsLinesBelowItsLevel()
    {
        var logger = new LocalLogger(_folder);
        // Level names match case-insensitively ("error"), and an unknown name ("ukjent") falls
        // back to a level that lets Info through. That gives three lines: "synlig", the error, and
        // "igjen synlig".
        logger.SetLevel("Info");
        logger.Debug("skjult");
        logger.Info("synlig");
        logger.SetLevel("error");
        logger.Info("også skjult");
        logger.Error("feil", new InvalidOperationException("boom"));
        logger.SetLevel("ukjent");
        logger.Info("igjen synlig");

        var lines = File.ReadAllLines(Path.Combine(_folder, "logs", "syvivia.log"));

        Assert.Equal(3, lines.Length);
        Assert.EndsWith("[INFO] synlig", lines[0]);
        // Error lines append the exception's type and message after the logged text.
        Assert.Contains("[ERROR] feil: System.InvalidOperationException: boom", lines[1]);
        Assert.EndsWith("[INFO] igjen synlig", lines[2]);
    }

    [Fact]
    public void PerformanceLogger_WritesJsonLinesOnlyWhenEnabled()
    {
        var enabledFolder = Path.Combine(_folder, "on");
        var disabledFolder = Path.Combine(_folder, "off");
        // The using blocks dispose each logger before its file is read back.
        using (var enabled = new PerformanceLogger(enabledFolder, true))
        {
            enabled.LogStartup(42);
            enabled.Measure(PerformanceCategory.Startup, "Noe", () => { });
        }
        using (var disabled = new PerformanceLogger(disabledFolder, false))
        {
            disabled.LogStartup(42);
        }

        var lines = File.ReadAllLines(Path.Combine(enabledFolder, "logs", "performance.jsonl"));
        Assert.Equal(2, lines.Length);
        var entry = JsonSerializer.Deserialize<PerformanceEntry>(lines[0])!;
        // The first line is the LogStartup entry, with category Startup, operation AppStartup, the
        // given 42 ms and success; Measure adds the second line.
        Assert.Equal(("Startup", "AppStartup", 42L, true), (entry.Category, entry.Operation, entry.DurationMs, entry.Success));
        // A disabled logger does not even create its folder.
        Assert.False(Directory.Exists(disabledFolder));
    }

    [Fact]
    public void Backup_KeepsNewestN()
    {
        var databasePath = Path.Combine(_folder, "syvivia.sqlite");
        var backup = new DatabaseBackupService(databasePath, 2);
        // With no database file present, CreateBackup returns null.
        Assert.Null(backup.CreateBackup());

        File.WriteAllText(databasePath, "data");
        var paths = new List<string>();
        // Three backups with a limit of 2 leave the last two, and their names sort in creation
        // order, so the kept list equals paths without the first. The pauses keep consecutive
        // backups from being made in the same instant.
        for (var i = 0; i < 3; i++)
        {
            paths.Add(backup.CreateBackup()!);
            Thread.Sleep(5);
        }

        var kept = Directory.GetFiles(_folder, "syvivia.backup_*.sqlite").OrderBy(p => p).ToArray();
        Assert.Equal(paths.Skip(1), kept);
        Assert.Equal("data", File.ReadAllText(kept[1]));
    }
}
