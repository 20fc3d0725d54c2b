/*
 * Reads a contact's attachments from the repository, either all of them or only those of one kind,
 * and offers a direct lookup of the profile image. Nothing is validated here: Success is always
 * true, and a contact without attachments gets whatever the repository returns for it.
 */
using SyviVia.Core.Contracts;
using SyviVia.Core.Domain;

namespace SyviVia.Core.UseCases;

public class ListAttachmentsUseCase
{
    private readonly IAttachmentRepository _repository;
    
    public ListAttachmentsUseCase(IAttachmentRepository repository)
    {
        _repository = repository;
    }
    
    public async Task<ListAttachmentsResult> ExecuteAsync(Guid contactId)
    {
        var attachments = await _repository.ListByContactIdAsync(contactId);
        return new ListAttachmentsResult
        {
            Success = true,
            Attachments = attachments,
            TotalCount = attachments.Count
        };
    }
    
    public async Task<ListAttachmentsResult> ExecuteAsync(Guid contactId, AttachmentKind kind)
    {
        var attachments = await _repository.ListByContactIdAndKindAsync(contactId, kind);
        return new ListAttachmentsResult
        {
            Success = true,
            Attachments = attachments,
            TotalCount = attachments.Count
        };
    }
    
    public async Task<Attachment?> GetProfileImageAsync(Guid contactId)
    {
        return await _repository.GetProfileImageAsync(contactId);
    }
}

public class ListAttachmentsResult
{
    public bool Success { get; set; }
    public List<Attachment> Attachments { get; set; } = new();
    /// <summary>
    /// Always equal to the number of attachments in the list, since no paging is applied.
    /// </summary>
    public int TotalCount { get; set; }
    public string? Error { get; set; }
}
