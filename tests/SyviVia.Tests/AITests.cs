using SyviVia.AI.Providers;
using SyviVia.AI.Services;
using SyviVia.Core.Contracts;
using SyviVia.Core.Domain;
using SyviVia.Core.UseCases;

namespace SyviVia.Tests;

public class AITests : IDisposable
{
    private readonly TestDatabase _db = new();

    public void Dispose() => _db.Dispose();

    [Fact]
    public void Factory_ChoosesProviderByNameAndSwitch()
    {
        // Provider names match regardless of case, and the switch wins over the name: false gives
        // the disabled provider even for a known name.
        Assert.IsType<LocalStubAIProvider>(AIProviderFactory.Create("LOCAL_STUB_FOR_TESTS", true));
        Assert.IsType<DisabledAIProvider>(AIProviderFactory.Create("local_stub_for_tests", false));
        // An unrecognised name falls back to the disabled provider instead of throwing.
        Assert.IsType<DisabledAIProvider>(AIProviderFactory.Create("ukjent", true));
        // The cloud provider is created even when unconfigured; its name says so, and its calls
        // fail (see the next test).
        Assert.Equal("OpenAI (ikke konfigurert)", AIProviderFactory.Create("openai_cloud", true).Name);
    }

    [Fact]
    public async Task LocalProvider_AnswersEachUseCaseWithItsOperation_AndAuditsRequestAndResponse()
    {
        var provider = AIProviderFactory.Create("local_stub_for_tests", true);
        var contact = new Contact { Id = Guid.NewGuid(), FullName = "Kari Nordmann", Company = "Fjord AS" };

        var summary = await new SummarizeContactUseCase(provider, _db.Audit).ExecuteAsync(contact);
        var status = await new ContactStatusUseCase(provider, _db.Audit).ExecuteAsync(contact);
        var actions = await new NextActionUseCase(provider, _db.Audit).ExecuteAsync(contact);
        var message = await new GenerateMessageUseCase(provider, _db.Audit).ExecuteAsync(contact, MessageType.SMS, MessageTone.Short);

        // All four use cases share one provider instance and each must report success from the
        // test provider.
        Assert.All(new[] { summary, status, actions, message }, r => Assert.True(r.Success && r.IsFromTestProvider));
        Assert.Contains("**Oppsummering:**", summary.Content);
        Assert.Contains("**Status:**", status.Content);
        Assert.Contains("**Foreslåtte neste steg:**", actions.Content);
        Assert.Contains("Hei! Følger opp. Hva tenker du?", message.Content);

        var events = await _db.Audit.ListByEntityAsync("Contact", contact.Id);
        // Each use case writes exactly one request and one response event against the contact, so
        // four of each.
        Assert.Equal(4, events.Count(e => e.Kind == AuditEventKind.AIRequest));
        Assert.Equal(4, events.Count(e => e.Kind == AuditEventKind.AIResponse));
        Assert.Contains(events, e => e.Summary == "Summarize successful");
    }

    [Fact]
    public async Task DisabledAndCloudProviders_GiveTheirErrors_AndAreAuditedAsFailures()
    {
        var contact = new Contact { Id = Guid.NewGuid(), FullName = "Kari" };

        var disabled = await new SummarizeContactUseCase(AIProviderFactory.Create("local_stub_for_tests", false), _db.Audit).ExecuteAsync(contact);
        // This use case gets no audit log, so only the disabled summarize call leaves an
        // AIResponse event.
        var cloud = await new ContactStatusUseCase(AIProviderFactory.Create("openai_cloud", true)).ExecuteAsync(contact);

        Assert.False(disabled.Success);
        Assert.StartsWith("AI er deaktivert.", disabled.Error);
        Assert.False(cloud.Success);
        Assert.StartsWith("OpenAI-provider er ikke konfigurert.", cloud.Error);
        // A failed call is still audited as a response, with the provider's error text in the
        // summary.
        Assert.Contains(await _db.Audit.ListByKindAsync(AuditEventKind.AIResponse), e => e.Summary.StartsWith("Summarize failed: AI er deaktivert."));
    }

    [Fact]
    public async Task FindSimilar_RanksBySharedCompanyRoleTagsAndDomain()
    {
        var create = new CreateContactUseCase(_db.Contacts);
        async Task<Contact> Add(Contact c) => (await create.ExecuteAsync(c)).Contact!;
        var source = await Add(new Contact { FullName = "Kari", Company = "Fjord AS", Role = "Leder", Tags = { "kunde", "oslo" },
            Emails = { new ContactEmail { Address = "kari@fjord.example" } } });
        // Company and email domain match the source despite different casing.
        var colleague = await Add(new Contact { FullName = "Ola", Company = "fjord as", Emails = { new ContactEmail { Address = "ola@FJORD.example" } } });
        // Role and tag match the source only when compared without case.
        var peer = await Add(new Contact { FullName = "Per", Role = "leder", Tags = { "Kunde" } });
        await Add(new Contact { FullName = "Ukjent", Company = "Annet AS" });

        var result = await new FindSimilarContactsUseCase(_db.Contacts, _db.Audit).ExecuteAsync(source);

        // Matches come back highest score first: 55 for company plus domain, 30 for role plus tag.
        // "Ukjent" shares nothing and is left out.
        Assert.Equal(new[] { colleague.Id, peer.Id }, result.Matches.Select(m => m.Contact.Id));
        Assert.Equal(new[] { 55, 30 }, result.Matches.Select(m => m.Score));
        // Reasons show the lower-cased value, even though the source has "Leder" and the peer has
        // "Kunde".
        Assert.Equal(new List<string> { "Samme stilling: leder", "Felles tags: kunde" }, result.Matches[1].Reasons);
        // CreateContactUseCase gets no audit log here, so the only event is the one from the
        // search.
        Assert.Equal("Find similar contacts: 2 matches", Assert.Single(await _db.Audit.ListRecentAsync()).Summary);
    }
}
