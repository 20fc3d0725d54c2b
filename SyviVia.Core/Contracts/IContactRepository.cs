using SyviVia.Core.Domain;

namespace SyviVia.Core.Contracts;

/// <summary>
/// Storage of contacts.
/// </summary>
public interface IContactRepository
{
    /// <summary>
    /// Returns null when no contact has the id.
    /// </summary>
    Task<Contact?> GetByIdAsync(Guid id);

    Task<Contact> CreateAsync(Contact contact);

    Task<Contact> UpdateAsync(Contact contact);

    /// <summary>
    /// Returns whether a contact was deleted.
    /// </summary>
    Task<bool> DeleteAsync(Guid id);

    /// <summary>
    /// One page of contacts ordered by name, with favourites first when asked.
    /// </summary>
    Task<List<Contact>> ListAsync(int skip, int take, bool favoritesFirst = false);

    Task<List<Contact>> GetAllAsync(CancellationToken ct = default);

    Task<int> CountAsync();

    /// <summary>
    /// Marks the contact as used now.
    /// </summary>
    Task UpdateLastUsedAsync(Guid id);

    /// <summary>
    /// Returns whether a contact was updated.
    /// </summary>
    Task<bool> SetFavoriteAsync(Guid id, bool isFavorite);
}
