namespace PririVel.Domain.Invoices;

/// <summary>One upload that shares a key with at least one other
/// upload. <see cref="IsReconciled"/> is true when the invoice has an active
/// e-Fatura match or bank allocation.</summary>
public sealed class InvoiceDuplicateCandidate
{
    public required Guid Id { get; init; }
    public required string DriveFileId { get; init; }
    public required InvoiceFileSource Source { get; init; }
    public string? FileUrl { get; init; }
    public string? DeliveryPdfUrl { get; init; }
    public required string OriginalFileName { get; init; }
    public string? ContentSha256 { get; init; }
    public decimal? TotalAmount { get; init; }
    public DateTime? IssueDate { get; init; }
    public string? SupplierName { get; init; }
    public string? SupplierNif { get; init; }
    public required string Currency { get; init; }
    public string? InvoiceNumber { get; init; }
    public string? Atcud { get; init; }
    public string? ExtractedJson { get; init; }

    // Evidence for IsReconciled.
    public required bool HasActiveEFaturaMatch { get; init; }
    public required bool HasActiveBankAllocation { get; init; }
    /// <summary>
    /// A candidate counts as reconciled when either link is active; neither alone is required.
    /// </summary>
    public bool IsReconciled => HasActiveEFaturaMatch || HasActiveBankAllocation;

    // Normalized keys.
    public string? SupplierNifKey { get; init; }
    public string? SupplierNameKey { get; init; }
    public string? InvoiceNumberKey { get; init; }
    public string? AtcudKey { get; init; }
}

/// <summary>One group of uploads that share a key.</summary>
public sealed class InvoiceDuplicateGroup
{
    /// <summary>
    /// GroupKey is the shared key value for this MatchType, so the same key text under another
    /// match type is a different group.
    /// </summary>
    public required string GroupKey { get; init; }
    public required InvoiceDuplicateMatchType MatchType { get; init; }
    /// <summary>
    /// A group always comes from at least two uploads sharing the key.
    /// </summary>
    public required IReadOnlyList<InvoiceDuplicateCandidate> Candidates { get; init; }
    public string? SupplierDisplay { get; init; }
    public decimal? TotalAmount { get; init; }
    public DateTime? IssueDate { get; init; }
    /// <summary>At least one candidate is reconciled.</summary>
    public required bool HasReconciledInvoice { get; init; }
    /// <summary>Every candidate is reconciled.</summary>
    public required bool AllInvoicesReconciled { get; init; }
}

public sealed class InvoiceDuplicateSummary
{
    /// <summary>
    /// InvoiceCount counts candidates over all groups, so an upload in two groups may be counted
    /// twice.
    /// </summary>
    public required int GroupCount { get; init; }
    public required int InvoiceCount { get; init; }
}

/// <summary>A <c>duplicate_review_hint</c> for one <c>needs_review</c> row.</summary>
public sealed class InvoiceDuplicateReviewHint
{
    public required Guid DocumentFileId { get; init; }
    /// <summary>
    /// Each hint links one row to one other document; a row with several possible duplicates has
    /// several hints.
    /// </summary>
    public required Guid OtherDocumentFileId { get; init; }

    /// <summary>Mechanical <c>reason_code</c> values, e.g.
    /// <c>supplier_nif_and_total_match</c>.</summary>
    public required IReadOnlyList<string> Reasons { get; init; }
}
