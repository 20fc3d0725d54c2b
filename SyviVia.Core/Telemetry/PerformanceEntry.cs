namespace SyviVia.Core.Telemetry;

/// <summary>
/// What PerformanceLogger measures.
/// </summary>
public enum PerformanceCategory
{
    Startup
}

/// <summary>
/// One timed operation, written as one JSON line to performance.jsonl.
/// </summary>
public class PerformanceEntry
{
    public DateTime Timestamp { get; set; }
    public string Category { get; set; } = string.Empty;
    public string Operation { get; set; } = string.Empty;
    public long DurationMs { get; set; }
    public bool Success { get; set; }
    public string? Details { get; set; }
}
