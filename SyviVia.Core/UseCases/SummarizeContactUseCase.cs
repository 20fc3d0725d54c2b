/*
 * Builds a plain-text profile of one contact, sends it to the injected AI provider with a fixed
 * Norwegian instruction, and copies the provider's answer into an AIUseCaseResult. When an audit
 * repository is given, the request is logged before the call and the response after it, both as
 * Contact events keyed by the contact's Id; without one, auditing is skipped. The profile gives
 * only counts of phones and emails, while name, alias, company, role and tags go in as text. A
 * failure reported through Success and Error comes back as a failed result, but exceptions from
 * the provider or repository propagate.
 */
using System.Text.Json;
using SyviVia.Core.Contracts;
using SyviVia.Core.Domain;

namespace SyviVia.Core.UseCases;

/// <summary>
/// Use case for generating a contact summary using AI.
/// </summary>
public class SummarizeContactUseCase
{
    private readonly IAIProvider _aiProvider;
    private readonly IAuditRepository? _auditRepository;

    public SummarizeContactUseCase(IAIProvider aiProvider, IAuditRepository? auditRepository = null)
    {
        _aiProvider = aiProvider;
        _auditRepository = auditRepository;
    }

    /// <summary>
    /// Generates a summary of a contact.
    /// </summary>
    public async Task<AIUseCaseResult> ExecuteAsync(Contact contact)
    {
        var contactContext = BuildContactContext(contact);

        var request = new AIRequest
        {
            Operation = AIOperationType.SummarizeContact,
            SystemPrompt = "Du er en assistent som oppsummerer kontaktinformasjon. " +
                          "Gi en kort, punktbasert oppsummering. " +
                          "Hvis lite data finnes, si hva som mangler.",
            UserPrompt = $"Oppsummer denne kontakten:\n\n{contactContext}",
            ContextJson = JsonSerializer.Serialize(new { contactId = contact.Id })
        };

        // The request is audited before the provider call, so it stays recorded even if
        // GenerateAsync then throws.
        await LogAuditEventAsync(AuditEventKind.AIRequest, contact.Id,
            "Summarize contact", request);

        var response = await _aiProvider.GenerateAsync(request);

        // The response is audited on success and failure alike, and on failure the summary
        // includes the provider's Error text.
        await LogAuditEventAsync(AuditEventKind.AIResponse, contact.Id,
            response.Success ? "Summarize successful" : $"Summarize failed: {response.Error}",
            response);

        // Content is passed through even when Success is false.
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
        // The name line always comes first and Status and Opprettet always appear, with optional
        // lines in fixed order. For example, a contact with only a name, no tags, no favorite mark
        // and no LastUsedUtc yields three lines: Navn, Status, Opprettet.
        var context = new List<string>
        {
            $"Navn: {contact.FullName}"
        };

        if (!string.IsNullOrEmpty(contact.Alias))
            context.Add($"Kallenavn: {contact.Alias}");
        if (!string.IsNullOrEmpty(contact.Company))
            context.Add($"Firma: {contact.Company}");
        if (!string.IsNullOrEmpty(contact.Role))
            context.Add($"Stilling: {contact.Role}");
        if (contact.Phones.Count > 0)
            context.Add($"Telefoner: {contact.Phones.Count} registrert");
        if (contact.Emails.Count > 0)
            context.Add($"E-poster: {contact.Emails.Count} registrert");
        if (contact.Tags.Count > 0)
            context.Add($"Tags: {string.Join(", ", contact.Tags)}");

        context.Add($"Status: {contact.Status}");

        if (contact.IsFavorite)
            context.Add("Merket som favoritt");
        if (contact.LastUsedUtc.HasValue)
            context.Add($"Sist brukt: {contact.LastUsedUtc.Value.ToLocalTime():d. MMM yyyy}");
        
        context.Add($"Opprettet: {contact.CreatedUtc.ToLocalTime():d. MMM yyyy}");

        return string.Join("\n", context);
    }

    private async Task LogAuditEventAsync(
        AuditEventKind kind,
        Guid entityId,
        string summary,
        object? payload = null)
    {
        // With no repository injected, this returns without writing anything.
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

/// <summary>
/// Result from an AI use case.
/// </summary>
public class AIUseCaseResult
{
    /// <summary>
    /// Whether the operation was successful.
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Generated content.
    /// </summary>
    public string Content { get; set; } = string.Empty;

    /// <summary>
    /// Error message if operation failed.
    /// </summary>
    public string? Error { get; set; }

    /// <summary>
    /// Whether this came from the test provider.
    /// </summary>
    public bool IsFromTestProvider { get; set; }
}
