/*
 * Declares storage for monthly reconciliation summaries and their jobs. It loads a summary and
 * creates or reuses an active job per request and account scope hash. A requester can fetch their
 * own job, and a worker claims the next job under a lease. The worker then saves generated content
 * with its SHA-256 and marks Drive completed, Drive pending, or failed with a safe error code.
 */
using PririVel.Domain.Reconciliation;

namespace PririVel.Abstractions.Persistence;

public interface IMonthlyReconciliationSummaryRepository
{
    Task<MonthlyReconciliationSummary> LoadAsync(
        MonthlyReconciliationSummaryRequest request,
        CancellationToken ct);

    Task<MonthlyReconciliationJob> CreateOrGetActiveAsync(
        MonthlyReconciliationSummaryRequest request,
        string accountScopeHash,
        CancellationToken ct);

    Task<MonthlyReconciliationJob?> GetForRequesterAsync(
        Guid jobId,
        string tenantId,
        string userId,
        CancellationToken ct);

    Task<MonthlyReconciliationJob?> TryClaimNextAsync(
        string workerId,
        TimeSpan lease,
        CancellationToken ct);

    Task SaveGeneratedAsync(
        Guid jobId,
        string deterministicContent,
        string finalContent,
        string sha256,
        CancellationToken ct);

    Task MarkDriveCompletedAsync(
        Guid jobId,
        string? folderId,
        string? fileId,
        string? fileName,
        CancellationToken ct);

    Task MarkDrivePendingAsync(
        Guid jobId,
        string safeErrorCode,
        CancellationToken ct);

    Task MarkFailedAsync(
        Guid jobId,
        string safeErrorCode,
        CancellationToken ct);
}
