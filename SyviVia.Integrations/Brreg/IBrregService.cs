namespace SyviVia.Integrations.Brreg;

/// <summary>
/// Interface for Brreg (Norwegian business registry) service.
/// </summary>
public interface IBrregService
{
    /// <summary>
    /// Looks up an organization by its 9-digit organization number.
    /// </summary>
    Task<BrregResult> GetOrganizationAsync(string organizationNumber);
    
    /// <summary>
    /// Searches organizations by name.
    /// </summary>
    Task<BrregSearchResult> SearchOrganizationsAsync(string name, int maxResults = 10);
    
    /// <summary>
    /// Validates an organization number format.
    /// </summary>
    bool ValidateOrganizationNumber(string organizationNumber);
}
