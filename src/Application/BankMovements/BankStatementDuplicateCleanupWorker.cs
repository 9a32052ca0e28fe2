/*
 * Plain data holders for a duplicate-cleanup run over bank statement lines: per-category counts
 * and estimated money impacts, one audit record per line acted on, and an apply result that wraps
 * both. None of these types has any logic of its own.
 */
namespace PririVel.Application.BankMovements;

public sealed class BankStatementDuplicateCleanupPreviewResult
{
    public int TotalCandidates { get; set; }
    public int StrongDuplicates { get; set; }
    public int SuspectedDuplicates { get; set; }
    public int AlreadyReconciled { get; set; }
    public int AlreadyAllocated { get; set; }
    public int SafeToExclude { get; set; }
    public int UnsafeRequiresManualReview { get; set; }
    public decimal EstimatedIncomeImpact { get; set; }
    public decimal EstimatedExpenseImpact { get; set; }
    public decimal EstimatedBalanceImpact { get; set; }
}

public sealed class BankStatementDuplicateCleanupAuditItem
{
    public Guid? LineId { get; set; }
    public Guid? DuplicateOfLineId { get; set; }
    public string Action { get; set; }
    public string Reason { get; set; }
    public string? PreviousStatus { get; set; }
    public string? NewStatus { get; set; }
    public bool PreviousExcludedFromAnalytics { get; set; }
    public bool NewExcludedFromAnalytics { get; set; }
    public string MetadataJson { get; set; }
}

public sealed class BankStatementDuplicateCleanupApplyResult
{
    public bool Persisted { get; set; }
    public int UpdatedLines { get; set; }
    public int AuditedLines { get; set; }
    public string? Error { get; set; }
    /// <summary>
    /// Preview and Items start as an empty object and an empty array, so a result that was never
    /// filled in can still be read without null checks.
    /// </summary>
    public BankStatementDuplicateCleanupPreviewResult Preview { get; set; } = new();
    public IReadOnlyList<BankStatementDuplicateCleanupAuditItem> Items { get; set; } = Array.Empty<BankStatementDuplicateCleanupAuditItem>();
}
