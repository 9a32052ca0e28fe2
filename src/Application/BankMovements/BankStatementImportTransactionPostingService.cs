namespace PririVel.Application.BankMovements;

/// <summary>
/// Request to post a persisted bank statement import into the financial transactions layer.
/// </summary>
public sealed class BankStatementFinancialPostingRequest
{
    public string TenantId { get; set; } = string.Empty;
    public Guid ImportId { get; set; }
}

/// <summary>
/// Result of a posting attempt for all movement lines in a persisted import.
/// </summary>
public sealed class BankStatementFinancialPostingResult
{
    /// <summary>
    /// False when nothing was written for the import.
    /// </summary>
    public bool Persisted { get; set; }
    public int EvaluatedLines { get; set; }
    public int AttemptedLines { get; set; }
    public int PostedLines { get; set; }
    /// <summary>
    /// Total skipped lines for the request. Includes all skip categories:
    /// <see cref="SkippedAlreadyLinkedLines"/> + <see cref="SkippedDuplicateLines"/> +
    /// <see cref="SkippedNonPostableLines"/> + <see cref="SkippedByFeatureFlagLines"/>.
    /// </summary>
    public int SkippedLines { get; set; }
    /// <summary>
    /// Lines already linked to a transaction before this run; counted within SkippedLines.
    /// </summary>
    public int SkippedAlreadyLinkedLines { get; set; }
    /// <summary>Lines already covered by an existing posting.</summary>
    public int SkippedDuplicateLines { get; set; }
    /// <summary>Lines with zero or missing amount (no debit/credit resolved).</summary>
    public int SkippedNonPostableLines { get; set; }
    /// <summary>Lines skipped by the posting pipeline settings feature flag.</summary>
    public int SkippedByFeatureFlagLines { get; set; }
    /// <summary>
    /// Sum of FailedWriteLines and FailedLinkLines.
    /// </summary>
    public int FailedLines { get; set; }
    /// <summary>Lines whose transaction write failed (lines remain unlinked).</summary>
    public int FailedWriteLines { get; set; }
    /// <summary>Lines whose link update failed (row left unlinked).</summary>
    public int FailedLinkLines { get; set; }
    public int UnknownClassifications { get; set; }
    public int UnmappedAccountWrites { get; set; }
    public int ClassifiedLines { get; set; }
    /// <summary>
    /// Sum of per-line confidences; divide by ClassifiedLines for an average, guarding zero.
    /// Example: 3 lines at 0.9, 0.8, 0.7 give 2.4, average 0.8.
    /// </summary>
    public decimal TotalClassificationConfidence { get; set; }
}
