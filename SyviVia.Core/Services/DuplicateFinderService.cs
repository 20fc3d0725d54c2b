/*
 * Groups contacts that appear to describe the same person by scoring pairs with weighted evidence:
 * name 0.3, phone 0.25, e-mail 0.25, company 0.1 and organization number 0.1, so a pair scores at
 * most 1.0. FindDuplicates walks the list in order, taking each contact not yet grouped as a
 * primary. It compares that primary only with later contacts not yet grouped and keeps those
 * scoring at least 0.5. Grouped contacts are marked by Id and skipped afterwards, so each contact
 * ends up in at most one group, and the resulting groups depend on input order.
 */
using SyviVia.Core.Domain;

namespace SyviVia.Core.Services;

/// <summary>
/// Tjeneste for å finne duplikate kontakter.
/// </summary>
public class DuplicateFinderService
{
    /// <summary>
    /// Finner duplikater basert på navn, telefon, e-post og organisasjonsnummer.
    /// </summary>
    public List<DuplicateGroup> FindDuplicates(IEnumerable<Contact> contacts)
    {
        var contactList = contacts.ToList();
        var groups = new List<DuplicateGroup>();
        var processed = new HashSet<Guid>();

        for (int i = 0; i < contactList.Count; i++)
        {
            // Only contacts placed in a group are marked; a primary with no matches is simply
            // passed, since later contacts were already compared with it.
            if (processed.Contains(contactList[i].Id)) continue;

            var primary = contactList[i];
            var matches = new List<DuplicateMatch>();

            // Starting at i + 1 compares each pair once, giving about n²/2 comparisons.
            for (int j = i + 1; j < contactList.Count; j++)
            {
                if (processed.Contains(contactList[j].Id)) continue;

                var candidate = contactList[j];
                var (score, reasons) = CalculateMatch(primary, candidate);

                // A name match alone (at most 0.3) never passes. An exact name plus a shared phone
                // gives 0.55, a shared phone plus a shared e-mail gives exactly 0.5, and an exact
                // name plus an identical company and org number also gives 0.5.
                if (score >= 0.5) // 50% confidence threshold
                {
                    matches.Add(new DuplicateMatch
                    {
                        Contact = candidate,
                        Score = score,
                        MatchReasons = reasons
                    });
                }
            }

            // Duplicates were each scored against the primary only, so two of them need not
            // resemble each other.
            if (matches.Count > 0)
            {
                var group = new DuplicateGroup
                {
                    PrimaryContact = primary,
                    Duplicates = matches.OrderByDescending(m => m.Score).ToList()
                };
                groups.Add(group);

                // Marker alle som behandlet
                processed.Add(primary.Id);
                foreach (var match in matches)
                    processed.Add(match.Contact.Id);
            }
        }

        // Every group has at least one match, so Max always has values; groups with the strongest
        // single match come first.
        return groups.OrderByDescending(g => g.Duplicates.Max(d => d.Score)).ToList();
    }

    private (double score, List<string> reasons) CalculateMatch(Contact a, Contact b)
    {
        var reasons = new List<string>();
        double score = 0;

        // Navn-match (høy vekt)
        var nameScore = CompareNames(a.FullName, b.FullName);
        // Only names scoring above 0.7 count, e.g. a substring match at 0.85 adds 0.255.
        if (nameScore > 0.7)
        {
            reasons.Add($"Likt navn ({nameScore:P0})");
            score += nameScore * 0.3;
        }

        // Telefon-match (høy vekt)
        var phoneScore = ComparePhones(a.Phones, b.Phones);
        if (phoneScore > 0)
        {
            reasons.Add("Samme telefonnummer");
            score += phoneScore * 0.25;
        }

        // E-post-match (høy vekt)
        var emailScore = CompareEmails(a.Emails, b.Emails);
        if (emailScore > 0)
        {
            reasons.Add("Samme e-postadresse");
            score += emailScore * 0.25;
        }

        // Firma-match (medium vekt)
        if (!string.IsNullOrEmpty(a.Company) && !string.IsNullOrEmpty(b.Company))
        {
            var companyScore = CompareFuzzy(a.Company, b.Company);
            // Company names are lowercased but not trimmed before the fuzzy comparison.
            if (companyScore > 0.8)
            {
                reasons.Add("Samme firma");
                score += companyScore * 0.1;
            }
        }

        // Org.nr match (høy vekt)
        if (!string.IsNullOrEmpty(a.OrganizationNumber) && !string.IsNullOrEmpty(b.OrganizationNumber))
        {
            // Only digits are compared, so "923 456 789" equals "923456789"; two non-empty values
            // with no digits both give "" and also count as equal.
            if (NormalizeOrgNumber(a.OrganizationNumber) == NormalizeOrgNumber(b.OrganizationNumber))
            {
                reasons.Add("Samme org.nummer");
                score += 0.1;
            }
        }

        return (score, reasons);
    }

