/*
 * Wraps HTTP calls to the Brønnøysund entity register for two operations: fetching one entity by
 * its nine-digit number and searching entities by name. Each async call checks its input, sends a
 * GET through the shared client, deserialises the JSON into private response classes and maps them
 * into the public BrregOrganization and BrregAddress models. Both async methods catch exceptions
 * and return them as a result object with Success false and a Norwegian error message. Lookup and
 * search share MapToOrganization, so both produce the same organization shape.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace SyviVia.Integrations.Brreg;

/// <summary>
/// Service for Brønnøysundregisteret (Brreg) integration.
/// Supports looking up and searching Norwegian business entities.
/// </summary>
public class BrregService : IBrregService
{
    /// <summary>
    /// Used for every request; when none is injected the constructor creates its own instance.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Root of the register's REST API; lookups append /enheter/{number} and searches append
    /// /enheter with query parameters.
    /// </summary>
    private const string BaseUrl = "https://data.brreg.no/enhetsregisteret/api";
    /// <summary>
    /// Anchored at both ends, so a string matches only when it is exactly nine digits; for example
    /// 123456789 passes while 12345678 and 1234567890 fail.
    /// </summary>
    private static readonly Regex OrgNumberRegex = new(@"^\d{9}$", RegexOptions.Compiled);

    /// <summary>
    /// Initializes the Brreg service with a configured HTTP client.
    /// </summary>
    public BrregService(HttpClient? httpClient = null)
    {
        // Falls back to a new client when the caller passes null, so the service can be built
        // without dependency injection.
        _httpClient = httpClient ?? new HttpClient();
        // Added to the client's default headers, so it goes on every request sent through this
        // client instance, including requests made by any other code holding the same instance.
        _httpClient.DefaultRequestHeaders.Add("Accept", "application/json");
    }

    /// <summary>
    /// Validates an organization number format (9 digits).
    /// </summary>
    public bool ValidateOrganizationNumber(string organizationNumber)
    {
        // Null, empty or whitespace-only input is rejected before any cleaning.
        if (string.IsNullOrWhiteSpace(organizationNumber))
            return false;

        // Remove any spaces or dashes
        var cleaned = organizationNumber.Replace(" ", "").Replace("-", "");
        
        // Example: "123 456-789" becomes "123456789" and matches; "12345 678" leaves eight digits
        // and fails.
        return OrgNumberRegex.IsMatch(cleaned);
    }

    /// <summary>
    /// Looks up an organization by its 9-digit organization number.
    /// </summary>
    /// <param name="organizationNumber">The organization number (should be 9 digits)</param>
    /// <returns>Organization details or error if not found</returns>
    public async Task<BrregResult> GetOrganizationAsync(string organizationNumber)
    {
        // Everything below runs inside the try, so any exception becomes a failed BrregResult
        // instead of reaching the caller.
        try
        {
            // Clean and validate
            var cleaned = organizationNumber?.Replace(" ", "").Replace("-", "") ?? "";
            
            // Cleaning happens here as well as inside the validator because the cleaned value, not
            // the raw input, goes into the request path; a null input becomes an empty string and
            // fails validation.
            if (!ValidateOrganizationNumber(cleaned))
            {
                return new BrregResult
                {
                    Success = false,
                    Error = "Ugyldig organisasjonsnummer. Må være 9 siffer."
                };
            }

            // Only a validated nine-digit string reaches the path, so no escaping is needed.
            var response = await _httpClient.GetAsync($"{BaseUrl}/enheter/{cleaned}");
            
            if (!response.IsSuccessStatusCode)
            {
                // A 404 gets its own message naming the number; any other non-success status
                // reports the status code instead.
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    return new BrregResult
                    {
                        Success = false,
                        Error = $"Fant ingen organisasjon med nummer {cleaned}"
                    };
                }

                return new BrregResult
                {
                    Success = false,
                    Error = $"Feil ved oppslag: {response.StatusCode}"
                };
            }

            // ReadFromJsonAsync uses web serializer defaults, but the JsonPropertyName attributes
            // on the response classes fix the property names either way.
            var content = await response.Content.ReadFromJsonAsync<BrregApiResponse>();
            
            // A JSON body of literally null deserialises to null and is reported as a parse
            // failure.
            if (content == null)
            {
                return new BrregResult
                {
                    Success = false,
                    Error = "Kunne ikke parse respons fra Brreg"
                };
            }

            return new BrregResult
            {
                Success = true,
                Organization = MapToOrganization(content)
            };
        }
        catch (HttpRequestException ex)
        {
            // Caught before the general handler so network failures get a distinct message.
            return new BrregResult
            {
                Success = false,
                Error = $"Nettverksfeil: {ex.Message}"
            };
        }
        catch (Exception ex)
        {
            // Anything else lands here, including a JsonException from a malformed response body.
            return new BrregResult
            {
                Success = false,
                Error = $"Uventet feil: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Searches organizations by name.
    /// </summary>
    /// <param name="name">Company name to search for</param>
    /// <param name="maxResults">Maximum number of results to return</param>
    /// <returns>Search results with matched organizations</returns>
    public async Task<BrregSearchResult> SearchOrganizationsAsync(string name, int maxResults = 10)
    {
        try
        {
            // Short names are rejected without calling the API; whitespace counts toward the
            // length, so "a " passes this check.
            if (string.IsNullOrWhiteSpace(name) || name.Length < 2)
            {
                return new BrregSearchResult
                {
                    Success = false,
                    Error = "Søkeord må være minst 2 tegn"
                };
            }

            // URL encode the search term and add pagination
            var encodedName = Uri.EscapeDataString(name);
            // maxResults is passed unchanged as the page size, with no range check; the default 10
            // yields size=10, and no page parameter is sent.
            var url = $"{BaseUrl}/enheter?navn={encodedName}&size={maxResults}";

            var response = await _httpClient.GetAsync(url);
            
            if (!response.IsSuccessStatusCode)
            {
                return new BrregSearchResult
                {
                    Success = false,
                    Error = $"Feil ved søk: {response.StatusCode}"
                };
            }

            var json = await response.Content.ReadAsStringAsync();
            // Deserialize here uses default serializer options, which match names
            // case-sensitively; binding still works because every property has an exact
            // JsonPropertyName.
            var apiResponse = System.Text.Json.JsonSerializer.Deserialize<BrregSearchApiResponse>(json);

            if (apiResponse == null)
            {
                return new BrregSearchResult
                {
                    Success = false,
                    Error = "Kunne ikke parse søkerespons fra Brreg"
                };
            }

            // A missing _embedded or enheter block yields an empty list rather than null.
            var organizations = apiResponse.Embedded?.Enheter?
                .Select(MapToOrganization)
                .ToList() ?? new List<BrregOrganization>();

            // TotalHits comes from the page block when present and can exceed the list length: 250
            // total with size=10 gives 10 organizations and TotalHits 250; without a page block it
            // falls back to the number returned.
            return new BrregSearchResult
            {
                Success = true,
                Organizations = organizations,
                TotalHits = apiResponse.Page?.TotalElements ?? organizations.Count
            };
        }
        catch (HttpRequestException ex)
        {
            return new BrregSearchResult
            {
                Success = false,
                Error = $"Nettverksfeil: {ex.Message}"
            };
        }
        catch (Exception ex)
        {
            return new BrregSearchResult
            {
                Success = false,
                Error = $"Uventet feil: {ex.Message}"
            };
        }
    }

    #region Private Mapping Methods

    /// <summary>
    /// Shared by lookup and search; required strings default to empty, optional values stay null,
    /// and missing bankruptcy or dissolution flags count as false.
    /// </summary>
    private static BrregOrganization MapToOrganization(BrregApiResponse api)
    {
        return new BrregOrganization
        {
            OrganizationNumber = api.Organisasjonsnummer ?? "",
            Name = api.Navn ?? "",
            OrganizationForm = api.Organisasjonsform?.Kode ?? "",
            IndustryCode = api.Naeringskode1?.Kode,
            IndustryDescription = api.Naeringskode1?.Beskrivelse,
            NumberOfEmployees = api.AntallAnsatte,
            Website = api.Hjemmeside,
            BusinessAddress = MapAddress(api.Forretningsadresse),
            PostalAddress = MapAddress(api.Postadresse),
            FoundedDate = ParseDate(api.Stiftelsesdato),
            IsInBankruptcy = api.Konkurs ?? false,
            IsBeingDissolved = api.UnderAvvikling ?? false
        };
    }

    /// <summary>
    /// Null in, null out. Only the first address line is kept, so any later lines are dropped; a
    /// missing country is filled with Norge.
    /// </summary>
    private static BrregAddress? MapAddress(BrregApiAddress? api)
    {
        if (api == null) return null;

        var street = api.Adresse?.FirstOrDefault() ?? "";

        return new BrregAddress
        {
            Street = street,
            PostalCode = api.Postnummer,
            City = api.Poststed,
            Country = api.Land ?? "Norge"
        };
    }

    /// <summary>
    /// Empty or unparseable dates become null rather than throwing; TryParse uses the current
    /// culture, and an ISO yyyy-MM-dd string parses to a date of unspecified kind.
    /// </summary>
    private static DateTime? ParseDate(string? dateString)
    {
        if (string.IsNullOrEmpty(dateString)) return null;
        
        if (DateTime.TryParse(dateString, out var date))
            return date;
            
        return null;
    }

    #endregion

    #region API Response Models (private)

    /// <summary>
    /// Mirrors one entity as the register returns it; search results reuse it for each element of
    /// the embedded list, which is why one mapper serves both paths.
    /// </summary>
    private class BrregApiResponse
    {
        [JsonPropertyName("organisasjonsnummer")]
        public string? Organisasjonsnummer { get; set; }

        [JsonPropertyName("navn")]
        public string? Navn { get; set; }

        [JsonPropertyName("organisasjonsform")]
        public BrregApiOrgForm? Organisasjonsform { get; set; }

        [JsonPropertyName("naeringskode1")]
        public BrregApiNaering? Naeringskode1 { get; set; }

        [JsonPropertyName("antallAnsatte")]
        public int? AntallAnsatte { get; set; }

        [JsonPropertyName("hjemmeside")]
        public string? Hjemmeside { get; set; }

        [JsonPropertyName("forretningsadresse")]
        public BrregApiAddress? Forretningsadresse { get; set; }

        [JsonPropertyName("postadresse")]
        public BrregApiAddress? Postadresse { get; set; }

        [JsonPropertyName("stiftelsesdato")]
        public string? Stiftelsesdato { get; set; }

        [JsonPropertyName("konkurs")]
        public bool? Konkurs { get; set; }

        [JsonPropertyName("underAvvikling")]
        public bool? UnderAvvikling { get; set; }
    }

    private class BrregApiOrgForm
    {
        [JsonPropertyName("kode")]
        public string? Kode { get; set; }

        [JsonPropertyName("beskrivelse")]
        public string? Beskrivelse { get; set; }
    }

    private class BrregApiNaering
    {
        [JsonPropertyName("kode")]
        public string? Kode { get; set; }

        [JsonPropertyName("beskrivelse")]
        public string? Beskrivelse { get; set; }
    }

    private class BrregApiAddress
    {
        [JsonPropertyName("adresse")]
        public List<string>? Adresse { get; set; }

        [JsonPropertyName("postnummer")]
        public string? Postnummer { get; set; }

        [JsonPropertyName("poststed")]
        public string? Poststed { get; set; }

        [JsonPropertyName("land")]
        public string? Land { get; set; }
    }

    /// <summary>
    /// Envelope of a search response: matching entities sit under _embedded and paging totals under
    /// page.
    /// </summary>
    private class BrregSearchApiResponse
    {
        [JsonPropertyName("_embedded")]
        public BrregEmbedded? Embedded { get; set; }

        [JsonPropertyName("page")]
        public BrregPage? Page { get; set; }
    }

    private class BrregEmbedded
    {
        [JsonPropertyName("enheter")]
        public List<BrregApiResponse>? Enheter { get; set; }
    }

    private class BrregPage
    {
        /// <summary>
        /// Non-nullable, so a page block without totalElements gives 0 rather than falling back to
        /// the list count.
        /// </summary>
        [JsonPropertyName("totalElements")]
        public int TotalElements { get; set; }

        [JsonPropertyName("totalPages")]
        public int TotalPages { get; set; }
    }

    #endregion
}

#region Public Models

/// <summary>
/// Result of a Brreg lookup operation.
/// </summary>
public class BrregResult
{
    /// <summary>
    /// False whenever Error is set; Organization is filled only on success.
    /// </summary>
    public bool Success { get; set; }
    public BrregOrganization? Organization { get; set; }
    public string? Error { get; set; }
}

/// <summary>
/// Organization data from Brreg.
/// </summary>
public class BrregOrganization
{
    /// <summary>
    /// Empty rather than null when the register omits the value, because the mapper substitutes an
    /// empty string.
    /// </summary>
    public string OrganizationNumber { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string OrganizationForm { get; set; } = string.Empty;
    public string? IndustryCode { get; set; }
    public string? IndustryDescription { get; set; }
    public int? NumberOfEmployees { get; set; }
    public string? Website { get; set; }
    public BrregAddress? BusinessAddress { get; set; }
    public BrregAddress? PostalAddress { get; set; }
    public DateTime? FoundedDate { get; set; }
    /// <summary>
    /// False both when the register reports false and when it omits the flag.
    /// </summary>
    public bool IsInBankruptcy { get; set; }
    public bool IsBeingDissolved { get; set; }
}

/// <summary>
/// Address from Brreg.
/// </summary>
public class BrregAddress
{
    public string? Street { get; set; }
    public string? PostalCode { get; set; }
    public string? City { get; set; }
    public string? Country { get; set; }
}

/// <summary>
/// Search result from Brreg.
/// </summary>
public class BrregSearchResult
{
    /// <summary>
    /// On failure Organizations stays the empty list from its initialiser and TotalHits stays 0.
    /// </summary>
    public bool Success { get; set; }
    public List<BrregOrganization> Organizations { get; set; } = new();
    public int TotalHits { get; set; }
    public string? Error { get; set; }
}

#endregion
