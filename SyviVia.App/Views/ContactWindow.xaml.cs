/*
 * Edits one Contact in two modes picked by the constructor: create mode starts with an empty form
 * and hides delete and attachments, while edit mode fills the form from the given contact and
 * starts the attachment panel. Save builds a fresh Contact from the form. In edit mode it then
 * copies the id, creation time and every field the form cannot show from the loaded contact, and
 * passes the result to the update or create use case. Picking a photo copies the image into a
 * per-user folder; _selectedPhotoPath and _photoRemoved record that choice until
 * BuildContactFromForm reads them. Combo boxes hold Norwegian display text, which paired switch
 * helpers map to and from the domain enums.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using SyviVia.Core.Domain;
using SyviVia.Core.UseCases;

namespace SyviVia.App.Views;

/// <summary>
/// Dialog for creating or editing a contact.
/// </summary>
public partial class ContactWindow : Window
{
    /// <summary>
    /// Null in create mode; in edit mode it supplies the id, creation time and unshown fields that
    /// are copied over on save.
    /// </summary>
    private readonly Contact? _existingContact;
    private readonly bool _isEditMode;
    /// <summary>
    /// Path that will be stored as PhotoPath: the existing photo, or the copy made by the last
    /// successful pick.
    /// </summary>
    private string? _selectedPhotoPath;
    /// <summary>
    /// Set by Remove and cleared by a successful pick, so BuildContactFromForm writes a null
    /// PhotoPath only after an explicit removal.
    /// </summary>
    private bool _photoRemoved;

    /// <summary>
    /// Create mode — new contact.
    /// </summary>
    public ContactWindow()
    {
        InitializeComponent();
        _isEditMode = false;
        HeaderText.Text = "Ny kontakt";
        DeleteButton.Visibility = Visibility.Collapsed;
        AttachmentsTab.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Edit mode — existing contact.
    /// </summary>
    public ContactWindow(Contact contact)
    {
        InitializeComponent();
        _existingContact = contact;
        _isEditMode = true;
        HeaderText.Text = "Rediger kontakt";
        DeleteButton.Visibility = Visibility.Visible;
        AttachmentsTab.Visibility = Visibility.Visible;

        // InitializeAttachmentPanel is async void, so the constructor returns before the
        // attachments have finished loading.
        LoadContactData();
        InitializeAttachmentPanel();
    }

    private void LoadContactData()
    {
        if (_existingContact is null) return;

        FullNameTextBox.Text = _existingContact.FullName;
        AliasTextBox.Text = _existingContact.Alias;
        CompanyTextBox.Text = _existingContact.Company;
        RoleTextBox.Text = _existingContact.Role;

        // Load profile photo
        if (!string.IsNullOrEmpty(_existingContact.PhotoPath) && File.Exists(_existingContact.PhotoPath))
        {
            // The path is kept only when the file still exists; otherwise _selectedPhotoPath stays
            // null and saving stores no photo.
            LoadPhotoPreview(_existingContact.PhotoPath);
            _selectedPhotoPath = _existingContact.PhotoPath;
        }

        // Load first phone if exists
        if (_existingContact.Phones.Count > 0)
        {
            var phone = _existingContact.Phones[0];
            PhoneTextBox.Text = phone.Number;
            // Selection is matched on display text, so the enum is first mapped to its Norwegian
            // label; an unmatched label leaves the box unchanged.
            SelectComboBoxItem(PhoneTypeComboBox, MapPhoneTypeToDisplay(phone.Type));
        }

        // Load first email if exists
        if (_existingContact.Emails.Count > 0)
        {
            var email = _existingContact.Emails[0];
            EmailTextBox.Text = email.Address;
            SelectComboBoxItem(EmailTypeComboBox, MapEmailTypeToDisplay(email.Type));
        }

        // Select status
        SelectComboBoxItem(StatusComboBox, _existingContact.Status.ToString());
    }

    // ── Profile Photo ──────────────────────────────────────────────────────────

    private void SelectPhotoButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Velg profilbilde",
            Filter = "Bilder|*.jpg;*.jpeg;*.png;*.gif;*.bmp|Alle filer|*.*",
            CheckFileExists = true,
        };

        // ShowDialog returns a nullable bool, and both cancel and null count as "no file chosen".
        if (dialog.ShowDialog() != true) return;

        var fileInfo = new FileInfo(dialog.FileName);
        // 15 × 1024 × 1024 = 15,728,640 bytes; a file of exactly that size is still accepted.
        const long maxSize = 15L * 1024 * 1024; // 15 MB

        if (fileInfo.Length > maxSize)
        {
            MessageBox.Show("Bildet er for stort. Maks størrelse er 15 MB.",
                "For stort bilde", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Copy to app photos directory
        var photosDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SyviVia", "Photos");
        Directory.CreateDirectory(photosDir);

        var extension = fileInfo.Extension.ToLowerInvariant();
        // A new GUID name per pick means two copies of the same image never collide; the
        // lower-cased original extension is kept.
        var fileName = $"{Guid.NewGuid()}{extension}";
        var destPath = Path.Combine(photosDir, fileName);

        try
        {
            File.Copy(dialog.FileName, destPath, overwrite: true);
            LoadPhotoPreview(destPath);
            // A file that can't be decoded leaves no preview; it is not taken as the photo, and the
            // photo chosen before stays and is shown again.
            if (ProfilePhotoPreview.Source == null)
            {
                MessageBox.Show("Filen kunne ikke leses som et bilde.", "Feil", MessageBoxButton.OK, MessageBoxImage.Error);
                if (_selectedPhotoPath != null) LoadPhotoPreview(_selectedPhotoPath);
                return;
            }
            // The new path is adopted only after the preview has decoded, so a failed copy or
            // decode leaves the earlier choice in place.
            _selectedPhotoPath = destPath;
            _photoRemoved = false;
            App.Logger.Info("Profilbilde valgt for kontakt");
        }
        catch (Exception ex)
        {
            // A failed copy changes no state, so the previous photo, if any, stays selected.
            MessageBox.Show($"Kunne ikke kopiere bildet: {ex.Message}",
                "Feil", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void RemovePhotoButton_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the path and setting the flag together makes BuildContactFromForm store null
        // even if the contact had a photo.
        _selectedPhotoPath = null;
        _photoRemoved = true;
        ProfilePhotoPreview.Source = null;
        PhotoPlaceholder.Visibility = Visibility.Visible;
        RemovePhotoButton.Visibility = Visibility.Collapsed;
    }

    private void LoadPhotoPreview(string photoPath)
    {
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri(photoPath, UriKind.Absolute);
            // OnLoad reads the whole image during EndInit, so the file is not held open
            // afterwards; decoding at 150 pixels wide keeps the aspect ratio and memory small.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.DecodePixelWidth = 150;
            bitmap.EndInit();
            // Freezing makes the bitmap read-only and usable from any thread.
            bitmap.Freeze();
            ProfilePhotoPreview.Source = bitmap;
            PhotoPlaceholder.Visibility = Visibility.Collapsed;
            RemovePhotoButton.Visibility = Visibility.Visible;
        }
        catch
        {
            // A null Source here is the signal SelectPhotoButton_Click checks to reject an
            // undecodable file.
            ProfilePhotoPreview.Source = null;
            PhotoPlaceholder.Visibility = Visibility.Visible;
        }
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // Errors from an earlier failed save are hidden before the new attempt.
        ErrorText.Visibility = Visibility.Collapsed;

        var contact = BuildContactFromForm();

        if (_isEditMode && _existingContact is not null)
        {
            contact.Id = _existingContact.Id;
            contact.CreatedUtc = _existingContact.CreatedUtc;
            // The form shows only the first phone and e-mail and none of the fields below, so these
            // are carried over from the loaded contact instead of being dropped.
            var kept = _existingContact.Clone();
            contact.IsFavorite = kept.IsFavorite;
            contact.OrganizationNumber = kept.OrganizationNumber;
            contact.Birthday = kept.Birthday;
            contact.LastUsedUtc = kept.LastUsedUtc;
            contact.Tags = kept.Tags;
            contact.Addresses = kept.Addresses;
            // Index 0 is replaced by the form's value, so only the rest is appended: stored phones
            // [A, B, C] with A edited to A' give [A', B, C]; if the phone field is blank, A is
            // dropped and [B, C] remain.
            contact.Phones.AddRange(kept.Phones.Skip(1));
            contact.Emails.AddRange(kept.Emails.Skip(1));

            // On failure the window stays open with the errors shown, so the user can correct the
            // form and save again.
            var result = await new UpdateContactUseCase(App.ContactRepository).ExecuteAsync(contact);

            if (!result.Success)
            {
                ShowErrors(result.Errors);
                return;
            }

            App.Logger.Info($"Kontakt oppdatert: {MaskForLog(contact.FullName)}");
        }
        else
        {
            var result = await new CreateContactUseCase(App.ContactRepository).ExecuteAsync(contact);

            if (!result.Success)
            {
                ShowErrors(result.Errors);
                return;
            }

            App.Logger.Info($"Kontakt opprettet: {MaskForLog(contact.FullName)}");
        }

        // A true DialogResult tells the caller that the contact was changed and its view should be
        // refreshed.
        DialogResult = true;
        Close();
    }

    private async void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        if (_existingContact is null) return;

        var confirmResult = MessageBox.Show(
            $"Er du sikker på at du vil slette kontakten '{_existingContact.FullName}'?",
            "Bekreft sletting",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        // Any answer other than Yes, including closing the box, cancels the delete.
        if (confirmResult != MessageBoxResult.Yes) return;

        var result = await new DeleteContactUseCase(App.ContactRepository).ExecuteAsync(_existingContact.Id);

        if (!result.Success)
        {
            // When the use case gives no message, a generic Norwegian text is shown instead.
            MessageBox.Show(result.Error ?? "Kunne ikke slette kontakten.",
                "Feil", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        App.Logger.Info($"Kontakt slettet: {MaskForLog(_existingContact.FullName)}");
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private Contact BuildContactFromForm()
    {
        // Blank optional fields become null rather than empty strings; FullName is only trimmed,
        // and checking it is left to the use case's validation.
        var contact = new Contact
        {
            FullName = FullNameTextBox.Text.Trim(),
            Alias = string.IsNullOrWhiteSpace(AliasTextBox.Text) ? null : AliasTextBox.Text.Trim(),
            Company = string.IsNullOrWhiteSpace(CompanyTextBox.Text) ? null : CompanyTextBox.Text.Trim(),
            Role = string.IsNullOrWhiteSpace(RoleTextBox.Text) ? null : RoleTextBox.Text.Trim(),
            Status = ParseStatus(GetSelectedComboBoxText(StatusComboBox)),
            PhotoPath = _photoRemoved ? null : _selectedPhotoPath,
        };

        // A blank phone or e-mail field adds no entry, which gives the edit-mode merge fewer first
        // items to carry.
        if (!string.IsNullOrWhiteSpace(PhoneTextBox.Text))
        {
            contact.Phones.Add(new ContactPhone
            {
                Type = ParsePhoneType(GetSelectedComboBoxText(PhoneTypeComboBox)),
                Number = PhoneTextBox.Text.Trim(),
            });
        }

        if (!string.IsNullOrWhiteSpace(EmailTextBox.Text))
        {
            contact.Emails.Add(new ContactEmail
            {
                Type = ParseEmailType(GetSelectedComboBoxText(EmailTypeComboBox)),
                Address = EmailTextBox.Text.Trim(),
            });
        }

        return contact;
    }

    private void ShowErrors(List<string> errors)
    {
        ErrorText.Text = string.Join("\n", errors);
        ErrorText.Visibility = Visibility.Visible;
    }

    private static string GetSelectedComboBoxText(ComboBox comboBox)
    {
        // An empty string means nothing is selected; every Parse helper maps it to its default
        // value.
        if (comboBox.SelectedItem is ComboBoxItem item)
            return item.Content?.ToString() ?? "";
        return "";
    }

    private static void SelectComboBoxItem(ComboBox comboBox, string value)
    {
        // The first item whose content text equals the value is selected; if none matches, the
        // current selection is kept.
        foreach (ComboBoxItem item in comboBox.Items)
        {
            if (item.Content?.ToString() == value)
            {
                comboBox.SelectedItem = item;
                return;
            }
        }
    }

    private static PhoneType ParsePhoneType(string text)
    {
        // Any text other than the three labels, "Annet" and empty included, becomes Other, which
        // MapPhoneTypeToDisplay turns back into "Annet".
        return text switch
        {
            "Mobil" => PhoneType.Mobile,
            "Jobb" => PhoneType.Work,
            "Hjem" => PhoneType.Home,
            _ => PhoneType.Other,
        };
    }

    private static string MapPhoneTypeToDisplay(PhoneType type)
    {
        return type switch
        {
            PhoneType.Mobile => "Mobil",
            PhoneType.Work => "Jobb",
            PhoneType.Home => "Hjem",
            _ => "Annet",
        };
    }

    private static EmailType ParseEmailType(string text)
    {
        return text switch
        {
            "Jobb" => EmailType.Work,
            "Privat" => EmailType.Personal,
            _ => EmailType.Other,
        };
    }

    private static string MapEmailTypeToDisplay(EmailType type)
    {
        return type switch
        {
            EmailType.Work => "Jobb",
            EmailType.Personal => "Privat",
            _ => "Annet",
        };
    }

    private static ContactStatus ParseStatus(string text)
    {
        // The status box holds the enum names themselves, since LoadContactData selects with
        // Status.ToString(); unknown or empty text falls back to Active.
        return text switch
        {
            "Active" => ContactStatus.Active,
            "Paused" => ContactStatus.Paused,
            "Archived" => ContactStatus.Archived,
            _ => ContactStatus.Active,
        };
    }

    private static string MaskForLog(string value)
    {
        // With masking off the full name is logged; with it on, "abcde" becomes "a***e", while any
        // value of two characters or fewer, or an empty one, becomes "***".
        if (!App.Settings.Data.Privacy.MaskSensitiveInLogs) return value;
        if (string.IsNullOrEmpty(value) || value.Length <= 2) return "***";
        return value[0] + new string('*', value.Length - 2) + value[^1];
    }

    private async void InitializeAttachmentPanel()
    {
        if (_existingContact is null) return;

        // The panel receives the contact id and the shared repositories and storage before it is
        // asked to load, so Initialize must run first.
        AttachmentPanel.Initialize(
            _existingContact.Id,
            App.AttachmentRepository,
            App.ContactRepository,
            App.AttachmentStorage);

        await AttachmentPanel.LoadAttachmentsAsync();
    }
}
