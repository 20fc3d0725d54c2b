using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Globalization;
using SyviVia.Core.Domain;
using SyviVia.Core.Contracts;

namespace SyviVia.Integrations.Import;

/// <summary>
/// Duplikatdeteksjon med stabil dedupe-nøkkel og kollisjonstyring.
/// </summary>
public class DedupeEngine
{
    /// <summary>
    /// Genererer stabil dedupe-nøkkel for en kontakt.
    /// Nøkkel brukes for rask duplikatkontroll og sortering.
    /// </summary>
    public static string ComputeDedupeKey(Contact contact)
    {
        // Base nøkkel på normalisert navn + primær kommunikasjonsmetode
        var normalizedName = NormalizeName(contact.FullName);
        
        // Velg primær kommunikasjonsmetode: privat e-post og mobil først. Blank entries identify
        // nobody and are passed over, here and in FindDuplicates.
        var primaryEmail = contact.Emails
            .Where(e => NormalizeEmail(e.Address).Length > 0)
            .OrderBy(e => e.Type == EmailType.Personal ? 0 : 1)
            .FirstOrDefault();

        // Bygg nøkkel: navn + email/phone/none
        if (primaryEmail != null)
        {
            // Only the first e-mail after ordering goes into the key, so two contacts whose other
            // e-mails match but whose chosen e-mails differ get different keys. Those cases are
            // caught only by the separate email: and phone: keys in FindDuplicates.
            var normalizedEmail = NormalizeEmail(primaryEmail.Address);
            return $"{normalizedName}|email:{normalizedEmail}";
        }
            
        // Phone is used only when the contact has no e-mail at all. A contact with an e-mail and a
        // phone never gets a phone-based dedupe key.
        var primaryPhone = contact.Phones
            .Where(p => NormalizePhone(p.Number).Length > 0)
            .OrderBy(p => p.Type == PhoneType.Mobile ? 0 : 1)
            .FirstOrDefault();
        
        if (primaryPhone != null)
        {
            var normalizedPhone = NormalizePhone(primaryPhone.Number);
            return $"{normalizedName}|phone:{normalizedPhone}";
        }
        
        // Contacts with empty or title-only names and no e-mail or phone all get "|name_only",
        // which identifies nobody, so FindDuplicates and FindInternalDuplicates match none on it.
        return $"{normalizedName}|name_only";
    }

    /// <summary>
    /// Finner duplikater mellom importerte kontakter og eksisterende.
    /// </summary>
    public static List<DuplicateMatch> FindDuplicates(IEnumerable<ImportedContact> imported, IEnumerable<Contact> existing)
    {
        var duplicates = new List<DuplicateMatch>();
        var existingByKey = new Dictionary<string, List<Contact>>();

        // Indekser eksisterende kontakter per nøkkel
        foreach (var contact in existing)
        {
            // The full key and the email:/phone: keys share one dictionary. The full key always
            // starts with the normalised name followed by "|", so it cannot collide with the
            // prefixed keys unless the name itself normalises to "email:" or "phone:".
            var key = ComputeDedupeKey(contact);
            if (!existingByKey.ContainsKey(key))
                existingByKey[key] = new List<Contact>();
            
            existingByKey[key].Add(contact);

            // Legg til alternative nøkler for mer fuzzy matching
            foreach (var email in contact.Emails.Where(e => NormalizeEmail(e.Address).Length > 0))
            {
                // Blank addresses and phones are left out, or every contact with one would share
                // the key "email:" or "phone:" and match the others.
                var emailKey = $"email:{NormalizeEmail(email.Address)}";
                if (!existingByKey.ContainsKey(emailKey))
                    existingByKey[emailKey] = new List<Contact>();
                existingByKey[emailKey].Add(contact);
            }

            foreach (var phone in contact.Phones.Where(p => NormalizePhone(p.Number).Length > 0))
            {
                var phoneKey = $"phone:{NormalizePhone(phone.Number)}";
                if (!existingByKey.ContainsKey(phoneKey))
                    existingByKey[phoneKey] = new List<Contact>();
                existingByKey[phoneKey].Add(contact);
            }
        }

        // Finn duplikater for hver importert kontakt
        foreach (var importedContact in imported)
        {
            var importedKey = ComputeDedupeKey(importedContact.Contact);
            // A HashSet lets one existing contact be reached through the full key, an e-mail and a
            // phone and still be listed once.
            var matches = new HashSet<Contact>();

            // Sjekk perfekt match på nøkkel
            if (importedKey != "|name_only" && existingByKey.TryGetValue(importedKey, out var keyMatches))
            {
                foreach (var match in keyMatches)
                    matches.Add(match);
            }

            // Sjekk email-basert matching
            foreach (var email in importedContact.Contact.Emails.Where(e => NormalizeEmail(e.Address).Length > 0))
            {
                var emailKey = $"email:{NormalizeEmail(email.Address)}";
                if (existingByKey.TryGetValue(emailKey, out var emailMatches))
                {
                    foreach (var match in emailMatches)
                        matches.Add(match);
                }
            }

            // Sjekk telefon-basert matching
            foreach (var phone in importedContact.Contact.Phones.Where(p => NormalizePhone(p.Number).Length > 0))
            {
                var phoneKey = $"phone:{NormalizePhone(phone.Number)}";
                if (existingByKey.TryGetValue(phoneKey, out var phoneMatches))
                {
                    foreach (var match in phoneMatches)
                        matches.Add(match);
                }
            }

            if (matches.Count > 0)
            {
                // The best match comes first, by match type and then confidence; match type and
                // confidence describe it.
                var ordered = matches
                    .OrderBy(m => DetermineMatchType(importedContact.Contact, m))
                    .ThenByDescending(m => CalculateConfidence(importedContact.Contact, m))
                    .ToList();
                duplicates.Add(new DuplicateMatch
                {
                    ImportedContact = importedContact,
                    ExistingMatches = ordered,
                    MatchType = DetermineMatchType(importedContact.Contact, ordered[0]),
                    Confidence = CalculateConfidence(importedContact.Contact, ordered[0])
                });
            }
        }

        return duplicates;
    }

