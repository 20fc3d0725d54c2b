/*
 * Sends SMS through Twilio's REST Messages endpoint, under the control of TwilioSettings.
 * SendSmsAsync checks that sending is enabled and configured, and an over-long message is only
 * logged. In test mode it returns a made-up TEST_ SID without any network call. Live sends go to
 * SendViaTwilioApiAsync, which posts a form with basic authentication and reads the SID or error
 * text from the reply. Exceptions become failed results, and all logging goes through the optional
 * callback.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;

namespace SyviVia.Integrations.Twilio;

/// <summary>
/// Outcome of one send; WasTestMode is true only for test-mode results, and Error is set only when
/// Success is false.
/// </summary>
public class TwilioSendResult
{
    public bool Success { get; set; }
    public string? MessageSid { get; set; }
    public string? Error { get; set; }
    public bool WasTestMode { get; set; }
}

public class TwilioClient : ITwilioClient
{
    private readonly TwilioSettings _settings;
    private readonly Action<string>? _logger;
    private readonly HttpClient? _httpClient;

    /// <summary>
    /// An HttpClient handed in is used for live sends; without one, each live send makes its own.
    /// </summary>
    public TwilioClient(TwilioSettings settings, Action<string>? logger = null, HttpClient? httpClient = null)
    {
        _settings = settings;
        _logger = logger;
        _httpClient = httpClient;
    }

    public bool IsConfigured =>
        _settings.Enabled &&
        !string.IsNullOrEmpty(_settings.AccountSid) &&
        !string.IsNullOrEmpty(_settings.AuthToken) &&
        !string.IsNullOrEmpty(_settings.FromNumber);

    public bool IsTestMode => _settings.Mode == TwilioMode.TestNoSend;

    public async Task<TwilioSendResult> SendSmsAsync(string toNumber, string message)
    {
        // Enabled is checked first for its own message, although IsConfigured would also fail. The
        // configuration check comes before the test-mode branch, so test mode still needs full
        // credentials.
        if (!_settings.Enabled)
        {
            return new TwilioSendResult
            {
                Success = false,
                Error = "Twilio er deaktivert. Aktiver i Innstillinger.",
                WasTestMode = false
            };
        }

        if (!IsConfigured)
        {
            return new TwilioSendResult
            {
                Success = false,
                Error = "Twilio er ikke konfigurert. Fyll inn Account SID, Auth Token og avsendernummer i Innstillinger.",
                WasTestMode = false
            };
        }

        // A message longer than SmsMaxLength is only logged and is still sent.
        if (message.Length > _settings.SmsMaxLength)
        {
            _logger?.Invoke($"[Twilio] Advarsel: Melding er {message.Length} tegn, maks anbefalt er {_settings.SmsMaxLength}");
        }

        if (IsTestMode)
        {
            _logger?.Invoke($"[Twilio TEST] Ville sendt SMS til {MaskPhoneNumber(toNumber)}: {message.Length} tegn");
            return new TwilioSendResult
            {
                Success = true,
                MessageSid = $"TEST_{Guid.NewGuid():N}",
                WasTestMode = true
            };
        }

        try
        {
            _logger?.Invoke($"[Twilio LIVE] Sender SMS til {MaskPhoneNumber(toNumber)}: {message.Length} tegn");
            var result = await SendViaTwilioApiAsync(toNumber, message);

            if (result.Success)
            {
                _logger?.Invoke($"[Twilio LIVE] SMS sendt, MessageSid: {result.MessageSid}");
            }
            else
            {
                _logger?.Invoke($"[Twilio LIVE] Feil ved sending: {result.Error}");
            }

            return result;
        }
        catch (Exception ex)
        {
            _logger?.Invoke($"[Twilio] Exception: {ex.Message}");
            return new TwilioSendResult
            {
                Success = false,
                Error = $"Feil ved sending: {ex.Message}",
                WasTestMode = false
            };
        }
    }

    private async Task<TwilioSendResult> SendViaTwilioApiAsync(string toNumber, string message)
    {
        var apiUrl = $"https://api.twilio.com/2010-04-01/Accounts/{_settings.AccountSid}/Messages.json";

        _logger?.Invoke($"[Twilio DEBUG] URL: {apiUrl}");
        _logger?.Invoke($"[Twilio DEBUG] From: {_settings.FromNumber}");
        _logger?.Invoke($"[Twilio DEBUG] To: {toNumber}");
        _logger?.Invoke($"[Twilio DEBUG] Message length: {message.Length}");

        // A client created here is disposed when the method returns; a supplied client is left
        // open. The Authorization header is set on the client's default headers, so a supplied
        // client keeps it for later requests.
        using var ownClient = _httpClient == null ? new HttpClient() : null;
        var client = _httpClient ?? ownClient!;

        var credentials = Convert.ToBase64String(
            Encoding.ASCII.GetBytes($"{_settings.AccountSid}:{_settings.AuthToken}")
        );
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
            "Basic",
            credentials
        );

        var formContent = new FormUrlEncodedContent(new[]
        {
            new KeyValuePair<string, string>("To", toNumber),
            new KeyValuePair<string, string>("From", _settings.FromNumber),
            new KeyValuePair<string, string>("Body", message)
        });

        var response = await client.PostAsync(apiUrl, formContent);
        var responseContent = await response.Content.ReadAsStringAsync();

        _logger?.Invoke($"[Twilio DEBUG] Status: {response.StatusCode}");
        _logger?.Invoke($"[Twilio DEBUG] Response: {responseContent}");

        if (response.IsSuccessStatusCode)
        {
            // The SID is the first "sid" string value in the JSON reply, or "unknown" if none is
            // found; on failure, the first "message" value is used, or else the whole body.
            var sidMatch = Regex.Match(responseContent, "\"sid\":\\s*\"([^\"]+)\"");
            var sid = sidMatch.Success ? sidMatch.Groups[1].Value : "unknown";

            return new TwilioSendResult
            {
                Success = true,
                MessageSid = sid,
                WasTestMode = false
            };
        }
        else
        {
            var errorMatch = Regex.Match(responseContent, "\"message\":\\s*\"([^\"]+)\"");
            var errorMessage = errorMatch.Success ? errorMatch.Groups[1].Value : responseContent;

            return new TwilioSendResult
            {
                Success = false,
                Error = $"Twilio API feil ({response.StatusCode}): {errorMessage}",
                WasTestMode = false
            };
        }
    }

    /// <summary>
    /// Keeps the first two and last two characters, so "+4791234567" becomes "+4*******67"; input
    /// shorter than four characters gives "***".
    /// </summary>
    private static string MaskPhoneNumber(string number)
    {
        if (string.IsNullOrEmpty(number) || number.Length < 4)
            return "***";

        return number[..2] + new string('*', number.Length - 4) + number[^2..];
    }
}
