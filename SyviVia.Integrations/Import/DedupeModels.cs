namespace SyviVia.Integrations.Import;

// ==============================================================================
// Enums
// ==============================================================================

/// <summary>
/// Represents how a match was determined between an imported contact and a saved one.
/// </summary>
public enum MatchType
{
    /// <summary>Same name, e-mail and phone.</summary>
    ExactMatch,
    
    /// <summary>Shared e-mail or phone.</summary>
    StrongMatch,
    
    /// <summary>Name-only match - weakest signal, requires user review.</summary>
    NameOnlyMatch,
    
    /// <summary>Weak or questionable match.</summary>
    WeakMatch
}

/// <summary>
/// How the import handles duplicates found during processing.
/// </summary>
public enum DedupeMode
{
    /// <summary>Require user to make a decision for each duplicate.</summary>
    RequireUserChoice,
    
    /// <summary>Skip any rows that match saved contacts.</summary>
    SkipDuplicates,
    
    /// <summary>Import all rows as new, even if duplicates exist.</summary>
    ImportAll
}

/// <summary>
/// User's decision about how to handle a matched row.
/// </summary>
public enum DuplicateAction
{
    /// <summary>User has not yet decided.</summary>
    NotDecided,
    
    /// <summary>Skip this row entirely.</summary>
    Skip,
    
    /// <summary>Import as a new separate contact.</summary>
    ImportAsNew,
    
    /// <summary>Merge with the matched saved contact.</summary>
    Merge,
    
    /// <summary>Replace the matched contact with the incoming data.</summary>
    Replace
}

/// <summary>
/// Current status of an import session in the review workflow.
/// </summary>
public enum ImportSessionStatus
{
    /// <summary>Session has an error that prevents import.</summary>
    Error,
    
    /// <summary>Requires external authentication before proceeding.</summary>
    RequiresAuthentication,
    
    /// <summary>Requires column mapping before proceeding.</summary>
    RequiresMapping,
    
    /// <summary>Ready for user to review matches and make decisions.</summary>
    ReadyForReview,
    
    /// <summary>Import has been completed.</summary>
    Completed
}