    /// <summary>
    /// Identifiserer duplikater innenfor samme import-batch.
    /// </summary>
    public static List<InternalDuplicateGroup> FindInternalDuplicates(IEnumerable<ImportedContact> imported)
    {
        var groups = new Dictionary<string, List<ImportedContact>>();

        foreach (var contact in imported)
        {
            var key = ComputeDedupeKey(contact.Contact);
            if (!groups.ContainsKey(key))
                groups[key] = new List<ImportedContact>();
            groups[key].Add(contact);
        }

        // Only the full dedupe key is compared within the batch. Two imported rows sharing a phone
        // but with different names are not grouped.
        return groups
            .Where(kv => kv.Value.Count > 1 && kv.Key != "|name_only")
            .Select(kv => new InternalDuplicateGroup
            {
                DedupeKey = kv.Key,
                Duplicates = kv.Value
            })
            .ToList();
    }

    /// <summary>
    /// Bestemmer type match mellom to kontakter.
    /// </summary>
    private static MatchType DetermineMatchType(Contact imported, Contact existing)
    {
        var sameEmail = SharesEmail(imported, existing);
            
        var samePhone = SharesPhone(imported, existing);
            
        var sameName = NormalizeName(imported.FullName) == NormalizeName(existing.FullName);
        
        // ExactMatch needs a shared e-mail and a shared phone, so a contact with no phones can
        // reach StrongMatch at most, even when every field present is equal.
        if (sameName && sameEmail && samePhone)
            return MatchType.ExactMatch;
            
        if (sameEmail || samePhone)
            return MatchType.StrongMatch;
            
        if (sameName)
            return MatchType.NameOnlyMatch;
            
        return MatchType.WeakMatch;
    }

    /// <summary>
    /// Beregner konfidens for match (0.0-1.0).
    /// </summary>
    private static double CalculateConfidence(Contact imported, Contact existing)
    {
        // The weights sum to 1.0. For example, name and e-mail without phone gives 0.4 + 0.35 =
        // 0.75. Round removes floating-point tails such as 0.7500000000000001.
        double confidence = 0.0;
        
        var sameName = NormalizeName(imported.FullName) == NormalizeName(existing.FullName);
        if (sameName) confidence += 0.4;
        
        var sameEmail = SharesEmail(imported, existing);
        if (sameEmail) confidence += 0.35;
        
        var samePhone = SharesPhone(imported, existing);
        if (samePhone) confidence += 0.25;
            
        return Math.Round(confidence, 2);
    }

    /// <summary>
    /// Whether the contacts share an e-mail address; blank addresses identify nobody.
    /// </summary>
    private static bool SharesEmail(Contact imported, Contact existing) =>
        imported.Emails.Any(ie => NormalizeEmail(ie.Address).Length > 0 &&
            existing.Emails.Any(ee => NormalizeEmail(ie.Address) == NormalizeEmail(ee.Address)));

    /// <summary>
    /// Whether the contacts share a phone number; blank numbers identify nobody.
    /// </summary>
    private static bool SharesPhone(Contact imported, Contact existing) =>
        imported.Phones.Any(ip => NormalizePhone(ip.Number).Length > 0 &&
            existing.Phones.Any(ep => NormalizePhone(ip.Number) == NormalizePhone(ep.Number)));

