/*
 * Reads a CSV file of contacts and turns its rows into imported contacts for preview. PreviewAsync
 * reads all lines as UTF-8. Until a column mapping is stored with SetMapping, it returns only the
 * header columns and a row count. SuggestMapping can build a mapping from those headers by
 * matching keywords. With a mapping set, ParseCsv skips the header row, splits each line with
 * ParseCsvLine and passes the fields to MapFieldsToContact, which builds one contact per row. The
 * stored mapping is the only state kept between calls.
 */
using System.Text;
using SyviVia.Core.Contracts;
using SyviVia.Core.Domain;

namespace SyviVia.Integrations.Import;

public class CsvImportSource : IContactImportSource
{
    public string SourceName => "CSV";
    public string Description => "Importer kontakter fra CSV-fil";
    public IReadOnlyList<string> SupportedFileExtensions => new[] { ".csv", ".txt" };
    public bool RequiresAuthentication => false;
    public bool IsEnabled => true;

    /// <summary>
    /// Column mapping read by PreviewAsync; while it is null, preview stops after reading the
    /// header row.
    /// </summary>
    private CsvFieldMapping? _mapping;

    public void SetMapping(CsvFieldMapping mapping)
    {
        _mapping = mapping ?? throw new ArgumentNullException(nameof(mapping));
    }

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
        // A missing path, a missing file, an empty file and any exception during reading or
        // parsing all return a failed result with a message instead of throwing; cancellation
        // through ct is caught the same way.
        if (string.IsNullOrEmpty(filePath))
        {
            return new ImportPreviewResult
            {
                Success = false,
                ErrorMessage = "Filsti er påkrevd for CSV-import."
            };
        }

        if (!File.Exists(filePath))
        {
            return new ImportPreviewResult
            {
                Success = false,
                ErrorMessage = $"Filen finnes ikke: {filePath}"
            };
        }

