/*
 * Runs BrregService and TwilioClient over HttpClient instances wrapping in-process handlers, so no
 * request leaves the test. The Brreg tests check how lookups and name searches map responses and
 * reject bad input. The SMS tests check that disabled, incomplete or test-mode settings send
 * nothing, and that live sends reach the handler with the right credentials.
 */
using SyviVia.Integrations.Brreg;
using SyviVia.Integrations.Twilio;
using SyviVia.ServerStandIns;

namespace SyviVia.Tests;

public class IntegrationServerTests
{
    /// <summary>
    /// Each call builds a fresh handler and service, so tests share no state.
    /// </summary>
    private static BrregService Brreg() => new(new HttpClient(new BrregStandInHandler()));

    [Fact]
    public async Task Brreg_LooksUpByNumber()
    {
        var service = Brreg();

        // Spaces in the number are accepted, so "910 000 001" resolves like nine plain digits.
        var found = await service.GetOrganizationAsync("910 000 001");

        Assert.True(found.Success);
        var organization = found.Organization!;
        Assert.Equal(("FJORDLYS PROGRAMVARE AS", "AS", "62.010", 12), (organization.Name, organization.OrganizationForm, organization.IndustryCode, organization.NumberOfEmployees));
        Assert.Equal(("Kaigata 4", "5003", "BERGEN"), (organization.BusinessAddress!.Street, organization.BusinessAddress.PostalCode, organization.BusinessAddress.City));
        Assert.Equal(new DateTime(2015, 3, 2), organization.FoundedDate);
        // Input without nine digits is rejected with a message, and an unknown nine-digit number
        // gives a not-found error instead of an exception.
        Assert.Equal("Ugyldig organisasjonsnummer. Må være 9 siffer.", (await service.GetOrganizationAsync("12345")).Error);
        Assert.Equal("Fant ingen organisasjon med nummer 999999999", (await service.GetOrganizationAsync("999999999")).Error);
    }

    [Fact]
    public async Task Brreg_SearchesByName()
    {
        var service = Brreg();

        // maxResults caps the returned list at one, while TotalHits still reports both matches.
        var hits = await service.SearchOrganizationsAsync("fjordlys", maxResults: 1);
        var none = await service.SearchOrganizationsAsync("finnes ikke");

        Assert.True(hits.Success);
        Assert.Equal("FJORDLYS PROGRAMVARE AS", Assert.Single(hits.Organizations).Name);
        Assert.Equal(2, hits.TotalHits);
        Assert.True(none.Success);
        Assert.Empty(none.Organizations);
        Assert.Equal(0, none.TotalHits);
        // A one-character search term is rejected with a minimum-length message.
        Assert.Equal("Søkeord må være minst 2 tegn", (await service.SearchOrganizationsAsync("f")).Error);
    }

    /// <summary>
    /// A complete live configuration, from which each test changes only Mode or a single field.
    /// </summary>
    private static TwilioSettings Settings(TwilioMode mode = TwilioMode.LiveSend) => new()
    {
        Enabled = true,
        AccountSid = "AC123",
        AuthToken = "hemmelig",
        FromNumber = "+4790000000",
        Mode = mode
    };

    [Fact]
    public async Task Sms_DisabledNotConfiguredAndTestMode_SendNothing()
    {
        // The handler holds the account SID and token it accepts, and it records each message it
        // receives in Messages.
        var handler = new TwilioStandInHandler("AC123", "hemmelig");
        var http = new HttpClient(handler);

        var disabled = await new TwilioClient(new TwilioSettings(), null, http).SendSmsAsync("+4791234567", "Hei");
        // Enabled with a SID but no token or sender counts as not configured.
        var unconfigured = await new TwilioClient(new TwilioSettings { Enabled = true, AccountSid = "AC123" }, null, http).SendSmsAsync("+4791234567", "Hei");
        var test = await new TwilioClient(Settings(TwilioMode.TestNoSend), null, http).SendSmsAsync("+4791234567", "Hei");

        Assert.StartsWith("Twilio er deaktivert.", disabled.Error);
        Assert.StartsWith("Twilio er ikke konfigurert.", unconfigured.Error);
        // TestNoSend reports success with a "TEST_" MessageSid without calling the handler, which
        // the empty Messages confirms.
        Assert.True(test.Success && test.WasTestMode);
        Assert.StartsWith("TEST_", test.MessageSid);
        Assert.Empty(handler.Messages);
    }

    [Fact]
    public async Task Sms_LiveSendThroughStandIn_ReturnsSid_AndWrongCredentialsGiveTheError()
    {
        var handler = new TwilioStandInHandler("AC123", "hemmelig");
        var logged = new List<string>();

        // logged.Add is passed as the log callback, collecting each line the client writes.
        var sent = await new TwilioClient(Settings(), logged.Add, new HttpClient(handler)).SendSmsAsync("+4791234567", "Hei fra SyviVia");
        var wrong = Settings();
        wrong.AuthToken = "feil";
        var refused = await new TwilioClient(wrong, null, new HttpClient(handler)).SendSmsAsync("+4791234567", "Hei");

        Assert.True(sent.Success);
        var message = Assert.Single(handler.Messages);
        // The client returns the SID the handler assigned to the stored message.
        Assert.Equal(message.Sid, sent.MessageSid);
        Assert.Equal(("+4791234567", "+4790000000", "Hei fra SyviVia"), (message.To, message.From, message.Body));
        // The logged recipient is masked except for its first two and last two characters.
        Assert.Contains(logged, l => l.Contains("+4*******67"));
        Assert.False(refused.Success);
        // A wrong token makes the handler answer Unauthorized. The client puts the status and the
        // service's message into Error instead of throwing.
        Assert.Equal("Twilio API feil (Unauthorized): Authentication Error - invalid username or password", refused.Error);
    }
}
