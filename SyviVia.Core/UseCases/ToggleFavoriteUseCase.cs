using SyviVia.Core.Contracts;

namespace SyviVia.Core.UseCases;

/// <summary>
/// Use case for setting contact favorite status.
/// </summary>
public class ToggleFavoriteUseCase
{
    private readonly IContactRepository _repository;

    public ToggleFavoriteUseCase(IContactRepository repository)
    {
        _repository = repository;
    }

    /// <summary>
    /// Sets the favorite status of a contact.
    /// </summary>
    /// <param name="id">Contact ID.</param>
    /// <param name="isFavorite">New favorite status.</param>
    /// <returns>Result with success status.</returns>
    public async Task<ToggleFavoriteResult> ExecuteAsync(Guid id, bool isFavorite)
    {
        // Checked first so a missing contact gets a clear message instead of relying on
        // SetFavoriteAsync to report it.
        var existing = await _repository.GetByIdAsync(id);
        if (existing == null)
        {
            return new ToggleFavoriteResult
            {
                Success = false,
                Error = "Kontakten finnes ikke."
            };
        }

        // The repository's boolean decides success; IsFavorite echoes the requested value even
        // when the update failed.
        var success = await _repository.SetFavoriteAsync(id, isFavorite);

        return new ToggleFavoriteResult
        {
            Success = success,
            IsFavorite = isFavorite,
            Error = success ? null : "Kunne ikke oppdatere favoritt-status."
        };
    }
}

/// <summary>
/// Result of toggling a favorite status.
/// </summary>
public class ToggleFavoriteResult
{
    /// <summary>
    /// Whether the operation was successful.
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// The new favorite status.
    /// </summary>
    public bool IsFavorite { get; set; }

    /// <summary>
    /// Error message if operation failed.
    /// </summary>
    public string? Error { get; set; }
}
