/*
 * Request and result shapes for creating a financial transaction. The request carries a header
 * (tenant, time, direction, nature, currency, classification data and source), the movement keys
 * to store and a list of entries. Each entry names its account either by id or by external
 * reference. The result reports through flags whether the transaction was persisted, skipped by a
 * feature flag, already existed, or used an unmapped account.
 */
using PririVel.Abstractions.Persistence;
using PririVel.Common.Financial;
using PririVel.Domain.Financial;

namespace PririVel.Application.Financial;

public sealed class CreateFinancialTransactionRequest
{
    public string TenantId { get; set; } = string.Empty;
    public DateTime OccurredAtUtc { get; set; }
    public TransactionDirection Direction { get; set; } = TransactionDirection.neutral;
    public TransactionNature Nature { get; set; } = TransactionNature.unknown;
    /// <summary>
    /// Transaction currency defaults to "EUR" when the caller does not set it.
    /// </summary>
    public string Currency { get; set; } = "EUR";
    public string? Description { get; set; }
    public string? ClassificationCategory { get; set; }
    public decimal? ClassificationConfidence { get; set; }
    public string? ClassificationSource { get; set; }
    public string? ClassificationVersion { get; set; }
    public string? ClassificationReasonsJson { get; set; }
    public string? SourceType { get; set; }
    public string? SourceId { get; set; }
    /// <summary>
    /// Same key type as the CandidateKeys that
    /// FinancialTransactionDeduplicationService.EvaluateAsync returns; defaults to an empty array
    /// rather than null.
    /// </summary>
    public IReadOnlyList<FinancialTransactionMovementKey> MovementKeys { get; set; } = Array.Empty<FinancialTransactionMovementKey>();
    public IReadOnlyList<CreateFinancialEntryRequest> Entries { get; set; } = Array.Empty<CreateFinancialEntryRequest>();
}

public sealed class CreateFinancialEntryRequest
{
    /// <summary>
    /// Both the account id and the external reference are optional, so an entry may carry either
    /// one.
    /// </summary>
    public Guid? FinancialAccountId { get; set; }
    public string? FinancialAccountExternalRef { get; set; }
    public decimal Amount { get; set; }
    /// <summary>
    /// Nullable, unlike the transaction currency, which always has a default.
    /// </summary>
    public string? Currency { get; set; }
    public string? Description { get; set; }
    public string? EntryKind { get; set; }
    public string? EntryNature { get; set; }
}

public sealed class CreateFinancialTransactionResult
{
    public bool Persisted { get; set; }
    public bool SkippedByFeatureFlag { get; set; }
    public bool AlreadyExists { get; set; }
    public bool UsedUnmappedAccount { get; set; }
    /// <summary>
    /// Nullable, since a skipped call may have no transaction to report.
    /// </summary>
    public Guid? TransactionId { get; set; }
}
