/*
 * Asks the AI provider to draft an SMS or an email to a contact. The message type and tone become
 * phrases inside the system prompt, while a short contact profile and optional extra context form
 * the user prompt. The request and response are audited when an audit repository is supplied, and
 * the provider's outcome is returned as an AIUseCaseResult.
 */
using System.Text.Json;
using SyviVia.Core.Contracts;
using SyviVia.Core.Domain;

namespace SyviVia.Core.UseCases;

public class GenerateMessageUseCase
{
    private readonly IAIProvider _aiProvider;
    private readonly IAuditRepository? _auditRepository;
    
    public GenerateMessageUseCase(IAIProvider aiProvider, IAuditRepository? auditRepository = null)
    {
        _aiProvider = aiProvider;
        _auditRepository = auditRepository;
    }
    
    public async Task<AIUseCaseResult> ExecuteAsync(
        Contact contact, 
        MessageType messageType, 
        MessageTone tone,
        string? additionalContext = null)
    {
        var contactContext = BuildContactContext(contact, messageType);
        
        // Tone values not listed here fall back to a neutral phrase rather than failing.
        var toneString = tone switch
        {
            MessageTone.Professional => "profesjonell og formell",
            MessageTone.Friendly => "vennlig og uformell",
            MessageTone.Short => "kort og konsis (maks 2-3 setninger)",
            _ => "nøytral"
        };
        
        // Any message type other than SMS or Email gets a generic phrase here; in the user prompt
        // below, every type other than SMS is called an email.
        var messageTypeString = messageType switch
        {
            MessageType.SMS => "en kort SMS-melding (maks 160 tegn hvis mulig)",
            MessageType.Email => "en e-post med passende hilsen og avslutning",
            _ => "en melding"
        };
        
        var request = new AIRequest
        {
            Operation = AIOperationType.SuggestMessage,
            SystemPrompt = $"Du er en assistent som genererer {messageTypeString}.\r\nTonen skal være {toneString}.\r\n\r\nRegler:\r\n- Bruk kontaktens navn hvis passende\r\n- Ikke finn på fakta som ikke er gitt\r\n- Hold meldingen relevant og naturlig\r\n- For SMS: prioriter korthet\r\n- For e-post: inkluder passende hilsen",
            UserPrompt = $"Generer en {(messageType == MessageType.SMS ? "SMS" : "e-post")} til denne kontakten:\n\n{contactContext}" + 
                        (additionalContext != null ? $"\n\nTilleggskontekst: {additionalContext}" : ""),
            ContextJson = JsonSerializer.Serialize(new { contactId = contact.Id, messageType, tone }),
            Tone = tone
        };
        
        await LogAuditEventAsync(AuditEventKind.AIRequest, contact.Id, $"Generate {messageType} message", request);
        
        var response = await _aiProvider.GenerateAsync(request);
        
        await LogAuditEventAsync(AuditEventKind.AIResponse, contact.Id, 
            response.Success ? $"{messageType} generated" : $"Generate failed: {response.Error}", response);
        
        return new AIUseCaseResult
        {
            Success = response.Success,
            Content = response.Content,
            Error = response.Error,
            IsFromTestProvider = response.IsFromTestProvider
        };
    }
    
    /// <summary>
    /// Only the name is always included. Company and role appear when non-empty, and the phone or
    /// email flag appears only when it matches the requested message type and the contact has at
    /// least one.
    /// </summary>
    private static string BuildContactContext(Contact contact, MessageType messageType)
    {
        var parts = new List<string>
        {
            $"Navn: {contact.FullName}"
        };
        
        if (!string.IsNullOrEmpty(contact.Company))
            parts.Add($"Firma: {contact.Company}");
        
        if (!string.IsNullOrEmpty(contact.Role))
            parts.Add($"Stilling: {contact.Role}");
        
        if (messageType == MessageType.SMS && contact.Phones.Count > 0)
            parts.Add("Har telefon: Ja");
        
        if (messageType == MessageType.Email && contact.Emails.Count > 0)
            parts.Add("Har e-post: Ja");
        
        if (contact.LastUsedUtc.HasValue)
        {
            // TimeSpan.Days truncates to whole days, so a last use 2 days and 23 hours ago reports
            // 2.
            var daysSinceLast = (DateTime.UtcNow - contact.LastUsedUtc.Value).Days;
            parts.Add($"Dager siden sist kontakt: {daysSinceLast}");
        }
        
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
