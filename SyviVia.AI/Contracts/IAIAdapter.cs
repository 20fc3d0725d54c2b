namespace SyviVia.AI.Contracts;

/// <summary>
/// Interface for AI-providers som kan genererer innhold.
/// Alle AI-kall må gå gjennom denne adapteren.
/// </summary>
public interface IAIAdapter
{
    /// <summary>
    /// Holds only identity and availability; content generation is not part of this interface.
    /// </summary>
    string ProviderName { get; }
    bool IsAvailable { get; }
}