    /// <summary>
    /// Normaliserer navn for konsistent matching.
    /// </summary>
    public static string NormalizeName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return string.Empty;
        
        // Lowercase, strip diacritics, collapse whitespace, then drop titles. "Dr. Ola  Nordmann"
        // becomes "ola nordmann". The outer Trim removes the space left where a leading title was
        // cut.
        return System.Text.RegularExpressions.Regex.Replace(
            System.Text.RegularExpressions.Regex.Replace(
                RemoveDiacritics(name.ToLowerInvariant().Trim()), 
                @"\s+", " "
            ),
            @"\b(dr|mr|mrs|ms|jr|sr|phd|md)\b\.?", "", 
            System.Text.RegularExpressions.RegexOptions.IgnoreCase
        ).Trim();
    }

    /// <summary>
    /// Normaliserer e-post for konsistent matching.
    /// </summary>
    public static string NormalizeEmail(string? email)
    {
        if (string.IsNullOrWhiteSpace(email)) return string.Empty;
        
        var normalized = email.ToLowerInvariant().Trim();
        
        // Del opp i lokal del og domene (inkludert @)
        var atIndex = normalized.IndexOf('@');
        // atIndex > 0 leaves strings with no "@" or a leading "@" unchanged apart from case and
        // trim.
        if (atIndex > 0)
        {
            var localPart = normalized[..atIndex];
            var domain = normalized[atIndex..];

            // Fjern + tags (gmail, proton, etc.)
            var plusIndex = localPart.IndexOf('+');
            if (plusIndex > 0)
                localPart = localPart[..plusIndex];
                
            // Normaliser gmail domain
            if (domain.EndsWith("@gmail.com") || domain.EndsWith("@googlemail.com"))
                localPart = localPart.Replace(".", "");
                
            // The domain slice starts at "@", so joining it back restores exactly one separator.
            normalized = localPart + domain;
        }
        
        return normalized;
    }

    /// <summary>
    /// Normaliserer telefonnummer for konsistent matching.
    /// </summary>
    public static string NormalizePhone(string? phone)
    {
        // The international prefix 00 is dropped, then only 9-digit numbers with a leading 0 and
        // 10-digit numbers starting with 47 are shortened, so "0047 12345678" and "+47 12345678"
        // both give "12345678".
        if (string.IsNullOrWhiteSpace(phone)) return string.Empty;
        
        // Fjern alle ikke-siffer
        var digits = System.Text.RegularExpressions.Regex.Replace(phone, @"\D", "");
        if (digits.StartsWith("00"))
            digits = digits[2..];
        
        // Norsk format: fjern 0 prefix og normaliser til 8 siffer
        if (digits.StartsWith("0") && digits.Length == 9)
            digits = digits[1..];
            
        // Fjern country code for norske numre (+47)
        if (digits.StartsWith("47") && digits.Length == 10)
            digits = digits[2..];
            
        return digits;
    }

    /// <summary>
    /// The switch maps Norwegian and German letters on the composed text, so "ä" becomes "ae";
    /// then FormD splits the rest, such as "é", into base letter plus combining mark, and the
    /// mark is dropped.
    /// </summary>
    private static string RemoveDiacritics(string text)
    {
        var normalized = text.Normalize(NormalizationForm.FormC);
        var builder = new StringBuilder();
        
        foreach (var c in normalized)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
            {
                // Håndter norske bokstaver spesielt
                var replacement = c switch
                {
                    'æ' => "ae",
                    'ø' => "o", 
                    'å' => "a",
                    'ä' => "ae",
                    'ö' => "o",
                    'ü' => "u",
                    'ß' => "ss",
                    _ => c.ToString()
                };
                builder.Append(replacement);
            }
        }
        
        return new string(builder.ToString().Normalize(NormalizationForm.FormD)
            .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark).ToArray());
    }

}

/// <summary>
/// Duplikat-match mellom importert og eksisterende kontakt.
/// </summary>
public class DuplicateMatch
{
    public required ImportedContact ImportedContact { get; set; }
    public required List<Contact> ExistingMatches { get; set; }
    public MatchType MatchType { get; set; }
    public double Confidence { get; set; }
    public DuplicateAction UserAction { get; set; }
    public Contact? MergeTarget { get; set; }  // For å velge hvilken eksisterende å merge med
}

/// <summary>
/// Gruppe av duplikater innenfor samme import-batch.
/// </summary>
public class InternalDuplicateGroup
{
    public required string DedupeKey { get; set; }
    public required List<ImportedContact> Duplicates { get; set; }
}
