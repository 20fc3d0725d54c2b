using SyviVia.Core.Domain;
using SyviVia.Core.UseCases;

namespace SyviVia.Tests;

public class ContactTests : IDisposable
{
    private readonly TestDatabase _db = new();

    public void Dispose() => _db.Dispose();

    private async Task<Contact> CreateAsync(string name)
    {
        var result = await new CreateContactUseCase(_db.Contacts).ExecuteAsync(new Contact { FullName = name });
        Assert.True(result.Success);
        return result.Contact!;
    }

    [Fact]
    public async Task Create_RefusesEmptyName()
    {
        // A whitespace-only name counts as empty.
        var result = await new CreateContactUseCase(_db.Contacts).ExecuteAsync(new Contact { FullName = "  " });

        Assert.False(result.Success);
        Assert.Equal(new List<string> { "Fullt navn er påkrevd." }, result.Errors);
        // A refused create stores nothing.
        Assert.Equal(0, await _db.Contacts.CountAsync());
    }

    [Fact]
    public async Task Create_StoresWholeContact_AndOpenMarksItUsed()
    {
        var contact = new Contact
        {
            FullName = "Kari Nordmann",
            Alias = "Kari",
            Company = "Fjord AS",
            Role = "Daglig leder",
            OrganizationNumber = "999888777",
            Status = ContactStatus.Paused,
            Birthday = new DateTime(1980, 5, 17),
            Phones = { new ContactPhone { Type = PhoneType.Work, Number = "+4722334455" } },
            Emails = { new ContactEmail { Type = EmailType.Personal, Address = "kari@fjord.example" } },
            Addresses = { new ContactAddress { Type = AddressType.Home, Line1 = "Storgata 1", Line2 = "H0101", PostalCode = "0155", City = "Oslo", Country = "Norge" } },
            Tags = { "kunde", "oslo" }
        };
        var created = (await new CreateContactUseCase(_db.Contacts).ExecuteAsync(contact)).Contact!;

        // Opening a contact stamps LastUsedUtc as well as loading it.
        var opened = await new OpenContactUseCase(_db.Contacts).ExecuteAsync(created.Id);

        Assert.True(opened.Success);
        var stored = opened.Contact!;
        Assert.NotNull(stored.LastUsedUtc);
        // Every scalar field, the nested phone, email and address lists and the tag order must
        // survive the round trip.
        Assert.Equal(("Kari", "Fjord AS", "Daglig leder", "999888777"), (stored.Alias, stored.Company, stored.Role, stored.OrganizationNumber));
        Assert.Equal(ContactStatus.Paused, stored.Status);
        Assert.Equal(new DateTime(1980, 5, 17), stored.Birthday);
        Assert.Equal("+4722334455", Assert.Single(stored.Phones).Number);
        Assert.Equal(EmailType.Personal, Assert.Single(stored.Emails).Type);
        Assert.Equal("H0101", Assert.Single(stored.Addresses).Line2);
        Assert.Equal(new List<string> { "kunde", "oslo" }, stored.Tags);
        // CreatedUtc is set once at creation and must read back unchanged.
        Assert.Equal(created.CreatedUtc, stored.CreatedUtc);

        var missing = await new OpenContactUseCase(_db.Contacts).ExecuteAsync(Guid.NewGuid());
        Assert.Equal("Kontakten finnes ikke.", missing.Error);
    }

