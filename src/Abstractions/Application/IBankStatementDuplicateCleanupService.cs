/*
 * Splits duplicate cleanup into a preview step and an apply step, and each step takes its own
 * request type and returns its own result type.
 */
using PririVel.Application.BankMovements;

namespace PririVel.Abstractions.Application
{
    public interface IBankStatementDuplicateCleanupService
    {
        Task<BankStatementDuplicateCleanupPreviewResult> PreviewDuplicateCleanupAsync(
            BankStatementDuplicateCleanupPreviewRequest request,
            CancellationToken ct);

        Task<BankStatementDuplicateCleanupApplyResult> ApplyDuplicateCleanupAsync(
            BankStatementDuplicateCleanupApplyRequest request,
            CancellationToken ct);
    }
}
