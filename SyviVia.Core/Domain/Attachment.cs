namespace SyviVia.Core.Domain;

/// <summary>
/// A file stored for a contact: either its profile image or a document.
/// </summary>
public class Attachment
{
    public Guid Id { get; set; }
    public Guid ContactId { get; set; }
    public AttachmentKind Kind { get; set; }
    public string OriginalFilename { get; set; } = string.Empty;
    public string StoredFilename { get; set; } = string.Empty;
    public string StoredPath { get; set; } = string.Empty;
    public string MimeType { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public DateTime CreatedUtc { get; set; }
}

public enum AttachmentKind
{
    ProfileImage,
    Document
}