    /// <summary>
    /// Exact match after NormalizeName gives 1.0, and containment gives 0.85, e.g. "ola nordmann"
    /// and "ola". Anything else falls back to the Levenshtein ratio.
    /// </summary>
    private double CompareNames(string name1, string name2)
    {
        if (string.IsNullOrWhiteSpace(name1) || string.IsNullOrWhiteSpace(name2))
            return 0;

        var n1 = NormalizeName(name1);
        var n2 = NormalizeName(name2);

        // Eksakt match
        if (n1 == n2) return 1.0;

        // En er substring av den andre
        if (n1.Contains(n2) || n2.Contains(n1))
            return 0.85;

        // Fuzzy match
        return CompareFuzzy(n1, n2);
    }

    /// <summary>
    /// Any shared normalized number gives 1.0, however many numbers are shared.
    /// </summary>
    private double ComparePhones(List<ContactPhone> phones1, List<ContactPhone> phones2)
    {
        // Numbers with no digits are left out, so two blank entries are no match.
        var numbers1 = phones1.Select(p => NormalizePhone(p.Number)).Where(n => n.Length > 0).ToHashSet();
        var numbers2 = phones2.Select(p => NormalizePhone(p.Number)).Where(n => n.Length > 0).ToHashSet();

        var intersection = numbers1.Intersect(numbers2).Count();
        if (intersection == 0) return 0;

        return 1.0; // Match funnet
    }

    private double CompareEmails(List<ContactEmail> emails1, List<ContactEmail> emails2)
    {
        // Addresses are lowercased and trimmed, and empty ones are skipped, so blank entries never
        // make a match.
        var addresses1 = emails1.Select(e => e.Address.ToLowerInvariant().Trim()).Where(a => a.Length > 0).ToHashSet();
        var addresses2 = emails2.Select(e => e.Address.ToLowerInvariant().Trim()).Where(a => a.Length > 0).ToHashSet();

        var intersection = addresses1.Intersect(addresses2).Count();
        if (intersection == 0) return 0;

        return 1.0;
    }

    /// <summary>
    /// Similarity is 1 − distance / longer length, e.g. "acme" and "acne" differ by 1 of 4
    /// characters, giving 0.75, which is below the 0.8 company threshold.
    /// </summary>
    private double CompareFuzzy(string s1, string s2)
    {
        if (string.IsNullOrEmpty(s1) || string.IsNullOrEmpty(s2))
            return 0;

        s1 = s1.ToLowerInvariant();
        s2 = s2.ToLowerInvariant();

        if (s1 == s2) return 1.0;

        // Levenshtein-basert likhet
        var distance = LevenshteinDistance(s1, s2);
        var maxLen = Math.Max(s1.Length, s2.Length);

        return 1.0 - (double)distance / maxLen;
    }

    /// <summary>
    /// Standard dynamic-programming table of size (len1+1)×(len2+1), where insertion, deletion and
    /// substitution each cost 1.
    /// </summary>
    private int LevenshteinDistance(string s1, string s2)
    {
        var d = new int[s1.Length + 1, s2.Length + 1];

        for (int i = 0; i <= s1.Length; i++) d[i, 0] = i;
        for (int j = 0; j <= s2.Length; j++) d[0, j] = j;

        for (int i = 1; i <= s1.Length; i++)
        {
            for (int j = 1; j <= s2.Length; j++)
            {
                int cost = s1[i - 1] == s2[j - 1] ? 0 : 1;
                d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + cost);
            }
        }

        return d[s1.Length, s2.Length];
    }

    /// <summary>
    /// Unlike the comparer's version, this removes periods and commas but does not collapse inner
    /// spaces.
    /// </summary>
    private string NormalizeName(string name)
    {
        return name.ToLowerInvariant()
            .Replace(".", "")
            .Replace(",", "")
            .Trim();
    }

    /// <summary>
    /// Example: "+47 912 34 567" keeps the digits "4791234567", which are longer than 8 and start
    /// with 47, giving "91234567". "0047 91234567" first loses "00" and then "47". An 8-digit
    /// number starting with 47 is kept whole.
    /// </summary>
    private string NormalizePhone(string phone)
    {
        // Fjern alt som ikke er siffer
        var digits = new string(phone.Where(char.IsDigit).ToArray());

        // Fjern landkode hvis de finnes (47 for Norge), også skrevet med 00 foran
        if (digits.StartsWith("0047"))
            digits = digits[2..];
        if (digits.StartsWith("47") && digits.Length > 8)
            digits = digits[2..];

        return digits;
    }

    private string NormalizeOrgNumber(string orgNr)
    {
        return new string(orgNr.Where(char.IsDigit).ToArray());
    }
}

/// <summary>
/// PrimaryContact is the earliest contact of the group in input order, and Duplicates is sorted by
/// descending score.
/// </summary>
public class DuplicateGroup
{
    public Contact PrimaryContact { get; set; } = default!;
    public List<DuplicateMatch> Duplicates { get; set; } = new();
}

public class DuplicateMatch
{
    public Contact Contact { get; set; } = default!;
    /// <summary>
    /// Stored scores lie between 0.5 and 1.0.
    /// </summary>
    public double Score { get; set; }
    /// <summary>
    /// Reasons are added in the order the checks run: name, phone, e-mail, company, org number.
    /// </summary>
    public List<string> MatchReasons { get; set; } = new();
}
