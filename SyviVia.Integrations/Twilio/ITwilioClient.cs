namespace SyviVia.Integrations.Twilio;

/// <summary>
/// Interface for Twilio SMS client.
/// </summary>
public interface ITwilioClient
{
    /// <summary>
    /// Whether the client is properly configured.
    /// </summary>
    bool IsConfigured { get; }
    
    /// <summary>
    /// Whether running in test mode (no actual SMS sent).
    /// </summary>
    bool IsTestMode { get; }
    
    /// <summary>
    /// Sends an SMS to the specified number.
    /// </summary>
    Task<TwilioSendResult> SendSmsAsync(string toNumber, string message);
}

/// <summary>
/// Twilio operation mode.
/// </summary>
public enum TwilioMode
{
    /// <summary>Test mode - no actual SMS sent.</summary>
    TestNoSend,
    
    /// <summary>Live mode - actual SMS sent via Twilio.</summary>
    LiveSend
}
