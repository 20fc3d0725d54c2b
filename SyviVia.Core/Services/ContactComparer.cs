/*
 * Reports which source contacts have no database counterpart and which matched ones lack phones,
 * e-mails, addresses, tags or simple fields that the source has. Compare groups the database by
 * normalized full name and looks up each source contact there. When several database contacts
 * share that name, FindBestMatch scores them and picks one, and CompareContacts then lists what
 * the database copy lacks or holds differently. Three FieldStatistics sets are filled: totals over
 * the source, totals over the database, and MissingStats, which sums every field of unmatched
 * contacts plus each Missing entry of matched ones. No state survives between calls, since each
 * Compare builds a fresh result.
 */
using SyviVia.Core.Domain;

namespace SyviVia.Core.Services;

/// <summary>
/// Sammenligner kilde-kontakter med databasen for å finne manglende felter.
/// </summary>
public class ContactComparer
{
    /// <summary>
    /// Each source contact lands in exactly one branch of Compare, so MatchedContacts plus
    /// MissingContacts always equals TotalSourceContacts.
    /// </summary>
    public class ComparisonResult
    {
        public int TotalSourceContacts { get; set; }
        public int MatchedContacts { get; set; }
        public int MissingContacts { get; set; }
        /// <summary>
        /// Only matched contacts with at least one field entry are added here; unmatched contacts
        /// appear only in MissingContactNames.
        /// </summary>
        public List<ContactDifference> Differences { get; set; } = new();
        /// <summary>
        /// Raw, unnormalized names in source order; two unmatched source contacts with the same
        /// name both appear.
        /// </summary>
        public List<string> MissingContactNames { get; set; } = new();
        
        // Statistics
        public FieldStatistics SourceStats { get; set; } = new();
        public FieldStatistics DatabaseStats { get; set; } = new();
        /// <summary>
        /// In MissingStats the ContactsWith counters count missing fields rather than contacts with
        /// a value, e.g. a matched contact whose database Company is blank adds one to
        /// ContactsWithCompany. Different entries and a missing FullName are counted nowhere.
        /// </summary>
        public FieldStatistics MissingStats { get; set; } = new();
        
        /// <summary>
        /// True only when every source contact found a name match and none of them produced a field
        /// entry.
        /// </summary>
        public bool IsComplete => MissingContacts == 0 && Differences.Count == 0;
    }

    /// <summary>
    /// Total counters sum list entries over contacts; ContactsWith counters count contacts whose
    /// value is not null or whitespace.
    /// </summary>
    public class FieldStatistics
    {
        public int TotalPhones { get; set; }
        public int TotalEmails { get; set; }
        public int TotalAddresses { get; set; }
        public int TotalTags { get; set; }
        public int ContactsWithCompany { get; set; }
        public int ContactsWithRole { get; set; }
        public int ContactsWithAlias { get; set; }
    }

    public class ContactDifference
    {
        public string ContactName { get; set; } = "";
        public List<FieldDifference> Fields { get; set; } = new();
    }

    public class FieldDifference
    {
        public DifferenceType Type { get; set; }
        public string FieldName { get; set; } = "";
        public string SourceValue { get; set; } = "";
        public string DatabaseValue { get; set; } = "";
    }

    public enum DifferenceType
    {
        Missing,        // Feltet finnes i kilden men ikke i databasen
        Different,      // Verdiene er forskjellige
        Extra           // Feltet finnes i databasen men ikke i kilden
    }

