/*
 * Adds a file attachment to an existing contact. It first checks that the contact exists, then
 * copies the source file through AttachmentStorageService, then optionally removes the contact's
 * previous profile image, and finally records an Attachment row built from the storage result.
 * Each failure returns an AddAttachmentResult with Success false and an error message rather than
 * throwing.
 */
using SyviVia.Core.Contracts;
using SyviVia.Core.Domain;
using SyviVia.Core.Services;

namespace SyviVia.Core.UseCases;

public class AddAttachmentUseCase
{
    private readonly IAttachmentRepository _attachmentRepository;
    private readonly IContactRepository _contactRepository;
    private readonly AttachmentStorageService _storageService;
    /// <summary>
    /// Only the exact value "replace_old" turns on removal of the old profile image; any other
    /// string keeps earlier profile images alongside the new one.
    /// </summary>
    private readonly string _profileImagePolicy;
    
    public AddAttachmentUseCase(
        IAttachmentRepository attachmentRepository,
        IContactRepository contactRepository,
        AttachmentStorageService storageService,
        string profileImagePolicy = "replace_old")
    {
        _attachmentRepository = attachmentRepository;
        _contactRepository = contactRepository;
        _storageService = storageService;
        _profileImagePolicy = profileImagePolicy;
    }
    
    public async Task<AddAttachmentResult> ExecuteAsync(Guid contactId, string sourcePath, AttachmentKind kind)
    {
        var contact = await _contactRepository.GetByIdAsync(contactId);
        if (contact == null)
        {
            return new AddAttachmentResult { Success = false, Error = "Kontakten finnes ikke." };
        }
        
        // Only the file-name part of the path is kept as the original name, so a path ending in a
        // directory separator yields an empty string.
        var originalFilename = Path.GetFileName(sourcePath);
        var storageResult = await _storageService.StoreFileAsync(sourcePath, contactId, originalFilename);
        if (!storageResult.Success)
        {
            return new AddAttachmentResult { Success = false, Error = storageResult.Error };
        }
        
        // The new file is stored before the old profile image is removed, so a failed store leaves
        // the existing profile image untouched.
        if (kind == AttachmentKind.ProfileImage && _profileImagePolicy == "replace_old")
        {
            var existingProfile = await _attachmentRepository.GetProfileImageAsync(contactId);
            if (existingProfile != null)
            {
                // The database row is removed first, then the stored file, and the result of
                // DeleteFile is ignored here.
                await _attachmentRepository.DeleteAsync(existingProfile.Id);
                _storageService.DeleteFile(existingProfile.StoredPath);
            }
        }
        
        // Stored name, path, MIME type and size all come from the storage result, not from the
        // source file.
        var attachment = new Attachment
        {
            Id = Guid.NewGuid(),
            ContactId = contactId,
            Kind = kind,
            OriginalFilename = originalFilename,
            StoredFilename = storageResult.StoredFilename,
            StoredPath = storageResult.StoredPath,
            MimeType = storageResult.MimeType,
            SizeBytes = storageResult.SizeBytes,
            CreatedUtc = DateTime.UtcNow
        };
        
        await _attachmentRepository.CreateAsync(attachment);
        
        return new AddAttachmentResult { Success = true, Attachment = attachment };
    }
}

public class AddAttachmentResult
{
    public bool Success { get; set; }
    public Attachment? Attachment { get; set; }
    public string? Error { get; set; }
}
