/*
 * Validates a new contact and, only if ContactValidation reports no errors, assigns a fresh id and
 * creation and update timestamps before saving it through the repository.
 */
using SyviVia.Core.Contracts;
using SyviVia.Core.Domain;

namespace SyviVia.Core.UseCases;

public class CreateContactUseCase
{
    private readonly IContactRepository _repository;
    
    public CreateContactUseCase(IContactRepository repository)
    {
        _repository = repository;
    }
    
    public async Task<CreateContactResult> ExecuteAsync(Contact contact)
    {
        var errors = ContactValidation.Validate(contact);
        if (errors.Count > 0)
        {
            return new CreateContactResult { Success = false, Errors = errors };
        }
        
        // Any id or timestamps set by the caller are overwritten; the two UtcNow reads may differ
        // by a tick.
        contact.Id = Guid.NewGuid();
        contact.CreatedUtc = DateTime.UtcNow;
        contact.UpdatedUtc = DateTime.UtcNow;
        
        var created = await _repository.CreateAsync(contact);
        
        return new CreateContactResult { Success = true, Contact = created };
    }
}

public class CreateContactResult
{
    public bool Success { get; set; }
    public Contact? Contact { get; set; }
    /// <summary>
    /// Stays empty on success, so callers can read Errors without a null check.
    /// </summary>
    public List<string> Errors { get; set; } = new();
}
