/*
 * Runs a contact import in two phases. StartImportAsync picks a source by file extension (or uses
 * the one given), checks its status, previews the file, and then either stops to ask for CSV
 * column mapping or runs DedupeEngine against every stored contact. It splits the previewed
 * contacts into unique ones and duplicates inside an ImportSession. The caller records a
 * DuplicateAction and, for Merge or Replace, a MergeTarget on each duplicate, then passes the same
 * session to ApplyImportAsync, which creates, skips, merges or replaces contacts and counts the
 * outcomes. ImportSettings decides whether dedupe runs and what happens to undecided duplicates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SyviVia.Core.Contracts;
using SyviVia.Core.Domain;

namespace SyviVia.Integrations.Import;

/// <summary>
/// Hovedklasse for import-operasjoner med preview og dedupe.
/// </summary>
public class ImportUseCases
{
    /// <summary>
    /// Order matters here: DetectSource returns the first enabled source that accepts an extension.
    /// </summary>
    private readonly IReadOnlyList<IContactImportSource> _sources;
    private readonly IContactRepository _contactRepository;
    private readonly ImportSettings _settings;

    public ImportUseCases(
        IEnumerable<IContactImportSource> sources,
        IContactRepository contactRepository,
        ImportSettings settings)
    {
        // The sources are enumerated once, so later lookups see a fixed list in the order they
        // were injected.
        _sources = sources.ToList();
        _contactRepository = contactRepository;
        _settings = settings;
    }

    /// <summary>
    /// Finner riktig importkilde basert på filtype.
    /// </summary>
    public IContactImportSource? DetectSource(string filePath)
    {
        // Path.GetExtension keeps the leading dot, so "Contacts.VCF" becomes ".vcf", and that
        // lowercased form is what the sources are searched for.
        var extension = Path.GetExtension(filePath)?.ToLowerInvariant();
        // A path with no extension, or a null path, gives no source, and StartImportAsync turns
        // that into a failed session.
        if (string.IsNullOrEmpty(extension))
            return null;
        
        // If several enabled sources accept the same extension, the one injected first wins.
        return _sources.FirstOrDefault(s => 
            s.IsEnabled && s.SupportedFileExtensions.Contains(extension));
    }

    /// <summary>
    /// Starter import-prosess med preview og duplikatdeteksjon.
    /// </summary>
    public async Task<ImportSession> StartImportAsync(
        string filePath, 
        IContactImportSource? source = null,
        CancellationToken ct = default)
    {
        // Auto-detect source hvis ikke spesifisert
        source ??= DetectSource(filePath);
        if (source == null)
            return ImportSession.Failed($"Ingen importkilde støtter filtypen: {Path.GetExtension(filePath)}");

        // Sjekk kildens status
        var status = await source.GetStatusAsync(ct);
        // Authentication is reported as its own status, and the source is included so the caller
        // can sign in and start again.
        if (status == ImportSourceStatus.RequiresAuthentication)
            return ImportSession.RequiresAuthentication(source);
        // Any status other than Ready becomes a failure that names that status.
        if (status != ImportSourceStatus.Ready)
            return ImportSession.Failed($"Importkilde '{source.SourceName}' er ikke tilgjengelig: {status}");

        // Generer preview
        var preview = await source.PreviewAsync(filePath, ct);
        if (!preview.Success)
            return ImportSession.Failed(preview.ErrorMessage ?? "Ukjent feil ved import-preview");

        // Sjekk om mapping er nødvendig (CSV)
        if (preview.RequiresMappingConfiguration)
        {
            // This returns before any dedupe. The session holds no contacts, only the columns the
            // user needs to build a CsvFieldMapping for StartCsvImportWithMappingAsync.
            return new ImportSession
            {
                Status = ImportSessionStatus.RequiresMapping,
                Source = source,
                FilePath = filePath,
                AvailableColumns = preview.AvailableColumns,
                TotalCount = preview.TotalCount
            };
        }

        // Duplikatdeteksjon mot eksisterende kontakter
        var existingContacts = await _contactRepository.GetAllAsync(ct);
        // The whole repository is loaded, and FindDuplicates indexes every existing contact on
        // each call.
        var duplicates = _settings.DedupeEnabled 
            ? DedupeEngine.FindDuplicates(preview.Contacts, existingContacts)
            : new List<DuplicateMatch>();

        // Intern duplikatdeteksjon i importen selv
        var internalDuplicates = _settings.DedupeEnabled
            ? DedupeEngine.FindInternalDuplicates(preview.Contacts)
            : new List<InternalDuplicateGroup>();

        // Filtrer bort duplikater som ikke skal importeres
        var duplicateIds = new HashSet<Guid>(duplicates.Select(d => d.ImportedContact.Contact.Id));
        // Contacts are removed by Id. Members of an InternalDuplicates group that match no
        // existing contact stay in UniqueContacts, so each of them is created by ApplyImportAsync.
        var uniqueContacts = preview.Contacts.Where(c => !duplicateIds.Contains(c.Contact.Id)).ToList();

        // ReadyForReview is the only status ApplyImportAsync accepts.
        return new ImportSession
        {
            Status = ImportSessionStatus.ReadyForReview,
            Source = source,
            FilePath = filePath,
            PreviewedContacts = preview.Contacts.ToList(),
            UniqueContacts = uniqueContacts,
            Duplicates = duplicates,
            InternalDuplicates = internalDuplicates,
            TotalCount = preview.TotalCount
        };
    }

    /// <summary>
    /// Kjører import med brukeroppsatt CSV mapping.
    /// </summary>
    public async Task<ImportSession> StartCsvImportWithMappingAsync(
        string filePath, 
        CsvFieldMapping mapping,
        CancellationToken ct = default)
    {
        // The first CsvImportSource is taken whether or not it is enabled.
        var csvSource = _sources.OfType<CsvImportSource>().FirstOrDefault();
        if (csvSource == null)
            return ImportSession.Failed("CSV-import er ikke tilgjengelig");

        // The mapping is stored on the shared source instance before the preview is requested, and
        // it remains there for later imports through that source.
        csvSource.SetMapping(mapping);
        return await StartImportAsync(filePath, csvSource, ct);
    }

    /// <summary>
    /// Utfører import etter brukerens beslutninger om duplikater.
    /// </summary>
    public async Task<ImportResult> ApplyImportAsync(
        ImportSession session,
        CancellationToken ct = default)
    {
        // Sessions in RequiresMapping, RequiresAuthentication or Error status are rejected here.
        if (session.Status != ImportSessionStatus.ReadyForReview)
            return ImportResult.Failed("Import-session er ikke klar for utførelse");

        // Sjekk om alle duplikater har fått bruker-valg
        var undecidedDuplicates = session.Duplicates.Where(d => d.UserAction == DuplicateAction.NotDecided).ToList();
        // An undecided entry is rejected only in RequireUserChoice mode. In other modes it falls through to
        // the global strategy below.
        if (undecidedDuplicates.Count > 0 && _settings.DedupeMode == DedupeMode.RequireUserChoice)
            return ImportResult.Failed($"{undecidedDuplicates.Count} duplikater mangler brukervalg");

        var imported = new List<Contact>();
        var skipped = new List<ImportedContact>();
        var merged = new List<(Contact Original, Contact Merged)>();
        var errors = new List<string>();

        // Importer unike kontakter (ingen dupliker)
        foreach (var unique in session.UniqueContacts)
        {
            // Each contact has its own try, so one failed create is recorded and the loop goes on.
            // Contacts already created are kept even when Success ends up false.
            try
            {
                // Any timestamps from the source file are replaced with the import time.
                unique.Contact.CreatedUtc = DateTime.UtcNow;
                unique.Contact.UpdatedUtc = DateTime.UtcNow;
                await _contactRepository.CreateAsync(unique.Contact);
                imported.Add(unique.Contact);
            }
            catch (Exception ex)
            {
                errors.Add($"Feil ved import av '{unique.Contact.FullName}': {ex.Message}");
            }
        }

        // Håndter duplikater basert på brukerens valg
        foreach (var dup in session.Duplicates)
        {
            try
            {
                // Every decided action ends in continue. Only NotDecided breaks out of the switch
                // and reaches the global fallback below it.
                switch (dup.UserAction)
                {
                    case DuplicateAction.NotDecided:
                        break;

                    case DuplicateAction.Skip:
                        skipped.Add(dup.ImportedContact);
                        continue;

                    case DuplicateAction.ImportAsNew:
                        dup.ImportedContact.Contact.CreatedUtc = DateTime.UtcNow;
                        dup.ImportedContact.Contact.UpdatedUtc = DateTime.UtcNow;
                        await _contactRepository.CreateAsync(dup.ImportedContact.Contact);
                        imported.Add(dup.ImportedContact.Contact);
                        continue;

                    case DuplicateAction.Merge:
                        // A Merge with no MergeTarget does nothing and is counted in none of the
                        // lists.
                        if (dup.MergeTarget != null)
                        {
                            // The target is kept as the Original of the pair, and only the merged
                            // result is stored and returned.
                            var mergedContact = MergeContacts(dup.MergeTarget, dup.ImportedContact.Contact);
                            await _contactRepository.UpdateAsync(mergedContact);
                            merged.Add((dup.MergeTarget, mergedContact));
                        }
                        continue;

                    case DuplicateAction.Replace:
                        if (dup.MergeTarget != null)
                        {
                            // Behold original ID, erstatt alt innhold med importert
                            var replacedContact = dup.ImportedContact.Contact;
                            // The imported contact object itself is given the target's Id and
                            // CreatedUtc, so UpdateAsync overwrites the stored record. It is
                            // counted as imported, not merged.
                            replacedContact.Id = dup.MergeTarget.Id;
                            replacedContact.CreatedUtc = dup.MergeTarget.CreatedUtc;
                            replacedContact.UpdatedUtc = DateTime.UtcNow;
                            await _contactRepository.UpdateAsync(replacedContact);
                            imported.Add(replacedContact);
                        }
                        continue;

                    // Action values not handled above are ignored without being counted.
                    default:
                        continue;
                }
                
                // Fallback til global dedupe-strategi hvis ingen spesifikk handling
                if (_settings.DedupeMode == DedupeMode.SkipDuplicates)
                {
                    // For NotDecided, a DedupeMode other than SkipDuplicates or ImportAll
                    // (including RequireUserChoice) leaves the contact untouched and uncounted.
                    skipped.Add(dup.ImportedContact);
                }
                else if (_settings.DedupeMode == DedupeMode.ImportAll)
                {
                    // In ImportAll mode an undecided duplicate is created as a separate new
                    // contact next to the one it matched.
                    dup.ImportedContact.Contact.CreatedUtc = DateTime.UtcNow;
                    dup.ImportedContact.Contact.UpdatedUtc = DateTime.UtcNow;
                    await _contactRepository.CreateAsync(dup.ImportedContact.Contact);
                    imported.Add(dup.ImportedContact.Contact);
                }
            }
            catch (Exception ex)
            {
                errors.Add($"Feil ved håndtering av duplikat '{dup.ImportedContact.Contact.FullName}': {ex.Message}");
            }
        }

        // Success is false if any single contact failed, even when the others were imported.
        return new ImportResult
        {
            Success = errors.Count == 0,
            ImportedCount = imported.Count,
            SkippedCount = skipped.Count,
            MergedCount = merged.Count,
            Errors = errors,
            ImportedContacts = imported,
            SkippedContacts = skipped,
            MergedContacts = merged.Select(m => m.Merged).ToList()
        };
    }

    /// <summary>
    /// Slår sammen to kontakter intelligent.
    /// </summary>
    private static Contact MergeContacts(Contact existing, Contact imported)
    {
        // Fields are added to the copy that Clone returns, not to the target passed in.
        var merged = existing.Clone();
        merged.UpdatedUtc = DateTime.UtcNow;

        // Legg til nye kommunikasjonsmetoder
        foreach (var email in imported.Emails)
        {
            var normalized = DedupeEngine.NormalizeEmail(email.Address);
            if (!merged.Emails.Any(e => DedupeEngine.NormalizeEmail(e.Address) == normalized))
            {
                merged.Emails.Add(email);
            }
        }

        foreach (var phone in imported.Phones)
        {
            // "+47 123 45 678" reduces to the ten digits "4712345678", which start with 47, so it
            // becomes "12345678" and matches an existing "12345678".
            var normalized = DedupeEngine.NormalizePhone(phone.Number);
            if (!merged.Phones.Any(p => DedupeEngine.NormalizePhone(p.Number) == normalized))
            {
                merged.Phones.Add(phone);
            }
        }

        // Legg til andre felt som mangler
        foreach (var addr in imported.Addresses)
        {
            // An address counts as already present only when Type, Line1 and City are all equal,
            // compared as plain case-sensitive strings.
            if (!merged.Addresses.Any(a => a.Type == addr.Type && a.Line1 == addr.Line1 && a.City == addr.City))
            {
                merged.Addresses.Add(addr);
            }
        }

        foreach (var tag in imported.Tags)
        {
            // Tags are compared ignoring case, so "VIP" is not added when "vip" exists.
            if (!merged.Tags.Contains(tag, StringComparer.OrdinalIgnoreCase))
            {
                merged.Tags.Add(tag);
            }
        }

        // Oppdater grunnleggende felt hvis importert har mer info
        if (string.IsNullOrEmpty(merged.Company) && !string.IsNullOrEmpty(imported.Company))
            merged.Company = imported.Company;
        // Company, Role and Alias are filled in only when the existing value is null or empty.
        // Stored values are never overwritten by imported ones.
        if (string.IsNullOrEmpty(merged.Role) && !string.IsNullOrEmpty(imported.Role))
            merged.Role = imported.Role;
        if (string.IsNullOrEmpty(merged.Alias) && !string.IsNullOrEmpty(imported.Alias))
            merged.Alias = imported.Alias;

        return merged;
    }
}

/// <summary>
/// Representerer en åpen import-session klar for review.
/// </summary>
public class ImportSession
{
    /// <summary>
    /// Status decides which other properties are filled: Error sets ErrorMessage, RequiresMapping
    /// sets AvailableColumns, and ReadyForReview sets the contact lists.
    /// </summary>
    public ImportSessionStatus Status { get; set; }
    public IContactImportSource? Source { get; set; }
    public string? FilePath { get; set; }
    public string? ErrorMessage { get; set; }
    public IReadOnlyList<string>? AvailableColumns { get; set; }
    /// <summary>
    /// PreviewedContacts holds every contact from the preview. UniqueContacts and the contacts
    /// inside Duplicates are taken from it.
    /// </summary>
    public List<ImportedContact> PreviewedContacts { get; set; } = new();
    public List<ImportedContact> UniqueContacts { get; set; } = new();
    public List<DuplicateMatch> Duplicates { get; set; } = new();
    public List<InternalDuplicateGroup> InternalDuplicates { get; set; } = new();
    public int TotalCount { get; set; }

    /// <summary>
    /// Only Status and ErrorMessage are set, so the lists stay empty and Source is null.
    /// </summary>
    public static ImportSession Failed(string error) => new()
    {
        Status = ImportSessionStatus.Error,
        ErrorMessage = error
    };

    /// <summary>
    /// No file path or contacts are kept, so the import has to be started again after
    /// authentication.
    /// </summary>
    public static ImportSession RequiresAuthentication(IContactImportSource source) => new()
    {
        Status = ImportSessionStatus.RequiresAuthentication,
        Source = source
    };
}
