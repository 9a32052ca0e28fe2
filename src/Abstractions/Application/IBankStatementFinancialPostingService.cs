/*
 * Groups the financial-side operations on a bank-statement import: posting it, overriding its
 * account, deleting one line or the whole import, and repairing missing entries. Each operation
 * takes its own request record and returns its own result type.
 */
using PririVel.Application.BankMovements;

namespace PririVel.Abstractions.Application
{
    public interface IBankStatementFinancialPostingService
    {
        Task<BankStatementFinancialPostingResult> PostImportAsync(
            BankStatementFinancialPostingRequest request,
            CancellationToken ct);

        Task<BankStatementImportAccountOverrideResult> ApplyImportAccountOverrideAsync(
            BankStatementImportAccountOverrideRequest request,
            CancellationToken ct);

        Task<BankStatementLineDeleteResult> DeleteImportLineAsync(
            BankStatementLineDeleteRequest request,
            CancellationToken ct);

        Task<BankStatementImportDeleteResult> DeleteImportAsync(
            BankStatementImportDeleteRequest request,
            CancellationToken ct);

        /// <summary>
        /// Repair has its own request and result, separate from PostImportAsync.
        /// </summary>
        Task<BankStatementImportRepairMissingEntriesResult> RepairImportMissingEntriesAsync(
            BankStatementImportRepairMissingEntriesRequest request,
            CancellationToken ct);
    }
}
