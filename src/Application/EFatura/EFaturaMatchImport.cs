/*
 * Result types for e-Fatura matching: a manual match outcome carrying the bank allocations it
 * cleared, with a shared not-matched value, and counters summarising an import run's status.
 */
using PririVel.Domain.Invoices;
namespace PririVel.Application.EFatura;
public sealed record EFaturaManualMatchOutcome(
    bool Matched,
    IReadOnlyList<BankMovementInvoiceAllocation> ClearedBankAllocations)
{
    public static EFaturaManualMatchOutcome NotMatched { get; }
        = new(false, Array.Empty<BankMovementInvoiceAllocation>());
}

public sealed class EFaturaMatchImportOutcome
{
    public required EFaturaMatchImportOutcomeStatus Status { get; init; }
    public int RowsEvaluated { get; init; }
    public int AutoMatchedCount { get; init; }
    public int RowsFailed { get; init; }
}
