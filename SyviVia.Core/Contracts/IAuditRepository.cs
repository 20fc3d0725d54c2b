using SyviVia.Core.Domain;

namespace SyviVia.Core.Contracts;

/// <summary>
/// Storage of audit events, newest first in every list.
/// </summary>
public interface IAuditRepository
{
    Task CreateAsync(AuditEvent auditEvent);

    Task<List<AuditEvent>> ListByEntityAsync(string entityType, Guid entityId, int limit = 50);

    Task<List<AuditEvent>> ListRecentAsync(int limit = 100);

    Task<List<AuditEvent>> ListByKindAsync(AuditEventKind kind, int limit = 100);
}
