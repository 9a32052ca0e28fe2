/*
 * Contract for reading bank movement lines, period summaries, export rows and candidate invoices.
 * Most queries come in two forms: one scoped by tenant and user, and a ledger or tenant-only form
 * that takes no user id. Three members have default bodies, so an implementation may leave them
 * out: two of them throw, and one returns an empty list.
 */
using PririVel.Domain.Invoices;

namespace PririVel.Abstractions.Persistence;

public interface IBankMovementRepository
{
    Task<BankMovementListPage> ListPagedAsync(BankMovementListFilter filter, CancellationToken ct);

    Task<BankMovementListPage> ListPagedFromLedgerAsync(BankMovementListFilter filter, CancellationToken ct);

    Task<BankMovementPeriodSummary> GetSummaryFromLedgerAsync(
        BankMovementListFilter filter,
        CancellationToken ct);

    Task<BankMovementPeriodSummary> GetPeriodSummaryAsync(
        string tenantId,
        string userId,
        int year,
        int month,
        CancellationToken ct);

    Task<BankMovementPeriodSummary> GetPeriodSummaryFromLedgerAsync(
        string tenantId,
        int year,
        int month,
        CancellationToken ct);

    Task<IReadOnlyList<BankMovementExportRow>> ListForExportFromLedgerAsync(
        BankMovementListFilter filter,
        CancellationToken ct);

    Task<IReadOnlyList<BankMovementExportRow>> ListForPeriodExportAsync(
        string tenantId,
        string userId,
        int year,
        int month,
        CancellationToken ct);

    /// <summary>
    /// Unlike the user-scoped period export, this form adds a nullable financialAccountId.
    /// </summary>
    Task<IReadOnlyList<BankMovementExportRow>> ListForPeriodExportFromLedgerAsync(
        string tenantId,
        int year,
        int month,
        Guid? financialAccountId,
        CancellationToken ct);

    Task<InvoiceLine?> GetByIdAsync(string tenantId, string userId, Guid movementLineId, CancellationToken ct);

    /// <summary>
    /// The default body throws NotSupportedException naming the runtime implementing type, so an
    /// implementation that skips this tenant-wide lookup fails when it is called, not when it is
    /// compiled.
    /// </summary>
    Task<InvoiceLine?> GetByIdForTenantAsync(
        string tenantId,
        Guid movementLineId,
        CancellationToken ct) =>
        throw new NotSupportedException($"{GetType().Name} does not implement GetByIdForTenantAsync.");

    Task<IReadOnlyList<InvoiceFile>> ListCandidateInvoicesAsync(
        string tenantId,
        string userId,
        DateTime fromDate,
        DateTime toDate,
        Guid? currentMovementLineId,
        CancellationToken ct);

    /// <summary>
    /// Has the same throwing default as GetByIdForTenantAsync; currentMovementLineId is nullable,
    /// so a caller can ask without giving a movement line.
    /// </summary>
    Task<IReadOnlyList<InvoiceFile>> ListCandidateInvoicesForTenantAsync(
        string tenantId,
        DateTime fromDate,
        DateTime toDate,
        Guid? currentMovementLineId,
        CancellationToken ct) =>
        throw new NotSupportedException($"{GetType().Name} does not implement ListCandidateInvoicesForTenantAsync.");

    /// <summary>Reconciliación: debit ledger sin documento vinculado.</summary>
    Task<IReadOnlyList<BankMovementListItem>> ListUnreconciledOutflowsFromLedgerAsync(
        string tenantId,
        int? year,
        int? month,
        int limit,
        CancellationToken ct) =>
        Task.FromResult<IReadOnlyList<BankMovementListItem>>(Array.Empty<BankMovementListItem>());
}
