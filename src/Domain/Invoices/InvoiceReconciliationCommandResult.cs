namespace PririVel.Domain.Invoices;

/// <summary>
/// Canonical result returned by application commands for manual invoice reconciliation changes.
/// </summary>
public sealed record InvoiceReconciliationCommandResult(
    bool Saved,
    string? ErrorCode,
    decimal MovementAmountAbs,
    decimal AllocatedByOtherInvoicesAbs,
    decimal RemainingAmountAbs,
    decimal AllocatedAmount,
    IReadOnlyList<InvoiceReconciliationBlockingAllocation> BlockingAllocations);
