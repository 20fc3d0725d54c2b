using SyviVia.Core.Domain;

namespace SyviVia.Core.Contracts;

/// <summary>
/// Storage of attachment records; the files themselves are kept by AttachmentStorageService.
/// </summary>
public interface IAttachmentRepository
{
    Task<Attachment?> GetByIdAsync(Guid id);

    Task CreateAsync(Attachment attachment);

    /// <summary>
    /// Returns whether a record was deleted.
    /// </summary>
    Task<bool> DeleteAsync(Guid id);

    Task<List<Attachment>> ListByContactIdAsync(Guid contactId);

    Task<List<Attachment>> ListByContactIdAndKindAsync(Guid contactId, AttachmentKind kind);

    /// <summary>
    /// The contact's newest profile image, or null when it has none.
    /// </summary>
    Task<Attachment?> GetProfileImageAsync(Guid contactId);
}
