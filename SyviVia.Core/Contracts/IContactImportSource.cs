using SyviVia.Core.Domain;

namespace SyviVia.Core.Contracts;

/// <summary>
/// A source of contacts to import, such as a vCard or CSV file.
/// </summary>
public interface IContactImportSource
{
    string SourceName { get; }
    string Description { get; }

    /// <summary>
    /// Lower-case extensions with the leading dot, e.g. ".csv".
    /// </summary>
    IReadOnlyList<string> SupportedFileExtensions { get; }

    bool RequiresAuthentication { get; }
    bool IsEnabled { get; }

    Task<ImportSourceStatus> GetStatusAsync(CancellationToken ct = default);

    Task<bool> AuthenticateAsync(CancellationToken ct = default);

    /// <summary>
    /// Reads the contacts without saving them; failures are reported in the result.
    /// </summary>
    Task<ImportPreviewResult> PreviewAsync(string? filePath = null, CancellationToken ct = default);
}

/// <summary>
/// Whether an import source can be used now.
/// </summary>
public enum ImportSourceStatus
{
    Ready,
    RequiresAuthentication
}

/// <summary>
/// What a source read. When RequiresMappingConfiguration is set, Contacts is empty and
/// AvailableColumns lists the file's columns.
/// </summary>
public class ImportPreviewResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public List<ImportedContact> Contacts { get; set; } = new();
    public int TotalCount { get; set; }
    public string? SourceInfo { get; set; }
    public bool RequiresMappingConfiguration { get; set; }
    public IReadOnlyList<string>? AvailableColumns { get; set; }
}

/// <summary>
/// One contact read from a source, with the raw values it came from and any warnings.
/// </summary>
public class ImportedContact
{
    public Contact Contact { get; set; } = new();
    public Dictionary<string, string> RawData { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
}
