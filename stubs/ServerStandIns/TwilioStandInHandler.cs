// Stand-in for the SMS provider's Messages endpoint that TwilioClient posts to in live mode: an
// HttpMessageHandler that checks the Basic credentials and the form like the provider does, keeps
// each accepted message, and answers with a new "sid" or a 4xx error with a "message". Hand it in
// as new TwilioClient(settings, logger, new HttpClient(new TwilioStandInHandler(sid, token))).
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Web;

namespace SyviVia.ServerStandIns;

/// <summary>
/// One message the stand-in accepted.
/// </summary>
public record SentSms(string Sid, string To, string From, string Body);

/// <summary>
/// Accepts POST /2010-04-01/Accounts/{accountSid}/Messages.json for the one account it was made
/// with.
/// </summary>
public class TwilioStandInHandler : HttpMessageHandler
{
    private readonly string _accountSid;
    private readonly string _authToken;

    public TwilioStandInHandler(string accountSid, string authToken)
    {
        _accountSid = accountSid;
        _authToken = authToken;
    }

    /// <summary>
    /// The messages accepted so far, oldest first.
    /// </summary>
    public List<SentSms> Messages { get; } = new();

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (!HasValidCredentials(request.Headers.Authorization))
            return Error(HttpStatusCode.Unauthorized, 20003, "Authentication Error - invalid username or password");

        if (request.Method != HttpMethod.Post || request.RequestUri!.AbsolutePath != $"/2010-04-01/Accounts/{_accountSid}/Messages.json")
            return Error(HttpStatusCode.NotFound, 20404, "The requested resource was not found");

        var form = HttpUtility.ParseQueryString(request.Content == null ? "" : await request.Content.ReadAsStringAsync(cancellationToken));
        var (to, from, body) = (form["To"], form["From"], form["Body"]);
        if (string.IsNullOrWhiteSpace(to))
            return Error(HttpStatusCode.BadRequest, 21604, "A 'To' phone number is required.");
        if (string.IsNullOrWhiteSpace(from))
            return Error(HttpStatusCode.BadRequest, 21603, "A 'From' phone number is required.");
        if (string.IsNullOrWhiteSpace(body))
            return Error(HttpStatusCode.BadRequest, 21602, "Message body is required.");

        var sms = new SentSms($"SM{Guid.NewGuid():N}", to, from, body);
        Messages.Add(sms);
        return Json(HttpStatusCode.Created, new JsonObject
        {
            ["sid"] = sms.Sid,
            ["account_sid"] = _accountSid,
            ["to"] = sms.To,
            ["from"] = sms.From,
            ["body"] = sms.Body,
            ["status"] = "queued"
        });
    }

    private bool HasValidCredentials(AuthenticationHeaderValue? authorization)
    {
        if (authorization?.Scheme != "Basic" || authorization.Parameter == null) return false;
        try
        {
            return Encoding.ASCII.GetString(Convert.FromBase64String(authorization.Parameter)) == $"{_accountSid}:{_authToken}";
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static HttpResponseMessage Error(HttpStatusCode status, int code, string message) =>
        Json(status, new JsonObject { ["code"] = code, ["message"] = message, ["status"] = (int)status });

    /// <summary>
    /// Leaves apostrophes unescaped, as the server writes them: TwilioClient reads "message" with a regex.
    /// </summary>
    private static readonly JsonSerializerOptions PlainText = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private static HttpResponseMessage Json(HttpStatusCode status, JsonNode body) =>
        new(status) { Content = new StringContent(body.ToJsonString(PlainText), Encoding.UTF8, "application/json") };
}
