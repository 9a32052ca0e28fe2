/*
 * Validates and saves how one bank movement line's amount is split across invoices, replacing that
 * movement's previous active allocations. The two public entry points differ only in how the
 * movement and the invoices are loaded: scoped to the trimmed request user, or tenant-wide with a
 * separate actor id. Both hand off to one private pipeline. It checks the request, normalizes the
 * items and caps their total by the movement amount, then inside a transaction takes
 * reconciliation locks, checks each invoice's remaining capacity and replaces the allocations. It
 * begins, commits or rolls back only a transaction it opened itself, so a caller's open
 * transaction stays under the caller's control.
 */
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Invoices;

namespace PririVel.Application.Invoices;

public sealed class SaveBankMovementAllocationsRequest
{
    public string TenantId { get; set; } = string.Empty;

    public string UserId { get; set; } = string.Empty;

    public Guid MovementLineId { get; set; }
    /// <summary>
    /// Values that ParseOrigin does not accept also fall back to manual.
    /// </summary>
    public string MatchOrigin { get; set; } = BankMovementMatchOrigin.manual.ToString();
    public IReadOnlyList<SaveBankMovementAllocationItem> Allocations { get; set; } = [];
}

public sealed class SaveBankMovementAllocationItem
{
    public Guid InvoiceFileId { get; set; }
    public decimal AllocatedAmount { get; set; }
}

public sealed class SaveBankMovementAllocationsResult
{
    public bool Persisted { get; set; }
    /// <summary>
    /// Results built in this file always set this to false.
    /// </summary>
    public bool SkippedByFeatureFlag { get; set; }
    public decimal TotalAllocated { get; set; }
    public IReadOnlyList<BankMovementInvoiceAllocation> ActiveAllocations { get; set; } = [];
}

public sealed class BankMovementAllocationService : IBankMovementAllocationService
{
    /// <summary>
    /// Over-allocation up to one cent is accepted: a total of 100.01 against a movement of 100.00
    /// passes because the difference is not greater than 0.01, while 100.02 is rejected.
    /// </summary>
    private const decimal Tolerance = 0.01m;

    private readonly IUnitOfWork _uow;
    private readonly IBankMovementRepository _movements;
    private readonly IInvoiceManagementRepository _invoices;
    private readonly IBankMovementAllocationRepository _allocations;

    public BankMovementAllocationService(
        IUnitOfWork uow,
        IBankMovementRepository movements,
        IInvoiceManagementRepository invoices,
        IBankMovementAllocationRepository allocations)
    {
        _uow = uow;
        _movements = movements;
        _invoices = invoices;
        _allocations = allocations;
    }

    /// <inheritdoc />
    public Task<SaveBankMovementAllocationsResult> SaveAllocationsAsync(
        SaveBankMovementAllocationsRequest request,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (string.IsNullOrWhiteSpace(request.UserId))
        {
            throw new InvalidOperationException("UserId is required.");
        }

        // The trimmed id is captured by both loader lambdas and also becomes the actor recorded on
        // the saved allocations.
        var userId = request.UserId.Trim();
        return SaveAllocationsAsync(
            request,
            userId,
            (tenantId, movementLineId) => _movements.GetByIdAsync(tenantId, userId, movementLineId, ct),
            (invoiceId, tenantId) => _invoices.GetByIdAsync(invoiceId, tenantId, userId, ct),
            ct);
    }

    /// <inheritdoc />
    public Task<SaveBankMovementAllocationsResult> SaveAllocationsForTenantAsync(
        SaveBankMovementAllocationsRequest request,
        string actorUserId,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (string.IsNullOrWhiteSpace(actorUserId))
        {
            throw new InvalidOperationException("ActorUserId is required.");
        }

        // actorUserId is passed untrimmed, and request.UserId is not read on this path.
        return SaveAllocationsAsync(
            request,
            actorUserId,
            (tenantId, movementLineId) => _movements.GetByIdForTenantAsync(tenantId, movementLineId, ct),
            (invoiceId, tenantId) => _invoices.GetByIdForTenantAsync(invoiceId, tenantId, ct),
            ct);
    }

