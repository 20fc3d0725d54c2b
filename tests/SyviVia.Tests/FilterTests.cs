/*
 * Checks FilterState.Matches against three fixed contacts. Each test builds a filter and compares
 * the names of the contacts it keeps, in input order, with the expected list.
 */
using SyviVia.Core.Domain;
using SyviVia.Core.Filters;

namespace SyviVia.Tests;

public class FilterTests
{
    private static readonly Contact Tagged = new() { FullName = "A", Tags = { "Kunde", "Oslo" }, Status = ContactStatus.Active, IsFavorite = true, LastUsedUtc = DateTime.UtcNow.AddDays(-2) };
    private static readonly Contact Other = new() { FullName = "B", Tags = { "kunde" }, Status = ContactStatus.Archived, LastUsedUtc = DateTime.UtcNow.AddDays(-40) };
    /// <summary>
    /// C sets no tags, status, favorite flag or last use, so the tests expect it to pass only the
    /// cleared filter.
    /// </summary>
    private static readonly Contact Unused = new() { FullName = "C" };

    private static string[] Matching(FilterState filter) =>
        new[] { Tagged, Other, Unused }.Where(filter.Matches).Select(c => c.FullName).ToArray();

    [Fact]
    public void Tags_AllAndAny()
    {
        // Tag matching is expected to ignore case, since "kunde" matches both "Kunde" and "kunde".
        // By default every listed tag must be present, so only A, which also has "Oslo", passes.
        var filter = new FilterState { Tags = { "kunde", "oslo" } };
        Assert.Equal(new[] { "A" }, Matching(filter));

        // With Any, one shared tag is enough, so B passes on "kunde" alone.
        filter.TagsMatchMode = TagMatchMode.Any;
        Assert.Equal(new[] { "A", "B" }, Matching(filter));
    }

    [Fact]
    public void Status_Favorites_AndLastUsed()
    {
        Assert.Equal(new[] { "B" }, Matching(new FilterState { Statuses = { ContactStatus.Archived } }));
        Assert.Equal(new[] { "A" }, Matching(new FilterState { FavoritesOnly = true }));
        // 30 days keeps A (used 2 days ago) and drops B (used 40 days ago). 90 days keeps both,
        // and C is excluded each time.
        Assert.Equal(new[] { "A" }, Matching(new FilterState { LastUsedWithinDays = 30 }));
        Assert.Equal(new[] { "A", "B" }, Matching(new FilterState { LastUsedWithinDays = 90 }));
    }

    [Fact]
    public void Clone_IsIndependent_AndClearRemovesEveryFilter()
    {
        var filter = new FilterState { Tags = { "kunde" }, Statuses = { ContactStatus.Active }, FavoritesOnly = true, LastUsedWithinDays = 7 };

        // Clone must copy the Tags list rather than share it, so adding to the copy and clearing
        // the original leave each other unaffected.
        var copy = filter.Clone();
        copy.Tags.Add("oslo");
        filter.Clear();

        Assert.False(filter.HasActiveFilters);
        Assert.Equal(new[] { "A", "B", "C" }, Matching(filter));
        Assert.Equal(new List<string> { "kunde", "oslo" }, copy.Tags);
        Assert.True(copy.HasActiveFilters);
    }
}
