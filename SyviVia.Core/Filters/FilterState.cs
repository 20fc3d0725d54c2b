using SyviVia.Core.Domain;

namespace SyviVia.Core.Filters;

/// <summary>
/// The contact list's filters: tags, statuses, favourites and last use. Empty parts filter
/// nothing.
/// </summary>
public class FilterState
{
    public List<string> Tags { get; set; } = new();
    public TagMatchMode TagsMatchMode { get; set; } = TagMatchMode.All;
    public List<ContactStatus> Statuses { get; set; } = new();
    public bool FavoritesOnly { get; set; }

    /// <summary>
    /// Only contacts used within this many days pass; a contact never used does not.
    /// </summary>
    public int? LastUsedWithinDays { get; set; }

    public bool HasActiveFilters =>
        Tags.Count > 0 || Statuses.Count > 0 || FavoritesOnly || LastUsedWithinDays.HasValue;

    public void Clear()
    {
        Tags.Clear();
        TagsMatchMode = TagMatchMode.All;
        Statuses.Clear();
        FavoritesOnly = false;
        LastUsedWithinDays = null;
    }

    public FilterState Clone() => new()
    {
        Tags = new List<string>(Tags),
        TagsMatchMode = TagsMatchMode,
        Statuses = new List<ContactStatus>(Statuses),
        FavoritesOnly = FavoritesOnly,
        LastUsedWithinDays = LastUsedWithinDays
    };

    /// <summary>
    /// Whether the contact passes every active filter; tags compare without regard to case.
    /// </summary>
    public bool Matches(Contact contact)
    {
        if (Tags.Count > 0)
        {
            bool HasTag(string tag) => contact.Tags.Contains(tag, StringComparer.OrdinalIgnoreCase);
            var tagsMatch = TagsMatchMode == TagMatchMode.All ? Tags.All(HasTag) : Tags.Any(HasTag);
            if (!tagsMatch) return false;
        }

        if (Statuses.Count > 0 && !Statuses.Contains(contact.Status)) return false;

        if (FavoritesOnly && !contact.IsFavorite) return false;

        if (LastUsedWithinDays.HasValue &&
            (!contact.LastUsedUtc.HasValue || contact.LastUsedUtc.Value < DateTime.UtcNow.AddDays(-LastUsedWithinDays.Value)))
            return false;

        return true;
    }
}

public enum TagMatchMode
{
    All,
    Any
}
