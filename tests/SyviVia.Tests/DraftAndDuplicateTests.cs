using SyviVia.AI.Services;
using SyviVia.Core.Domain;
using SyviVia.Core.Services;

namespace SyviVia.Tests;

public class DraftAndDuplicateTests
{
    private static readonly Contact Kari = new() { FullName = "Kari Nordmann", Company = "Fjord AS" };

    [Fact]
    public void Drafts_EmailAndSms()
    {
        var drafts = new DraftGeneratorService();

        // The greeting uses only the first name, and the subject names the company.
        var email = drafts.GenerateEmailDraft(Kari, DraftPurpose.MeetingRequest, DraftTone.Formal);
        var sms = drafts.GenerateSmsDraft(Kari, DraftPurpose.FollowUp, DraftTone.Professional);

        Assert.Equal("Møteforespørsel - Fjord AS", email.Subject);
        Assert.StartsWith("Kjære Kari,", email.Body);
        Assert.Contains("diskutere et mulig samarbeid med Fjord AS", email.Body);
        Assert.Contains("Med beste hilsen,", email.Body);
        // SMS drafts never carry a subject.
        Assert.Null(sms.Subject);
        Assert.Equal("Hei Kari, ønsket bare å følge opp vår forrige samtale. Har du hatt tid til å se nærmere på dette?", sms.Body);
        // Without a tone, a reminder gets the plain subject "Til Kari".
        Assert.Equal("Til Kari", drafts.GenerateEmailDraft(Kari, DraftPurpose.Reminder).Subject);
    }

    [Fact]
    public void DuplicateFinder_GroupsByNameAndPhone()
    {
        var first = new Contact { Id = Guid.NewGuid(), FullName = "Kari Nordmann", Phones = { new ContactPhone { Number = "+47 123 45 678" } } };
        var second = new Contact { Id = Guid.NewGuid(), FullName = "kari nordmann", Phones = { new ContactPhone { Number = "12345678" } } };
        var nameOnly = new Contact { Id = Guid.NewGuid(), FullName = "Kari Nordmann" };
        var other = new Contact { Id = Guid.NewGuid(), FullName = "Ola Hansen", Phones = { new ContactPhone { Number = "87654321" } } };

        // A shared name alone does not group; nameOnly and other stay out.
        var group = Assert.Single(new DuplicateFinderService().FindDuplicates(new[] { first, second, nameOnly, other }));

        // The first contact in input order becomes the primary.
        Assert.Same(first, group.PrimaryContact);
        var match = Assert.Single(group.Duplicates);
        Assert.Same(second, match.Contact);
        // The score combines name and phone; "+47 123 45 678" normalises to the same number as
        // "12345678".
        Assert.Equal(0.55, match.Score, 3);
        Assert.Equal(2, match.MatchReasons.Count);
        Assert.Equal("Samme telefonnummer", match.MatchReasons[1]);
    }

    [Fact]
    public void Comparer_ReportsMissingFieldsOfMatched_AndMissingContacts()
    {
        var source = new[]
        {
            new Contact { FullName = "Kari Nordmann", Company = "Fjord AS", Phones = { new ContactPhone { Type = PhoneType.Mobile, Number = "11111111" } }, Tags = { "kunde" } },
            new Contact { FullName = "Per Hansen", Phones = { new ContactPhone { Number = "22222222" } }, Role = "Selger" }
        };
        // The name matches after trimming and ignoring case; tags also compare without case, so
        // only the phone is a difference.
        var database = new[] { new Contact { FullName = " kari nordmann ", Company = "Fjord AS", Tags = { "KUNDE" } } };

        var result = new ContactComparer().Compare(source, database);

        Assert.Equal((2, 1, 1), (result.TotalSourceContacts, result.MatchedContacts, result.MissingContacts));
        Assert.Equal(new List<string> { "Per Hansen" }, result.MissingContactNames);
        var field = Assert.Single(Assert.Single(result.Differences).Fields);
        Assert.Equal(("Telefon (Mobile)", "11111111", ContactComparer.DifferenceType.Missing), (field.FieldName, field.SourceValue, field.Type));
        // TotalPhones counts 2, Kari's missing mobile plus Per's number, so the stats cover
        // missing fields and missing contacts.
        Assert.Equal((2, 1), (result.MissingStats.TotalPhones, result.MissingStats.ContactsWithRole));
        // Any difference or missing contact makes the result incomplete.
        Assert.False(result.IsComplete);
    }
}
