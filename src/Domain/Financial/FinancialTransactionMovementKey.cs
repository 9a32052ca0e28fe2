/*
 * Key identifying a financial movement, tied to the transaction it produced through
 * FinancialTransactionId. It records the key type and value, an optional bank account fingerprint,
 * and a confidence that defaults to Strong.
 */
namespace PririVel.Domain.Financial;

public sealed class FinancialTransactionMovementKey
{
    public Guid? Id { get; set; }
    public string TenantId { get; set; } = string.Empty;
    public Guid? FinancialTransactionId { get; set; }
    public string KeyType { get; set; } = string.Empty;
    public string KeyValue { get; set; } = string.Empty;
    public string? BankAccountFingerprint { get; set; }
    public FinancialMovementDeduplicationConfidence Confidence { get; set; } = FinancialMovementDeduplicationConfidence.Strong;
    public string SourceType { get; set; } = string.Empty;
    public string SourceId { get; set; } = string.Empty;
    public DateTimeOffset? CreatedUtc { get; set; }
}
