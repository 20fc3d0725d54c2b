/*
 * Initialize fills the fields that every handler reads. Each action builds a new use case from
 * those fields and runs it for the stored contact id. On success it reloads the list through
 * LoadAttachmentsAsync, so the list always shows the stored records rather than a local edit.
 * Failures from adding or removing go to ErrorText, while a file that cannot be opened is reported
 * in a message box. Opening sends image attachments to ImagePreviewWindow and every other type to
 * the shell.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using SyviVia.Core.Contracts;
using SyviVia.Core.Domain;
using SyviVia.Core.Services;
using SyviVia.Core.UseCases;

namespace SyviVia.App.Views;

/// <summary>
/// Lists one contact's attachments and lets the user add, open and remove them; ContactWindow hosts
/// it in edit mode.
/// </summary>
public partial class AttachmentPanel : UserControl
{
    /// <summary>
    /// Stays Guid.Empty until Initialize is called.
    /// </summary>
    private Guid _contactId;
    private IAttachmentRepository? _attachmentRepository;
    private IContactRepository? _contactRepository;
    private AttachmentStorageService? _storage;

    public AttachmentPanel()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Must be called before LoadAttachmentsAsync; until then every button does nothing.
    /// </summary>
    public void Initialize(
        Guid contactId,
        IAttachmentRepository attachmentRepository,
        IContactRepository contactRepository,
        AttachmentStorageService storage)
    {
        _contactId = contactId;
        _attachmentRepository = attachmentRepository;
        _contactRepository = contactRepository;
        _storage = storage;
    }

    public async Task LoadAttachmentsAsync()
    {
        // Before Initialize the list is left as it is and no error is shown.
        if (_attachmentRepository is null) return;

        var result = await new ListAttachmentsUseCase(_attachmentRepository).ExecuteAsync(_contactId);
        // The whole list is replaced each time, so the selection is lost after every add or
        // remove.
        AttachmentList.ItemsSource = result.Attachments;
    }

    private async void AddDocumentButton_Click(object sender, RoutedEventArgs e) =>
        await AddAsync(AttachmentKind.Document, "Velg dokument", "Alle filer|*.*");

    private async void AddProfileImageButton_Click(object sender, RoutedEventArgs e) =>
        await AddAsync(AttachmentKind.ProfileImage, "Velg profilbilde", "Bilder|*.png;*.jpg;*.jpeg;*.webp|Alle filer|*.*");

    private async Task AddAsync(AttachmentKind kind, string title, string filter)
    {
        // Returns silently before Initialize, so the file dialog never opens.
        if (_attachmentRepository is null || _contactRepository is null || _storage is null) return;

        var dialog = new OpenFileDialog { Title = title, Filter = filter, CheckFileExists = true };
        // ShowDialog returns a nullable bool; both false and null leave the panel unchanged.
        if (dialog.ShowDialog() != true) return;

        // An earlier error is hidden before the new attempt, so an old message never stays beside
        // a successful add.
        ErrorText.Visibility = Visibility.Collapsed;
        // The size and extension limits are the storage service's; the policy decides whether a
        // new profile image replaces the old one.
        var result = await new AddAttachmentUseCase(
                _attachmentRepository,
                _contactRepository,
                _storage,
                App.Settings.Attachments.ProfileImage.Policy)
            .ExecuteAsync(_contactId, dialog.FileName, kind);

        if (!result.Success)
        {
            ErrorText.Text = result.Error;
            ErrorText.Visibility = Visibility.Visible;
            return;
        }

        App.Logger.Info($"Vedlegg lagt til ({kind})");
        // The list is reloaded only after success; a failed add keeps its error visible, since
        // LoadAttachmentsAsync never touches ErrorText.
        await LoadAttachmentsAsync();
    }

    private void OpenButton_Click(object sender, RoutedEventArgs e)
    {
        // With nothing selected the click does nothing.
        if (AttachmentList.SelectedItem is not Attachment attachment) return;

        // Images open in the app's own preview; any other file goes to the program the shell has
        // for it, as AboutWindow opens its links.
        if (attachment.MimeType.StartsWith("image/"))
        {
            new ImagePreviewWindow(attachment.StoredPath, attachment.OriginalFilename) { Owner = Window.GetWindow(this) }.ShowDialog();
            return;
        }

        try
        {
            // UseShellExecute lets a document path open in the program registered for its type; a
            // missing file or an unknown type ends in the catch below.
            Process.Start(new ProcessStartInfo
            {
                FileName = attachment.StoredPath,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Kunne ikke åpne filen: {ex.Message}", "Feil",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void RemoveButton_Click(object sender, RoutedEventArgs e)
    {
        if (_attachmentRepository is null || _storage is null) return;
        if (AttachmentList.SelectedItem is not Attachment attachment) return;

        var confirm = MessageBox.Show(
            $"Er du sikker på at du vil fjerne vedlegget '{attachment.OriginalFilename}'?",
            "Bekreft fjerning",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        // Any answer but Yes, including closing the box, cancels the removal.
        if (confirm != MessageBoxResult.Yes) return;

        var result = await new RemoveAttachmentUseCase(_attachmentRepository, _storage).ExecuteAsync(attachment.Id);
        if (!result.Success)
        {
            // A failure without a message gets a fixed Norwegian text.
            ErrorText.Text = result.Error ?? "Kunne ikke fjerne vedlegget.";
            ErrorText.Visibility = Visibility.Visible;
            return;
        }

        await LoadAttachmentsAsync();
    }
}
