using SyviVia.Core.Contracts;
using SyviVia.Core.Domain;
using SyviVia.Integrations.Import;
using MatchType = SyviVia.Integrations.Import.MatchType;

namespace SyviVia.Tests;

public class DedupeTests
{
    private static Contact Person(string name, string? email = null, params (PhoneType Type, string Number)[] phones)
    {
        var contact = new Contact { Id = Guid.NewGuid(), FullName = name };
        if (email != null) contact.Emails.Add(new ContactEmail { Type = EmailType.Work, Address = email });
        contact.Phones.AddRange(phones.Select(p => new ContactPhone { Type = p.Type, Number = p.Number }));
        return contact;
    }

    private static ImportedContact Imported(Contact contact) => new() { Contact = contact };

    [Fact]
    public void Keys_AndNormalisation()
    {
        // Titles such as "Dr." are dropped, repeated spaces collapse, and case is lowered.
        Assert.Equal("ola nordmann", DedupeEngine.NormalizeName("Dr. Ola  Nordmann"));
        // Nordic letters fold to ASCII: ø becomes o, æ becomes ae.
        Assert.Equal("bjorn aero", DedupeEngine.NormalizeName("Bjørn Ærø"));
        // For gmail.com the "+" suffix and the dots are removed; the address is also trimmed and
        // lower-cased.
        Assert.Equal("olanordmann@gmail.com", DedupeEngine.NormalizeEmail(" Ola.Nordmann+jobb@Gmail.com "));
        // For other domains only the "+" suffix goes; dots stay.
        Assert.Equal("ola.n@fjord.example", DedupeEngine.NormalizeEmail("Ola.N+x@fjord.example"));
        // A +47 prefix and spaces are removed, and so is a single leading 0.
        Assert.Equal("12345678", DedupeEngine.NormalizePhone("+47 123 45 678"));
        Assert.Equal("12345678", DedupeEngine.NormalizePhone("012345678"));

        var personalFirst = Person("Kari", "kari@jobb.example");
        personalFirst.Emails.Add(new ContactEmail { Type = EmailType.Personal, Address = "kari@hjem.example" });
        // A personal email wins over a work email even when it was added later.
        Assert.Equal("kari|email:kari@hjem.example", DedupeEngine.ComputeDedupeKey(personalFirst));
        // With no email the key uses a phone, and the mobile wins over the work number.
        Assert.Equal("kari|phone:87654321", DedupeEngine.ComputeDedupeKey(Person("Kari", null, (PhoneType.Work, "12345678"), (PhoneType.Mobile, "87654321"))));
        // With neither email nor phone the key is the name plus a fixed marker.
        Assert.Equal("kari|name_only", DedupeEngine.ComputeDedupeKey(Person("Kari")));
    }

    [Fact]
    public void FindDuplicates_AgainstSavedContacts()
    {
        var saved = Person("Kari Nordmann", "kari@fjord.example", (PhoneType.Mobile, "+47 12345678"));
        var other = Person("Ola", "ola@fjord.example");

        var matches = DedupeEngine.FindDuplicates(new[]
        {
            Imported(Person("kari nordmann", "KARI@fjord.example", (PhoneType.Mobile, "12345678"))),
            Imported(Person("K. Nordmann", null, (PhoneType.Work, "0047 12345678"))),
            Imported(Person("Per", "per@fjord.example"))
        }, new[] { saved, other });

        var exact = matches[0];
        // The same name, email and phone after normalising give an exact match with confidence
        // 1.0.
        Assert.Equal((MatchType.ExactMatch, 1.0), (exact.MatchType, exact.Confidence));
        Assert.Same(saved, Assert.Single(exact.ExistingMatches));
        // Imported rows with no existing match are left out, so "Per" yields nothing.
        Assert.Equal(2, matches.Count);
        // "K. Nordmann" matches on the phone alone once "0047" is stripped, giving a strong match
        // with confidence 0.25.
        Assert.Equal((MatchType.StrongMatch, 0.25), (matches[1].MatchType, matches[1].Confidence));
    }

    [Fact]
    public void FindInternalDuplicates_GroupsRowsWithTheSameKey()
    {
        var groups = DedupeEngine.FindInternalDuplicates(new[]
        {
            Imported(Person("Kari Nordmann", "kari@fjord.example")),
            Imported(Person("KARI NORDMANN", "Kari+x@Fjord.example")),
            Imported(Person("Kari Nordmann", "annen@fjord.example"))
        });

        var group = Assert.Single(groups);
        // Rows one and two share a key once "+x" and case are normalised away; row three's other
        // email gives it a different key.
        Assert.Equal("kari nordmann|email:kari@fjord.example", group.DedupeKey);
        // Duplicates holds every row that shares the key, so both rows are listed.
        Assert.Equal(2, group.Duplicates.Count);
    }
}