    /// <summary>
    /// Sammenligner kilde-kontakter med databasen.
    /// </summary>
    public ComparisonResult Compare(IEnumerable<Contact> sourceContacts, IEnumerable<Contact> databaseContacts)
    {
        var result = new ComparisonResult();
        // Both sequences are materialized once because statistics, grouping and the loop each
        // enumerate them again.
        var sources = sourceContacts.ToList();
        var database = databaseContacts.ToList();

        // Beregn statistikk
        result.SourceStats = CalculateStatistics(sources);
        result.DatabaseStats = CalculateStatistics(database);

        // Lag oppslag på database
        var dbLookup = database
            .GroupBy(c => NormalizeName(c.FullName), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
        
        result.TotalSourceContacts = sources.Count;

        foreach (var source in sources)
        {
            // Normalized exactly like the lookup keys, e.g. "  Kari  Hansen " becomes "kari
            // hansen". Database contacts with a null or empty name all share the key "", and a
            // source contact with an empty name matches that group.
            var normalizedName = NormalizeName(source.FullName);
            
            if (dbLookup.TryGetValue(normalizedName, out var dbCandidates))
            {
                result.MatchedContacts++;
                
                // Database contacts are not consumed, so several source contacts with the same
                // name can all be compared against the same database contact.
                var dbContact = FindBestMatch(source, dbCandidates);

                // Sammenlign felter
                var diff = CompareContacts(source, dbContact);
                if (diff.Fields.Count > 0)
                {
                    result.Differences.Add(diff);
                    
                    // Oppdater missing statistics
                    foreach (var field in diff.Fields.Where(f => f.Type == DifferenceType.Missing))
                    {
                        // Classification relies on the FieldName strings built in CompareContacts
                        // and CompareField, so renaming one there changes which counter, if any,
                        // gets it.
                        if (field.FieldName.StartsWith("Telefon"))
                            result.MissingStats.TotalPhones++;
                        else if (field.FieldName.StartsWith("E-post"))
                            result.MissingStats.TotalEmails++;
                        else if (field.FieldName.StartsWith("Adresse"))
                            result.MissingStats.TotalAddresses++;
                        else if (field.FieldName == "Tag")
                            result.MissingStats.TotalTags++;
                        else if (field.FieldName == "Company")
                            result.MissingStats.ContactsWithCompany++;
                        else if (field.FieldName == "Role")
                            result.MissingStats.ContactsWithRole++;
                        else if (field.FieldName == "Alias")
                            result.MissingStats.ContactsWithAlias++;
                    }
                }
            }
            else
            {
                // Every field of an unmatched source contact counts as missing, in the same units
                // as CalculateStatistics.
                result.MissingContacts++;
                result.MissingContactNames.Add(source.FullName);
                
                // Tell alle felt på manglende kontakter
                result.MissingStats.TotalPhones += source.Phones.Count;
                result.MissingStats.TotalEmails += source.Emails.Count;
                result.MissingStats.TotalAddresses += source.Addresses.Count;
                result.MissingStats.TotalTags += source.Tags.Count;
                
                if (!string.IsNullOrWhiteSpace(source.Company)) result.MissingStats.ContactsWithCompany++;
                if (!string.IsNullOrWhiteSpace(source.Role)) result.MissingStats.ContactsWithRole++;
                if (!string.IsNullOrWhiteSpace(source.Alias)) result.MissingStats.ContactsWithAlias++;
            }
        }

        return result;
    }

    /// <summary>
    /// Applies the same rules to any list, so SourceStats and DatabaseStats can be compared
    /// directly.
    /// </summary>
    private FieldStatistics CalculateStatistics(List<Contact> contacts)
    {
        return new FieldStatistics
        {
            TotalPhones = contacts.Sum(c => c.Phones.Count),
            TotalEmails = contacts.Sum(c => c.Emails.Count),
            TotalAddresses = contacts.Sum(c => c.Addresses.Count),
            TotalTags = contacts.Sum(c => c.Tags.Count),
            ContactsWithCompany = contacts.Count(c => !string.IsNullOrWhiteSpace(c.Company)),
            ContactsWithRole = contacts.Count(c => !string.IsNullOrWhiteSpace(c.Role)),
            ContactsWithAlias = contacts.Count(c => !string.IsNullOrWhiteSpace(c.Alias))
        };
    }

    /// <summary>
    /// Only one direction is checked: values the source has that the database lacks or differs on.
    /// Entries only present in the database produce nothing. List entries are checked one by one
    /// for any equal entry on the database side, ignoring the entry Type.
    /// </summary>
    private ContactDifference CompareContacts(Contact source, Contact database)
    {
        var diff = new ContactDifference { ContactName = source.FullName };

        // Sammenlign enkle felt
        CompareField(diff, "FullName", source.FullName, database.FullName);
        CompareField(diff, "Alias", source.Alias, database.Alias);
        CompareField(diff, "Company", source.Company, database.Company);
        CompareField(diff, "Role", source.Role, database.Role);

        // Sammenlign telefon
        foreach (var phone in source.Phones)
        {
            // Only digits are compared, so "912 34 567" matches "91234567", but "+47 91234567"
            // does not, because the country code stays. A source number with no digits cleans to
            // "" and matches any database number without digits.
            var cleanNumber = CleanPhoneNumber(phone.Number);
            var existsInDb = database.Phones.Any(p => CleanPhoneNumber(p.Number) == cleanNumber);
            
            if (!existsInDb)
            {
                diff.Fields.Add(new FieldDifference
                {
                    FieldName = $"Telefon ({phone.Type})",
                    SourceValue = phone.Number,
                    DatabaseValue = "(mangler)",
                    Type = DifferenceType.Missing
                });
            }
        }

        // Sammenlign e-post
        foreach (var email in source.Emails)
        {
            // Addresses are compared ignoring case but without trimming, so a trailing space makes
            // them differ.
            var existsInDb = database.Emails.Any(e => 
                string.Equals(e.Address, email.Address, StringComparison.OrdinalIgnoreCase));
            
            if (!existsInDb)
            {
                diff.Fields.Add(new FieldDifference
                {
                    FieldName = $"E-post ({email.Type})",
                    SourceValue = email.Address,
                    DatabaseValue = "(mangler)",
                    Type = DifferenceType.Missing
                });
            }
        }

        // Sammenlign adresser
        foreach (var addr in source.Addresses)
        {
            // Two addresses match only when Line1, City, PostalCode and Country all agree after
            // trimming and lowercasing; the address Type is ignored.
            var existsInDb = database.Addresses.Any(a =>
                NormalizeAddress(a) == NormalizeAddress(addr));
            
            // A source address with a blank Line1 is never reported, even if nothing in the
            // database matches it.
            if (!existsInDb && !string.IsNullOrWhiteSpace(addr.Line1))
            {
                diff.Fields.Add(new FieldDifference
                {
                    FieldName = $"Adresse ({addr.Type})",
                    SourceValue = FormatAddress(addr),
                    DatabaseValue = "(mangler)",
                    Type = DifferenceType.Missing
                });
            }
        }

        // Sammenlign tags
        foreach (var tag in source.Tags)
        {
            var existsInDb = database.Tags.Any(t => 
                string.Equals(t, tag, StringComparison.OrdinalIgnoreCase));
            
            if (!existsInDb)
            {
                diff.Fields.Add(new FieldDifference
                {
                    FieldName = "Tag",
                    SourceValue = tag,
                    DatabaseValue = "(mangler)",
                    Type = DifferenceType.Missing
                });
            }
        }

        return diff;
    }

    /// <summary>
    /// Trims both values and treats null as empty. It adds a Missing entry when only the source has
    /// a value, and a Different entry when both have values that differ ignoring case and still
    /// differ after NormalizeName. For example, "Acme AS" versus "acme  as" produces nothing, since
    /// both normalize to "acme as". An empty source value is never reported.
    /// </summary>
    private void CompareField(ContactDifference diff, string fieldName, string? source, string? database)
    {
        source = source?.Trim() ?? "";
        database = database?.Trim() ?? "";

        // Kun rapporter hvis kilden har verdi men databasen ikke
        if (!string.IsNullOrEmpty(source) && string.IsNullOrEmpty(database))
        {
            // Simple fields use the marker "(tom)", while list entries use "(mangler)"; callers
            // that read DatabaseValue see these literal strings.
            diff.Fields.Add(new FieldDifference
            {
                FieldName = fieldName,
                SourceValue = source,
                DatabaseValue = "(tom)",
                Type = DifferenceType.Missing
            });
        }
        // Eller hvis de er forskjellige (case-insensitive)
        else if (!string.IsNullOrEmpty(source) && !string.IsNullOrEmpty(database) &&
                 !string.Equals(source, database, StringComparison.OrdinalIgnoreCase) &&
                 NormalizeName(source) != NormalizeName(database))
        {
            diff.Fields.Add(new FieldDifference
            {
                FieldName = fieldName,
                SourceValue = source,
                DatabaseValue = database,
                Type = DifferenceType.Different
            });
        }
    }

    /// <summary>
    /// Null, empty and whitespace-only names all give "". Replace makes a single pass over pairs of
    /// spaces, so three spaces in a row become two and do not collapse to one.
    /// </summary>
    private string NormalizeName(string? name)
    {
        if (string.IsNullOrEmpty(name)) return "";
        return name.Trim().ToLowerInvariant().Replace("  ", " ");
    }

    /// <summary>
    /// char.IsDigit also accepts non-ASCII decimal digits, which are kept as they are.
    /// </summary>
    private string CleanPhoneNumber(string? phone)
    {
        if (string.IsNullOrEmpty(phone)) return "";
        return new string(phone.Where(char.IsDigit).ToArray());
    }

    /// <summary>
    /// Null parts become empty, so two addresses whose four parts are all null both give ",,," and
    /// match each other.
    /// </summary>
    private string NormalizeAddress(ContactAddress addr)
    {
        return $"{addr.Line1?.Trim()},{addr.City?.Trim()},{addr.PostalCode?.Trim()},{addr.Country?.Trim()}".ToLowerInvariant();
    }

    /// <summary>
    /// Skips blank parts, e.g. Line1 "Storgata 1", City null and PostalCode "0155" give "Storgata
    /// 1, 0155".
    /// </summary>
    private string FormatAddress(ContactAddress addr)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(addr.Line1)) parts.Add(addr.Line1);
        if (!string.IsNullOrWhiteSpace(addr.City)) parts.Add(addr.City);
        if (!string.IsNullOrWhiteSpace(addr.PostalCode)) parts.Add(addr.PostalCode);
        if (!string.IsNullOrWhiteSpace(addr.Country)) parts.Add(addr.Country);
        return string.Join(", ", parts);
    }

    /// <summary>
    /// Finner beste matching kontakt basert på navn og andre identifikatorer.
    /// </summary>
    private Contact FindBestMatch(Contact source, List<Contact> candidates)
    {
        // Candidate lists come from GroupBy and are never empty, so a single candidate is returned
        // without scoring.
        if (candidates.Count == 1) return candidates[0];

        // Prioriter match på telefon/e-post
        var scored = candidates.Select(c => new
        {
            Contact = c,
            Score = CalculateMatchScore(source, c)
        }).OrderByDescending(x => x.Score);

        // OrderByDescending is stable, so on a tie, including all scores zero, the candidate that
        // comes first in database order wins.
        return scored.First().Contact;
    }

    /// <summary>
    /// Company match adds 10 and Role match adds 5. Each source phone and each source e-mail that
    /// the candidate also has adds 20, so a repeated source number counts twice. For example, same
    /// company plus one shared phone gives 30, which beats a candidate that only shares the role at
    /// 5.
    /// </summary>
    private int CalculateMatchScore(Contact source, Contact candidate)
    {
        int score = 0;

        // Firma match
        if (!string.IsNullOrEmpty(source.Company) && 
            string.Equals(source.Company, candidate.Company, StringComparison.OrdinalIgnoreCase))
            score += 10;

        // Rolle match
        if (!string.IsNullOrEmpty(source.Role) && 
            string.Equals(source.Role, candidate.Role, StringComparison.OrdinalIgnoreCase))
            score += 5;

        // Telefon match
        foreach (var phone in source.Phones)
        {
            var cleanNumber = CleanPhoneNumber(phone.Number);
            // Uses the same digits-only comparison as CompareContacts, so a candidate number with
            // the country code prefixed does not score.
            if (candidate.Phones.Any(p => CleanPhoneNumber(p.Number) == cleanNumber))
                score += 20;
        }

        // E-post match
        foreach (var email in source.Emails)
        {
            if (candidate.Emails.Any(e => string.Equals(e.Address, email.Address, StringComparison.OrdinalIgnoreCase)))
                score += 20;
        }

        return score;
    }
}
