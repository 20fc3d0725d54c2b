namespace SyviVia.Core.Contracts;

/// <summary>
/// An AI service that answers one request at a time; every AI use case goes through it.
/// </summary>
public interface IAIProvider
{
    string Name { get; }

    /// <summary>
    /// True for the local provider whose answers are fixed texts.
    /// </summary>
    bool IsTestProvider { get; }

    /// <summary>
    /// Reports failure through AIResponse.Success and Error rather than by throwing.
    /// </summary>
    Task<AIResponse> GenerateAsync(AIRequest request);
}

/// <summary>
/// One request to an AI provider.
/// </summary>
public class AIRequest
{
    public AIOperationType Operation { get; set; }
    public string SystemPrompt { get; set; } = string.Empty;
    public string UserPrompt { get; set; } = string.Empty;
    public string? ContextJson { get; set; }

    /// <summary>
    /// Used only by message requests.
    /// </summary>
    public MessageTone? Tone { get; set; }
}

/// <summary>
/// A provider's answer; Error is set when Success is false.
/// </summary>
public class AIResponse
{
    public bool Success { get; set; }
    public string Content { get; set; } = string.Empty;
    public string? Error { get; set; }
    public bool IsFromTestProvider { get; set; }
    public int TokensUsed { get; set; }
}

/// <summary>
/// One value per AI operation; providers answer by these values.
/// </summary>
public enum AIOperationType
{
    SummarizeContact,
    SuggestStatus,
    SuggestNextActions,
    SuggestMessage,
    FindSimilarContacts
}

public enum MessageTone
{
    Professional,
    Friendly,
    Short,
    Formal
}

public enum MessageType
{
    SMS,
    Email
}
