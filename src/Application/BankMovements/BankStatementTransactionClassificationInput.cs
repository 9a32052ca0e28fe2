/*
 * Plain property bags for classifying one bank-statement movement line: the input carries tenant,
 * import and line ids, raw line fields and optional hints, and the result reports direction,
 * nature, category, confidence, source, version and reasons.
 */
using PririVel.Domain.Financial;

namespace PririVel.Application.BankMovements;

/// <summary>
/// Input payload for classifying a bank-statement movement line before financial posting.
/// </summary>
public sealed class BankStatementTransactionClassificationInput
{
    public string TenantId { get; set; } = string.Empty;
    public Guid? ImportId { get; set; }
    public Guid? LineId { get; set; }
    public string? Description { get; set; }
    public string? Origin { get; set; }
    public string? MovType { get; set; }
    public decimal? Amount { get; set; }
    public string? CategoryHint { get; set; }
    public string? NatureHint { get; set; }
    public decimal? ConfidenceHint { get; set; }
    public string? SourceHint { get; set; }
    public string? VersionHint { get; set; }
}

/// <summary>
/// Classification result emitted by bank-statement posting classifiers.
/// </summary>
public sealed class TransactionClassificationResult
{
    public TransactionDirection Direction { get; set; }
    /// <summary>
    /// Defaults give an unfilled result unknown nature, uncategorized category, rule source and
    /// tx-classifier-v1 version.
    /// </summary>
    public TransactionNature Nature { get; set; } = TransactionNature.unknown;
    public string Category { get; set; } = "uncategorized";
    public decimal Confidence { get; set; }
    public string Source { get; set; } = "rule";
    public string Version { get; set; } = "tx-classifier-v1";
    /// <summary>
    /// Defaults to an empty array, not null, so callers can enumerate Reasons without a null check.
    /// </summary>
    public IReadOnlyList<string> Reasons { get; set; } = Array.Empty<string>();
}
