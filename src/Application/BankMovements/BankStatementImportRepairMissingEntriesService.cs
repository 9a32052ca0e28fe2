namespace PririVel.Application.BankMovements;

/// <summary>
/// Request to repair one persisted import whose movement lines are linked to a journal entry but still
/// lack observable <c>transactions.journal_entry_id</c> / <c>transaction_entries</c> chains.
/// </summary>
public sealed class BankStatementImportRepairMissingEntriesRequest
{
    /// <summary>
    /// Empty default; callers must set a tenant for the import to resolve.
    /// </summary>
    public string TenantId { get; set; } = string.Empty;
    public Guid ImportId { get; set; }
}

/// <summary>
/// Result of a single-import missing-chain repair attempt.
/// </summary>
public sealed class BankStatementImportRepairMissingEntriesResult
{
    public bool Persisted { get; set; }
    /// <summary>
    /// False when the import did not resolve; the counters then stay zero and SkipReason explains
    /// why.
    /// </summary>
    public bool ImportLoaded { get; set; }
    public int EvaluatedLines { get; set; }
    /// <summary>Lines whose missing chain was repaired.</summary>
    public int RepairedLines { get; set; }
    /// <summary>
    /// Lines whose chain already exists are left untouched, so rerunning the repair is harmless for
    /// them.
    /// </summary>
    public int SkippedHealthyLines { get; set; }
    /// <summary>
    /// Lines with no journal entry link cannot be repaired here.
    /// </summary>
    public int SkippedUnlinkedLines { get; set; }
    public int SkippedNonPostableLines { get; set; }
    /// <summary>
    /// Each failed line should have a matching entry in Failures carrying its id, number and code.
    /// </summary>
    public int FailedLines { get; set; }
    public string? SkipReason { get; set; }
    /// <summary>
    /// Initialised so callers can append without a null check.
    /// </summary>
    public List<BankStatementImportRepairLineFailure> Failures { get; set; } = new();
}

/// <summary>
/// One per-line diagnostic for the single-import missing-chain repair.
/// </summary>
public sealed class BankStatementImportRepairLineFailure
{
    public Guid LineId { get; set; }
    /// <summary>
    /// LineNo gives the position within the import for operator-facing diagnostics, beside the id.
    /// </summary>
    public int LineNo { get; set; }
    public string Code { get; set; } = string.Empty;
}
