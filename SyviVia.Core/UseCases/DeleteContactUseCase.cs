/*
 * Deletes a contact by id, looking it up first so that a missing contact gets a different error
 * from a delete the repository reports as failed.
 */
using SyviVia.Core.Contracts;

namespace SyviVia.Core.UseCases;

public class DeleteContactUseCase
{
    private readonly IContactRepository _repository;
    
    public DeleteContactUseCase(IContactRepository repository)
    {
        _repository = repository;
    }
    
    public async Task<DeleteContactResult> ExecuteAsync(Guid contactId)
    {
        var contact = await _repository.GetByIdAsync(contactId);
        if (contact == null)
        {
            return new DeleteContactResult { Success = false, Error = "Kontakten finnes ikke." };
        }
        
        var deleted = await _repository.DeleteAsync(contactId);
        
        // Success mirrors the repository's return value; false gets its own generic error message.
        return new DeleteContactResult { Success = deleted, Error = deleted ? null : "Kunne ikke slette kontakten." };
    }
}

public class DeleteContactResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
}
