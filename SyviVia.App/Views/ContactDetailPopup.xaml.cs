/*
 * Shows one contact in an animated modal card: ShowContact stores the contact, rebuilds every
 * section of the card from it, makes the control visible and plays the open animation. Each
 * section is filled by clearing its panel and adding TextBlocks built in code, with italic
 * placeholders where a list is empty and Norwegian labels from small switch helpers. Closing from
 * the close button, the edit button or a qualifying backdrop click runs the close animation. Only
 * when the fade-out ends is the control collapsed and Closed raised, while EditRequested fires as
 * soon as the close starts.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using SyviVia.Core.Domain;

namespace SyviVia.App.Views
{
    /// <summary>
    /// Modal popup for å vise kontaktdetaljer med profilbilde og alle felter
    /// </summary>
    public partial class ContactDetailPopup : UserControl
    {
        /// <summary>
        /// Shared by all instances and set once a load succeeds; it stays null if loading failed,
        /// so photo fallbacks then show no image.
        /// </summary>
        private static BitmapImage? _defaultProfileImage;
        /// <summary>
        /// Set by ShowContact and read by EditButton_Click; nothing here clears it, so it keeps the
        /// last shown contact after the popup hides.
        /// </summary>
        private Contact? _currentContact;

        /// <summary>
        /// Raised only from the fade-out's Completed handler, after the control has been collapsed.
        /// </summary>
        public event EventHandler? Closed;
        /// <summary>
        /// Raised with the stored contact just after Hide starts the close animation, so Closed
        /// follows it later.
        /// </summary>
        public event EventHandler<Contact>? EditRequested;

        public Contact? CurrentContact => _currentContact;

        public ContactDetailPopup()
        {
            InitializeComponent();
            LoadDefaultProfileImage();
        }

        private static void LoadDefaultProfileImage()
        {
            // A loaded image is reused; a null left by an earlier failure makes the next
            // constructor try again.
            if (_defaultProfileImage != null) return;

            try
            {
                var uri = new Uri("pack://application:,,,/SyviVia.App;component/Assets/default-profile.png", UriKind.Absolute);
                _defaultProfileImage = new BitmapImage();
                _defaultProfileImage.BeginInit();
                _defaultProfileImage.UriSource = uri;
                // OnLoad reads the whole resource during EndInit, and Freeze makes the bitmap
                // immutable so the one static instance can be shared by every popup.
                _defaultProfileImage.CacheOption = BitmapCacheOption.OnLoad;
                _defaultProfileImage.EndInit();
                _defaultProfileImage.Freeze();
            }
            catch
            {
                // Any failure, such as a missing resource, leaves the field null so the photo
                // fallbacks set an empty source rather than throw.
                _defaultProfileImage = null;
            }
        }

        /// <summary>
        /// Vis popup med kontaktdata
        /// </summary>
        public void ShowContact(Contact contact)
        {
            // The contact is stored and the card filled before it becomes visible, so the open
            // animation starts on the new data.
            _currentContact = contact;
            PopulateContactData(contact);
            Visibility = Visibility.Visible;
            AnimateOpen();
        }

        /// <summary>
        /// Skjul popup med animasjon
        /// </summary>
        public void Hide()
        {
            // Returns at once; the control stays visible until the fade-out finishes.
            AnimateClose();
        }

        /// <summary>
        /// Every panel is cleared before refilling, so showing a second contact replaces the first
        /// instead of appending to it.
        /// </summary>
        private void PopulateContactData(Contact contact)
        {
            // Header
            DetailName.Text = contact.FullName;
            DetailFavorite.Visibility = contact.IsFavorite ? Visibility.Visible : Visibility.Collapsed;
            DetailCompany.Text = contact.Company ?? "";
            // A null or empty company or role collapses its text block so it takes no space in the
            // header.
            DetailCompany.Visibility = string.IsNullOrEmpty(contact.Company) ? Visibility.Collapsed : Visibility.Visible;
            DetailRole.Text = contact.Role ?? "";
            DetailRole.Visibility = string.IsNullOrEmpty(contact.Role) ? Visibility.Collapsed : Visibility.Visible;

            // Profilbilde
            LoadProfilePhoto(contact);

            // Telefoner
            PhonesPanel.Children.Clear();
            // An empty list gets one italic placeholder so the section never appears blank; emails
            // and addresses follow the same pattern.
            if (contact.Phones.Count == 0)
            {
                AddFieldValue(PhonesPanel, "Ingen telefoner registrert", isPlaceholder: true);
            }
            else
            {
                foreach (var phone in contact.Phones)
                {
                    AddFieldWithLabel(PhonesPanel, GetPhoneTypeLabel(phone.Type), phone.Number);
                }
            }

            // E-poster
            EmailsPanel.Children.Clear();
            if (contact.Emails.Count == 0)
            {
                AddFieldValue(EmailsPanel, "Ingen e-post registrert", isPlaceholder: true);
            }
            else
            {
                foreach (var email in contact.Emails)
                {
                    AddFieldWithLabel(EmailsPanel, GetEmailTypeLabel(email.Type), email.Address);
                }
            }

            // Adresser
            AddressesPanel.Children.Clear();
            if (contact.Addresses.Count == 0)
            {
                AddFieldValue(AddressesPanel, "Ingen adresser registrert", isPlaceholder: true);
            }
            else
            {
                foreach (var addr in contact.Addresses)
                {
                    var addrText = FormatAddress(addr);
                    AddFieldWithLabel(AddressesPanel, GetAddressTypeLabel(addr.Type), addrText);
                }
            }

            // Datoer
            DatesPanel.Children.Clear();
            if (contact.Birthday.HasValue)
            {
                var bday = contact.Birthday.Value;
                var age = CalculateAge(bday);
                // An age of 0, which CalculateAge also returns for years up to 1900, adds no
                // suffix.
                var ageText = age > 0 ? $" ({age} år)" : "";
                // For years of 1900 or earlier the year is left out, so only day and month are
                // shown and no age is appended.
                var bdayText = bday.Year > 1900 
                    ? bday.ToString("d. MMMM yyyy", System.Globalization.CultureInfo.GetCultureInfo("nb-NO")) + ageText
                    : bday.ToString("d. MMMM", System.Globalization.CultureInfo.GetCultureInfo("nb-NO"));
                AddFieldWithLabel(DatesPanel, "🎂 Bursdag", bdayText);

                // Neste bursdag
                var daysUntilBday = CalculateDaysUntilBirthday(bday);
                var nextBdayText = daysUntilBday == 0 ? "🎉 I DAG!" : $"{daysUntilBday} dager";
                AddFieldWithLabel(DatesPanel, "⏳ Neste bursdag", nextBdayText);
            }

            // Always added, even without a birthday; the UTC timestamp is converted to local time
            // before formatting.
            AddFieldWithLabel(DatesPanel, "Opprettet", contact.CreatedUtc.ToLocalTime().ToString("d. MMM yyyy", System.Globalization.CultureInfo.GetCultureInfo("nb-NO")));

            if (contact.LastUsedUtc.HasValue)
            {
                AddFieldWithLabel(DatesPanel, "Sist brukt", contact.LastUsedUtc.Value.ToLocalTime().ToString("d. MMM yyyy HH:mm", System.Globalization.CultureInfo.GetCultureInfo("nb-NO")));
            }

            // Tags
            TagsPanel.Items.Clear();
            // TagsPanel is filled through Items rather than Children, unlike the other panels.
            if (contact.Tags.Count == 0)
            {
                var placeholder = new TextBlock
                {
                    Text = "Ingen kategorier",
                    FontFamily = new FontFamily("Courier New"),
                    FontSize = 12,
                    Foreground = new SolidColorBrush(Color.FromRgb(139, 115, 85)),
                    FontStyle = FontStyles.Italic
                };
                TagsPanel.Items.Add(placeholder);
            }
            else
            {
                foreach (var tag in contact.Tags)
                {
                    // Each tag becomes a rounded chip; the right and bottom margins space chips
                    // apart both across and down.
                    var tagPanel = new Border
                    {
                        Background = new SolidColorBrush(Color.FromRgb(139, 69, 19)),
                        CornerRadius = new CornerRadius(4),
                        Padding = new Thickness(10, 4, 10, 4),
                        Margin = new Thickness(0, 0, 8, 8)
                    };
                    tagPanel.Child = new TextBlock
                    {
                        Text = tag,
                        FontFamily = new FontFamily("Courier New"),
                        FontSize = 12,
                        Foreground = new SolidColorBrush(Color.FromRgb(245, 230, 211))
                    };
                    TagsPanel.Items.Add(tagPanel);
                }
            }

            // Metadata
            MetadataPanel.Children.Clear();
            AddFieldWithLabel(MetadataPanel, "Status", GetStatusLabel(contact.Status));
            // Shows only the first eight characters of the ID in "N" format, followed by an
            // ellipsis.
            AddFieldWithLabel(MetadataPanel, "ID", contact.Id.ToString("N")[..8] + "...");
        }

        private void LoadProfilePhoto(Contact contact)
        {
            try
            {
                // A missing path or a file that does not exist falls back to the shared default
                // image.
                if (!string.IsNullOrEmpty(contact.PhotoPath) && System.IO.File.Exists(contact.PhotoPath))
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.UriSource = new Uri(contact.PhotoPath, UriKind.Absolute);
                    // OnLoad reads the file fully during EndInit, so the bitmap does not hold on
                    // to the file afterwards; DecodePixelWidth of 200 decodes a smaller image and
                    // keeps the aspect ratio, since no height is set.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.DecodePixelWidth = 200;
                    bitmap.EndInit();
                    bitmap.Freeze();
                    DetailPhoto.Source = bitmap;
                }
                else
                {
                    DetailPhoto.Source = _defaultProfileImage;
                }
            }
            catch
            {
                // A file that exists but cannot be decoded ends up here and also shows the default
                // image.
                DetailPhoto.Source = _defaultProfileImage;
            }
        }

        /// <summary>
        /// Adds a two-line field: a small muted label above a larger dark value that wraps, with an
        /// 8-unit gap below each field.
        /// </summary>
        private void AddFieldWithLabel(StackPanel panel, string label, string value)
        {
            var fieldPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            fieldPanel.Children.Add(new TextBlock
            {
                Text = label,
                FontFamily = new FontFamily("Courier New"),
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(139, 115, 85))
            });
            fieldPanel.Children.Add(new TextBlock
            {
                Text = value,
                FontFamily = new FontFamily("Courier New"),
                FontSize = 14,
                Foreground = new SolidColorBrush(Color.FromRgb(62, 39, 35)),
                TextWrapping = TextWrapping.Wrap
            });
            panel.Children.Add(fieldPanel);
        }

        /// <summary>
        /// Adds a single unlabelled line; every call here passes isPlaceholder as true, so it
        /// renders in italic.
        /// </summary>
        private void AddFieldValue(StackPanel panel, string value, bool isPlaceholder = false)
        {
            panel.Children.Add(new TextBlock
            {
                Text = value,
                FontFamily = new FontFamily("Courier New"),
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(139, 115, 85)),
                FontStyle = isPlaceholder ? FontStyles.Italic : FontStyles.Normal,
                Margin = new Thickness(0, 0, 0, 8)
            });
        }

        /// <summary>
        /// Joins the non-empty parts with newlines, one part per line. Postal code and city share a
        /// line: with both set it reads "code city", and with only a postal code the trailing space
        /// is trimmed. An address with every part empty gives an empty string.
        /// </summary>
        private static string FormatAddress(ContactAddress addr)
        {
            var parts = new List<string>();
            if (!string.IsNullOrEmpty(addr.Line1)) parts.Add(addr.Line1);
            if (!string.IsNullOrEmpty(addr.Line2)) parts.Add(addr.Line2);
            var cityLine = "";
            if (!string.IsNullOrEmpty(addr.PostalCode)) cityLine += addr.PostalCode + " ";
            if (!string.IsNullOrEmpty(addr.City)) cityLine += addr.City;
            if (!string.IsNullOrEmpty(cityLine)) parts.Add(cityLine.Trim());
            if (!string.IsNullOrEmpty(addr.Country)) parts.Add(addr.Country);
            return string.Join("\n", parts);
        }

        private static int CalculateAge(DateTime birthday)
        {
            // Years up to 1900 return 0, which the caller uses to omit the age.
            if (birthday.Year <= 1900) return 0;
            var today = DateTime.Today;
            var age = today.Year - birthday.Year;
            // Subtracts one if this year's birthday is still ahead. Example: a year difference of
            // 34, today the 10th and the birthday the 20th of the same month; today minus 34 years
            // falls before the birth date, so the age is 33.
            if (birthday.Date > today.AddYears(-age)) age--;
            return age;
        }

        private static int CalculateDaysUntilBirthday(DateTime birthday)
        {
            var today = DateTime.Today;
            // Clamping keeps a 29 February birthday valid in a non-leap current year by using the
            // 28th, since the DateTime constructor throws for a day beyond the month's end.
            var day = Math.Min(birthday.Day, DateTime.DaysInMonth(today.Year, birthday.Month));
            var nextBday = new DateTime(today.Year, birthday.Month, day);
            // A birthday earlier in the year moves to next year, clamped to that year's month, so
            // a 29 February birthday falls on the 29th when next year is a leap year. A birthday
            // today stays as is and gives 0, which is shown as "I DAG!". Example: today 1 March,
            // birthday 28 February, so next is 28 February next year, 364 or 365 days away.
            if (nextBday < today)
                nextBday = new DateTime(today.Year + 1, birthday.Month, Math.Min(birthday.Day, DateTime.DaysInMonth(today.Year + 1, birthday.Month)));
            // Both values are midnight dates, so Days is a whole count, from 0 up to 365.
            return (nextBday - today).Days;
        }

        /// <summary>
        /// Any value not listed maps to "Annet"; the email and address helpers below work the same
        /// way.
        /// </summary>
        private static string GetPhoneTypeLabel(PhoneType type) => type switch
        {
            PhoneType.Mobile => "Mobil",
            PhoneType.Work => "Jobb",
            PhoneType.Home => "Hjem",
            _ => "Annet"
        };

        private static string GetEmailTypeLabel(EmailType type) => type switch
        {
            EmailType.Work => "Jobb",
            EmailType.Personal => "Privat",
            _ => "Annet"
        };

        private static string GetAddressTypeLabel(AddressType type) => type switch
        {
            AddressType.Work => "Jobb",
            AddressType.Home => "Hjem",
            _ => "Annet"
        };

        /// <summary>
        /// Unlisted statuses show as "Ukjent" rather than throwing.
        /// </summary>
        private static string GetStatusLabel(ContactStatus status) => status switch
        {
            ContactStatus.Active => "Aktiv",
            ContactStatus.Paused => "Pauset",
            ContactStatus.Archived => "Arkivert",
            _ => "Ukjent"
        };

        private void AnimateOpen()
        {
            var duration = TimeSpan.FromMilliseconds(350);
            var ease = new QuadraticEase { EasingMode = EasingMode.EaseOut };

            // The fade is shorter than the 350 ms scale and slide, so the card is fully opaque
            // while it is still growing.
            var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
            PopupRoot.BeginAnimation(OpacityProperty, fadeIn);

            // The card grows from 30% size and rises from 100 units below; EaseOut makes it slow
            // down as it settles.
            var scaleXAnim = new DoubleAnimation(0.3, 1.0, duration) { EasingFunction = ease };
            var scaleYAnim = new DoubleAnimation(0.3, 1.0, duration) { EasingFunction = ease };
            var slideAnim = new DoubleAnimation(100, 0, duration) { EasingFunction = ease };

            PopupScale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleXAnim);
            PopupScale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleYAnim);
            PopupTranslate.BeginAnimation(TranslateTransform.YProperty, slideAnim);
        }

        private void AnimateClose()
        {
            var duration = TimeSpan.FromMilliseconds(250);
            var ease = new QuadraticEase { EasingMode = EasingMode.EaseIn };

            // Mirrors the open animation with EaseIn, so the card speeds up as it shrinks and
            // drops away.
            var scaleXAnim = new DoubleAnimation(1.0, 0.3, duration) { EasingFunction = ease };
            var scaleYAnim = new DoubleAnimation(1.0, 0.3, duration) { EasingFunction = ease };
            var slideAnim = new DoubleAnimation(0, 100, duration) { EasingFunction = ease };
            var fadeOut = new DoubleAnimation(1, 0, duration);
            // Collapsing waits until the fade ends so the close animation stays visible, and
            // Closed is raised only after that.
            fadeOut.Completed += (s, e) =>
            {
                Visibility = Visibility.Collapsed;
                Closed?.Invoke(this, EventArgs.Empty);
            };

            PopupScale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleXAnim);
            PopupScale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleYAnim);
            PopupTranslate.BeginAnimation(TranslateTransform.YProperty, slideAnim);
            // All four animations last 250 ms, so the fade-out's completion marks the end of the
            // whole close.
            PopupRoot.BeginAnimation(OpacityProperty, fadeOut);
        }

        // Event Handlers
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // The close button goes through the same animated Hide as backdrop clicks.
            Hide();
        }

        private void EditButton_Click(object sender, RoutedEventArgs e)
        {
            // With no contact shown yet, the click does nothing.
            if (_currentContact != null)
            {
                Hide();
                // Raised right after the close animation starts, not after it ends.
                EditRequested?.Invoke(this, _currentContact);
            }
        }

        private void Background_Click(object sender, MouseButtonEventArgs e)
        {
            // Only presses whose source is the root element itself close the popup; presses from
            // elements inside it report a different source.
            if (e.Source == PopupRoot)
            {
                Hide();
            }
        }

        private void Card_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the press handled stops it from bubbling further to handlers on ancestor
            // elements.
            e.Handled = true;
        }
    }
}
