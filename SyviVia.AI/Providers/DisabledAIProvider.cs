/*
 * Provider for when AI is off: every GenerateAsync call returns an already completed, failed
 * response with a Norwegian message telling the user to enable AI, and zero tokens used.
 */
using SyviVia.Core.Contracts;

namespace SyviVia.AI.Providers;

/// <summary>
/// Provider som er deaktivert - brukes når AI er av.
/// </summary>
public class DisabledAIProvider : IAIProvider
{
    public string Name => "Disabled";
    public bool IsTestProvider => false;
    
    public Task<AIResponse> GenerateAsync(AIRequest request)
    {
        return Task.FromResult(new AIResponse
        {
            Success = false,
            Error = "AI er deaktivert. Aktiver AI i Innstillinger for å bruke denne funksjonen.",
            IsFromTestProvider = false,
            TokensUsed = 0
        });
    }
}
