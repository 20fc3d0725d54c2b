/*
 * Offline test provider that answers without any network call: GenerateAsync picks a fixed text by
 * the request's operation, wraps it in a successful response flagged as coming from a test
 * provider, and estimates tokens from its length. The helpers are static and ignore the request's
 * contents, except the message helper, which reads only Tone, so the same operation always yields
 * the same text.
 */
using SyviVia.Core.Contracts;

namespace SyviVia.AI.Providers;

/// <summary>
/// Lokal test-leverandør som returnerer deterministiske svar uten nettverk.
/// Brukes i dev og testing for å verifisere routing og logging.
/// </summary>
public class LocalStubAIProvider : IAIProvider
{
    public string Name => "Local Test Provider";
    public bool IsTestProvider => true;
    
    public Task<AIResponse> GenerateAsync(AIRequest request)
    {
        // Each listed operation maps to one helper; any other operation value still succeeds, with
        // a short "unknown operation" text rather than an error.
        var content = request.Operation switch
        {
            AIOperationType.SummarizeContact => GenerateSummary(request),
            AIOperationType.SuggestStatus => GenerateStatus(request),
            AIOperationType.SuggestNextActions => GenerateNextActions(request),
            AIOperationType.SuggestMessage => GenerateMessage(request),
            AIOperationType.FindSimilarContacts => GenerateSimilarContacts(request),
            _ => "[TEST PROVIDER] Ukjent operasjon."
        };
        
        // Tokens are estimated as characters divided by four with integer division, e.g. a
        // 203-character text gives 50; this provider never marks a response as failed.
        return Task.FromResult(new AIResponse
        {
            Success = true,
            Content = content,
            IsFromTestProvider = true,
            TokensUsed = content.Length / 4 // ca tokens
        });
    }
    
    /// <summary>
    /// Ignores the request and returns the same Markdown-style summary on every call; the raw
    /// literal's indentation up to the closing quotes is stripped from each line.
    /// </summary>
    private static string GenerateSummary(AIRequest request)
    {
        return """
            [TEST PROVIDER - Deterministisk svar]
            
            **Oppsummering:**
            • Kontakt registrert i systemet
            • Grunnleggende kontaktinfo tilgjengelig
            • Status: Aktiv
            • Sist oppdatert: Nylig
            
            *For reelle AI-oppsummeringer, bytt til en ekte AI-provider i Innstillinger.*
            """;
    }
    
    private static string GenerateStatus(AIRequest request)
    {
        return """
            [TEST PROVIDER - Deterministisk svar]
            
            **Status:** Aktiv kontakt uten kjente utestående saker.
            
            *For reell statusanalyse, bytt til en ekte AI-provider i Innstillinger.*
            """;
    }
    
    private static string GenerateNextActions(AIRequest request)
    {
        return """
            [TEST PROVIDER - Deterministisk svar]
            
            **Foreslåtte neste steg:**
            
            1. **Send oppfølgingsmelding** (lav risiko)
               Kort SMS eller e-post for å opprettholde kontakt.
            
            2. **Oppdater kontaktinfo** (lav risiko)
               Verifiser at telefon og e-post er oppdatert.
            
            3. **Planlegg møte** (middels risiko)
               Avtal en samtale eller kaffetreff.
            
            *For reelle forslag, bytt til en ekte AI-provider i Innstillinger.*
            """;
    }
    
    private static string GenerateMessage(AIRequest request)
    {
        // Only Formal, Friendly and Short get their own wording; every other tone falls to the
        // generic default text. Lines inside each text are separated by \n.
        var tone = request.Tone switch
        {
            MessageTone.Formal => "Hei,\n\nJeg følger opp vår tidligere samtale og ønsket å høre hvordan det går.\n\nVennlig hilsen",
            MessageTone.Friendly => "Hei!\n\nHåper alt står bra med deg! Tenkte jeg skulle ta kontakt igjen.\n\nBeste hilsener",
            MessageTone.Short => "Hei! Følger opp. Hva tenker du?",
            _ => "Hei,\n\nVille bare ta kontakt igjen.\n\nHilsen"
        };
        
        // The fixed header and footer are joined to the tone text with \r\n pairs, so one message
        // mixes \r\n and \n line breaks.
        return "[TEST PROVIDER - Deterministisk svar]\r\n\r\n" + tone + "\r\n\r\n*For reelle meldingsforslag, bytt til en ekte AI-provider i Innstillinger.*";
    }
    
    private static string GenerateSimilarContacts(AIRequest request)
    {
        return """
            [TEST PROVIDER - Deterministisk svar]
            
            **Lignende kontakter:**
            
            Ingen lignende kontakter funnet i testmodus.
            
            *For reell søk etter lignende kontakter, bytt til en ekte AI-provider i Innstillinger.*
            """;
    }
}
