/*
 * Asks the AI provider for a short status summary of one contact. A plain-text context of the
 * contact's facts goes into the user prompt. The request and the response are each written to the
 * audit repository when one is supplied, and the provider's outcome is copied into an
 * AIUseCaseResult.
 */
using System.Text.Json;
using SyviVia.Core.Contracts;
using SyviVia.Core.Domain;

namespace SyviVia.Core.UseCases;

public class ContactStatusUseCase
{
    private readonly IAIProvider _aiProvider;
    /// <summary>
    /// Optional; when it is null, LogAuditEventAsync returns at once and nothing is audited.
    /// </summary>
    private readonly IAuditRepository? _auditRepository;
    
    public ContactStatusUseCase(IAIProvider aiProvider, IAuditRepository? auditRepository = null)
    {
        _aiProvider = aiProvider;
        _auditRepository = auditRepository;
    }
    
    public async Task<AIUseCaseResult> ExecuteAsync(Contact contact)
    {
        var contactContext = BuildContactContext(contact);
        
        var request = new AIRequest
        {
            Operation = AIOperationType.SuggestStatus,
            SystemPrompt = "Du er en assistent som analyserer kontaktstatus. Gi én kort statuslinje og list eventuelle åpne saker. Hvis ingen åpne saker finnes, si det tydelig.",
            UserPrompt = $"Hva er status på denne kontakten?\n\n{contactContext}",
            ContextJson = JsonSerializer.Serialize(new { contactId = contact.Id })
        };
        
        // Logged before the provider call, so the request is recorded even if GenerateAsync
        // throws.
        await LogAuditEventAsync(AuditEventKind.AIRequest, contact.Id, "Get contact status", request);
        
        var response = await _aiProvider.GenerateAsync(request);
        
        await LogAuditEventAsync(AuditEventKind.AIResponse, contact.Id, 
            response.Success ? "Status retrieved" : $"Status failed: {response.Error}", response);
        
        return new AIUseCaseResult
        {
            Success = response.Success,
            Content = response.Content,
            Error = response.Error,
            IsFromTestProvider = response.IsFromTestProvider
        };
    }
    
    /// <summary>
    /// Builds one "label: value" line per fact, joined with newlines. The company and favorite
    /// lines are left out when the value is empty or false, while the last-contact line always
    /// appears, using a fixed fallback text when no timestamp exists.
    /// </summary>
    private static string BuildContactContext(Contact contact)
    {
        var parts = new List<string>
        {
            $"Navn: {contact.FullName}",
            $"Status: {contact.Status}"
        };
        
        if (!string.IsNullOrEmpty(contact.Company))
            parts.Add($"Firma: {contact.Company}");
        
        // Dates are converted to local time and formatted with the current culture's month names.
        if (contact.LastUsedUtc.HasValue)
            parts.Add($"Sist kontakt: {contact.LastUsedUtc.Value.ToLocalTime():d. MMM yyyy}");
        else
            parts.Add("Sist kontakt: Ukjent");
        
        if (contact.IsFavorite)
            parts.Add("Favoritt: Ja");
        
        parts.Add($"Registrert: {contact.CreatedUtc.ToLocalTime():d. MMM yyyy}");
        
        return string.Join("\n", parts);
    }
    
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
