/*
 * A five-step window imports contacts from a vCard or CSV file: choose a file, map CSV columns
 * (CSV only), preview the contacts, decide on each possible duplicate, then show the result.
 * `_currentStep` drives everything. `OnNext`, `OnBack` and `OnImport` do that step's work, change
 * the step, and then call `UpdateStepUI` to redraw panels, indicators and buttons.
 * `LoadPreviewAsync` builds the shared `_session` from `_selectedFilePath`, and for CSV it uses
 * the mapping read back from the combo boxes built in step 2. `LoadDuplicates`, `OnImport` and
 * `ExecuteImportAsync` all read that same session. That session is finally handed to
 * `ImportUseCases.ApplyImportAsync`.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using SyviVia.Core.Contracts;
using SyviVia.Core.Domain;
using SyviVia.Integrations.Import;
using MatchType = SyviVia.Integrations.Import.MatchType;

namespace SyviVia.App.Views;

/// <summary>
/// Guided import wizard for importing contacts from vCard or CSV files.
/// </summary>
public partial class ImportWizardWindow : Window
{
    /// <summary>
    /// Runs from 1 to 5. It starts at 1 and is changed only by `OnNext`, `OnBack` and `OnImport`,
    /// each of which calls `UpdateStepUI` afterwards.
    /// </summary>
    private int _currentStep = 1;
    private string? _selectedFilePath;
    /// <summary>
    /// Set by `LoadPreviewAsync` and read by the later steps. It stays null until a preview load
    /// returns without throwing.
    /// </summary>
    private ImportSession? _session;
    private readonly ImportUseCases _importUseCases;
    /// <summary>
    /// Pairs each `MappingFields` property with the combo box built for it. `FillMappingList` fills
    /// this list and `BuildMapping` reads it back.
    /// </summary>
    private readonly List<(PropertyInfo Property, ComboBox Box)> _mappingBoxes = new();

    /// <summary>
    /// The contact fields offered in step 2, each with the CsvFieldMapping property it sets.
    /// </summary>
    private static readonly (string Label, PropertyInfo Property)[] MappingFields = new[]
    {
        ("Fullt navn", nameof(CsvFieldMapping.FullNameColumn)), ("Fornavn", nameof(CsvFieldMapping.FirstNameColumn)),
        ("Etternavn", nameof(CsvFieldMapping.LastNameColumn)), ("Firma", nameof(CsvFieldMapping.CompanyColumn)),
        ("Stilling", nameof(CsvFieldMapping.RoleColumn)), ("E-post", nameof(CsvFieldMapping.EmailColumn)),
        ("E-post jobb", nameof(CsvFieldMapping.WorkEmailColumn)), ("Telefon", nameof(CsvFieldMapping.PhoneColumn)),
        ("Mobil", nameof(CsvFieldMapping.MobilePhoneColumn)), ("Telefon jobb", nameof(CsvFieldMapping.WorkPhoneColumn)),
        ("Adresse", nameof(CsvFieldMapping.AddressColumn)), ("Poststed", nameof(CsvFieldMapping.CityColumn)),
        ("Postnummer", nameof(CsvFieldMapping.PostalCodeColumn)), ("Land", nameof(CsvFieldMapping.CountryColumn)),
        ("Tagger", nameof(CsvFieldMapping.TagsColumn))
    }.Select(f => (f.Item1, typeof(CsvFieldMapping).GetProperty(f.Item2)!)).ToArray();
    
    /// <summary>
    /// Bound to `PreviewList` in the constructor, so clearing or adding items here updates the step
    /// 3 list directly.
    /// </summary>
    public ObservableCollection<ContactPreviewItem> PreviewItems { get; } = new();
    /// <summary>
    /// Bound to `DuplicateList`, so each row's chosen action is written back to its `DuplicateItem`
    /// for `OnImport` and `UpdateImportButtonState` to read.
    /// </summary>
    public ObservableCollection<DuplicateItem> DuplicateItems { get; } = new();
    
    public ImportWizardWindow()
    {
        InitializeComponent();
        
        var sources = new IContactImportSource[]
        {
            new VCardImportSource(),
            new CsvImportSource()
        };
        // Both import sources and the application's shared contact repository go to one
        // `ImportUseCases`, and `ImportSettings` are left at their defaults.
        _importUseCases = new ImportUseCases(sources, App.ContactRepository, new ImportSettings());
        
        PreviewList.ItemsSource = PreviewItems;
        DuplicateList.ItemsSource = DuplicateItems;
    }
    
    /// <summary>
    /// Redraws the window for `_currentStep`. Step 1 shows Next and Cancel; steps 2 and 3 add Back;
    /// step 4 shows Back, Import and Cancel; step 5 shows only Close.
    /// </summary>
    private void UpdateStepUI()
    {
        // Hide all content
        Step1Content.Visibility = Visibility.Collapsed;
        Step2Content.Visibility = Visibility.Collapsed;
        Step3Content.Visibility = Visibility.Collapsed;
        Step4Content.Visibility = Visibility.Collapsed;
        Step5Content.Visibility = Visibility.Collapsed;
        
        // Update step indicators
        UpdateStepIndicator(Step1Indicator, _currentStep >= 1);
        UpdateStepIndicator(Step2Indicator, _currentStep >= 2);
        UpdateStepIndicator(Step3Indicator, _currentStep >= 3);
        UpdateStepIndicator(Step4Indicator, _currentStep >= 4);
        UpdateStepIndicator(Step5Indicator, _currentStep >= 5);
        
        // Update navigation buttons
        BackButton.Visibility = _currentStep > 1 && _currentStep < 5 ? Visibility.Visible : Visibility.Collapsed;
        NextButton.Visibility = _currentStep < 4 ? Visibility.Visible : Visibility.Collapsed;
        ImportButton.Visibility = _currentStep == 4 ? Visibility.Visible : Visibility.Collapsed;
        CloseButton.Visibility = _currentStep == 5 ? Visibility.Visible : Visibility.Collapsed;
        CancelButton.Visibility = _currentStep < 5 ? Visibility.Visible : Visibility.Collapsed;
        
        // Show appropriate content and update title/description
        switch (_currentStep)
        {
            case 1:
                Step1Content.Visibility = Visibility.Visible;
                StepTitle.Text = "Velg fil";
                StepDescription.Text = "Velg en vCard (.vcf) eller CSV-fil for å importere kontakter.";
                // Next is enabled only once `SelectFile` has stored a path, so step 1 cannot move
                // on without a file.
                NextButton.IsEnabled = !string.IsNullOrEmpty(_selectedFilePath);
                break;
                
            case 2:
                Step2Content.Visibility = Visibility.Visible;
                StepTitle.Text = "Kartlegg felter";
                StepDescription.Text = "Velg hvilke kolonner som tilsvarer hvilke kontaktfelter.";
                NextButton.IsEnabled = true;
                break;
                
            case 3:
                Step3Content.Visibility = Visibility.Visible;
                StepTitle.Text = "Forhåndsvis";
                StepDescription.Text = "Gjennomgå kontaktene som vil bli importert.";
                // With a null session both comparisons are false, so Next stays disabled after a
                // failed load. A session with zero unique contacts and zero duplicates also
                // disables it.
                NextButton.IsEnabled = _session?.UniqueContacts.Count > 0 || _session?.Duplicates.Count > 0;
                break;
                
            case 4:
                Step4Content.Visibility = Visibility.Visible;
                StepTitle.Text = "Håndter duplikater";
                StepDescription.Text = "Velg handling for kontakter som kan være duplikater.";
                UpdateImportButtonState();
                break;
                
            case 5:
                Step5Content.Visibility = Visibility.Visible;
                StepTitle.Text = "Fullført";
                StepDescription.Text = "Importen er fullført.";
                break;
        }
    }
    
    /// <summary>
    /// Gives every step up to and including the current one the active colour, and the later steps
    /// the inactive colour. For example, step 3 lights indicators 1 to 3.
    /// </summary>
    private void UpdateStepIndicator(System.Windows.Controls.Border indicator, bool active)
    {
        indicator.Background = active 
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 120, 212))
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(68, 68, 68));
    }
    
    private void UpdateImportButtonState()
    {
        // All duplicates must have an action selected
        var allDecided = DuplicateItems.All(d => d.SelectedAction != DuplicateAction.NotDecided);
        // Every duplicate needs an action other than NotDecided before import can start. An empty
        // list counts as decided.
        ImportButton.IsEnabled = allDecided || DuplicateItems.Count == 0;
    }
    
    #region File Drop Zone
    
    /// <summary>
    /// The Copy effect is offered only for file-drop data; other drag data keeps the effect it
    /// arrived with.
    /// </summary>
    private void OnFileDragEnter(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            e.Effects = DragDropEffects.Copy;
        }
    }
    
    private void OnFileDragLeave(object sender, DragEventArgs e)
    {
    }
    
    private void OnFileDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            // Only the first dropped file is used; any other dropped files are ignored.
            var files = (string[])e.Data.GetData(DataFormats.FileDrop)!;
            if (files.Length > 0)
            {
                SelectFile(files[0]);
            }
        }
    }
    
    private void OnSelectFile(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Kontaktfiler|*.vcf;*.csv|vCard-filer (*.vcf)|*.vcf|CSV-filer (*.csv)|*.csv",
            Title = "Velg fil for import"
        };
        
        // `ShowDialog` returns a nullable bool, and comparing with true treats both cancel (false)
        // and null as "no file".
        if (dialog.ShowDialog() == true)
        {
            SelectFile(dialog.FileName);
        }
    }
    
    /// <summary>
    /// The file type is judged only by its extension, compared without case. A `.VCF` file passes,
    /// while a `.txt` file is refused and leaves any earlier selection untouched.
    /// </summary>
    private void SelectFile(string filePath)
    {
        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        if (ext != ".vcf" && ext != ".csv")
        {
            MessageBox.Show("Filtypen støttes ikke. Velg en .vcf eller .csv fil.", 
                "Ugyldig filtype", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        
        _selectedFilePath = filePath;
        NextButton.IsEnabled = true;
        // This shows the chosen file name in place of the step description, until `UpdateStepUI`
        // next redraws the step and puts the description back.
        StepDescription.Text = $"Valgt: {Path.GetFileName(filePath)}";
    }
    
    #endregion
    
    #region Navigation
    
    private async void OnNext(object sender, RoutedEventArgs e)
    {
        switch (_currentStep)
        {
            case 1:
                // Determine if we need column mapping (CSV only)
                var ext = Path.GetExtension(_selectedFilePath)?.ToLowerInvariant();
                if (ext == ".csv")
                {
                    // A header that cannot be read shows an error and returns before the step
                    // changes, so the wizard stays on step 1.
                    if (!FillMappingList()) return;
                    _currentStep = 2;
                }
                else
                {
                    // The step advances to 3 even when loading fails. In that case step 3's Next
                    // stays disabled because the session is null or empty.
                    await LoadPreviewAsync();
                    _currentStep = 3;
                }
                break;
                
            case 2:
                await LoadPreviewAsync();
                _currentStep = 3;
                break;
                
            case 3:
                // Step 4 is shown only when the preview found possible duplicates; otherwise the
                // import runs straight away and the wizard jumps to step 5.
                if (_session?.Duplicates.Count > 0)
                {
                    LoadDuplicates();
                    _currentStep = 4;
                }
                else
                {
                    await ExecuteImportAsync();
                    _currentStep = 5;
                }
                break;
        }
        
        UpdateStepUI();
    }
    
    private void OnBack(object sender, RoutedEventArgs e)
    {
        if (_currentStep > 1)
        {
            _currentStep--;
            // vCard files never visit step 2, so going back from step 3 with a .vcf lands on step
            // 1. A CSV file returns to its mapping step.
            if (_currentStep == 2)
            {
                var ext = Path.GetExtension(_selectedFilePath)?.ToLowerInvariant();
                if (ext == ".vcf")
                {
                    _currentStep = 1;
                }
            }
            UpdateStepUI();
        }
    }
    
    private async void OnImport(object sender, RoutedEventArgs e)
    {
        // Apply duplicate decisions
        foreach (var item in DuplicateItems)
        {
            // Each row is matched to its duplicate by the imported contact's Id. A row with no
            // matching duplicate changes nothing.
            var match = _session?.Duplicates.FirstOrDefault(d => d.ImportedContact.Contact.Id == item.ImportedContactId);
            if (match != null)
            {
                match.UserAction = item.SelectedAction;
                if (item.SelectedAction == DuplicateAction.Merge || item.SelectedAction == DuplicateAction.Replace)
                {
                    // Merge and Replace always target the first existing match. Other actions
                    // leave `MergeTarget` as it was.
                    match.MergeTarget = match.ExistingMatches.FirstOrDefault();
                }
            }
        }
        
        await ExecuteImportAsync();
        _currentStep = 5;
        UpdateStepUI();
    }
    
    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
    
    private void OnClose(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }
    
    #endregion
    
    #region Import Logic
    
    /// <summary>
    /// Returns without touching `_session` when no file is chosen. Any exception from reading the
    /// file is caught and shown, so the session and preview list stay as they were.
    /// </summary>
    private async Task LoadPreviewAsync()
    {
        if (string.IsNullOrEmpty(_selectedFilePath)) return;
        
        try
        {
            // A CSV file is read with the mapping chosen in step 2; other files need none.
            _session = Path.GetExtension(_selectedFilePath).ToLowerInvariant() == ".csv"
                ? await _importUseCases.StartCsvImportWithMappingAsync(_selectedFilePath, BuildMapping())
                : await _importUseCases.StartImportAsync(_selectedFilePath);
            
            if (!string.IsNullOrEmpty(_session.ErrorMessage))
            {
                // The session that reports the error stays in `_session`, and `PreviewItems` is
                // not cleared, so the list still shows the previous load.
                System.Windows.MessageBox.Show(_session.ErrorMessage, "Importfeil", 
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return;
            }
            
            PreviewItems.Clear();
            foreach (var imported in _session.PreviewedContacts)
            {
                // Only the first email and first phone are shown, and a missing company, email or
                // phone becomes an empty string.
                PreviewItems.Add(new ContactPreviewItem
                {
                    FullName = imported.Contact.FullName,
                    Company = imported.Contact.Company ?? "",
                    PrimaryEmail = imported.Contact.Emails.FirstOrDefault()?.Address ?? "",
                    PrimaryPhone = imported.Contact.Phones.FirstOrDefault()?.Number ?? ""
                });
            }
            
            // For example, a `TotalCount` of 12 with 3 duplicates reads "12 kontakter funnet (3
            // mulige duplikater)".
            PreviewCount.Text = $"{_session.TotalCount} kontakter funnet";
            if (_session.Duplicates.Count > 0)
            {
                PreviewCount.Text += $" ({_session.Duplicates.Count} mulige duplikater)";
            }
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show($"Feil ved lasting av fil: {ex.Message}", "Importfeil",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }
    
    /// <summary>
    /// Fills step 2 with one row per contact field, each offering the file's columns with
    /// CsvImportSource.SuggestMapping's choice selected. Returns false when the file can't be read.
    /// </summary>
    private bool FillMappingList()
    {
        List<string> headers;
        try
        {
            // Only the file's first line is read, as the header row. An empty file yields the
            // parse of an empty string.
            headers = CsvImportSource.ParseCsvLine(File.ReadLines(_selectedFilePath!).FirstOrDefault() ?? "");
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Feil ved lesing av fil: {ex.Message}", "Importfeil",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }

        // The suggested mapping only sets each box's first selection; the user's choices replace
        // it through `BuildMapping`.
        var suggested = CsvImportSource.SuggestMapping(headers);
        var choices = new[] { "(ikke i bruk)" }.Concat(headers).ToList();
        // Both lists are cleared so returning to step 2 rebuilds the rows instead of adding a
        // second set.
        MappingList.Items.Clear();
        _mappingBoxes.Clear();
        foreach (var (label, property) in MappingFields)
        {
            // Index 0 is "not used", so column i sits at index i + 1.
            var box = new ComboBox { ItemsSource = choices, SelectedIndex = ((int?)property.GetValue(suggested) ?? -1) + 1, MinWidth = 220 };
            _mappingBoxes.Add((property, box));
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            row.Children.Add(new TextBlock { Text = label, Width = 140, VerticalAlignment = VerticalAlignment.Center });
            row.Children.Add(box);
            MappingList.Items.Add(row);
        }
        return true;
    }

    /// <summary>
    /// Undoes the +1 offset from `FillMappingList`. Index 3 becomes column 2, while index 0 ("not
    /// used") or -1 (nothing selected) becomes null. With no boxes built, the mapping keeps its
    /// default values.
    /// </summary>
    private CsvFieldMapping BuildMapping()
    {
        var mapping = new CsvFieldMapping();
        foreach (var (property, box) in _mappingBoxes)
            property.SetValue(mapping, box.SelectedIndex > 0 ? box.SelectedIndex - 1 : null);
        return mapping;
    }

    private void LoadDuplicates()
    {
        if (_session == null) return;
        
        // Every load resets all choices to NotDecided, so returning to step 4 means choosing each
        // action again.
        DuplicateItems.Clear();
        foreach (var dup in _session.Duplicates)
        {
            // Only the first existing match is shown in the row, and a missing email is shown as
            // "(ingen e-post)" on both sides.
            var existing = dup.ExistingMatches.FirstOrDefault();
            DuplicateItems.Add(new DuplicateItem
            {
                ImportedContactId = dup.ImportedContact.Contact.Id,
                ImportedName = dup.ImportedContact.Contact.FullName,
                ImportedEmail = dup.ImportedContact.Contact.Emails.FirstOrDefault()?.Address ?? "(ingen e-post)",
                ExistingName = existing?.FullName ?? "",
                ExistingEmail = existing?.Emails.FirstOrDefault()?.Address ?? "(ingen e-post)",
                SelectedAction = DuplicateAction.NotDecided,
                MatchType = dup.MatchType,
                Confidence = dup.Confidence
            });
            // A choice in the row's combo box re-checks the Import button.
            DuplicateItems[^1].PropertyChanged += (_, _) => UpdateImportButtonState();
        }
        
        DuplicateCount.Text = $"{DuplicateItems.Count} mulige duplikater funnet";
    }
    
    /// <summary>
    /// With no session it returns and leaves the result panel as it was, even though callers still
    /// move to step 5.
    /// </summary>
    private async Task ExecuteImportAsync()
    {
        if (_session == null) return;
        
        try
        {
            var result = await _importUseCases.ApplyImportAsync(_session);
            
            // A result that is not successful, but returned without throwing, is shown as partly
            // completed rather than failed.
            if (result.Success)
            {
                ResultIcon.Text = "✓";
                ResultIcon.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(76, 175, 80));
                ResultTitle.Text = "Import fullført!";
            }
            else
            {
                ResultIcon.Text = "⚠";
                ResultIcon.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 152, 0));
                ResultTitle.Text = "Import delvis fullført";
            }
            
            // For example, "10 kontakter importert, 2 hoppet over, 1 slått sammen", with the error
            // count on a new line when there are errors.
            ResultSummary.Text = $"{result.ImportedCount} kontakter importert, " +
                                 $"{result.SkippedCount} hoppet over, " +
                                 $"{result.MergedCount} slått sammen";
            
            if (result.Errors.Count > 0)
            {
                ResultSummary.Text += $"\n{result.Errors.Count} feil oppstod.";
            }
        }
        catch (Exception ex)
        {
            ResultIcon.Text = "✗";
            ResultIcon.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(244, 67, 54));
            ResultTitle.Text = "Import feilet";
            ResultSummary.Text = ex.Message;
        }
    }
    
    #endregion
}

/// <summary>
/// One row of the step 3 preview list. Every text defaults to an empty string, so the bound columns
/// never receive null.
/// </summary>
public class ContactPreviewItem
{
    public string FullName { get; set; } = "";
    public string Company { get; set; } = "";
    public string PrimaryEmail { get; set; } = "";
    public string PrimaryPhone { get; set; } = "";
}

/// <summary>
/// One row of the step 4 list. Only `SelectedAction` raises `PropertyChanged`; the other properties
/// are set once in `LoadDuplicates` and do not notify.
/// </summary>
public class DuplicateItem : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Starts at the enum's default value. `LoadDuplicates` sets `NotDecided` explicitly rather
    /// than relying on that default.
    /// </summary>
    private DuplicateAction _selectedAction;
    
    public Guid ImportedContactId { get; set; }
    public string ImportedName { get; set; } = "";
    public string ImportedEmail { get; set; } = "";
    public string ExistingName { get; set; } = "";
    public string ExistingEmail { get; set; } = "";
    public MatchType MatchType { get; set; }
    public double Confidence { get; set; }
    
    public DuplicateAction SelectedAction
    {
        get => _selectedAction;
        set
        {
            // The event fires only on a real change, so choosing the same action again does not
            // re-run `UpdateImportButtonState`.
            if (_selectedAction != value)
            {
                _selectedAction = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(SelectedAction)));
            }
        }
    }
    
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
}
