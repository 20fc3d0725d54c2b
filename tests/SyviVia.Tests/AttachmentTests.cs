using SyviVia.Core.Domain;
using SyviVia.Core.Services;
using SyviVia.Core.UseCases;

namespace SyviVia.Tests;

public class AttachmentTests : IDisposable
{
    private readonly TestDatabase _db = new();

    public void Dispose() => _db.Dispose();

    private async Task<Guid> CreateContactAsync() =>
        (await new CreateContactUseCase(_db.Contacts).ExecuteAsync(new Contact { FullName = "Kari" })).Contact!.Id;

    [Fact]
    public async Task Add_List_AndRemove()
    {
        var contactId = await CreateContactAsync();
        var add = new AddAttachmentUseCase(_db.Attachments, _db.Contacts, _db.Storage);

        // The MIME type comes from the extension; the 100-byte file gives SizeBytes 100.
        var added = await add.ExecuteAsync(contactId, _db.WriteFile("avtale.pdf", 100), AttachmentKind.Document);
        await add.ExecuteAsync(contactId, _db.WriteFile("bilde.png"), AttachmentKind.ProfileImage);

        Assert.True(added.Success);
        var attachment = added.Attachment!;
        Assert.Equal(("avtale.pdf", "application/pdf", 100L), (attachment.OriginalFilename, attachment.MimeType, attachment.SizeBytes));
        Assert.True(File.Exists(attachment.StoredPath));

        var list = new ListAttachmentsUseCase(_db.Attachments);
        // TotalCount counts both kinds; filtering by kind leaves just the document.
        Assert.Equal(2, (await list.ExecuteAsync(contactId)).TotalCount);
        Assert.Equal("avtale.pdf", Assert.Single((await list.ExecuteAsync(contactId, AttachmentKind.Document)).Attachments).OriginalFilename);
        Assert.Equal("bilde.png", (await list.GetProfileImageAsync(contactId))!.OriginalFilename);

        var remove = new RemoveAttachmentUseCase(_db.Attachments, _db.Storage);
        // Removing deletes the stored file as well as the record, and FileDeleted reports it.
        var removed = await remove.ExecuteAsync(attachment.Id);
        Assert.True(removed.Success && removed.FileDeleted);
        Assert.False(File.Exists(attachment.StoredPath));
        Assert.Single((await list.ExecuteAsync(contactId)).Attachments);
        // A second removal of the same id fails because the record is gone.
        Assert.Equal("Vedlegget finnes ikke.", (await remove.ExecuteAsync(attachment.Id)).Error);
    }

    [Fact]
    public async Task Add_RefusesMissingContact_DisallowedExtension_OversizedAndMissingFile()
    {
        var contactId = await CreateContactAsync();
        var add = new AddAttachmentUseCase(_db.Attachments, _db.Contacts, _db.Storage);

        // The contact check fires even though the file itself is acceptable.
        Assert.Equal("Kontakten finnes ikke.",
            (await add.ExecuteAsync(Guid.NewGuid(), _db.WriteFile("a.pdf"), AttachmentKind.Document)).Error);
        Assert.Equal("Filtypen '.exe' er ikke tillatt.",
            (await add.ExecuteAsync(contactId, _db.WriteFile("a.exe"), AttachmentKind.Document)).Error);
        // The limit is 1 MB as 1024 * 1024 bytes; one byte over is refused.
        Assert.Equal("Filen er for stor. Maks størrelse er 1 MB.",
            (await add.ExecuteAsync(contactId, _db.WriteFile("stor.pdf", 1024 * 1024 + 1), AttachmentKind.Document)).Error);
        Assert.Equal("Filen finnes ikke.",
            (await add.ExecuteAsync(contactId, Path.Combine(_db.Folder, "borte.pdf"), AttachmentKind.Document)).Error);
        // None of the refused calls leaves a record behind.
        Assert.Empty(await _db.Attachments.ListByContactIdAsync(contactId));
    }

    [Fact]
    public async Task ProfileImage_ReplaceOld_RemovesOldRecordAndFile_OtherPolicyKeepsIt()
    {
        var contactId = await CreateContactAsync();
        // With "replace_old", adding a profile image deletes the earlier profile image's record
        // and file.
        var add = new AddAttachmentUseCase(_db.Attachments, _db.Contacts, _db.Storage, "replace_old");

        var first = (await add.ExecuteAsync(contactId, _db.WriteFile("en.png"), AttachmentKind.ProfileImage)).Attachment!;
        var second = (await add.ExecuteAsync(contactId, _db.WriteFile("to.png"), AttachmentKind.ProfileImage)).Attachment!;

        Assert.False(File.Exists(first.StoredPath));
        Assert.Equal(second.Id, Assert.Single(await _db.Attachments.ListByContactIdAsync(contactId)).Id);

        // Any other policy keeps earlier profile images, so two exist afterwards.
        var keep = new AddAttachmentUseCase(_db.Attachments, _db.Contacts, _db.Storage, "keep_all");
        await keep.ExecuteAsync(contactId, _db.WriteFile("tre.png"), AttachmentKind.ProfileImage);
        Assert.Equal(2, (await _db.Attachments.ListByContactIdAndKindAsync(contactId, AttachmentKind.ProfileImage)).Count);
    }

    [Fact]
    public async Task Storage_ExpandsAppDataToken()
    {
        // "{AppData}" expands to the local application data folder, and each contact gets its own
        // subfolder.
        var storage = new AttachmentStorageService("{AppData}/SyviVia-test-storage", 1, new[] { ".pdf" });
        var contactId = Guid.NewGuid();

        var result = await storage.StoreFileAsync(_db.WriteFile("a.pdf"), contactId, "a.pdf");

        var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        Assert.StartsWith(Path.Combine(appData, "SyviVia-test-storage", contactId.ToString()), result.StoredPath);
        Assert.True(storage.DeleteFile(result.StoredPath));
        // A second delete of the same path returns false instead of throwing.
        Assert.False(storage.DeleteFile(result.StoredPath));
        // This folder lies outside the test database folder, so the test cleans it up itself.
        Directory.Delete(Path.Combine(appData, "SyviVia-test-storage"), recursive: true);
    }
}
