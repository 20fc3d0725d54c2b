/*
 * Ranks other contacts by how similar they are to a source contact, with no AI call. Each
 * candidate earns points for a matching company, role, shared tags and first-email domain, plus
 * one reason string per match. Candidates with no match are dropped, and the rest are sorted by
 * score and cut to maxResults. The match count is written to the audit repository when one is
 * supplied.
 */
using System.Text.Json;
using SyviVia.Core.Contracts;
using SyviVia.Core.Domain;

namespace SyviVia.Core.UseCases;

public class FindSimilarContactsUseCase
{
    private readonly IContactRepository _contactRepository;
    private readonly IAuditRepository? _auditRepository;
    
    public FindSimilarContactsUseCase(IContactRepository contactRepository, IAuditRepository? auditRepository = null)
    {
        _contactRepository = contactRepository;
        _auditRepository = auditRepository;
    }
    
    public async Task<FindSimilarResult> ExecuteAsync(Contact sourceContact, int maxResults = 10)
    {
        // Only the first 100 contacts from the repository are compared, and the source contact
        // itself is excluded by id.
        var allContacts = await _contactRepository.ListAsync(0, 100);
        var similarContacts = allContacts.Where(c => c.Id != sourceContact.Id).ToList();
        
        var matches = new List<SimilarContactMatch>();
        
        foreach (var contact in similarContacts)
        {
            var reasons = new List<string>();
            // Worked example: same company (30) plus same role (20) plus two shared tags (2 × 10)
            // plus same email domain (25) gives 95.
            var score = 0;
            
            // Both values must be non-empty and equal ignoring case, so two contacts with no
            // company never match.
            if (!string.IsNullOrEmpty(sourceContact.Company) && 
                !string.IsNullOrEmpty(contact.Company) &&
                sourceContact.Company.Equals(contact.Company, StringComparison.OrdinalIgnoreCase))
            {
                reasons.Add($"Samme firma: {contact.Company}");
                score += 30;
            }
            
            if (!string.IsNullOrEmpty(sourceContact.Role) && 
                !string.IsNullOrEmpty(contact.Role) &&
                sourceContact.Role.Equals(contact.Role, StringComparison.OrdinalIgnoreCase))
            {
                reasons.Add($"Samme stilling: {contact.Role}");
                score += 20;
            }
            
            // Intersect returns distinct values, so a tag repeated in either list counts once.
            var commonTags = sourceContact.Tags.Intersect(contact.Tags, StringComparer.OrdinalIgnoreCase).ToList();
            if (commonTags.Count > 0)
            {
                reasons.Add($"Felles tags: {string.Join(", ", commonTags)}");
                score += 10 * commonTags.Count;
            }
            
            var sourceDomain = GetEmailDomain(sourceContact);
            var contactDomain = GetEmailDomain(contact);
            if (!string.IsNullOrEmpty(sourceDomain) && !string.IsNullOrEmpty(contactDomain) &&
                sourceDomain.Equals(contactDomain, StringComparison.OrdinalIgnoreCase))
            {
                reasons.Add($"Samme e-postdomene: {contactDomain}");
                score += 25;
            }
            
            // A contact is kept only if at least one rule matched, which also means every kept
            // score is above zero.
            if (reasons.Count > 0)
            {
                matches.Add(new SimilarContactMatch
                {
                    Contact = contact,
                    Reasons = reasons,
                    Score = score
                });
            }
        }
        
        // OrderByDescending is stable, so equal scores keep the repository's order; a maxResults
        // of zero gives an empty list.
        var topMatches = matches.OrderByDescending(m => m.Score).Take(maxResults).ToList();
        
        await LogAuditEventAsync(sourceContact.Id, topMatches.Count);
        
        return new FindSimilarResult
        {
            Success = true,
            Matches = topMatches
        };
    }
    
    private static string? GetEmailDomain(Contact contact)
    {
        var email = contact.Emails.FirstOrDefault()?.Address;
        if (string.IsNullOrEmpty(email)) return null;
        
        var atIndex = email.IndexOf('@');
        return atIndex >= 0 && atIndex < email.Length - 1 ? email[(atIndex + 1)..].ToLowerInvariant() : null;
    }
    
    private async Task LogAuditEventAsync(Guid sourceContactId, int matchCount)
    {
        if (_auditRepository == null) return;
        
        // Recorded with kind AIRequest and no payload; the summary carries only the match count.
        var auditEvent = new AuditEvent
        {
            Kind = AuditEventKind.AIRequest,
            EntityType = "Contact",
            EntityId = sourceContactId,
            Summary = $"Find similar contacts: {matchCount} matches",
            PayloadJson = null
        };
        
        await _auditRepository.CreateAsync(auditEvent);
    }
}

public class FindSimilarResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public List<SimilarContactMatch> Matches { get; set; } = new();
}

public class SimilarContactMatch
{
    public Contact Contact { get; set; } = null!;
    public List<string> Reasons { get; set; } = new();
    public int Score { get; set; }
}
