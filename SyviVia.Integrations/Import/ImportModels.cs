using SyviVia.Core.Contracts;
using SyviVia.Core.Domain;

namespace SyviVia.Integrations.Import;

/// <summary>
/// How ImportUseCases treats duplicates.
/// </summary>
public class ImportSettings
{
    public bool DedupeEnabled { get; set; } = true;
    public DedupeMode DedupeMode { get; set; } = DedupeMode.RequireUserChoice;
}

/// <summary>
/// Outcome of ApplyImportAsync; Success is false when any contact failed or the session was not
/// ready.
/// </summary>
public class ImportResult
{
    public bool Success { get; set; }
    public int ImportedCount { get; set; }
    public int SkippedCount { get; set; }
    public int MergedCount { get; set; }
    public List<string> Errors { get; set; } = new();
    public List<Contact> ImportedContacts { get; set; } = new();
    public List<ImportedContact> SkippedContacts { get; set; } = new();
    public List<Contact> MergedContacts { get; set; } = new();

    public static ImportResult Failed(string error) => new()
    {
        Success = false,
        Errors = new List<string> { error }
    };
}
