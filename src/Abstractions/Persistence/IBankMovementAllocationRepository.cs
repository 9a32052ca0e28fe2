using PririVel.Domain.Invoices;

namespace PririVel.Abstractions.Persistence;

/// <summary>
/// Estado propio de aplicaciones de cada factura sobre cada movimiento. Escalar puro: el monto del
/// movimiento nunca viaja aqui (se lee de la linea esperada). El cierre bloquea regeneracion u
/// omision de la linea antes de cerrar el periodo.
/// </summary>
public interface IBankMovementAllocationRepository
{
    /// <summary>
    /// Suelo de exclusion P0 (0059): relaciones cruzadas
    /// (movimiento × factura) no sustituibles por el FOR UPDATE de cada fila. SIEMPRE dos
    /// claves (la linea del movimiento y la 1ra factura de la lista, ya ordenadas
    /// canonicamente), tomadas en una unica sentencia, antes de la primera lectura de
    /// las relaciones. El orden global de cada ruta:
    /// CalendarPeriodLock -> MOVIMIENTO -> FACTURA 1 -> FACTURA 2 (el orden relativo de varias
    /// facturas por pareja no es exigible; lo que no se puede permitir es resolver estos locks
    /// cerca de la fila).
    /// </summary>
    Task AcquireReconciliationLocksAsync(string tenantId, Guid movementLineId,
        IReadOnlyCollection<Guid> invoiceFileIds, CancellationToken ct);

    /// <summary>
    /// Lists only active allocations; removed ones stay as history and are excluded. Call after
    /// AcquireReconciliationLocksAsync so the list cannot change before a write.
    /// </summary>
    Task<IReadOnlyList<BankMovementInvoiceAllocation>> ListActiveByMovementAsync(string tenantId,
        Guid documentLineId, CancellationToken ct);

    /// <summary>
    /// Reading by invoice is the reverse view; one invoice may be active on several movements at
    /// once.
    /// </summary>
    Task<IReadOnlyList<BankMovementInvoiceAllocation>> ListActiveByInvoiceAsync(string tenantId,
        Guid invoiceFileId, CancellationToken ct);

    /// <summary>
    /// Returns the stored allocation; the caller must already hold the movement and invoice locks,
    /// otherwise two paths can apply the same pair twice.
    /// </summary>
    Task<BankMovementInvoiceAllocation> AddActiveAsync(BankMovementInvoiceAllocation allocation,
        CancellationToken ct);

    /// <summary>
    /// Returns how many active allocations were retired; zero means the invoice had none, which is
    /// not an error.
    /// </summary>
    Task<int> RemoveActiveByInvoiceAsync(string tenantId, Guid invoiceFileId,
        string updatedByUserId, CancellationToken ct);

    /// <summary>
    /// Retira la aplicación activa de una factura concreta. Cerrar una pareja que comparte factura
    /// no puede descartar las otras aplicaciones vivas.
    /// </summary>
    public Task<int> RemoveActiveByIdAsync(string tenantId, Guid invoiceFileId, Guid allocationId,
        string updatedByUserId, CancellationToken ct) =>
        throw new NotSupportedException("Removing a specific allocation is not supported by this repository.");

    /// <summary>
    /// Retires every active allocation on a statement line and returns the count; the caller must
    /// hold that line's reconciliation lock.
    /// </summary>
    Task<int> RemoveActiveByStatementLineAsync(string tenantId, Guid statementLineId,
        string updatedByUserId, CancellationToken ct);

    /// <summary>
    /// Replaces the whole active set for a movement in one call; an empty list retires all of its
    /// allocations.
    /// </summary>
    Task<IReadOnlyList<BankMovementInvoiceAllocation>> ReplaceActiveByMovementAsync(string tenantId,
        Guid documentLineId, IReadOnlyList<BankMovementInvoiceAllocation> allocations,
        string updatedByUserId, CancellationToken ct);
}
