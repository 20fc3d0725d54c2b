namespace SyviVia.Core.Domain;

/// <summary>
/// Checks a contact before it is saved; the contact form marks only the full name as required.
/// </summary>
public static class ContactValidation
{
    /// <summary>
    /// Returns one Norwegian message per problem; an empty list means the contact can be saved.
    /// </summary>
    public static List<string> Validate(Contact contact)
    {
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(contact.FullName))
            errors.Add("Fullt navn er påkrevd.");
        return errors;
    }
}
