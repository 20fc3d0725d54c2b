namespace SyviVia.Core.Domain;

/// <summary>
/// A person in the contact register, with the phones, e-mails, addresses and tags that belong to
/// it.
/// </summary>
public class Contact
{
    public Guid Id { get; set; }
    public string FullName { get; set; } = string.Empty;
    public string? Alias { get; set; }
    public string? Company { get; set; }
    public string? Role { get; set; }
    public string? OrganizationNumber { get; set; }
    public ContactStatus Status { get; set; } = ContactStatus.Active;
    public bool IsFavorite { get; set; }
    public string? PhotoPath { get; set; }
    public DateTime? Birthday { get; set; }
    public List<ContactPhone> Phones { get; set; } = new();
    public List<ContactEmail> Emails { get; set; } = new();
    public List<ContactAddress> Addresses { get; set; } = new();
    public List<string> Tags { get; set; } = new();
    public DateTime CreatedUtc { get; set; }
    public DateTime UpdatedUtc { get; set; }
    public DateTime? LastUsedUtc { get; set; }

    /// <summary>
    /// Deep copy: the lists and their entries are new objects, so changes to the copy never reach
    /// this contact.
    /// </summary>
    public Contact Clone()
    {
        var copy = (Contact)MemberwiseClone();
        copy.Phones = Phones.Select(p => p.Copy()).ToList();
        copy.Emails = Emails.Select(e => e.Copy()).ToList();
        copy.Addresses = Addresses.Select(a => a.Copy()).ToList();
        copy.Tags = new List<string>(Tags);
        return copy;
    }
}

public class ContactPhone
{
    public PhoneType Type { get; set; } = PhoneType.Mobile;
    public string Number { get; set; } = string.Empty;

    internal ContactPhone Copy() => (ContactPhone)MemberwiseClone();
}

public class ContactEmail
{
    public EmailType Type { get; set; } = EmailType.Work;
    public string Address { get; set; } = string.Empty;

    internal ContactEmail Copy() => (ContactEmail)MemberwiseClone();
}

public class ContactAddress
{
    public AddressType Type { get; set; } = AddressType.Work;
    public string? Line1 { get; set; }
    public string? Line2 { get; set; }
    public string? PostalCode { get; set; }
    public string? City { get; set; }
    public string? Country { get; set; }

    internal ContactAddress Copy() => (ContactAddress)MemberwiseClone();
}

/// <summary>
/// The names are matched as text by ContactWindow's status list, so they must stay as written.
/// </summary>
public enum ContactStatus
{
    Active,
    Paused,
    Archived
}

public enum PhoneType
{
    Mobile,
    Work,
    Home,
    Other
}

public enum EmailType
{
    Work,
    Personal,
    Other
}

public enum AddressType
{
    Work,
    Home,
    Other
}
