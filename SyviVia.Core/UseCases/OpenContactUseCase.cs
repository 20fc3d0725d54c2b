/*
 * Loads a contact for viewing, records that it was used, and returns it.
 */
using SyviVia.Core.Contracts;
using SyviVia.Core.Domain;

namespace SyviVia.Core.UseCases;

public class OpenContactUseCase
{
    private readonly IContactRepository _repository;
    
    public OpenContactUseCase(IContactRepository repository)
    {
        _repository = repository;
    }
    
    public async Task<OpenContactResult> ExecuteAsync(Guid id)
    {
        var contact = await _repository.GetByIdAsync(id);
        if (contact == null)
        {
            return new OpenContactResult { Success = false, Error = "Kontakten finnes ikke." };
        }
        
        // Only reached when the contact exists, so ids that are not found never touch the
        // last-used timestamp.
        await _repository.UpdateLastUsedAsync(id);
        
        // Read again so the returned contact carries the values written by UpdateLastUsedAsync
        // instead of the earlier copy.
        contact = await _repository.GetByIdAsync(id);
        
        return new OpenContactResult { Success = true, Contact = contact };
    }
}

public class OpenContactResult
{
    public bool Success { get; set; }
    public Contact? Contact { get; set; }
    public string? Error { get; set; }
}
