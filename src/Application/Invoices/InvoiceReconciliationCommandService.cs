/*
 * Reconciles an invoice against one bank movement line, and clears the allocations and payment
 * reference that such a reconciliation leaves behind. SaveAsync validates the ids, loads the
 * invoice and the movement, and computes how much of the movement is still free after other
 * invoices' active allocations. It then replaces this invoice's active allocation with a manual
 * one for that free amount, capped by the invoice total, and deletes the invoice's payment
 * reference. Each of the three commands joins a unit-of-work transaction that is already open;
 * otherwise it begins its own, and commits or rolls back only that one.
 */
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Invoices;

namespace PririVel.Application.Invoices;

public sealed class InvoiceReconciliationCommandService(
    IUnitOfWork uow,
    IInvoiceManagementRepository invoices,
    IInvoiceLineRepository lines,
    IBankMovementAllocationRepository allocations,
    IInvoicePaymentReferenceRepository paymentReferences)
    : IInvoiceReconciliationCommandService
{
    /// <summary>
    /// Any remaining balance at or below this value counts as nothing left to allocate.
    /// </summary>
    private static readonly decimal Tolerance = 0.0001m;

    public async Task<InvoiceReconciliationCommandResult> SaveAsync(
        string tenantId,
        string userId,
        Guid invoiceId,
        Guid movementLineId,
        CancellationToken ct)
    {
        Validate(tenantId, userId, invoiceId);
        if (movementLineId == Guid.Empty)
        {
            throw new InvalidOperationException("MovementLineId is required.");
        }

        var invoice = await invoices.GetByIdAsync(invoiceId, tenantId, userId, ct)
            ?? throw new KeyNotFoundException($"Invoice '{invoiceId}' was not found.");
        var candidate = await lines.GetPaymentCandidateAsync(tenantId, userId, movementLineId, ct)
            ?? throw new KeyNotFoundException($"Movement '{movementLineId}' was not found.");

        // When a transaction is already open on the unit of work, the caller owns it, and this
        // method neither begins, commits nor rolls it back.
        var ownsTransaction = uow.Transaction is null;
        if (ownsTransaction)
        {
            await uow.BeginAsync(ct);
        }

        try
        {
            // The lock call comes before the allocation read, so any locking it does covers the
            // balance computed below.
            await allocations.AcquireReconciliationLocksAsync(tenantId, candidate.Id, [invoiceId], ct);
            var activeAllocations = await allocations.ListActiveByMovementAsync(tenantId, candidate.Id, ct);
            // Allocations of this same invoice are left out, so saving the same invoice and
            // movement again does not count the invoice's own earlier allocation against it.
            // Example: other allocations A 40, A -20 and B 30 group to [A 60, B 30], ordered by
            // largest absolute amount.
            var blocking = activeAllocations
                .Where(allocation => allocation.InvoiceFileId != invoiceId)
                .GroupBy(allocation => allocation.InvoiceFileId)
                .Select(group => new InvoiceReconciliationBlockingAllocation(
                    group.Key,
                    group.Sum(allocation => Math.Abs(allocation.AllocatedAmount))))
                .OrderByDescending(item => item.AllocatedAmountAbs)
                .ToArray();

            var movementAmountAbs = Math.Abs(candidate.Amount);
            var allocatedByOthers = blocking.Sum(item => item.AllocatedAmountAbs);
            // Example: a movement of -150 with 90 held by others leaves 60. If others hold more
            // than the movement, the result clamps to 0 instead of going negative.
            var remaining = Math.Max(0m, movementAmountAbs - allocatedByOthers);
            if (remaining <= Tolerance)
            {
                // This early return bypasses the catch block, so a transaction this method began
                // has to be rolled back here.
                if (ownsTransaction)
                {
                    await uow.RollbackAsync(ct);
                }

                return new InvoiceReconciliationCommandResult(
                    false,
                    "line_no_remaining_balance",
                    movementAmountAbs,
                    allocatedByOthers,
                    0,
                    0,
                    blocking);
            }

            // TotalAmount is used first and TotalDebits second. When both are missing or zero, the
            // invoice total is 0, and the whole remaining balance is allocated uncapped.
            var invoiceAmountAbs = Math.Abs(invoice.TotalAmount ?? invoice.TotalDebits ?? 0m);
            // Example: remaining 60 with an invoice total of 45 allocates 45. Remaining 60.005
            // with no total rounds away from zero to 60.01.
            var allocatedAmount = Math.Round(invoiceAmountAbs > 0m ? Math.Min(remaining, invoiceAmountAbs) : remaining, 2, MidpointRounding.AwayFromZero);
            // Any earlier active allocation of this invoice is removed before the new one is
            // added, so the invoice keeps a single active manual allocation from this path.
            await allocations.RemoveActiveByInvoiceAsync(tenantId, invoiceId, userId, ct);
            await allocations.AddActiveAsync(new BankMovementInvoiceAllocation
            {
                TenantId = tenantId,
                DocumentLineId = candidate.LegacyDocumentLineId,
                StatementLineId = candidate.Id,
                InvoiceFileId = invoiceId,
                AllocatedAmount = allocatedAmount,
                Status = BankMovementMatchStatus.active,
                AllocationOrigin = BankMovementMatchOrigin.manual,
                CreatedByUserId = userId,
                UpdatedByUserId = userId
            }, ct);
            await paymentReferences.DeleteAsync(tenantId, invoiceId, ct);

            if (ownsTransaction)
            {
                await uow.CommitAsync(ct);
            }

            return new InvoiceReconciliationCommandResult(
                true,
                null,
                movementAmountAbs,
                allocatedByOthers,
                remaining,
                allocatedAmount,
                blocking);
        }
        catch
        {
            // Rolls back only when this method began the transaction and the unit of work still
            // holds one.
            if (ownsTransaction && uow.Transaction is not null)
            {
                await uow.RollbackAsync(ct);
            }

            throw;
        }
    }

    /// <summary>
    /// Removes all active allocations of the invoice and its payment reference in one transaction.
    /// Returns true if either of the two removed something, and false when there was nothing to
    /// clear.
    /// </summary>
    public async Task<bool> ClearAsync(string tenantId, string userId, Guid invoiceId, CancellationToken ct)
    {
        Validate(tenantId, userId, invoiceId);
        _ = await invoices.GetByIdAsync(invoiceId, tenantId, userId, ct)
            ?? throw new KeyNotFoundException($"Invoice '{invoiceId}' was not found.");
        var ownsTransaction = uow.Transaction is null;
        if (ownsTransaction)
        {
            await uow.BeginAsync(ct);
        }

        try
        {
            var removed = await allocations.RemoveActiveByInvoiceAsync(tenantId, invoiceId, userId, ct);
            var referenceRemoved = await paymentReferences.DeleteAsync(tenantId, invoiceId, ct);
            if (ownsTransaction)
            {
                await uow.CommitAsync(ct);
            }

            return removed > 0 || referenceRemoved;
        }
        catch
        {
            if (ownsTransaction && uow.Transaction is not null)
            {
                await uow.RollbackAsync(ct);
            }

            throw;
        }
    }

    /// <summary>
    /// Removes one active allocation by id, scoped to tenant and invoice. Unlike the other two
    /// commands, it looks the invoice up by tenant only, without the user id. Returns false when
    /// nothing matched.
    /// </summary>
    public async Task<bool> ClearAllocationAsync(
        string tenantId,
        string userId,
        Guid invoiceId,
        Guid allocationId,
        CancellationToken ct)
    {
        Validate(tenantId, userId, invoiceId);
        if (allocationId == Guid.Empty)
        {
            throw new InvalidOperationException("AllocationId is required.");
        }

        _ = await invoices.GetByIdForTenantAsync(invoiceId, tenantId, ct)
            ?? throw new KeyNotFoundException($"Invoice '{invoiceId}' was not found.");
        var ownsTransaction = uow.Transaction is null;
        if (ownsTransaction)
        {
            await uow.BeginAsync(ct);
        }

        try
        {
            var removed = await allocations.RemoveActiveByIdAsync(tenantId, invoiceId, allocationId, userId, ct);
            if (ownsTransaction)
            {
                await uow.CommitAsync(ct);
            }

            return removed > 0;
        }
        catch
        {
            if (ownsTransaction && uow.Transaction is not null)
            {
                await uow.RollbackAsync(ct);
            }

            throw;
        }
    }

    /// <summary>
    /// Whitespace-only tenant or user ids are rejected the same way as null or empty ones.
    /// </summary>
    private static void Validate(string tenantId, string userId, Guid invoiceId)
    {
        if (string.IsNullOrWhiteSpace(tenantId))
        {
            throw new InvalidOperationException("TenantId is required.");
        }

        if (string.IsNullOrWhiteSpace(userId))
        {
            throw new InvalidOperationException("UserId is required.");
        }

        if (invoiceId == Guid.Empty)
        {
            throw new InvalidOperationException("InvoiceId is required.");
        }
    }
}
