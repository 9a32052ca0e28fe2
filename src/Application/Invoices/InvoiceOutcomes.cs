/*
 * Outcome types for invoice and document operations: delegated reprocessing, PDF access, upload
 * ingestion and sponsored Drive charges, plus the record that carries a reprocess decision status.
 */
using PririVel.Domain.Billing;

namespace PririVel.Application.Invoices;

public enum DelegatedReprocessOutcome
{
    Reprocessed = 0,
    NotFailed = 1,
    LimitReached = 2,
    NotFound = 3,
}

/// <summary>
/// The values are lower snake_case text codes, and being const they are inlined into callers at
/// compile time.
/// </summary>
public static class DocumentPdfAccessReason
{
    public const string Pending = "pending";
    public const string NotQueued = "not_queued";
    public const string Failed = "failed";
    public const string SourceMissing = "source_missing";
    public const string UnsupportedFormat = "unsupported_format";
    public const string InvalidArtifact = "invalid_artifact";
}

public enum DocumentPdfAccessStatus
{
    Ready = 0,
    NotReady = 1,
    ConversionFailed = 2,
    Unavailable = 3,
}

/// <summary>
/// The members and numbering match BankStatementUploadIntakeStatus, so both upload paths report
/// each rejection with the same integer.
/// </summary>
public enum InvoiceUploadIngestionStatus
{
    Accepted = 0,
    RejectedInvalidFormat = 1,
    RejectedEmptyFile = 2,
    RejectedFileTooLarge = 3,
    RejectedQuotaExceeded = 4,
    RejectedDuplicateContent = 5,
}

public enum SponsoredDriveChargeOutcome
{
    NotSponsored = 0,
    Charged = 1,
    Refused = 2,
}

/// <summary>
/// Whether one more reprocess of a document may run, and whether it uses a prepaid credit.
/// </summary>
public sealed record ReprocessDecision(ReprocessDecisionStatus Status);
