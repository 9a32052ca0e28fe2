/*
 * Outcome of checking whether a financial movement duplicates an existing transaction, along with
 * the candidate movement keys that were considered.
 */
namespace PririVel.Domain.Financial;

public sealed class FinancialMovementDeduplicationResult
{
    public FinancialMovementDeduplicationStatus Status { get; set; }
    public FinancialMovementDeduplicationConfidence Confidence { get; set; }
    public Guid? ExistingFinancialTransactionId { get; set; }
    public string? MatchedKeyType { get; set; }
    public string? Reason { get; set; }
    public IReadOnlyList<FinancialTransactionMovementKey> CandidateKeys { get; set; } = Array.Empty<FinancialTransactionMovementKey>();

    /// <summary>
    /// A transaction may be created only when no duplicate was found.
    /// </summary>
    public bool CanCreateTransaction => Status == FinancialMovementDeduplicationStatus.NoDuplicate;
    /// <summary>
    /// Linking needs both a strong or medium duplicate status and a known transaction id. Either
    /// alone yields false.
    /// </summary>
    public bool ShouldLinkExisting =>
        ExistingFinancialTransactionId.HasValue &&
        (Status == FinancialMovementDeduplicationStatus.DuplicateStrong || Status == FinancialMovementDeduplicationStatus.DuplicateMedium);
}
