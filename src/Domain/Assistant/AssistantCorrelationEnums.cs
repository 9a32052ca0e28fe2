/*
 * Vocabulary for correlating e-Fatura records, documents and bank movements: the pair type, each
 * side's kind, how strong a link is, the reasons behind it, the canonical match state and the
 * suggested follow-up.
 */
namespace PririVel.Domain.Assistant;

public enum AssistantCorrelationType
{
    EFaturaRecordToDocument = 0,
    DocumentToBankMovement = 1,
}

public enum AssistantCorrelationSideKind
{
    EFaturaRecord = 0,
    Document = 1,
    BankMovement = 2,
}

/// <summary>
/// Exact through Weak take 0 to 3, and Conflict is last at 4, so ordering by integer places
/// Conflict after Weak rather than among the grades.
/// </summary>
public enum AssistantCorrelationStrength
{
    Exact = 0,
    Strong = 1,
    Possible = 2,
    Weak = 3,
    Conflict = 4,
}

/// <summary>
/// The conflicting reasons occupy 11 to 14, after all the others.
/// </summary>
public enum AssistantCorrelationReason
{
    SameAtcud = 0,
    SameDocumentNumber = 1,
    SameSupplierNif = 2,
    SameAmount = 3,
    DateWithinTolerance = 4,
    DateNearby = 5,
    SharedReference = 6,
    SharedClassification = 7,
    SemanticSimilarity = 8,
    ExistingCanonicalCandidate = 9,
    MultipleCandidates = 10,
    ConflictingAmount = 11,
    ConflictingSupplier = 12,
    ConflictingAtcud = 13,
    ConflictingCurrency = 14,
}

public enum AssistantCanonicalMatchStatus
{
    NoCanonicalMatch = 0,
    AutoMatchEligible = 1,
    RequiresReview = 2,
}

public enum AssistantSuggestedNextStep
{
    ConfirmInReconciliation = 0,
    ReviewConflict = 1,
    VerifyManually = 2,
}

public enum AssistantDocumentMatchReason
{
    Nif = 0,
    Atcud = 1,
    InvoiceNumber = 2,
    Amount = 3,
    IssueDate = 4,
    Supplier = 5,
    HeaderText = 6,
    DescriptionText = 7,
}
