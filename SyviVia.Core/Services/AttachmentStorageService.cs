namespace SyviVia.Core.Services;

/// <summary>
/// Keeps attachment files under a root folder, one subfolder per contact.
/// </summary>
public class AttachmentStorageService
{
    private readonly string _root;
    private readonly int _maxFileSizeMb;
    private readonly HashSet<string> _allowedExtensions;

    private static readonly Dictionary<string, string> MimeTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        [".png"] = "image/png",
        [".jpg"] = "image/jpeg",
        [".jpeg"] = "image/jpeg",
        [".webp"] = "image/webp",
        [".gif"] = "image/gif",
        [".bmp"] = "image/bmp",
        [".pdf"] = "application/pdf",
        [".docx"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        [".xlsx"] = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"
    };

    /// <summary>
    /// The "{AppData}" token in the root, as the default settings have it, is expanded here to
    /// LocalAppData.
    /// </summary>
    public AttachmentStorageService(string root, int maxFileSizeMb, IEnumerable<string> allowedExtensions)
    {
        _root = Path.GetFullPath(root.Replace("{AppData}",
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)));
        _maxFileSizeMb = maxFileSizeMb;
        _allowedExtensions = new HashSet<string>(allowedExtensions, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Copies the file to root/contactId/ under a new name and reports where it went; a missing
    /// file, a disallowed extension or a file over the size limit is refused.
    /// </summary>
    public async Task<StoreFileResult> StoreFileAsync(string sourcePath, Guid contactId, string originalFilename)
    {
        if (!File.Exists(sourcePath))
            return StoreFileResult.Failed("Filen finnes ikke.");

        var extension = Path.GetExtension(originalFilename).ToLowerInvariant();
        if (!_allowedExtensions.Contains(extension))
            return StoreFileResult.Failed($"Filtypen '{extension}' er ikke tillatt.");

        var size = new FileInfo(sourcePath).Length;
        if (size > _maxFileSizeMb * 1024L * 1024L)
            return StoreFileResult.Failed($"Filen er for stor. Maks størrelse er {_maxFileSizeMb} MB.");

        var directory = Path.Combine(_root, contactId.ToString());
        Directory.CreateDirectory(directory);
        var storedFilename = $"{Guid.NewGuid()}{extension}";
        var storedPath = Path.Combine(directory, storedFilename);

        await using (var source = File.OpenRead(sourcePath))
        await using (var target = File.Create(storedPath))
        {
            await source.CopyToAsync(target);
        }

        return new StoreFileResult
        {
            Success = true,
            StoredFilename = storedFilename,
            StoredPath = storedPath,
            MimeType = MimeTypes.GetValueOrDefault(extension, "application/octet-stream"),
            SizeBytes = size
        };
    }

    /// <summary>
    /// Returns whether a file was deleted; a missing file or a failed delete gives false.
    /// </summary>
    public bool DeleteFile(string path)
    {
        try
        {
            if (!File.Exists(path)) return false;
            File.Delete(path);
            return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }
}

/// <summary>
/// The stored file's name, path, type and size are set only when Success is true; Error only when
/// it is false.
/// </summary>
public class StoreFileResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public string StoredFilename { get; set; } = string.Empty;
    public string StoredPath { get; set; } = string.Empty;
    public string MimeType { get; set; } = string.Empty;
    public long SizeBytes { get; set; }

    public static StoreFileResult Failed(string error) => new() { Success = false, Error = error };
}
