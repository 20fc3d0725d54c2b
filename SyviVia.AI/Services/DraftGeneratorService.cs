/*
 * Builds email and SMS drafts from fixed Norwegian templates, filling in the contact's first name,
 * company and an optional caller-supplied context. The email path picks a subject and a body
 * builder per purpose, and each builder inserts the tone's greeting and closing; the SMS path
 * picks a single line per purpose and tone and sets no subject. Nothing is sent or stored, and
 * both public methods always report success.
 */
using SyviVia.Core.Domain;

namespace SyviVia.AI.Services;

/// <summary>
/// Genererer meldingsutkast basert på kontaktdata og kontekst.
/// </summary>
public class DraftGeneratorService
{
    /// <summary>
    /// Genererer et e-postutkast basert på kontakt og formål.
    /// </summary>
    public DraftResult GenerateEmailDraft(Contact contact, DraftPurpose purpose, DraftTone tone = DraftTone.Professional, string? context = null)
    {
        // Only the text before the first space is used, e.g. "Ola Nordmann" gives "Ola"; a null or
        // blank name gives "", leaving greetings such as "Hei ,".
        var firstName = GetFirstName(contact.FullName);
        var greeting = GetGreeting(tone);
        var closing = GetClosing(tone);
        
        string subject;
        string body;
        
        // Reminder has no case of its own, so it reaches the default branch and gets the custom
        // subject and body.
        switch (purpose)
        {
            case DraftPurpose.MeetingRequest:
                // A null company gives the subject "Møteforespørsel - Diskusjon".
                subject = $"Møteforespørsel - {contact.Company ?? "Diskusjon"}";
                body = GenerateMeetingRequestBody(firstName, contact.Company, tone, context);
                break;
                
            case DraftPurpose.FollowUp:
                subject = "Oppfølging av vår samtale";
                body = GenerateFollowUpBody(firstName, contact.Company, tone, context);
                break;
                
            case DraftPurpose.Introduction:
                subject = "Hyggelig å hilse på deg";
                body = GenerateIntroductionBody(firstName, contact.Company, tone, context);
                break;
                
            case DraftPurpose.ThankYou:
                subject = "Takk for møtet";
                body = GenerateThankYouBody(firstName, contact.Company, tone, context);
                break;
                
            case DraftPurpose.Birthday:
                subject = "Gratulerer med dagen! 🎂";
                // The birthday body takes neither company nor context, so a supplied context is
                // dropped.
                body = GenerateBirthdayBody(firstName, tone);
                break;
                
            case DraftPurpose.Custom:
            default:
                subject = $"Til {firstName}";
                body = GenerateCustomBody(firstName, tone, context);
                break;
        }
        
        // Success is always true here and Error is never set.
        return new DraftResult
        {
            Success = true,
            Subject = subject,
            Body = body,
            Tone = tone,
            Purpose = purpose
        };
    }
    
    /// <summary>
    /// Genererer et SMS-utkast (kort, direkte).
    /// </summary>
    public DraftResult GenerateSmsDraft(Contact contact, DraftPurpose purpose, DraftTone tone = DraftTone.Friendly, string? context = null)
    {
        var firstName = GetFirstName(contact.FullName);
        
        // Professional gets the more formal wording in every tone-dependent branch; Friendly,
        // Short and Formal all get the casual one. Introduction and Custom fall to the last arm,
        // which uses the context as the message or a generic wish.
        string body = purpose switch
        {
            DraftPurpose.MeetingRequest => tone != DraftTone.Professional 
                ? $"Hei {firstName}! 👋 Har du ledig tid snart? Hadde vært fint å ta en prat!"
                : $"Hei {firstName}, har du tid til et møte denne uken? Vil gjerne diskutere {context ?? "et par ting"}. Mvh",
                
            DraftPurpose.FollowUp => tone == DraftTone.Professional 
                ? $"Hei {firstName}, ønsket bare å følge opp vår forrige samtale. Har du hatt tid til å se nærmere på dette?"
                : $"Hei {firstName}! Bare lurte på hvordan det går. Hører gjerne fra deg! 😊",
                
            DraftPurpose.ThankYou => tone == DraftTone.Professional
                ? $"Takk for et godt møte, {firstName}. Ser frem til videre samarbeid."
                : $"Tusen takk for i dag, {firstName}! Det var hyggelig 😊",
                
            DraftPurpose.Birthday => $"Gratulerer med dagen, {firstName}! 🎂🎉 Håper du har en fantastisk dag!",
            
            DraftPurpose.Reminder => tone != DraftTone.Professional
                ? $"Hei! 👋 Husker du at vi skal møtes {context ?? "snart"}?"
                : $"Hei {firstName}, minner på møtet vårt {context ?? "i morgen"}. Vi ses!",
                
            _ => $"Hei {firstName}! {context ?? "Håper alt er bra med deg."}"
        };
        
        // No Subject is set, so it stays null for SMS drafts.
        return new DraftResult
        {
            Success = true,
            Body = body,
            Tone = tone,
            Purpose = purpose
        };
    }
    
    /// <summary>
    /// Splits on a single space only, so a name with a leading space yields an empty first name.
    /// </summary>
    private string GetFirstName(string? fullName)
    {
        if (string.IsNullOrWhiteSpace(fullName))
            return "";
        
        return fullName.Split(' ')[0];
    }
    
