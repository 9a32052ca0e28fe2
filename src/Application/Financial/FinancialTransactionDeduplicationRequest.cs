/*
 * Carries a tenant, a source type and id, an optional bank account fingerprint and one bank
 * statement line; strings start empty and Line starts as a new instance rather than null.
 */
using PririVel.Domain.BankMovements;

namespace PririVel.Application.Financial;

public sealed class FinancialTransactionDeduplicationRequest
{
    public string TenantId { get; set; } = string.Empty;
    public string SourceType { get; set; } = string.Empty;
    public string SourceId { get; set; } = string.Empty;
    public string? BankAccountFingerprint { get; set; }
    public BankStatementLine Line { get; set; } = new();
}
