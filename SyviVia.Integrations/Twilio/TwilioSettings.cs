/*
 * Holds the switch, credentials, sender number, send mode and advisory length limit that
 * TwilioClient checks before sending.
 */
namespace SyviVia.Integrations.Twilio;

public class TwilioSettings
{
    public bool Enabled { get; set; }
    public string AccountSid { get; set; } = string.Empty;
    public string AuthToken { get; set; } = string.Empty;
    public string FromNumber { get; set; } = string.Empty;
    public TwilioMode Mode { get; set; }
    public int SmsMaxLength { get; set; } = 800;
}
