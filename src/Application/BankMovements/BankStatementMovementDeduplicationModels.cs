/*
 * Data carriers between the cleanup service and the deduplication policy. A request wraps one
 * statement line with its account identifiers. A candidate is a flattened loaded line with
 * reconciliation and allocation flags. A result is the policy's verdict with the three recomputed
 * keys and any evidence.
 */
using PririVel.Domain.BankMovements;

namespace PririVel.Application.BankMovements;

public sealed class BankStatementMovementDeduplicationRequest
{
    public string TenantId { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to an empty line instead of null. If it is set to null, the policy throws
    /// InvalidOperationException.
    /// </summary>
    public BankStatementLine Line { get; set; } = new();

    /// <summary>
    /// The policy does not read this id; it builds the account key only from the two external
    /// reference strings below.
    /// </summary>
    public Guid? FinancialAccountId { get; set; }

    public string? FinancialAccountExternalRef { get; set; }

    public string? AccountExternalRefHint { get; set; }
}

public sealed class BankStatementMovementDuplicateCandidate
{
    public Guid LineId { get; set; }

    public Guid ImportId { get; set; }

    public string TenantId { get; set; } = string.Empty;

    public Guid? FinancialTransactionId { get; set; }

    public Guid? FinancialAccountId { get; set; }

    public string? FinancialAccountExternalRef { get; set; }

    public string? AccountExternalRefHint { get; set; }

    public string? SourceImportStatus { get; set; }

    public string? MovType { get; set; }

    public DateTime? MovDate { get; set; }

    public DateTime? AmountDate { get; set; }

    public decimal? Amount { get; set; }

    public decimal? AccountBalance { get; set; }

    public string? Currency { get; set; }

    public string? Description { get; set; }

    public string? Origin { get; set; }

    public string? RawJson { get; set; }

    public string? MovementKey { get; set; }

    public string? StrongMovementKey { get; set; }

    public string? FallbackMovementKey { get; set; }

    public string? WeakSimilarityKey { get; set; }

    /// <summary>
    /// The status as stored on the line, not the verdict the policy produces for it.
    /// </summary>
    public BankStatementDuplicateStatus DuplicateStatus { get; set; }

    public bool ExcludedFromAnalytics { get; set; }

    public string? ExcludedReason { get; set; }

    public DateTimeOffset? ExcludedUtc { get; set; }

    public string? ExcludedByUserId { get; set; }

    public bool IsReconciled { get; set; }

    public bool HasActiveAllocation { get; set; }

    /// <summary>
    /// Decides which lines count as earlier siblings during evaluation. A null value takes the line
    /// out of every comparison.
    /// </summary>
    public DateTimeOffset? CreatedUtc { get; set; }
}

public sealed class BankStatementMovementDeduplicationResult
{
    /// <summary>
    /// Stays true only when validation passes and no candidate matches. Failed validation, a strong
    /// match and a suspected match all set it to false.
    /// </summary>
    public bool CanPostToLedger { get; set; } = true;

    public BankStatementDuplicateStatus DuplicateStatus { get; set; }

    /// <summary>
    /// Null when no candidate matched. Otherwise it holds the sibling's line id, which the cleanup
    /// stores as duplicate_of_line_id.
    /// </summary>
    public Guid? DuplicateOfLineId { get; set; }

    public decimal? DuplicateScore { get; set; }

    public string? DuplicateReason { get; set; }

    public string? StrongMovementKey { get; set; }

    public string? FallbackMovementKey { get; set; }

    public string? WeakSimilarityKey { get; set; }

    /// <summary>
    /// Empty when nothing matched, or a short list of tagged strings, such as an account or amount
    /// entry, describing why a match was chosen.
    /// </summary>
    public IReadOnlyList<string> Evidence { get; set; } = Array.Empty<string>();
}
