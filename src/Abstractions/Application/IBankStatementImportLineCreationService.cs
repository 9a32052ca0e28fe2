/*
 * Creates a bank-statement import line and posts it in one call, driven by a single request
 * record.
 */
using PririVel.Application.BankMovements;

namespace PririVel.Abstractions.Application
{
    public interface IBankStatementImportLineCreationService
    {
        Task<BankStatementImportLineCreateResult> CreateAndPostAsync(
            BankStatementImportLineCreateRequest request,
            CancellationToken ct);
    }
}
