/*
 * Chooses the AI provider from settings: the enabled flag is checked first and overrides any name,
 * then the provider name is matched, and any unrecognised name yields the disabled provider.
 */
using SyviVia.Core.Contracts;
using SyviVia.AI.Providers;

namespace SyviVia.AI.Services;

/// <summary>
/// Factory for å opprette AI-provider basert på konfigurasjon.
/// </summary>
public static class AIProviderFactory
{
    public static IAIProvider Create(string providerName, bool aiEnabled)
    {
        if (!aiEnabled)
            return new DisabledAIProvider();
        
        // Matching ignores case, so "OpenAI_Cloud" also selects OpenAI; a null name makes the
        // switch see null and fall to the disabled provider.
        return providerName?.ToLowerInvariant() switch
        {
            "local_stub_for_tests" => new LocalStubAIProvider(),
            "openai_cloud" => CreateOpenAIProvider(),
            _ => new DisabledAIProvider()
        };
    }
    
    private static IAIProvider CreateOpenAIProvider()
    {
        return new OpenAIProviderSkeleton();
    }
}

/// <summary>
/// Returned for "openai_cloud"; it answers every request with a failed response and zero tokens, as
/// the disabled provider does.
/// </summary>
internal class OpenAIProviderSkeleton : IAIProvider
{
    public string Name => "OpenAI (ikke konfigurert)";
    public bool IsTestProvider => false;
    
    public Task<AIResponse> GenerateAsync(AIRequest request)
    {
        return Task.FromResult(new AIResponse
        {
            Success = false,
            Error = "OpenAI-provider er ikke konfigurert. API-nøkkel og sikker lagring må settes opp først.",
            IsFromTestProvider = false,
            TokensUsed = 0
        });
    }
}
