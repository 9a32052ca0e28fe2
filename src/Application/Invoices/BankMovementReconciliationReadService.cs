using PririVel.Abstractions.Application;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Invoices;

namespace PririVel.Application.Invoices;

/// <summary>
/// Result of <see cref="BankMovementReconciliationReadService.GetByMovementAsync"/>.
/// N:N allocations are the source of truth; <see cref="LegacyMatch"/> is always empty.
/// </summary>
public sealed class BankMovementReconciliationReadResult
{
    /// <summary>True when allocations are the source of truth for N:N.</summary>
    public bool UsesN2N { get; set; }

    public InvoiceLine? Movement { get; set; }

    /// <summary>Reserved slot for a deprecated 1:1 reconciliation row. Synthetic links are no longer returned.</summary>
    public BankMovementMatch? LegacyMatch { get; set; }

    public IReadOnlyList<BankMovementInvoiceAllocation> Allocations { get; set; } = Array.Empty<BankMovementInvoiceAllocation>();
}

/// <summary>
/// Read-only reconciliation view for a movement: the movement and its active allocation rows.
/// </summary>
public sealed class BankMovementReconciliationReadService : IBankMovementReconciliationReadService
{
    private readonly IBankMovementRepository _movements;
    private readonly IBankMovementAllocationRepository _allocations;

    public BankMovementReconciliationReadService(
        IBankMovementRepository movements,
        IBankMovementAllocationRepository allocations)
    {
        _movements = movements;
        _allocations = allocations;
    }

    /// <summary>
    /// Movement may be null in the result: a missing movement is not an error here, unlike in the
    /// suggestion service.
    /// </summary>
    public async Task<BankMovementReconciliationReadResult> GetByMovementAsync(
        string tenantId,
        string userId,
        Guid movementLineId,
        CancellationToken ct)
    {
        // Inputs are validated before any repository call; ids are trimmed before use.
        if (string.IsNullOrWhiteSpace(tenantId))
        {
            throw new InvalidOperationException("TenantId is required.");
        }

        if (string.IsNullOrWhiteSpace(userId))
        {
            throw new InvalidOperationException("UserId is required.");
        }

        if (movementLineId == Guid.Empty)
        {
            throw new InvalidOperationException("MovementLineId is required.");
        }

        InvoiceLine? movement = await _movements
            .GetByIdAsync(tenantId.Trim(), userId.Trim(), movementLineId, ct)
            .ConfigureAwait(false);
        // Allocations are looked up by tenant and movement only, so they are read only once the
        // user-scoped lookup has found the movement.
        IReadOnlyList<BankMovementInvoiceAllocation> allocations = movement is null
            ? Array.Empty<BankMovementInvoiceAllocation>()
            : await _allocations
                .ListActiveByMovementAsync(tenantId.Trim(), movementLineId, ct)
                .ConfigureAwait(false);
        return new BankMovementReconciliationReadResult
        {
            UsesN2N = true,
            Movement = movement,
            LegacyMatch = null,
            Allocations = allocations
        };
    }

    /// <summary>
    /// Tenant-wide variant that skips the user check; it returns the same shape.
    /// </summary>
    public async Task<BankMovementReconciliationReadResult> GetByMovementForTenantAsync(
        string tenantId,
        Guid movementLineId,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(tenantId))
        {
            throw new InvalidOperationException("TenantId is required.");
        }

        if (movementLineId == Guid.Empty)
        {
            throw new InvalidOperationException("MovementLineId is required.");
        }

        InvoiceLine? movement = await _movements
            .GetByIdForTenantAsync(tenantId.Trim(), movementLineId, ct)
            .ConfigureAwait(false);
        IReadOnlyList<BankMovementInvoiceAllocation> allocations = await _allocations
            .ListActiveByMovementAsync(tenantId.Trim(), movementLineId, ct)
            .ConfigureAwait(false);
        return new BankMovementReconciliationReadResult
        {
            UsesN2N = true,
            Movement = movement,
            LegacyMatch = null,
            Allocations = allocations
        };
    }
}
