using SyviVia.Core.Contracts;
using SyviVia.Core.Domain;

namespace SyviVia.Core.UseCases;

/// <summary>
/// Use case for updating an existing contact.
/// </summary>
public class UpdateContactUseCase
{
    private readonly IContactRepository _repository;

    public UpdateContactUseCase(IContactRepository repository)
    {
        _repository = repository;
    }

    /// <summary>
    /// Updates an existing contact.
    /// </summary>
    /// <param name="contact">Contact with updated information.</param>
    /// <returns>Result with updated contact or validation errors.</returns>
    public async Task<UpdateContactResult> ExecuteAsync(Contact contact)
    {
        // Existence is checked before validation, so an unknown id reports only "not found" and no
        // field errors.
        var existing = await _repository.GetByIdAsync(contact.Id);
        if (existing == null)
        {
            return new UpdateContactResult
            {
                Success = false,
                Errors = new List<string> { "Kontakten finnes ikke." }
            };
        }

        var validationErrors = ContactValidation.Validate(contact);
        if (validationErrors.Count > 0)
        {
            return new UpdateContactResult
            {
                Success = false,
                Errors = validationErrors
            };
        }

        // Timestamps are set only after validation passes, so a rejected contact object is left
        // unmodified.
        contact.UpdatedUtc = DateTime.UtcNow;
        // The caller's CreatedUtc is ignored, so an update can never change when the contact was
        // created.
        contact.CreatedUtc = existing.CreatedUtc; // Preserve original creation time

        var updated = await _repository.UpdateAsync(contact);

        return new UpdateContactResult
        {
            Success = true,
            Contact = updated
        };
    }
}

/// <summary>
/// Result of updating a contact.
/// </summary>
public class UpdateContactResult
{
    public bool Success { get; set; }
    public Contact? Contact { get; set; }
    public List<string> Errors { get; set; } = new();
}
