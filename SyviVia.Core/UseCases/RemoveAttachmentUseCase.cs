/*
 * Removes an attachment by deleting its stored file and then its repository row.
 */
using SyviVia.Core.Contracts;
using SyviVia.Core.Domain;
using SyviVia.Core.Services;

namespace SyviVia.Core.UseCases;

public class RemoveAttachmentUseCase
{
    private readonly IAttachmentRepository _repository;
    private readonly AttachmentStorageService _storageService;
    
    public RemoveAttachmentUseCase(IAttachmentRepository repository, AttachmentStorageService storageService)
    {
        _repository = repository;
        _storageService = storageService;
    }
    
    public async Task<RemoveAttachmentResult> ExecuteAsync(Guid attachmentId)
    {
        var attachment = await _repository.GetByIdAsync(attachmentId);
        if (attachment == null)
        {
            return new RemoveAttachmentResult { Success = false, Error = "Vedlegget finnes ikke." };
        }
        
        // The file is removed first and its outcome is only reported; a failed file delete does
        // not stop the row from being deleted.
        var fileDeleted = _storageService.DeleteFile(attachment.StoredPath);
        
        var dbDeleted = await _repository.DeleteAsync(attachmentId);
        
        // Success reflects the row deletion alone, so Success true with FileDeleted false means
        // the record is gone but the file delete returned false. No Error is set when the row
        // delete fails.
        return new RemoveAttachmentResult 
        { 
            Success = dbDeleted, 
            FileDeleted = fileDeleted 
        };
    }
}

public class RemoveAttachmentResult
{
    public bool Success { get; set; }
    public bool FileDeleted { get; set; }
    public string? Error { get; set; }
}
