using System.Text;
using System.Text.Json;
using System.Collections.Concurrent;

namespace SyviVia.Core.Telemetry;

/// <summary>
/// Performance logger for timing operations.
/// Writes performance data to a local JSONL log file.
/// Respects the Telemetry.Enabled setting.
/// </summary>
public class PerformanceLogger : IDisposable
{
    private readonly string _logDirectory;
    private readonly bool _enabled;
    private readonly Timer _flushTimer;
    /// <summary>
    /// Entries from any thread are queued without locking; the timer thread drains them.
    /// </summary>
    private readonly ConcurrentQueue<PerformanceEntry> _pendingEntries = new();
    private bool _disposed;

    private const int FlushIntervalMs = 5000; // Flush every 5 seconds
    private const int MaxEntriesPerFlush = 100;
    private const string LogFileName = "performance.jsonl";

    /// <summary>
    /// Creates a new performance logger.
    /// </summary>
    /// <param name="appDataPath">Path to the app data directory.</param>
    /// <param name="enabled">Whether telemetry is enabled.</param>
    public PerformanceLogger(string appDataPath, bool enabled)
    {
        _logDirectory = Path.Combine(appDataPath, "logs");
        _enabled = enabled;

        // When disabled, no log directory is created and nothing is ever written.
        if (_enabled)
        {
            Directory.CreateDirectory(_logDirectory);
            _flushTimer = new Timer(FlushCallback, null, FlushIntervalMs, FlushIntervalMs);
        }
        else
        {
            // A never-firing timer keeps _flushTimer non-null so Dispose can treat both modes the
            // same.
            _flushTimer = new Timer(_ => { }, null, Timeout.Infinite, Timeout.Infinite);
        }
    }

    /// <summary>
    /// Records a performance measurement.
    /// </summary>
    /// <param name="category">Performance category.</param>
    /// <param name="operation">Operation name.</param>
    /// <param name="durationMs">Duration in milliseconds.</param>
    /// <param name="success">Whether the operation succeeded.</param>
    /// <param name="details">Additional details (optional).</param>
    public void Log(PerformanceCategory category, string operation, long durationMs, bool success = true, string? details = null)
    {
        if (!_enabled) return;

        var entry = new PerformanceEntry
        {
            Timestamp = DateTime.UtcNow,
            Category = category.ToString(),
            Operation = operation,
            DurationMs = durationMs,
            Success = success,
            Details = details
        };

        _pendingEntries.Enqueue(entry);
    }

    /// <summary>
    /// Measures and logs the duration of an operation.
    /// </summary>
    /// <param name="category">Performance category.</param>
    /// <param name="operation">Operation name.</param>
    /// <param name="action">The action to measure.</param>
    public void Measure(PerformanceCategory category, string operation, Action action)
    {
        // Disabled mode still runs the action; only timing is skipped.
        if (!_enabled)
        {
            action();
            return;
        }

        var sw = System.Diagnostics.Stopwatch.StartNew();
        var success = true;
        try
        {
            action();
        }
        catch
        {
            success = false;
            throw;
        }
        finally
        {
            sw.Stop();
            Log(category, operation, sw.ElapsedMilliseconds, success);
        }
    }

    /// <summary>
    /// Measures and logs the duration of an async operation.
    /// </summary>
    /// <param name="category">Performance category.</param>
    /// <param name="operation">Operation name.</param>
    /// <param name="action">The async action to measure.</param>
    public async Task MeasureAsync(PerformanceCategory category, string operation, Func<Task> action)
    {
        if (!_enabled)
        {
            await action();
            return;
        }

        var sw = System.Diagnostics.Stopwatch.StartNew();
        var success = true;
        try
        {
            await action();
        }
        catch
        {
            success = false;
            throw;
        }
        finally
        {
            sw.Stop();
            Log(category, operation, sw.ElapsedMilliseconds, success);
        }
    }

