/*
 * Exercises the import flow against a temporary SQLite database. StartImportAsync picks a source
 * by file extension and returns a session, and the test sets a UserAction on duplicates.
 * ApplyImportAsync then writes contacts and reports imported, skipped and merged counts. vCard
 * files go straight to review, while CSV files first return their column headers and need
 * StartCsvImportWithMappingAsync with a mapping. Other tests pin the vCard parser's mapping rules
 * and the error texts for unknown extensions, missing files and failed sessions.
 */
using SyviVia.Core.Contracts;
using SyviVia.Core.Domain;
using SyviVia.Integrations.Import;
using DuplicateMatch = SyviVia.Integrations.Import.DuplicateMatch;
using MatchType = SyviVia.Integrations.Import.MatchType;

namespace SyviVia.Tests;

public class ImportTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance per test, so each test gets its own database folder, and
    /// Dispose deletes it afterwards.
    /// </summary>
    private readonly TestDatabase _db = new();

    public void Dispose() => _db.Dispose();

    /// <summary>
    /// The use cases joined as the import wizard joins them.
    /// </summary>
    private ImportUseCases UseCases(ImportSettings? settings = null) =>
        new(new IContactImportSource[] { new VCardImportSource(), new CsvImportSource() }, _db.Contacts, settings ?? new ImportSettings());

    /// <summary>
    /// Saves an existing contact with at most one work email and one mobile number, for imported
    /// records to be matched against.
    /// </summary>
    private async Task<Contact> SaveAsync(string name, string? email = null, string? phone = null)
    {
        var contact = new Contact { Id = Guid.NewGuid(), FullName = name, CreatedUtc = DateTime.UtcNow, UpdatedUtc = DateTime.UtcNow };
        if (email != null) contact.Emails.Add(new ContactEmail { Type = EmailType.Work, Address = email });
        if (phone != null) contact.Phones.Add(new ContactPhone { Type = PhoneType.Mobile, Number = phone });
        return await _db.Contacts.CreateAsync(contact);
    }

    [Fact]
    public async Task VCard_PreviewsCards_FlagsSavedContactAsDuplicate_AndCreatesTheOthers()
    {
        await SaveAsync("Kari Nordmann", email: "kari@fjord.example");
        var file = Path.Combine(_db.Folder, "kontakter.vcf");
        // The third card has only N and ORG, and the expected name "Per Vik" shows the full name
        // is built from N's given and family parts when FN is missing.
        File.WriteAllText(file, """
            BEGIN:VCARD
            VERSION:3.0
            FN:Kari Nordmann
            EMAIL;TYPE=INTERNET,WORK:Kari@Fjord.example
            END:VCARD
            BEGIN:VCARD
            VERSION:4.0
            FN:Ola Hansen
            TEL;TYPE="cell,voice";VALUE=uri:tel:+47-912-34-567
            END:VCARD
            BEGIN:VCARD
            VERSION:2.1
            N:Vik;Per;;;
            ORG:Vik Bygg AS;Tømrer
            END:VCARD
            """);
        var useCases = UseCases();

        var session = await useCases.StartImportAsync(file);

        Assert.Equal(ImportSessionStatus.ReadyForReview, session.Status);
        Assert.Equal(3, session.TotalCount);
        var duplicate = Assert.Single(session.Duplicates);
        Assert.Equal("Kari Nordmann", duplicate.ImportedContact.Contact.FullName);
        Assert.Equal(MatchType.StrongMatch, duplicate.MatchType);
        // Skip leaves the saved contact alone and the two unique cards are created, giving 2
        // imported, 1 skipped and 0 merged.
        duplicate.UserAction = DuplicateAction.Skip;

        var result = await useCases.ApplyImportAsync(session);

        Assert.True(result.Success);
        Assert.Equal((2, 1, 0), (result.ImportedCount, result.SkippedCount, result.MergedCount));
        var names = (await _db.Contacts.GetAllAsync()).Select(c => c.FullName);
        // A single "Kari Nordmann" confirms the skipped card was not added. The expected order
        // relies on the order GetAllAsync returns.
        Assert.Equal(new[] { "Kari Nordmann", "Ola Hansen", "Per Vik" }, names);
    }

    [Fact]
    public void VCard_MapsPropertiesTypesFoldingAndEncodings()
    {
        // The input covers a folded FN line, an "item1." group prefix, escaped commas, a
        // quoted-printable 2.1 card with a soft line break, a card with no name, and a birthday
        // with no year.
        var cards = VCardImportSource.Parse(
            "BEGIN:VCARD\r\nVERSION:3.0\r\nFN:Kari\r\n  Nordmann\r\nitem1.TEL;TYPE=WORK:22 33 44 55\r\nTEL;TYPE=HOME:0047 22 00 00 00\r\n" +
            "EMAIL;TYPE=HOME:kari@hjem.example\r\nADR;TYPE=HOME:;H0101;Storgata 1;Oslo;;0155;Norge\r\nTITLE:Leder\\, salg\r\n" +
            "CATEGORIES:kunde,oslo\\,sentrum,Kunde\r\nBDAY:1980-05-17\r\nEND:VCARD\r\n" +
            "BEGIN:VCARD\r\nVERSION:2.1\r\nFN;CHARSET=UTF-8;ENCODING=QUOTED-PRINTABLE:Bj=C3=B8rn =\r\nS=C3=A6ther\r\nTEL;CELL:+4791234567\r\nBDAY:ukjent\r\nEND:VCARD\r\n" +
            "BEGIN:VCARD\r\nVERSION:3.0\r\nNOTE:uten navn\r\nEND:VCARD\r\n" +
            "BEGIN:VCARD\r\nVERSION:4.0\r\nFN:Uten År\r\nBDAY:--0517\r\nEND:VCARD\r\n");

        // The NOTE-only card has no name and is dropped, so three cards remain and cards[2] is the
        // year-less one.
        Assert.Equal(3, cards.Count);
        var kari = cards[0].Contact;
        Assert.Equal("Kari Nordmann", kari.FullName);
        // The "item1." prefix is stripped before TEL is read. Spaces are removed and a leading
        // "00" becomes "+", so "0047 22 00 00 00" gives "+4722000000".
        Assert.Equal(new[] { (PhoneType.Work, "22334455"), (PhoneType.Home, "+4722000000") }, kari.Phones.Select(p => (p.Type, p.Number)));
        Assert.Equal(EmailType.Personal, kari.Emails[0].Type);
        var address = Assert.Single(kari.Addresses);
        // ADR parts follow the vCard order of PO box, extended address, street, locality, region,
        // postal code and country. Street goes to Line1, the extended part to Line2, and the empty
        // region is ignored.
        Assert.Equal((AddressType.Home, "Storgata 1", "H0101", "Oslo", "0155", "Norge"), (address.Type, address.Line1, address.Line2, address.City, address.PostalCode, address.Country));
        Assert.Equal("Leder, salg", kari.Role);
        // The escaped comma stays inside the tag, and "Kunde" is dropped as a case-insensitive
        // duplicate of "kunde", keeping the first spelling.
        Assert.Equal(new List<string> { "kunde", "oslo,sentrum" }, kari.Tags);
        Assert.Equal(new DateTime(1980, 5, 17), kari.Birthday);
        // RawData keeps each property's text unparsed, alongside the parsed Birthday.
        Assert.Equal("1980-05-17", cards[0].RawData["BDAY"]);

        var bjorn = cards[1];
        Assert.Equal("Bjørn Sæther", bjorn.Contact.FullName);
        Assert.Equal(PhoneType.Mobile, bjorn.Contact.Phones[0].Type);
        // An unparseable BDAY produces a warning instead of rejecting the card, and the bare 2.1
        // type TEL;CELL maps to Mobile.
        Assert.Equal(new List<string> { "Ugyldig fødselsdato: ukjent" }, bjorn.Warnings);
        // "--0517" carries no year, so the birthday is stored with year 1.
        Assert.Equal(new DateTime(1, 5, 17), cards[2].Contact.Birthday);
    }

    /// <summary>
    /// Writes six rows and checks that the first start stops at RequiresMapping, listing the
    /// headers in file order. It then restarts with SuggestMapping's guess built from those
    /// headers.
    /// </summary>
    private async Task<(ImportUseCases UseCases, ImportSession Session)> StartCsvAsync(ImportSettings? settings = null)
    {
        var file = Path.Combine(_db.Folder, "kontakter.csv");
        File.WriteAllLines(file, new[]
        {
            "Navn,Firma,E-post,Mobil,Tags",
            "Anna Berg,Berg AS,anna@berg.example,,kunde",
            "Bjørn Dahl,Nytt Firma,bjorn@dahl.example,+47 900 00 002,\"ny;viktig\"",
            "Carl Eng,,carl@eng.example,,",
            "Dina Fos,Fos AS,dina@fos.example,,",
            "Erik Gran,,erik@gran.example,,",
            "Frida Hus,Hus AS,frida@hus.example,,"
        });
        var useCases = UseCases(settings);

        var asked = await useCases.StartImportAsync(file);
        Assert.Equal(ImportSessionStatus.RequiresMapping, asked.Status);
        Assert.Equal(new[] { "Navn", "Firma", "E-post", "Mobil", "Tags" }, asked.AvailableColumns);

        var session = await useCases.StartCsvImportWithMappingAsync(file, CsvImportSource.SuggestMapping(asked.AvailableColumns!));
        return (useCases, session);
    }

    [Fact]
    public async Task Csv_AsksForMapping_PreviewsWithIt_AndAppliesEachDecision()
    {
        // Five of the six CSV rows match a saved contact by email, so only Anna Berg is unique.
        var bjorn = await SaveAsync("Bjørn Dahl", email: "bjorn@dahl.example", phone: "90000001");
        var carl = await SaveAsync("Carl Eng", email: "carl@eng.example");
        var dina = await SaveAsync("Dina Fos", email: "dina@fos.example");
        await SaveAsync("Erik Gran", email: "erik@gran.example");
        await SaveAsync("Frida Hus", email: "frida@hus.example");
        // Bjørn's saved company and extra tag are set before the import, so the merge shows which
        // side wins.
        bjorn.Company = "Dahl AS";
        bjorn.Tags.Add("gammel");
        await _db.Contacts.UpdateAsync(bjorn);

        var (useCases, session) = await StartCsvAsync();

        Assert.Equal(6, session.PreviewedContacts.Count);
        Assert.Equal("Anna Berg", Assert.Single(session.UniqueContacts).Contact.FullName);
        DuplicateMatch For(string name) => session.Duplicates.Single(d => d.ImportedContact.Contact.FullName == name);
        For("Bjørn Dahl").UserAction = DuplicateAction.Merge;
        For("Bjørn Dahl").MergeTarget = bjorn;
        For("Carl Eng").UserAction = DuplicateAction.ImportAsNew;
        For("Dina Fos").UserAction = DuplicateAction.Replace;
        For("Dina Fos").MergeTarget = dina;
        For("Erik Gran").UserAction = DuplicateAction.Skip;
        // Frida has no UserAction yet, so the apply is refused with one error counting the
        // undecided duplicates. The final total of 7 shows this refused call wrote nothing.
        Assert.Equal("1 duplikater mangler brukervalg", Assert.Single((await useCases.ApplyImportAsync(session)).Errors));
        For("Frida Hus").UserAction = DuplicateAction.Skip;

        var result = await useCases.ApplyImportAsync(session);

        // Anna, the second Carl and the replaced Dina count as imported, Erik and Frida as
        // skipped, and Bjørn as merged.
        Assert.Equal((3, 2, 1), (result.ImportedCount, result.SkippedCount, result.MergedCount));
        var merged = (await _db.Contacts.GetByIdAsync(bjorn.Id))!;
        // The merge keeps the saved company over the imported "Nytt Firma". It appends the new
        // phone after the existing one, does not add the matching email again, and unions the
        // tags.
        Assert.Equal("Dahl AS", merged.Company);
        Assert.Equal(new[] { "90000001", "+4790000002" }, merged.Phones.Select(p => p.Number));
        Assert.Single(merged.Emails);
        Assert.Equal(new List<string> { "gammel", "ny", "viktig" }, merged.Tags);
        // Replace overwrites Dina's saved company with the imported value, in place.
        Assert.Equal("Fos AS", (await _db.Contacts.GetByIdAsync(dina.Id))!.Company);
        Assert.Equal(2, (await _db.Contacts.GetAllAsync()).Count(c => c.FullName == "Carl Eng"));
        // 5 saved contacts plus Anna plus the second Carl give 7, since Merge and Replace update
        // existing rows.
        Assert.Equal(7, await _db.Contacts.CountAsync());
    }

    [Theory]
    [InlineData(DedupeMode.SkipDuplicates, 1, 1)]
    [InlineData(DedupeMode.ImportAll, 2, 0)]
    public async Task Csv_UndecidedDuplicateFollowsTheGlobalMode(DedupeMode mode, int imported, int skipped)
    {
        await SaveAsync("Carl Eng", email: "carl@eng.example");

        // Unlike the default-settings run above, an undecided duplicate here follows DedupeMode
        // instead of blocking. SkipDuplicates imports Anna only, while ImportAll imports both.
        var (useCases, session) = await StartCsvAsync(new ImportSettings { DedupeMode = mode });
        // Pruning the session lists directly shows ApplyImportAsync acts only on what remains in
        // them.
        session.UniqueContacts.RemoveAll(c => c.Contact.FullName != "Anna Berg");
        session.Duplicates.RemoveAll(d => d.ImportedContact.Contact.FullName != "Carl Eng");

        var result = await useCases.ApplyImportAsync(session);

        Assert.True(result.Success);
        Assert.Equal((imported, skipped), (result.ImportedCount, result.SkippedCount));
    }

    [Fact]
    public async Task Start_RefusesUnknownExtension_AndMissingFile()
    {
        var useCases = UseCases();

        // "a.xls" does not exist either, yet the error names the file type, so the extension is
        // checked before the file's existence.
        Assert.Equal("Ingen importkilde støtter filtypen: .xls", (await useCases.StartImportAsync("a.xls")).ErrorMessage);
        Assert.StartsWith("Filen finnes ikke:", (await useCases.StartImportAsync(Path.Combine(_db.Folder, "borte.vcf"))).ErrorMessage);
        // A session built with Failed is refused at apply with a single error.
        Assert.Equal("Import-session er ikke klar for utførelse",
            Assert.Single((await useCases.ApplyImportAsync(ImportSession.Failed("x"))).Errors));
    }
}