    /// <summary>
    /// The two loaders supply the only access rule that differs between the entry points; every
    /// validation, lock and write below is shared.
    /// </summary>
    private async Task<SaveBankMovementAllocationsResult> SaveAllocationsAsync(
        SaveBankMovementAllocationsRequest request,
        string actorUserId,
        Func<string, Guid, Task<Domain.Invoices.InvoiceLine?>> getMovementAsync,
        Func<Guid, string, Task<Domain.Invoices.InvoiceFile?>> getInvoiceAsync,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(request.TenantId))
        {
            throw new InvalidOperationException("TenantId is required.");
        }

        if (request.MovementLineId == Guid.Empty)
        {
            throw new InvalidOperationException("MovementLineId is required.");
        }

        var tenantId = request.TenantId.Trim();
        var userId = actorUserId;

        var movement = await getMovementAsync(tenantId, request.MovementLineId);
        // A zero or missing line total is rejected. The sign is discarded further down with
        // Math.Abs, so debit and credit movements are capped the same way.
        if (movement is null || movement.LineTotal is null || movement.LineTotal == 0m)
        {
            throw new InvalidOperationException(
                $"Movement '{request.MovementLineId}' was not found or has invalid amount.");
        }

        var matchOrigin = ParseOrigin(request.MatchOrigin);
        // An empty allocation list passes validation and reaches ReplaceActiveByMovementAsync with
        // no items.
        var normalizedAllocations = NormalizeAndValidateItems(request.Allocations);

        var totalAllocated = normalizedAllocations.Sum(x => x.AllocatedAmount);
        var movementAbs = Math.Abs(movement.LineTotal.Value);
        // This check runs before any transaction or lock is taken, so a request over the movement
        // amount never opens one.
        if (totalAllocated - movementAbs > Tolerance)
        {
            throw new InvalidOperationException(
                $"Allocated total ({totalAllocated:0.00}) exceeds movement amount ({movementAbs:0.00}).");
        }

        // The transaction is owned here only when none is already active on the unit of work.
        var ownsTransaction = _uow.Transaction is null;
        if (ownsTransaction)
        {
            await _uow.BeginAsync(ct);
        }