    /// <summary>
    /// Measures and logs the duration of an async operation with a return value.
    /// </summary>
    /// <typeparam name="T">Return type.</typeparam>
    /// <param name="category">Performance category.</param>
    /// <param name="operation">Operation name.</param>
    /// <param name="action">The async action to measure.</param>
    public async Task<T> MeasureAsync<T>(PerformanceCategory category, string operation, Func<Task<T>> action)
    {
        if (!_enabled)
        {
            return await action();
        }

        var sw = System.Diagnostics.Stopwatch.StartNew();
        var success = true;
        try
        {
            // The timing entry is written in finally, after the awaited result or exception is
            // known.
            return await action();
        }
        catch
        {
            success = false;
            throw;
        }
        finally
        {
            sw.Stop();
            Log(category, operation, sw.ElapsedMilliseconds, success);
        }
    }

    /// <summary>
    /// Records app startup time.
    /// </summary>
    /// <param name="durationMs">Startup duration in milliseconds.</param>
    public void LogStartup(long durationMs)
    {
        Log(PerformanceCategory.Startup, "AppStartup", durationMs);
    }

    /// <summary>
    /// Flushes pending log entries to disk.
    /// </summary>
    public void Flush()
    {
        if (!_enabled) return;
        FlushInternal();
    }

    private void FlushCallback(object? state)
    {
        FlushInternal();
    }

    /// <summary>
    /// Writes at most 100 entries per call; with more queued, the rest wait for the next 5-second
    /// tick, e.g. 250 entries need three flushes.
    /// </summary>
    private void FlushInternal()
    {
        // Both the timer and Flush/Dispose can run this at once; each entry is dequeued only once,
        // but two appends may interleave their lines.
        if (_pendingEntries.IsEmpty) return;

        var sb = new StringBuilder();
        var count = 0;

        while (count < MaxEntriesPerFlush && _pendingEntries.TryDequeue(out var entry))
        {
            sb.AppendLine(JsonSerializer.Serialize(entry));
            count++;
        }

        if (count > 0)
        {
            try
            {
                var logPath = Path.Combine(_logDirectory, LogFileName);
                // Each line is one JSON object, so the file stays valid JSONL when appended to.
                File.AppendAllText(logPath, sb.ToString());
            }
            catch
            {
                // Silently fail - telemetry shouldn't crash the app
            }
        }
    }

    /// <summary>
    /// Rotates the log file if it exceeds the maximum size.
    /// Keeps a maximum of 5 rotated log files.
    /// </summary>
    /// <param name="maxSizeBytes">Maximum size before rotation.</param>
    public void RotateLogs(long maxSizeBytes = 10 * 1024 * 1024)
    {
        // Rotation is not automatic; callers must invoke this. A file exactly at the limit is not
        // rotated.
        if (!_enabled) return;

        var logPath = Path.Combine(_logDirectory, LogFileName);
        if (!File.Exists(logPath)) return;

        var fileInfo = new FileInfo(logPath);
        if (fileInfo.Length <= maxSizeBytes) return;

        try
        {
            // Rename current log with timestamp
            var newName = $"performance_{DateTime.UtcNow:yyyyMMdd_HHmmss}.jsonl";
            var newPath = Path.Combine(_logDirectory, newName);
            File.Move(logPath, newPath);

            // Clean up old log files (keep max 5)
            var oldLogs = Directory.GetFiles(_logDirectory, "performance_*.jsonl");
            if (oldLogs.Length > 5)
            {
                // After sorting, the oldest files come first, so deleting the first Length-5 keeps
                // the five newest; e.g. 7 files delete 2.
                Array.Sort(oldLogs);
                for (var i = 0; i < oldLogs.Length - 5; i++)
                {
                    File.Delete(oldLogs[i]);
                }
            }
        }
        catch
        {
            // Silently fail
        }
    }

    public void Dispose()
    {
        // Repeated Dispose calls do nothing after the first.
        if (_disposed) return;
        _disposed = true;

        // The timer is stopped before the final flushes, which run until the queue is empty, so
        // every queued entry is written on shutdown.
        _flushTimer.Dispose();
        while (!_pendingEntries.IsEmpty) FlushInternal();
    }
}
