/*
 * _contacts holds every contact read from the repository, and ApplyFilter narrows it by the
 * FilterState and the search box into what the rolodex shows. The rolodex then raises
 * ContactSelected, which sets _selected and binds the card. Each action that writes to storage
 * ends by rereading all contacts through LoadContactsAsync. Favourite changes and edits pass the
 * changed contact's id so that it is selected again. The AI buttons all go through RunAIAsync,
 * which works on _selected and writes its answer or error to AIOutput.
 */
using System.Windows;
using System.Windows.Controls;
using SyviVia.App.VisualEffects;
using SyviVia.Core.Contracts;
using SyviVia.Core.Domain;
using SyviVia.Core.Filters;
using SyviVia.Core.UseCases;

namespace SyviVia.App.Views;

/// <summary>
/// The program's main window: the rolodex of contacts with search and filters, the selected
/// contact's card, its details popup and AI help.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Holds the search prefix and whether a filter is active; SearchBox_TextChanged sets both
    /// before asking it to highlight the card.
    /// </summary>
    private readonly PrefixHighlightHook _highlightHook;
    /// <summary>
    /// Every contact from the last load, unfiltered; CountText compares the visible count against
    /// it.
    /// </summary>
    private List<Contact> _contacts = new();
    /// <summary>
    /// Replaced as a whole by each FilterChanged event rather than edited in place.
    /// </summary>
    private FilterState _filter = new();
    /// <summary>
    /// The contact shown on the card, or null when the wheel is empty; the AI, edit and delete
    /// actions all work on it.
    /// </summary>
    private Contact? _selected;

    public MainWindow()
    {
        InitializeComponent();

        // The highlight settings are passed as a lambda, so the hook can read them when it runs
        // rather than only once here.
        _highlightHook = new PrefixHighlightHook(App.VisualEffects.Highlight, () => App.Settings.Ui.Effects.Highlight);

        var rolodex = App.Settings.Ui.Rolodex;
        Card.ConfigureIndicators(rolodex.LastUsed.ShowIndicatorOnRing, showFavoriteClip: rolodex.Favorites.ShowClipOnRing);
        Card.SetSide(App.Settings.Ui.Card.DefaultSide);
        Card.FavoriteChanged += Card_FavoriteChanged;
        // An edit from the card uses whatever _selected is at the moment of the click.
        Card.EditRequested += async (_, _) => await EditAsync(_selected);
        Card.DeleteRequested += Card_DeleteRequested;

        Rolodex.ContactSelected += Rolodex_ContactSelected;
        Rolodex.ContactDoubleClicked += Rolodex_ContactDoubleClicked;
        DetailPopup.EditRequested += async (_, contact) => await EditAsync(contact);
        Filters.FilterChanged += (_, filter) =>
        {
            _filter = filter;
            ApplyFilter();
        };

        // The first load starts on Loaded; until then _contacts is empty and the wheel shows
        // nothing.
        Loaded += async (_, _) => await LoadContactsAsync();
        // The rolodex holds a static rendering handler until it is disposed.
        Closed += (_, _) => Rolodex.Dispose();
    }

    /// <summary>
    /// Reads all contacts, favourites first when the settings say so, and shows them through the
    /// current search and filters; selectId, when on the wheel, is selected again.
    /// </summary>
    private async Task LoadContactsAsync(Guid? selectId = null)
    {
        // A skip of 0 and a take of int.MaxValue read every contact in one page.
        var result = await new ListContactsUseCase(App.ContactRepository)
            .ExecuteAsync(0, int.MaxValue, App.Settings.Ui.List.SortFavoritesFirst);
        _contacts = result.Contacts;

        // Tags that differ only in case are offered once, for example "Kunde" and "kunde" become
        // whichever the contacts list first.
        var tags = _contacts.SelectMany(c => c.Tags).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(t => t).ToList();
        // Filters gets the tag list again on every load, so tags added or removed by an edit
        // appear.
        Filters.Initialize(tags, () => App.Settings.Filters);

        ApplyFilter();
        // With no selectId, or when that contact is filtered out, the first card chosen by
        // SetContacts stays selected.
        var reselect = _contacts.FirstOrDefault(c => c.Id == selectId);
        if (reselect != null) Rolodex.NavigateTo(reselect);
    }

    private void ApplyFilter()
    {
        // An empty box matches every name, since Contains with an empty string is true; otherwise
        // the text may match anywhere in FullName, with case ignored.
        var prefix = SearchBox.Text.Trim();
        var visible = _contacts
            .Where(c => _filter.Matches(c) && c.FullName.Contains(prefix, StringComparison.OrdinalIgnoreCase))
            .ToList();

        Rolodex.SetContacts(visible);
        // For example, 3 of 40 contacts passing gives "3 av 40".
        CountText.Text = $"{visible.Count} av {_contacts.Count}";
        // SetContacts selects the first card and raises ContactSelected; an empty wheel selects
        // nothing, so the card is cleared here.
        if (visible.Count == 0) ShowSelected(null);
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The hook gets the prefix and the filter state before ApplyFilter rebinds the card, and
        // the highlight runs afterwards on the card as it is then bound.
        _highlightHook.SetPrefix(SearchBox.Text.Trim());
        _highlightHook.SetHasActiveFilter(_filter.HasActiveFilters);
        ApplyFilter();
        _highlightHook.HighlightMatchAsync(Card);
    }

    private void Rolodex_ContactSelected(object? sender, Contact contact)
    {
        App.VisualEffects.Sound.PlayBrowseSound();
        ShowSelected(contact);
    }

    private void ShowSelected(Contact? contact)
    {
        _selected = contact;
        // The AI panel is usable only while a contact is shown.
        AIPanel.IsEnabled = contact != null;
        // Old AI output is cleared so it never appears under another contact.
        AIOutput.Text = "";
        Card.Visibility = contact == null ? Visibility.Collapsed : Visibility.Visible;
        if (contact == null) return;

        Card.BindContact(contact);
        App.VisualEffects.Preview.ApplyPaperEdgeShadow(Card);
        // The fade is not awaited, so selection returns at once while the card fades from 0 to 1.
        _ = App.VisualEffects.Animation.RunFadeAsync(Card, 0, 1);
    }

    private async void Rolodex_ContactDoubleClicked(object? sender, Contact contact)
    {
        // A double click does more than select: the result replaces the cached contact and fills
        // the details popup.
        var result = await new OpenContactUseCase(App.ContactRepository).ExecuteAsync(contact.Id);
        if (!result.Success || result.Contact == null)
        {
            MessageBox.Show(result.Error ?? "Kunne ikke åpne kontakten.", "Feil", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // The opened copy carries the new last-used time.
        _contacts[_contacts.FindIndex(c => c.Id == contact.Id)] = result.Contact;
        // The card is rebound directly without ApplyFilter, so a last-used filter takes the new
        // time into account only after the next load.
        _selected = result.Contact;
        Card.BindContact(result.Contact);
        DetailPopup.ShowContact(result.Contact);
    }

    private async void Card_FavoriteChanged(object? sender, FavoriteChangedEventArgs e)
    {
        // The card reports the wanted state, and the list is reread only after storage accepts it.
        var result = await new ToggleFavoriteUseCase(App.ContactRepository).ExecuteAsync(e.ContactId, e.IsFavorite);
        if (!result.Success)
        {
            MessageBox.Show(result.Error, "Feil", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // Passing the id keeps the same contact selected even when favourites-first sorting moves
        // it.
        await LoadContactsAsync(e.ContactId);
    }

    private async void Card_DeleteRequested(object? sender, EventArgs e)
    {
        if (_selected == null) return;

        var confirm = MessageBox.Show(
            $"Er du sikker på at du vil slette kontakten '{_selected.FullName}'?",
            "Bekreft sletting",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes) return;

        var result = await new DeleteContactUseCase(App.ContactRepository).ExecuteAsync(_selected.Id);
        if (!result.Success)
        {
            MessageBox.Show(result.Error ?? "Kunne ikke slette kontakten.", "Feil", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // No id is passed because the contact is gone, so SetContacts picks the first card.
        await LoadContactsAsync();
    }

    private async Task EditAsync(Contact? contact)
    {
        if (contact == null) return;
        // Only a true dialog result triggers a reload; any other result leaves the list as it was.
        if (new ContactWindow(contact) { Owner = this }.ShowDialog() == true)
            await LoadContactsAsync(contact.Id);
    }

    private async void NewContactButton_Click(object sender, RoutedEventArgs e)
    {
        if (new ContactWindow { Owner = this }.ShowDialog() == true)
            await LoadContactsAsync();
    }

    private async void ImportButton_Click(object sender, RoutedEventArgs e)
    {
        // The wizard may be closed from its title bar after the import, so reload however it closes.
        new ImportWizardWindow { Owner = this }.ShowDialog();
        await LoadContactsAsync();
    }

    private void AboutButton_Click(object sender, RoutedEventArgs e)
    {
        new AboutWindow { Owner = this }.ShowDialog();
    }

    // ── AI ────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Requests and responses are written to the audit log only while AI auditing is on.
    /// </summary>
    private static IAuditRepository? AuditRepository => App.Settings.AI.Audit.Enabled ? App.AuditRepository : null;

    private async void SummarizeButton_Click(object sender, RoutedEventArgs e) =>
        await RunAIAsync(c => new SummarizeContactUseCase(App.AIProvider, AuditRepository).ExecuteAsync(c));

    private async void StatusButton_Click(object sender, RoutedEventArgs e) =>
        await RunAIAsync(c => new ContactStatusUseCase(App.AIProvider, AuditRepository).ExecuteAsync(c));

    private async void NextActionButton_Click(object sender, RoutedEventArgs e) =>
        await RunAIAsync(c => new NextActionUseCase(App.AIProvider, AuditRepository).ExecuteAsync(c));

    private async void MessageButton_Click(object sender, RoutedEventArgs e)
    {
        // Each box needs a selected item whose Tag holds the enum value. These casts run before
        // RunAIAsync, so its catch does not cover them.
        var type = (MessageType)((ComboBoxItem)MessageTypeBox.SelectedItem).Tag;
        var tone = (MessageTone)((ComboBoxItem)MessageToneBox.SelectedItem).Tag;
        await RunAIAsync(c => new GenerateMessageUseCase(App.AIProvider, AuditRepository).ExecuteAsync(c, type, tone));
    }

    private async void SimilarButton_Click(object sender, RoutedEventArgs e) =>
        await RunAIAsync(async c =>
        {
            var result = await new FindSimilarContactsUseCase(App.ContactRepository, AuditRepository).ExecuteAsync(c);
            // Each match becomes one line, such as "Name (score): reason, reason".
            var lines = result.Matches.Select(m => $"{m.Contact.FullName} ({m.Score}): {string.Join(", ", m.Reasons)}");
            // The result is wrapped as an AIUseCaseResult so that RunAIAsync shows it like any AI
            // answer. This use case gets the contact repository rather than the AI provider.
            return new AIUseCaseResult
            {
                Success = result.Success,
                Content = result.Matches.Count == 0 ? "Ingen lignende kontakter funnet." : string.Join("\n", lines),
                Error = result.Error
            };
        });

    /// <summary>
    /// Runs one AI use case for the selected contact and shows its text, or its error.
    /// </summary>
    private async Task RunAIAsync(Func<Contact, Task<AIUseCaseResult>> run)
    {
        // Without a selected contact the AI buttons do nothing.
        if (_selected == null) return;

        // Shown while the request runs; every path below replaces it.
        AIOutput.Text = "Arbeider...";
        try
        {
            // The contact is read at the click, and the answer is written to AIOutput whenever it
            // arrives.
            var result = await run(_selected);
            AIOutput.Text = result.Success ? result.Content : $"Feil: {result.Error}";
        }
        catch (Exception ex)
        {
            // Exceptions from a use case are logged and shown, while failures reported in the
            // result are shown but not logged.
            App.Logger.Error("AI-forespørsel feilet", ex);
            AIOutput.Text = $"Feil: {ex.Message}";
        }
    }
}
