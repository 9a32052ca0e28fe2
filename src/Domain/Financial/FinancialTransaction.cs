/*
 * Header of a ledger transaction: when it occurred, its direction and nature (neutral and unknown
 * by default), optional classification details, the source it came from, its currency and its
 * entries. FinancialTransactionRules checks the header against its entries before persisting.
 */
namespace PririVel.Domain.Financial;

public sealed class FinancialTransaction
{
    public Guid? Id { get; set; }
    public string TenantId { get; set; } = string.Empty;
    public DateTime OccurredAtUtc { get; set; }
    public TransactionDirection Direction { get; set; } = TransactionDirection.neutral;
    public TransactionNature Nature { get; set; } = TransactionNature.unknown;
    public string? Description { get; set; }
    public string? ClassificationCategory { get; set; }
    public decimal? ClassificationConfidence { get; set; }
    public string? ClassificationSource { get; set; }
    public string? ClassificationVersion { get; set; }
    /// <summary>
    /// Classification reasons are kept as a JSON string.
    /// </summary>
    public string? ClassificationReasonsJson { get; set; }
    public string? SourceType { get; set; }
    public string? SourceId { get; set; }
    public string Currency { get; set; } = "EUR";
    public IReadOnlyList<FinancialEntry> Entries { get; set; } = Array.Empty<FinancialEntry>();
    public DateTimeOffset? CreatedUtc { get; set; }
}