        try
        {
            // The lock call is made on the movement alone before its existing allocations are
            // read. The second call below can then also cover invoices that this save will drop.
            await _allocations.AcquireReconciliationLocksAsync(
                tenantId,
                request.MovementLineId,
                [],
                ct);

            var existingActive = await _allocations.ListActiveByMovementAsync(tenantId, request.MovementLineId, ct);
            // The affected set joins the invoices being allocated now with those currently
            // allocated to this movement, with duplicates removed.
            var affectedInvoiceIds = normalizedAllocations
                .Select(item => item.InvoiceFileId)
                .Concat(existingActive.Select(allocation => allocation.InvoiceFileId))
                .Distinct()
                .ToArray();

            await _allocations.AcquireReconciliationLocksAsync(
                tenantId,
                request.MovementLineId,
                affectedInvoiceIds,
                ct);

            foreach (var item in normalizedAllocations)
            {
                var invoice = await getInvoiceAsync(item.InvoiceFileId, tenantId);
                if (invoice?.Id is null || invoice.TotalAmount is null || invoice.TotalAmount <= 0m)
                {
                    throw new InvalidOperationException(
                        $"Invoice '{item.InvoiceFileId}' was not found or has invalid total amount.");
                }

                var activeAllocations = await _allocations.ListActiveByInvoiceAsync(tenantId, item.InvoiceFileId, ct);
                // Allocations from this movement are left out, whether it is stored as
                // DocumentLineId or as StatementLineId, because they are about to be replaced.
                // Example: for an invoice total of 500, with 300 allocated by other movements and
                // 100 by this one, 200 is available.
                var alreadyAllocatedToOthers = activeAllocations
                    .Where(allocation =>
                        allocation.DocumentLineId != request.MovementLineId &&
                        allocation.StatementLineId != request.MovementLineId)
                    .Sum(allocation => Math.Abs(allocation.AllocatedAmount));

                var invoiceAbs = Math.Abs(invoice.TotalAmount.Value);
                // The result is clamped at zero, so an invoice already over-allocated by others
                // gives zero available rather than a negative amount.
                var availableAmount = Math.Max(0m, invoiceAbs - alreadyAllocatedToOthers);
                if (item.AllocatedAmount - availableAmount > Tolerance)
                {
                    throw new InvalidOperationException(
                        $"Allocated amount ({item.AllocatedAmount:0.00}) exceeds invoice available amount ({availableAmount:0.00}) for invoice '{item.InvoiceFileId}'.");
                }
            }

            // New rows always carry active status, the parsed origin, and the actor as both
            // creator and updater. The repository's returned list is passed back unchanged as
            // ActiveAllocations.
            var saved = await _allocations.ReplaceActiveByMovementAsync(
                tenantId,
                request.MovementLineId,
                normalizedAllocations.Select(item => new BankMovementInvoiceAllocation
                {
                    TenantId = tenantId,
                    DocumentLineId = request.MovementLineId,
                    InvoiceFileId = item.InvoiceFileId,
                    AllocatedAmount = item.AllocatedAmount,
                    Status = BankMovementMatchStatus.active,
                    AllocationOrigin = matchOrigin,
                    CreatedByUserId = userId,
                    UpdatedByUserId = userId
                }).ToList(),
                userId,
                ct);

            if (ownsTransaction)
            {
                await _uow.CommitAsync(ct);
            }

            return new SaveBankMovementAllocationsResult
            {
                Persisted = true,
                SkippedByFeatureFlag = false,
                TotalAllocated = totalAllocated,
                ActiveAllocations = saved
            };
        }
        catch
        {
            // Rollback happens only for an owned transaction; otherwise the exception is rethrown
            // and the caller decides.
            if (ownsTransaction)
            {
                await _uow.RollbackAsync(ct);
            }

            throw;
        }
    }

    private static IReadOnlyList<SaveBankMovementAllocationItem> NormalizeAndValidateItems(
        IReadOnlyList<SaveBankMovementAllocationItem> items)
    {
        if (items.Count == 0)
        {
            return [];
        }

        // Empty ids are left out of the duplicate check, so they fail the per-item check below
        // with its own message.
        var duplicates = items
            .GroupBy(x => x.InvoiceFileId)
            .Where(g => g.Key != Guid.Empty && g.Count() > 1)
            .Select(g => g.Key)
            .ToList();
        if (duplicates.Count > 0)
        {
            throw new InvalidOperationException(
                $"Duplicated invoice allocation(s): {string.Join(", ", duplicates)}.");
        }

        // Normalized items are new objects, so the caller's items are never modified.
        var normalized = new List<SaveBankMovementAllocationItem>(items.Count);
        foreach (var item in items)
        {
            if (item.InvoiceFileId == Guid.Empty)
            {
                throw new InvalidOperationException("Allocation InvoiceFileId is required.");
            }

            // The positive check runs on the amount before it is rounded.
            if (item.AllocatedAmount <= 0m)
            {
                throw new InvalidOperationException("Allocation amount must be greater than zero.");
            }

            normalized.Add(new SaveBankMovementAllocationItem
            {
                InvoiceFileId = item.InvoiceFileId,
                AllocatedAmount = Math.Round(item.AllocatedAmount, 2, MidpointRounding.AwayFromZero)
            });
        }

        return normalized;
    }

    private static BankMovementMatchOrigin ParseOrigin(string? raw)
    {
        // Parsing ignores case and surrounding whitespace. Only manual or suggested is returned,
        // and any other name, blank or unparsable value becomes manual.
        if (!string.IsNullOrWhiteSpace(raw) &&
            Enum.TryParse<BankMovementMatchOrigin>(raw.Trim(), ignoreCase: true, out var parsed) &&
            parsed is BankMovementMatchOrigin.manual or BankMovementMatchOrigin.suggested)
        {
            return parsed;
        }

        return BankMovementMatchOrigin.manual;
    }
}