    /// <summary>
    /// Only Formal changes the greeting, to "Kjære"; every other tone uses "Hei".
    /// </summary>
    private string GetGreeting(DraftTone tone)
    {
        return tone switch
        {
            DraftTone.Formal => "Kjære",
            DraftTone.Professional => "Hei",
            DraftTone.Friendly => "Hei",
            DraftTone.Short => "Hei",
            _ => "Hei"
        };
    }
    
    /// <summary>
    /// Each named tone has its own closing; an undefined enum value gets "Hilsen", the same as
    /// Friendly.
    /// </summary>
    private string GetClosing(DraftTone tone)
    {
        return tone switch
        {
            DraftTone.Formal => "Med beste hilsen",
            DraftTone.Professional => "Med vennlig hilsen",
            DraftTone.Friendly => "Hilsen",
            DraftTone.Short => "Mvh",
            _ => "Hilsen"
        };
    }
    
    private string GenerateMeetingRequestBody(string firstName, string? company, DraftTone tone, string? context)
    {
        // Only Formal gets the more formal opening line; Professional, Friendly and Short share
        // the casual one.
        var intro = tone == DraftTone.Formal 
            ? "Jeg håper denne e-posten finner deg vel."
            : "Håper alt er bra med deg!";
        
        // Context wins when non-empty; otherwise a non-null company, even an empty one, gives the
        // collaboration phrase, and the generic phrase comes last.
        var purpose = !string.IsNullOrEmpty(context) 
            ? context 
            : company != null 
                ? $"diskutere et mulig samarbeid med {company}"
                : "ta en prat om et par ting jeg gjerne ville diskutert";
        
        // The raw literal removes the closing quotes' indentation from every line, so the draft
        // starts at column zero; the bracketed placeholders are left for the user to replace.
        return $"""
        {GetGreeting(tone)} {firstName},

        {intro}

        Jeg ønsker å foreslå et møte for å {purpose}. Vil noen av disse tidspunktene passe for deg?

        - [Foreslå tidspunkt 1]
        - [Foreslå tidspunkt 2]
        - [Foreslå tidspunkt 3]

        Gi gjerne beskjed om hva som passer best, så sender jeg en kalenderinvitasjon.

        {GetClosing(tone)},
        [Ditt navn]
        """;
    }
    
    private string GenerateFollowUpBody(string firstName, string? company, DraftTone tone, string? context)
    {
        // The topic clause is added whenever context is not null, so an empty context still
        // appends " om "; company is not used in this body.
        return $"""
        {GetGreeting(tone)} {firstName},

        Takk for vår forrige samtale{(context != null ? $" om {context}" : "")}. Jeg ønsket å følge opp og høre om du har hatt tid til å vurdere det vi diskuterte.

        Jeg er tilgjengelig for et kort møte eller en telefonsamtale hvis det er noe du ønsker å diskutere nærmere.

        {GetClosing(tone)},
        [Ditt navn]
        """;
    }
    
    private string GenerateIntroductionBody(string firstName, string? company, DraftTone tone, string? context)
    {
        // With a company the sentence reads "Jeg ser du jobber i X, og ønsket ...", otherwise "Jeg
        // ønsket ...".
        var intro = !string.IsNullOrEmpty(company)
            ? $"Jeg ser du jobber i {company}, og"
            : "Jeg";
            
        return $"""
        {GetGreeting(tone)} {firstName},

        {intro} ønsket å ta kontakt for å introdusere meg.

        {context ?? "[Beskriv hvorfor du tar kontakt og hva du kan tilby]"}

        Ville du hatt tid til en kort samtale for å bli bedre kjent?

        {GetClosing(tone)},
        [Ditt navn]
        """;
    }
    
    private string GenerateThankYouBody(string firstName, string? company, DraftTone tone, string? context)
    {
        return $"""
        {GetGreeting(tone)} {firstName},

        Tusen takk for møtet{(context != null ? $" om {context}" : "")}! Det var veldig nyttig og givende.

        Jeg ser frem til å følge opp det vi diskuterte. Ikke nøl med å ta kontakt hvis du har spørsmål i mellomtiden.

        {GetClosing(tone)},
        [Ditt navn]
        """;
    }
    
    private string GenerateBirthdayBody(string firstName, DraftTone tone)
    {
        // Every tone except Professional gets the festive version; neither version uses
        // GetGreeting or GetClosing.
        return tone != DraftTone.Professional
            ? $"""
            Hei {firstName}! 🎉

            GRATULERER MED DAGEN! 🎂🎈

            Håper du har en super dag fylt med feiring!

            Klem fra
            [Ditt navn]
            """
            : $"""
            Hei {firstName},

            Jeg ønsker deg en riktig god bursdag! 🎂

            Håper dagen din blir fantastisk.

            Med vennlig hilsen,
            [Ditt navn]
            """;
    }
    
    /// <summary>
    /// Without context the body holds a bracketed placeholder for the user's own text.
    /// </summary>
    private string GenerateCustomBody(string firstName, DraftTone tone, string? context)
    {
        return $"""
        {GetGreeting(tone)} {firstName},

        {context ?? "[Skriv din melding her]"}

        {GetClosing(tone)},
        [Ditt navn]
        """;
    }
}

/// <summary>
/// Result of either draft method; Subject is filled only by the email path.
/// </summary>
public class DraftResult
{
    public bool Success { get; set; }
    public string Body { get; set; } = string.Empty;
    public string? Subject { get; set; }
    public DraftTone Tone { get; set; }
    public DraftPurpose Purpose { get; set; }
    public string? Error { get; set; }
}
