/*
 * Builds a plain-text summary of one contact, wraps it in a next-actions request with a fixed
 * prompt, and sends it to the AI provider. The request is audited before the provider call and the
 * response after it, so the two audit entries bracket the call. The response's fields are copied
 * into an AIUseCaseResult for the caller. Auditing happens only when a repository was passed to
 * the constructor.
 */
using System.Text.Json;
using SyviVia.Core.Contracts;
using SyviVia.Core.Domain;

namespace SyviVia.Core.UseCases;

/// <summary>
/// Asks the AI provider for three ranked next-step suggestions for a contact and logs the request
/// and the response.
/// </summary>
public class NextActionUseCase
{
    private readonly IAIProvider _aiProvider;
    /// <summary>
    /// May be null, in which case LogAuditEventAsync returns at once and no audit entries are
    /// written.
    /// </summary>
    private readonly IAuditRepository? _auditRepository;
    
    public NextActionUseCase(IAIProvider aiProvider, IAuditRepository? auditRepository = null)
    {
        _aiProvider = aiProvider;
        _auditRepository = auditRepository;
    }
    
    public async Task<AIUseCaseResult> ExecuteAsync(Contact contact)
    {
        var contactContext = BuildContactContext(contact);
        
        // ContextJson carries only the contact id; the contact's details reach the provider solely
        // through the user prompt text.
        var request = new AIRequest
        {
            Operation = AIOperationType.SuggestNextActions,
            SystemPrompt = "Du er en assistent som foreslår neste handling for en kontakt.\r\nGi nøyaktig 3 forslag rangert fra lav risiko til høy nytte.\r\nHver forslag skal ha:\r\n- Tittel\r\n- Risikonivå (lav/middels/høy)\r\n- Kort beskrivelse\r\n\r\nIkke foreslå handlinger som krever data vi ikke har.\r\nHvis kontakten har lite data, foreslå å samle mer informasjon.",
            UserPrompt = $"Foreslå neste steg for denne kontakten:\n\n{contactContext}",
            ContextJson = JsonSerializer.Serialize(new { contactId = contact.Id })
        };
        
        await LogAuditEventAsync(AuditEventKind.AIRequest, contact.Id, "Suggest next action", request);
        
        // If this call throws, the exception propagates and no response audit entry is written,
        // though the request entry already exists.
        var response = await _aiProvider.GenerateAsync(request);
        
        // The whole response object is serialized as the payload, and a failure's error text is
        // put in the summary.
        await LogAuditEventAsync(AuditEventKind.AIResponse, contact.Id, 
            response.Success ? "Actions suggested" : $"Suggest failed: {response.Error}", response);
        
        return new AIUseCaseResult
        {
            Success = response.Success,
            Content = response.Content,
            Error = response.Error,
            IsFromTestProvider = response.IsFromTestProvider
        };
    }
    
    private static string BuildContactContext(Contact contact)
    {
        var parts = new List<string>
        {
            $"Navn: {contact.FullName}",
            $"Status: {contact.Status}"
        };
        
        if (!string.IsNullOrEmpty(contact.Company))
            parts.Add($"Firma: {contact.Company}");
        
        if (!string.IsNullOrEmpty(contact.Role))
            parts.Add($"Stilling: {contact.Role}");
        
        // Only the counts of phones and emails are sent, never the values themselves.
        parts.Add($"Telefoner: {contact.Phones.Count}");
        parts.Add($"E-poster: {contact.Emails.Count}");
        
        // The tags line is left out when there are no tags; for example, tags "kunde" and "vip"
        // give "Tags: kunde, vip".
        if (contact.Tags.Count > 0)
            parts.Add($"Tags: {string.Join(", ", contact.Tags)}");
        
        // A contact with no last use date is described as never contacted, rather than leaving the
        // line out.
        if (contact.LastUsedUtc.HasValue)
        {
            // TimeSpan.Days truncates to whole days, so a last use 36 hours ago gives 1.
            var daysSinceLast = (DateTime.UtcNow - contact.LastUsedUtc.Value).Days;
            parts.Add($"Dager siden sist kontakt: {daysSinceLast}");
        }
        else
            parts.Add("Aldri kontaktet via SyviVia");
        
        // Lines are joined with "\n" and the result has no trailing newline.
        return string.Join("\n", parts);
    }
    
    /// <summary>
    /// A null payload is stored as a null PayloadJson rather than the JSON text "null".
    /// </summary>
    private async Task LogAuditEventAsync(AuditEventKind kind, Guid entityId, string summary, object? payload)
    {
        if (_auditRepository == null) return;
        
        var auditEvent = new AuditEvent
        {
            Kind = kind,
            EntityType = "Contact",
            EntityId = entityId,
            Summary = summary,
            PayloadJson = payload != null ? JsonSerializer.Serialize(payload) : null
        };
        
        await _auditRepository.CreateAsync(auditEvent);
    }
}
