/*
 * Shows one contact as a two-sided WPF card. The front holds the name, company and role, status,
 * favorite marker, a recency badge, the first phone and email, and tags. The back lists every
 * phone, email and address plus timestamps. BindContact stores the contact, and UpdateDisplay
 * fills both sides at once, so flipping only toggles visibility. User actions never change the
 * contact themselves; they raise FavoriteChanged, EditRequested or DeleteRequested for the host to
 * handle. Some output depends on App.Settings read at render time, so a settings change shows only
 * after the next BindContact or ConfigureIndicators call.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SyviVia.Core.Domain;

namespace SyviVia.App.Views
{
    /// <summary>
    /// Interaction logic for ContactCard.xaml
    /// </summary>
    public partial class ContactCard : UserControl
    {
        /// <summary>
        /// Stays null until BindContact runs, and every render and click method returns early while
        /// it is null.
        /// </summary>
        private Contact? _contact;
        private bool _showingFront = true;
        /// <summary>
        /// Inclusive upper bound, in days, for showing the recency badge; ConfigureIndicators sets
        /// it.
        /// </summary>
        private int _lastUsedThresholdDays = 7;
        private bool _showLastUsedIndicator = true;
        private bool _showFavoriteClip = true;

        /// <summary>
        /// The event args carry the requested new state; the card does not apply it to the contact.
        /// </summary>
        public event EventHandler<FavoriteChangedEventArgs>? FavoriteChanged;
        public event EventHandler? EditRequested;
        public event EventHandler? DeleteRequested;

        public ContactCard()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Replaces the contact and re-renders both sides but leaves _showingFront alone, so a card
        /// showing its back keeps showing its back after a rebind.
        /// </summary>
        public void BindContact(Contact contact)
        {
            _contact = contact;
            UpdateDisplay();
        }

        /// <summary>
        /// Calling this with no arguments restores the defaults. Before any contact is bound, the
        /// flags are only stored and take effect on the first BindContact.
        /// </summary>
        public void ConfigureIndicators(bool showLastUsedIndicator = true, int lastUsedThresholdDays = 7, bool showFavoriteClip = true)
        {
            _showLastUsedIndicator = showLastUsedIndicator;
            _lastUsedThresholdDays = lastUsedThresholdDays;
            _showFavoriteClip = showFavoriteClip;
            if (_contact != null)
                UpdateDisplay();
        }

        public void SetSide(string side)
        {
            // The comparison ignores case, so "FRONT" selects the front, while "back" or any other
            // string selects the back.
            _showingFront = side.ToLowerInvariant() == "front";
            UpdateVisibility();
        }

        public void Flip()
        {
            _showingFront = !_showingFront;
            UpdateVisibility();
        }

        private void UpdateVisibility()
        {
            // Both sides switch instantly by visibility. Exactly one side is visible at a time; both
            // borders share the same Grid cell and would overlap otherwise.
            FrontSide.Visibility = _showingFront ? Visibility.Visible : Visibility.Collapsed;
            BackSide.Visibility = _showingFront ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Rebuilds every element on both sides from _contact, so it can be called again after the
        /// contact or settings change.
        /// </summary>
        private void UpdateDisplay()
        {
            if (_contact == null)
                return;

            // Front side
            FullNameText.Text = _contact.FullName;
            BackFullNameText.Text = _contact.FullName;

            // Company / Role
            var companyRoleParts = new List<string>();
            // Blank parts are skipped and the rest are joined with a bullet, so Company "Sales"
            // plus an empty Role gives "Sales", and both filled gives "Sales • Manager".
            if (!string.IsNullOrWhiteSpace(_contact.Company))
                companyRoleParts.Add(_contact.Company);
            if (!string.IsNullOrWhiteSpace(_contact.Role))
                companyRoleParts.Add(_contact.Role);

            if (companyRoleParts.Count > 0)
            {
                CompanyRoleText.Text = string.Join(" • ", companyRoleParts);
                CompanyRoleText.Visibility = Visibility.Visible;
            }
            else
            {
                CompanyRoleText.Visibility = Visibility.Collapsed;
            }

            // Status indicator
            UpdateStatusDisplay();

            // Favorite
            UpdateFavoriteDisplay();

            // Last used indicator
            UpdateLastUsedIndicator();

            // Primary phone
            if (_contact.Phones.Count > 0)
            {
                // The first list entry counts as primary, so the list order decides what the front
                // shows.
                PrimaryPhoneText.Text = _contact.Phones[0].Number;
                PrimaryPhonePanel.Visibility = Visibility.Visible;
            }
            else
            {
                PrimaryPhonePanel.Visibility = Visibility.Collapsed;
            }

            // Primary email
            if (_contact.Emails.Count > 0)
            {
                PrimaryEmailText.Text = _contact.Emails[0].Address;
                PrimaryEmailPanel.Visibility = Visibility.Visible;
            }
            else
            {
                PrimaryEmailPanel.Visibility = Visibility.Collapsed;
            }

            // Tags
            TagsContainer.ItemsSource = _contact.Tags;

            // Last used
            if (App.Settings.Ui.List.ShowLastUsed && _contact.LastUsedUtc.HasValue)
            {
                LastUsedText.Text = $"Sist brukt: {FormatDateTime(_contact.LastUsedUtc.Value)}";
                LastUsedText.Visibility = Visibility.Visible;
            }
            else
            {
                LastUsedText.Visibility = Visibility.Collapsed;
            }

            // Back side - All phones
            AllPhonesContainer.Items.Clear();
            foreach (var phone in _contact.Phones)
            {
                AllPhonesContainer.Items.Add(CreateDetailItem($"{phone.Type}: {phone.Number}"));
            }
            if (_contact.Phones.Count == 0)
            {
                // A placeholder row keeps the back-side section from looking empty when there are
                // no phones.
                AllPhonesContainer.Items.Add(CreateDetailItem("Ingen telefoner"));
            }

            // Back side - All emails
            AllEmailsContainer.Items.Clear();
            foreach (var email in _contact.Emails)
            {
                AllEmailsContainer.Items.Add(CreateDetailItem($"{email.Type}: {email.Address}"));
            }
            if (_contact.Emails.Count == 0)
            {
                AllEmailsContainer.Items.Add(CreateDetailItem("Ingen e-postadresser"));
            }

            // Back side - All addresses
            AllAddressesContainer.Items.Clear();
            foreach (var address in _contact.Addresses)
            {
                // Builds, for example, "Home: Main St 1, Apt 2, 0150 Oslo, Norway"; Line2 and its
                // comma appear only when Line2 has text, and the other parts are inserted as they
                // are.
                string line = $"{address.Type}: {address.Line1}";
                if (!string.IsNullOrWhiteSpace(address.Line2))
                {
                    line += $", {address.Line2}";
                }
                line += $", {address.PostalCode} {address.City}, {address.Country}";
                AllAddressesContainer.Items.Add(CreateDetailItem(line));
            }
            if (_contact.Addresses.Count == 0)
            {
                AllAddressesContainer.Items.Add(CreateDetailItem("Ingen adresser"));
            }

            // Metadata
            MetadataCreatedText.Text = $"Opprettet: {FormatDateTime(_contact.CreatedUtc)}";
            MetadataUpdatedText.Text = $"Oppdatert: {FormatDateTime(_contact.UpdatedUtc)}";
            if (_contact.LastUsedUtc.HasValue)
            {
                MetadataLastUsedText.Text = $"Sist brukt: {FormatDateTime(_contact.LastUsedUtc.Value)}";
            }
            else
            {
                // A contact that has never been used shows "Aldri" instead of a date.
                MetadataLastUsedText.Text = "Sist brukt: Aldri";
            }
        }

        private void UpdateStatusDisplay()
        {
            if (_contact == null)
                return;

            // No default case exists, so a status outside these three leaves the previous fill and
            // text in place.
            switch (_contact.Status)
            {
                case ContactStatus.Active:
                    StatusIndicator.Fill = new SolidColorBrush(Color.FromRgb(0x4C, 0xAF, 0x50));
                    StatusText.Text = "Aktiv";
                    break;

                case ContactStatus.Paused:
                    StatusIndicator.Fill = new SolidColorBrush(Color.FromRgb(0xFF, 0x98, 0x00));
                    StatusText.Text = "Pauset";
                    break;

                case ContactStatus.Archived:
                    StatusIndicator.Fill = new SolidColorBrush(Color.FromRgb(0x75, 0x75, 0x75));
                    StatusText.Text = "Arkivert";
                    break;
            }
        }

        private void UpdateFavoriteDisplay()
        {
            if (_contact == null)
                return;

            // Two gates apply in order. The per-card flag from ConfigureIndicators comes first,
            // then the global clip style, where "none" hides the button.
            if (!_showFavoriteClip)
            {
                FavoriteButton.Visibility = Visibility.Collapsed;
                return;
            }

            string style = App.Settings.Ui.ClipFavorite.Style;
            if (style == "none")
            {
                FavoriteButton.Visibility = Visibility.Collapsed;
                return;
            }

            FavoriteButton.Visibility = Visibility.Visible;

            if (_contact.IsFavorite)
            {
                FavoriteIcon.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0xD7, 0x00));
                // Any style other than "star" uses the paperclip for both states, so only the gold
                // or gray color shows whether the contact is a favorite.
                FavoriteIcon.Text = style == "star" ? "⭐" : "📎";
            }
            else
            {
                FavoriteIcon.Foreground = new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x88));
                FavoriteIcon.Text = style == "star" ? "☆" : "📎";
            }
        }

        private void UpdateLastUsedIndicator()
        {
            if (_contact == null)
            {
                LastUsedIndicator.Visibility = Visibility.Collapsed;
                return;
            }

            if (!_showLastUsedIndicator || !_contact.LastUsedUtc.HasValue)
            {
                LastUsedIndicator.Visibility = Visibility.Collapsed;
                return;
            }

            // TotalDays is fractional, so 36 hours gives 1.5 days. A timestamp in the future gives
            // a negative value, which falls into the green tier.
            var daysSinceLastUse = (DateTime.UtcNow - _contact.LastUsedUtc.Value).TotalDays;

            // With the default threshold of 7, a value of 7.0 days shows the badge and 7.01 hides
            // it.
            if (daysSinceLastUse <= _lastUsedThresholdDays)
            {
                LastUsedIndicator.Visibility = Visibility.Visible;

                // Set color based on recency
                // Recent (within 1 day) = green
                // Within 3 days = orange
                // Older = gray
                if (daysSinceLastUse <= 1)
                {
                    LastUsedIndicatorText.Foreground = new SolidColorBrush(Color.FromRgb(0x4C, 0xAF, 0x50));
                    LastUsedIndicator.ToolTip = "Brukt i dag";
                }
                else if (daysSinceLastUse <= 3)
                {
                    LastUsedIndicatorText.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x98, 0x00));
                    // The cast truncates, so 2.9 days reads as 2; 1.5 days lands here and reads as
                    // 1.
                    LastUsedIndicator.ToolTip = $"Brukt for {(int)daysSinceLastUse} dager siden";
                }
                else
                {
                    LastUsedIndicatorText.Foreground = new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x88));
                    LastUsedIndicator.ToolTip = $"Brukt for {(int)daysSinceLastUse} dager siden";
                }
            }
            else
            {
                LastUsedIndicator.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Gives every back-side detail row the same light-gray, 12-point style with a small bottom
        /// gap.
        /// </summary>
        private static TextBlock CreateDetailItem(string text)
        {
            return new TextBlock
            {
                Text = text,
                Foreground = new SolidColorBrush(Color.FromRgb(0xCC, 0xCC, 0xCC)),
                FontSize = 12,
                Margin = new System.Windows.Thickness(0, 0, 0, 2)
            };
        }

        private static string FormatDateTime(System.DateTime dt)
        {
            // Stored times are converted to local time; a DateTime of Unspecified kind is treated
            // as UTC. The month name follows the current culture.
            return dt.ToLocalTime().ToString("d. MMM yyyy HH:mm");
        }

        private void FlipToBack_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Unlike Flip, the button handlers set the side directly, so a repeated click keeps
            // the same side instead of toggling.
            _showingFront = false;
            UpdateVisibility();
        }

        private void FlipToFront_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            _showingFront = true;
            UpdateVisibility();
        }

        private void FavoriteButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_contact == null)
                return;

            // Only the inverted value is computed and sent. The card keeps its current icon until
            // the host updates the contact and rebinds.
            bool newFavoriteState = !_contact.IsFavorite;
            FavoriteChanged?.Invoke(this, new FavoriteChangedEventArgs(_contact.Id, newFavoriteState));
        }

        private void EditButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // There is no payload, so listeners find the card, and through it the contact, from
            // the sender.
            EditRequested?.Invoke(this, EventArgs.Empty);
        }

        private void DeleteButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            DeleteRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Read-only after construction; it pairs the contact's Id with the favorite state the user
    /// asked for.
    /// </summary>
    public class FavoriteChangedEventArgs : EventArgs
    {
        public Guid ContactId { get; }
        public bool IsFavorite { get; }

        public FavoriteChangedEventArgs(Guid contactId, bool isFavorite)
        {
            ContactId = contactId;
            IsFavorite = isFavorite;
        }
    }
}
