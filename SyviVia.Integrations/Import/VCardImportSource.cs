/*
 * Turns vCard text into ImportedContact objects for the import flow. PreviewAsync reads the file
 * as UTF-8 and hands the text to Parse. Parse streams logical lines from Unfold through ParseLine,
 * gathers the properties between BEGIN:VCARD and END:VCARD, and maps each finished card with
 * MapCard. MapCard fills a new Contact, keeps the raw property values and records warnings for
 * values it could not read. The remaining helpers deal with vCard escaping, quoted parameter
 * values and the quoted-printable encoding found in older cards.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using SyviVia.Core.Contracts;
using SyviVia.Core.Domain;

namespace SyviVia.Integrations.Import;

/// <summary>
/// Reads contacts from vCard files (.vcf), versions 2.1, 3.0 and 4.0.
/// </summary>
public class VCardImportSource : IContactImportSource
{
    public string SourceName => "vCard";
    public string Description => "Importer kontakter fra vCard-fil (.vcf)";
    public IReadOnlyList<string> SupportedFileExtensions => new[] { ".vcf" };
    /// <summary>
    /// No sign-in is involved, which is why GetStatusAsync reports Ready and AuthenticateAsync
    /// returns true unconditionally.
    /// </summary>
    public bool RequiresAuthentication => false;
    public bool IsEnabled => true;

    /// <summary>
    /// TryParseExact tries these formats in order; the "--" forms carry no year. The styles in
    /// MapCard treat a value without a zone as UTC, so a date-only value stays on the day written.
    /// </summary>
    private static readonly string[] BirthdayFormats =
    {
        "yyyy-MM-dd", "yyyyMMdd", "yyyy-MM-ddTHH:mm:ssZ", "yyyyMMddTHHmmssZ", "yyyy-MM-ddTHH:mm:ss", "--MMdd", "--MM-dd"
    };

    public Task<ImportSourceStatus> GetStatusAsync(CancellationToken ct = default)
    {
        return Task.FromResult(ImportSourceStatus.Ready);
    }

    public Task<bool> AuthenticateAsync(CancellationToken ct = default)
    {
        return Task.FromResult(true);
    }

    public async Task<ImportPreviewResult> PreviewAsync(string? filePath = null, CancellationToken ct = default)
    {
        // A missing path, a missing file, a read or parse exception and a file without usable
        // cards each come back as an unsuccessful result with a message, not as a thrown
        // exception.
        if (string.IsNullOrEmpty(filePath))
            return new ImportPreviewResult { Success = false, ErrorMessage = "Filsti er påkrevd for vCard-import." };

        if (!File.Exists(filePath))
            return new ImportPreviewResult { Success = false, ErrorMessage = $"Filen finnes ikke: {filePath}" };

        try
        {
            // The whole file is decoded as UTF-8. A CHARSET parameter only affects
            // quoted-printable values, which ParseLine rebuilds from their escaped bytes.
            var text = await File.ReadAllTextAsync(filePath, Encoding.UTF8, ct);
            var contacts = Parse(text);
            if (contacts.Count == 0)
                return new ImportPreviewResult { Success = false, ErrorMessage = "Fant ingen kontakter i vCard-filen." };

            return new ImportPreviewResult
            {
                Success = true,
                Contacts = contacts,
                TotalCount = contacts.Count,
                SourceInfo = Path.GetFileName(filePath)
            };
        }
        catch (Exception ex)
        {
            // Every exception is turned into a message here, including cancellation through ct.
            return new ImportPreviewResult { Success = false, ErrorMessage = $"Feil ved lesing av vCard: {ex.Message}" };
        }
    }

    /// <summary>
    /// Reads every BEGIN:VCARD … END:VCARD block; a card with neither FN nor N is left out.
    /// </summary>
    public static List<ImportedContact> Parse(string text)
    {
        var contacts = new List<ImportedContact>();
        // While this is null no card is open, and properties that arrive then are dropped.
        List<(string Name, Dictionary<string, List<string>> Parameters, string Value)>? card = null;

        foreach (var line in Unfold(text))
        {
            var property = ParseLine(line);
            if (property == null) continue;
            var (name, parameters, value) = property.Value;

            // A second BEGIN before an END starts a fresh list and discards the open card. An END
            // with no open card falls to the else branch, where card?.Add ignores it.
            if (name == "BEGIN" && value.Equals("VCARD", StringComparison.OrdinalIgnoreCase))
                card = new();
            else if (name == "END" && value.Equals("VCARD", StringComparison.OrdinalIgnoreCase) && card != null)
            {
                var imported = MapCard(card);
                // MapCard returns null for a card with no usable name, and such a card is skipped.
                if (imported != null) contacts.Add(imported);
                card = null;
            }
            else
                card?.Add((name, parameters, value));
        }

        return contacts;
    }

    /// <summary>
    /// Keeps a leading "+", turns a leading "00" into "+", and drops spaces, dashes, dots and
    /// brackets, e.g. "0047 (22) 33-44 55" gives "+4722334455".
    /// </summary>
    public static string NormalizePhoneNumber(string phone)
    {
        var trimmed = phone.Trim();
        // Digits are taken from the whole string, so any letters are dropped but their
        // neighbouring digits kept, e.g. "22 33 x12" gives "223312". Input with no digits gives
        // "", which MapCard skips.
        var digits = new string(trimmed.Where(char.IsDigit).ToArray());
        if (trimmed.StartsWith('+'))
            return "+" + digits;
        return digits.StartsWith("00") ? "+" + digits[2..] : digits;
    }

    /// <summary>
    /// Joins folded lines (a line starting with a space or tab continues the one before) and
    /// quoted-printable soft breaks (a line ending in "=").
    /// </summary>
    private static IEnumerable<string> Unfold(string text)
    {
        // All line-ending styles are reduced to "\n" first, so the folding rules only have to
        // handle one separator.
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        var current = new StringBuilder();
        var quotedPrintable = false;

        foreach (var line in lines)
        {
            // Only the single leading space or tab is removed, e.g. "NOTE:ab" followed by " cd"
            // gives "NOTE:abcd".
            if (current.Length > 0 && (line.StartsWith(' ') || line.StartsWith('\t')))
            {
                current.Append(line, 1, line.Length - 1);
                continue;
            }
            // A trailing "=" counts as a soft break only after a logical line whose first physical
            // line mentioned QUOTED-PRINTABLE. The "=" is removed and the next line is appended
            // whole.
            if (current.Length > 0 && quotedPrintable && current[^1] == '=')
            {
                current.Length--;
                current.Append(line);
                continue;
            }

            // An empty physical line leaves current empty, so it is never yielded, and a folded
            // line after it starts a new logical line.
            if (current.Length > 0) yield return current.ToString();
            current.Clear().Append(line);
            quotedPrintable = line.Contains("QUOTED-PRINTABLE", StringComparison.OrdinalIgnoreCase);
        }

        if (current.Length > 0) yield return current.ToString();
    }

    /// <summary>
    /// Splits "group.NAME;PARAM=a,b;BARE:value" into the upper-case name, its parameters (bare
    /// 2.1-style ones under TYPE) and the value, decoded when it is quoted-printable.
    /// </summary>
    private static (string Name, Dictionary<string, List<string>> Parameters, string Value)? ParseLine(string line)
    {
        // Colons inside quoted parameter values are skipped. A line with no colon, or one starting
        // with a colon, gives null and Parse ignores it.
        var colon = IndexOutsideQuotes(line, ':');
        if (colon <= 0) return null;

        var head = SplitOutsideQuotes(line[..colon], ';');
        var name = head[0];
        // Drops a group prefix, e.g. "item1.tel" gives "TEL".
        name = name[(name.LastIndexOf('.') + 1)..].ToUpperInvariant();

        var parameters = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var parameter in head.Skip(1))
        {
            var equals = parameter.IndexOf('=');
            // A bare 2.1-style parameter such as "CELL" is filed under TYPE. Values are
            // lower-cased, so "TYPE=WORK,voice" gives work and voice, and later checks compare
            // against lower-case words.
            var key = equals < 0 ? "TYPE" : parameter[..equals].Trim();
            var values = (equals < 0 ? parameter : parameter[(equals + 1)..]).Trim('"').Split(',');
            if (!parameters.TryGetValue(key, out var list)) parameters[key] = list = new List<string>();
            list.AddRange(values.Select(v => v.Trim().ToLowerInvariant()));
        }

        var value = line[(colon + 1)..];
        // The ENCODING values were lower-cased above, so this test matches any casing in the file.
        // An unknown CHARSET name makes GetEncoding throw ArgumentException, and the code then
        // falls back to UTF-8.
        if (parameters.TryGetValue("ENCODING", out var encoding) && encoding.Contains("quoted-printable"))
        {
            Encoding charset;
            try { charset = Encoding.GetEncoding(parameters.TryGetValue("CHARSET", out var cs) ? cs[0] : "utf-8"); }
            catch (ArgumentException) { charset = Encoding.UTF8; }
            value = DecodeQuotedPrintable(value, charset);
        }

        return (name, parameters, value);
    }

    private static ImportedContact? MapCard(List<(string Name, Dictionary<string, List<string>> Parameters, string Value)> card)
    {
        var contact = new Contact { Id = Guid.NewGuid() };
        var rawData = new Dictionary<string, string>();
        var warnings = new List<string>();
        string? structuredName = null;

        foreach (var (name, parameters, value) in card)
        {
            // Repeated properties are joined in RawData, e.g. two TEL lines give "first; second".
            rawData[name] = rawData.TryGetValue(name, out var earlier) ? $"{earlier}; {value}" : value;
            var types = parameters.TryGetValue("TYPE", out var t) ? t : new List<string>();

            switch (name)
            {
                case "FN":
                    contact.FullName = Unescape(value).Trim();
                    break;
                case "N":
                    // Family;Given;Additional;Prefix;Suffix, read as "Given Additional Family".
                    var parts = SplitComponents(value);
                    // Example: "A;B;C;;" gives "B C A", and empty parts are left out instead of
                    // leaving double spaces.
                    structuredName = string.Join(" ", new[] { 1, 2, 0 }
                        .Select(i => i < parts.Count ? parts[i].Trim() : "")
                        .Where(p => p.Length > 0));
                    break;
                case "ORG":
                    // Only the first component, the organization, is kept. Splitting always yields
                    // at least one part, so index 0 exists even for an empty value.
                    contact.Company = NullIfEmpty(SplitComponents(value)[0]);
                    break;
                case "TITLE":
                    contact.Role = NullIfEmpty(Unescape(value));
                    break;
                case "TEL":
                    // The "tel:" URI prefix used by 4.0 cards is removed before normalizing.
                    var number = NormalizePhoneNumber(Regex.Replace(value, "^tel:", "", RegexOptions.IgnoreCase));
                    if (number.Length > 0)
                        contact.Phones.Add(new ContactPhone { Type = MapPhoneType(types), Number = number });
                    break;
                case "EMAIL":
                    if (!string.IsNullOrWhiteSpace(value))
                        contact.Emails.Add(new ContactEmail { Type = MapEmailType(types), Address = value.Trim().ToLowerInvariant() });
                    break;
                case "ADR":
                    // PO box;Extended;Street;Locality;Region;Postal code;Country
                    var adr = SplitComponents(value);
                    string? Part(int i) => i < adr.Count ? NullIfEmpty(adr[i]) : null;
                    // An address is kept only when it has a street or a locality. The
                    // extended-address part becomes Line2.
                    if (Part(2) != null || Part(3) != null)
                    {
                        contact.Addresses.Add(new ContactAddress
                        {
                            Type = types.Contains("work") ? AddressType.Work : types.Contains("home") ? AddressType.Home : AddressType.Other,
                            Line1 = Part(2),
                            Line2 = Part(1),
                            City = Part(3),
                            PostalCode = Part(5),
                            Country = Part(6)
                        });
                    }
                    break;
                case "CATEGORIES":
                    // A comma escaped as "\," stays inside a tag. Duplicates are dropped ignoring
                    // case, keeping the first spelling.
                    foreach (var tag in Regex.Split(value, @"(?<!\\),").Select(Unescape).Select(s => s.Trim()).Where(s => s.Length > 0))
                    {
                        if (!contact.Tags.Contains(tag, StringComparer.OrdinalIgnoreCase))
                            contact.Tags.Add(tag);
                    }
                    break;
                case "BDAY":
                    if (DateTime.TryParseExact(value.Trim(), BirthdayFormats, CultureInfo.InvariantCulture,
                            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var birthday))
                        // A date without a year ("--MMdd") gets year 1, which the app shows as an
                        // unknown year.
                        contact.Birthday = value.TrimStart().StartsWith("--") ? new DateTime(1, birthday.Month, birthday.Day) : birthday.Date;
                    else
                        warnings.Add($"Ugyldig fødselsdato: {value}");
                    break;
            }
        }

        // FN takes precedence, and N is only a fallback. A card with neither FN nor N is dropped
        // by returning null.
        if (string.IsNullOrWhiteSpace(contact.FullName))
        {
            if (string.IsNullOrEmpty(structuredName)) return null;
            contact.FullName = Unescape(structuredName);
            warnings.Add("Mangler FN, navnet er hentet fra N");
        }

        return new ImportedContact { Contact = contact, RawData = rawData, Warnings = warnings };
    }

    private static PhoneType MapPhoneType(List<string> types)
    {
        // The check order sets precedence: a number typed both cell and work becomes Mobile.
        if (types.Contains("cell") || types.Contains("mobile")) return PhoneType.Mobile;
        if (types.Contains("work")) return PhoneType.Work;
        if (types.Contains("home")) return PhoneType.Home;
        return PhoneType.Other;
    }

    private static EmailType MapEmailType(List<string> types)
    {
        if (types.Contains("work")) return EmailType.Work;
        // A home e-mail maps to Personal.
        if (types.Contains("home")) return EmailType.Personal;
        return EmailType.Other;
    }

    private static string? NullIfEmpty(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Splits a structured value on ";" that is not escaped, and unescapes each part.
    /// </summary>
    private static List<string> SplitComponents(string value) =>
        Regex.Split(value, @"(?<!\\);").Select(Unescape).ToList();

    /// <summary>
    /// Only \\, \;, \, and \n or \N are unescaped, and \n becomes a newline. Any other backslash
    /// sequence is left as written.
    /// </summary>
    private static string Unescape(string value) =>
        Regex.Replace(value, @"\\([\\;,nN])", m => m.Groups[1].Value is "n" or "N" ? "\n" : m.Groups[1].Value);

    private static int IndexOutsideQuotes(string text, char separator)
    {
        var inQuotes = false;
        for (var i = 0; i < text.Length; i++)
        {
            // Each quote toggles the state, so a separator between quotes is skipped. An
            // unbalanced quote leaves the rest of the text inside quotes, and the result is -1.
            if (text[i] == '"') inQuotes = !inQuotes;
            else if (text[i] == separator && !inQuotes) return i;
        }
        return -1;
    }

    private static List<string> SplitOutsideQuotes(string text, char separator)
    {
        var parts = new List<string>();
        int index;
        // Example: 'TEL;TYPE="a;b";PREF' splits into TEL, TYPE="a;b" and PREF.
        while ((index = IndexOutsideQuotes(text, separator)) >= 0)
        {
            parts.Add(text[..index]);
            text = text[(index + 1)..];
        }
        parts.Add(text);
        return parts;
    }

    private static string DecodeQuotedPrintable(string value, Encoding encoding)
    {
        var bytes = new List<byte>();
        for (var i = 0; i < value.Length; i++)
        {
            // "=" followed by two hex digits becomes one raw byte. Other characters are re-encoded
            // in the same charset, so a multi-byte character written as two escapes, e.g. "=C3=A5"
            // in UTF-8, is joined before decoding. An "=" near the end without two hex digits
            // after it is kept as a literal.
            if (value[i] == '=' && i + 2 < value.Length && Uri.IsHexDigit(value[i + 1]) && Uri.IsHexDigit(value[i + 2]))
            {
                bytes.Add(Convert.ToByte(value.Substring(i + 1, 2), 16));
                i += 2;
            }
            else
                bytes.AddRange(encoding.GetBytes(value[i].ToString()));
        }
        return encoding.GetString(bytes.ToArray());
    }
}
