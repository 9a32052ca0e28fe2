/*
 * One line of a transaction, posting an Amount to a FinancialAccountId. FinancialTransactionRules
 * requires entries to share the transaction's tenant and currency and to sum to zero.
 */
namespace PririVel.Domain.Financial;

public sealed class FinancialEntry
{
    public Guid? Id { get; set; }
    public Guid? FinancialTransactionId { get; set; }
    public string TenantId { get; set; } = string.Empty;
    public Guid FinancialAccountId { get; set; }
    public decimal Amount { get; set; }
    public string Currency { get; set; } = "EUR";
    public string? Description { get; set; }
    public string? EntryKind { get; set; }
    public string? EntryNature { get; set; }
    public DateTimeOffset? CreatedUtc { get; set; }
}