        try
        {
            var lines = await File.ReadAllLinesAsync(filePath, Encoding.UTF8, ct);

            if (lines.Length == 0)
            {
                return new ImportPreviewResult
                {
                    Success = false,
                    ErrorMessage = "CSV-filen er tom."
                };
            }

            // Without a mapping, TotalCount is every line after the header, blank ones included.
            // AvailableColumns can go to SuggestMapping, and the result to SetMapping, before
            // previewing again.
            if (_mapping == null)
            {
                var headers = ParseCsvLine(lines[0]);

                return new ImportPreviewResult
                {
                    Success = true,
                    Contacts = new List<ImportedContact>(),
                    TotalCount = lines.Length - 1,
                    SourceInfo = $"Headers: {string.Join(", ", headers)}",
                    RequiresMappingConfiguration = true,
                    AvailableColumns = headers
                };
            }

            // Here TotalCount counts parsed contacts only, so blank rows and nameless rows are not
            // included.
            var contacts = ParseCsv(lines, _mapping);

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
            return new ImportPreviewResult
            {
                Success = false,
                ErrorMessage = $"Feil ved lesing av CSV: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Each trimmed, lower-cased header goes only to the first branch it matches, so order decides:
    /// "Email Address" becomes an email column, and "Postal Address" becomes the address column,
    /// not the postal code. When several headers match one field, the last one wins, except for the
    /// plain email and phone columns, which keep the first.
    /// </summary>
    public static CsvFieldMapping SuggestMapping(IReadOnlyList<string> headers)
    {
        var mapping = new CsvFieldMapping();

        for (var i = 0; i < headers.Count; i++)
        {
            var header = headers[i].Trim().ToLowerInvariant();

            if (header.Contains("full") && header.Contains("name") || header == "name" || header == "navn" || header == "fullname")
            {
                mapping.FullNameColumn = i;
            }
            else if (header.Contains("first") || header == "fornavn" || header == "firstname")
            {
                mapping.FirstNameColumn = i;
            }
            else if (header.Contains("last") || header == "etternavn" || header == "surname" || header == "lastname")
            {
                mapping.LastNameColumn = i;
            }
            else if (header.Contains("company") || header.Contains("org") || header == "firma" || header == "selskap")
            {
                mapping.CompanyColumn = i;
            }
            else if (header.Contains("title") || header.Contains("role") || header == "tittel" || header == "stilling")
            {
                mapping.RoleColumn = i;
            }
            else if (header.Contains("email") || header.Contains("e-post") || header.Contains("mail"))
            {
                if (header.Contains("work") || header.Contains("jobb"))
                {
                    mapping.WorkEmailColumn = i;
                }
                else if (mapping.EmailColumn == null)
                {
                    mapping.EmailColumn = i;
                }
            }
            else if (header.Contains("phone") || header.Contains("telefon") || header.Contains("tel") ||
                     header.Contains("mobil") || header.Contains("cell"))
            {
                // Mobile is tested before work, so "Work Mobile" maps to the mobile column; "Tel"
                // with neither word becomes the general phone column.
                if (header.Contains("mobile") || header.Contains("mobil") || header.Contains("cell"))
                {
                    mapping.MobilePhoneColumn = i;
                }
                else if (header.Contains("work") || header.Contains("jobb"))
                {
                    mapping.WorkPhoneColumn = i;
                }
                else if (mapping.PhoneColumn == null)
                {
                    mapping.PhoneColumn = i;
                }
            }
            else if (header.Contains("address") || header.Contains("adresse") || header == "street" || header == "gate")
            {
                mapping.AddressColumn = i;
            }
            else if (header.Contains("city") || header == "by" || header == "sted")
            {
                mapping.CityColumn = i;
            }
            else if (header.Contains("postal") || header.Contains("zip") || header == "postnr" || header == "postnummer")
            {
                mapping.PostalCodeColumn = i;
            }
            else if (header.Contains("country") || header == "land")
            {
                mapping.CountryColumn = i;
            }
            else if (header.Contains("tag") || header.Contains("category") || header == "kategori" || header == "kategorier")
            {
                mapping.TagsColumn = i;
            }
        }

        return mapping;
    }

    /// <summary>
    /// Index 0 is the header and is skipped, and lineNum is the array index, so the first data row
    /// is 1. Whitespace-only lines and rows that MapFieldsToContact rejects are left out, so the
    /// result can be shorter than the data rows.
    /// </summary>
    public static List<ImportedContact> ParseCsv(string[] lines, CsvFieldMapping mapping)
    {
        var contacts = new List<ImportedContact>();

        for (var lineNum = 1; lineNum < lines.Length; lineNum++)
        {
            var line = lines[lineNum];
            if (string.IsNullOrWhiteSpace(line))
                continue;

            var fields = ParseCsvLine(line);
            var contact = MapFieldsToContact(fields, mapping, lineNum);

            if (contact != null)
                contacts.Add(contact);
        }

        return contacts;
    }

    /// <summary>
    /// Every mapped column goes through GetField, so unset or out-of-range columns read as empty
    /// and short rows still map their leading fields.
    /// </summary>
    private static ImportedContact? MapFieldsToContact(List<string> fields, CsvFieldMapping mapping, int lineNumber)
    {
        var contact = new Contact { Id = Guid.NewGuid() };
        var rawData = new Dictionary<string, string>();
        var warnings = new List<string>();

        // A full-name column inside the row takes precedence; otherwise first and last are joined
        // and trimmed, so "Kari" with an empty last name gives "Kari".
        if (mapping.FullNameColumn.HasValue && mapping.FullNameColumn.Value < fields.Count)
        {
            contact.FullName = fields[mapping.FullNameColumn.Value].Trim();
        }
        else
        {
            var first = GetField(fields, mapping.FirstNameColumn);
            var last = GetField(fields, mapping.LastNameColumn);
            contact.FullName = $"{first} {last}".Trim();
        }

        // A row without a name returns null, which ParseCsv drops.
        if (string.IsNullOrWhiteSpace(contact.FullName))
        {
            warnings.Add($"Linje {lineNumber}: Mangler navn, hopper over");
            return null;
        }

        contact.Company = GetField(fields, mapping.CompanyColumn);
        contact.Role = GetField(fields, mapping.RoleColumn);

        var email = GetField(fields, mapping.EmailColumn);
        // Emails are stored trimmed and lower-cased; the plain column is typed Personal and the
        // work column Work, so one row can give two emails.
        if (!string.IsNullOrEmpty(email))
        {
            contact.Emails.Add(new ContactEmail
            {
                Type = EmailType.Personal,
                Address = email.ToLowerInvariant().Trim()
            });
        }

        var workEmail = GetField(fields, mapping.WorkEmailColumn);
        if (!string.IsNullOrEmpty(workEmail))
        {
            contact.Emails.Add(new ContactEmail
            {
                Type = EmailType.Work,
                Address = workEmail.ToLowerInvariant().Trim()
            });
        }

        var phone = GetField(fields, mapping.PhoneColumn);
        if (!string.IsNullOrEmpty(phone))
        {
            contact.Phones.Add(new ContactPhone
            {
                Type = PhoneType.Other,
                Number = VCardImportSource.NormalizePhoneNumber(phone)
            });
        }

        var mobile = GetField(fields, mapping.MobilePhoneColumn);
        if (!string.IsNullOrEmpty(mobile))
        {
            contact.Phones.Add(new ContactPhone
            {
                Type = PhoneType.Mobile,
                Number = VCardImportSource.NormalizePhoneNumber(mobile)
            });
        }

        var work = GetField(fields, mapping.WorkPhoneColumn);
        if (!string.IsNullOrEmpty(work))
        {
            contact.Phones.Add(new ContactPhone
            {
                Type = PhoneType.Work,
                Number = VCardImportSource.NormalizePhoneNumber(work)
            });
        }

        var address = GetField(fields, mapping.AddressColumn);
        var city = GetField(fields, mapping.CityColumn);
        var postalCode = GetField(fields, mapping.PostalCodeColumn);
        var country = GetField(fields, mapping.CountryColumn);

        // An address is added only when street or city is present, so postal code or country alone
        // add none; every CSV address is typed Work.
        if (!string.IsNullOrEmpty(address) || !string.IsNullOrEmpty(city))
        {
            contact.Addresses.Add(new ContactAddress
            {
                Type = AddressType.Work,
                Line1 = address,
                City = city,
                PostalCode = postalCode,
                Country = country
            });
        }

        var tags = GetField(fields, mapping.TagsColumn);
        if (!string.IsNullOrEmpty(tags))
        {
            // Tags split on comma or semicolon with empties removed, so "vip; kunde,,lead" gives
            // vip, kunde and lead; a comma survives here only if the cell was quoted.
            foreach (var tag in tags.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                contact.Tags.Add(tag.Trim());
            }
        }

        // RawData keeps every field untrimmed as col_0, col_1 and so on, including unmapped
        // columns.
        for (var i = 0; i < fields.Count; i++)
        {
            rawData[$"col_{i}"] = fields[i];
        }

        return new ImportedContact
        {
            Contact = contact,
            RawData = rawData,
            Warnings = warnings
        };
    }

    /// <summary>
    /// Unset, negative or out-of-range indexes give an empty string; values in range are trimmed.
    /// </summary>
    private static string GetField(List<string> fields, int? index)
    {
        if (!index.HasValue || index.Value < 0 || index.Value >= fields.Count)
            return string.Empty;

        return fields[index.Value].Trim();
    }

    /// <summary>
    /// Splits on the delimiter only outside double quotes. Quote characters toggle quoted state and
    /// are dropped, and a doubled quote inside quotes becomes one literal quote: "a,b",c gives a,b
    /// and c. Fields are not trimmed.
    /// </summary>
    public static List<string> ParseCsvLine(string line, char delimiter = ',')
    {
        var result = new List<string>();
        var current = new StringBuilder();
        var inQuotes = false;

        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];

            if (c == '"')
            {
                if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                {
                    current.Append('"');
                    i++;
                }
                else
                {
                    inQuotes = !inQuotes;
                }
            }
            else if (c == delimiter && !inQuotes)
            {
                result.Add(current.ToString());
                current.Clear();
            }
            else
            {
                current.Append(c);
            }
        }

        // The last field is added after the loop, so an empty line gives one empty field and a
        // trailing delimiter adds a final empty field.
        result.Add(current.ToString());
        return result;
    }
}

/// <summary>
/// Zero-based column indexes into a parsed row; null leaves a field unmapped.
/// </summary>
public class CsvFieldMapping
{
    public int? FullNameColumn { get; set; }
    public int? FirstNameColumn { get; set; }
    public int? LastNameColumn { get; set; }
    public int? CompanyColumn { get; set; }
    public int? RoleColumn { get; set; }
    public int? EmailColumn { get; set; }
    public int? WorkEmailColumn { get; set; }
    public int? PhoneColumn { get; set; }
    public int? MobilePhoneColumn { get; set; }
    public int? WorkPhoneColumn { get; set; }
    public int? AddressColumn { get; set; }
    public int? CityColumn { get; set; }
    public int? PostalCodeColumn { get; set; }
    public int? CountryColumn { get; set; }
    public int? TagsColumn { get; set; }
    public int? NotesColumn { get; set; }
}
