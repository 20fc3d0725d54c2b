using SyviVia.Core.Settings;

namespace SyviVia.Core.Logging;

/// <summary>
/// Appends timestamped lines to logs/syvivia.log under the settings folder, dropping lines below
/// the set level.
/// </summary>
public class LocalLogger
{
    private enum LogLevel
    {
        Debug,
        Info,
        Error
    }

    private readonly string _logFilePath;
    private readonly object _lock = new();
    private LogLevel _level = LogLevel.Info;

    /// <summary>
    /// A null directory falls back to the settings folder in LocalAppData, as SettingsService does.
    /// </summary>
    public LocalLogger(string? logDirectory = null)
    {
        var directory = logDirectory ?? SettingsService.GetDefaultSettingsDirectory();
        _logFilePath = Path.Combine(directory, "logs", "syvivia.log");
    }

    /// <summary>
    /// Takes "Debug", "Info" or "Error" in any case; any other value sets "Info".
    /// </summary>
    public void SetLevel(string level)
    {
        _level = Enum.TryParse<LogLevel>(level, ignoreCase: true, out var parsed) ? parsed : LogLevel.Info;
    }

    public void Debug(string message) => Write(LogLevel.Debug, message);

    public void Info(string message) => Write(LogLevel.Info, message);

    public void Error(string message, Exception? exception = null) =>
        Write(LogLevel.Error, exception == null ? message : $"{message}: {exception}");

    private void Write(LogLevel level, string message)
    {
        if (level < _level) return;

        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level.ToString().ToUpperInvariant()}] {message}{Environment.NewLine}";
        try
        {
            lock (_lock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_logFilePath)!);
                File.AppendAllText(_logFilePath, line);
            }
        }
        catch
        {
            // Logging must never crash the app.
        }
    }
}
