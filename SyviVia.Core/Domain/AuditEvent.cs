namespace SyviVia.Core.Domain;

/// <summary>
/// One entry in the audit log. Id and CreatedUtc default to a new Guid and the current UTC time,
/// since the use cases create events without setting them.
/// </summary>
public class AuditEvent
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public AuditEventKind Kind { get; set; }
    public string? EntityType { get; set; }
    public Guid? EntityId { get; set; }
    public string Summary { get; set; } = string.Empty;
    public string? PayloadJson { get; set; }
}

public enum AuditEventKind
{
    AIRequest,
    AIResponse
}