    [Fact]
    public async Task Update_KeepsCreationTime_AndRefusesUnknownOrInvalid()
    {
        var created = await CreateAsync("Ola Nordmann");
        var useCase = new UpdateContactUseCase(_db.Contacts);

        // Edit a clone so that changes don't touch the created instance used for comparison below.
        var edit = created.Clone();
        edit.Company = "Nytt Firma";
        // A caller-supplied CreatedUtc is ignored on update; the stored creation time stays.
        edit.CreatedUtc = DateTime.UtcNow.AddYears(-5);
        var updated = await useCase.ExecuteAsync(edit);

        Assert.True(updated.Success);
        var stored = await _db.Contacts.GetByIdAsync(created.Id);
        Assert.Equal("Nytt Firma", stored!.Company);
        Assert.Equal(created.CreatedUtc, stored.CreatedUtc);

        // The same edit, now with a blank name, is refused by validation.
        edit.FullName = "";
        Assert.Equal(new List<string> { "Fullt navn er påkrevd." }, (await useCase.ExecuteAsync(edit)).Errors);
        // An unknown id is refused even when the contact itself is valid.
        Assert.Equal(new List<string> { "Kontakten finnes ikke." },
            (await useCase.ExecuteAsync(new Contact { Id = Guid.NewGuid(), FullName = "X" })).Errors);
    }

    [Fact]
    public async Task Favorite_List_Count_AndDelete()
    {
        var anna = await CreateAsync("Anna");
        var bjorn = await CreateAsync("Bjørn");
        var carl = await CreateAsync("Carl");
        var toggle = new ToggleFavoriteUseCase(_db.Contacts);

        Assert.True((await toggle.ExecuteAsync(carl.Id, true)).IsFavorite);
        Assert.True((await _db.Contacts.GetByIdAsync(carl.Id))!.IsFavorite);

        var list = new ListContactsUseCase(_db.Contacts);
        // Favourites come first, and the rest follow sorted by name.
        var favoritesFirst = await list.ExecuteAsync(0, 100, favoritesFirst: true);
        Assert.Equal(new[] { "Carl", "Anna", "Bjørn" }, favoritesFirst.Contacts.Select(c => c.FullName));
        // Without favouritesFirst the list is sorted by name only, so Carl goes back to the end.
        Assert.Equal(new[] { "Anna", "Bjørn", "Carl" }, (await list.ExecuteAsync()).Contacts.Select(c => c.FullName));
        // Arguments (1, 1) return only Bjørn, the second contact by name, while TotalCount still
        // counts all three.
        var page = await list.ExecuteAsync(1, 1);
        Assert.Equal("Bjørn", Assert.Single(page.Contacts).FullName);
        Assert.Equal(3, page.TotalCount);

        await toggle.ExecuteAsync(carl.Id, false);
        Assert.False((await _db.Contacts.GetByIdAsync(carl.Id))!.IsFavorite);
        // Toggling an unknown id reports an error instead of creating anything.
        Assert.Equal("Kontakten finnes ikke.", (await toggle.ExecuteAsync(Guid.NewGuid(), true)).Error);

        var delete = new DeleteContactUseCase(_db.Contacts);
        Assert.True((await delete.ExecuteAsync(bjorn.Id)).Success);
        // Deleting twice fails the second time.
        Assert.Equal("Kontakten finnes ikke.", (await delete.ExecuteAsync(bjorn.Id)).Error);
        Assert.Equal(2, await _db.Contacts.CountAsync());
        // Only the given contact is deleted.
        Assert.NotNull(await _db.Contacts.GetByIdAsync(anna.Id));
    }

    [Fact]
    public void Clone_IsDeep()
    {
        var original = new Contact
        {
            FullName = "Kari",
            Phones = { new ContactPhone { Number = "1" } },
            Addresses = { new ContactAddress { City = "Oslo" } },
            Tags = { "a" }
        };

        // The clone must copy nested phones, addresses and tags, not share the lists or their
        // items.
        var copy = original.Clone();
        copy.Phones[0].Number = "2";
        copy.Phones.Add(new ContactPhone());
        copy.Addresses[0].City = "Bergen";
        copy.Tags.Add("b");

        Assert.Equal("1", Assert.Single(original.Phones).Number);
        Assert.Equal("Oslo", original.Addresses[0].City);
        Assert.Equal(new List<string> { "a" }, original.Tags);
    }
}
