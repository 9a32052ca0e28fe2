/*
 * Holds one snapshot of a monthly reconciliation job for a tenant and period: who asked for it,
 * which accounts it covers, its status and attempt count, the produced content with its hash, and
 * the Drive file and folder it maps to. Every property is init-only, so a state change means
 * building a new instance.
 */
using System.Collections.Generic;

namespace PririVel.Domain.Reconciliation;

public sealed class MonthlyReconciliationJob
{
    public Guid Id { get; init; }
    public required string TenantId { get; init; }
    public required string RequestedByUserId { get; init; }
    public required string Period { get; init; }
    public required string AccountScopeHash { get; init; }
    public string? AccountIdsJson { get; init; }
    /// <summary>
    /// Defaults to an empty list, so an unset value reads as no accounts rather than null.
    /// </summary>
    public IReadOnlyList<Guid> FinancialAccountIds { get; init; } = Array.Empty<Guid>();
    public MonthlyReconciliationJobStatus Status { get; init; }
    public int AttemptCount { get; init; }
    public string? DeterministicContent { get; init; }
    public string? FinalContent { get; init; }
    public string? ContentSha256 { get; init; }
    public string? DriveFileId { get; init; }
    public string? DriveFolderId { get; init; }
    public string? DriveFileName { get; init; }
    public string? LastErrorCode { get; init; }
    public DateTimeOffset CreatedUtc { get; init; }
    public DateTimeOffset? StartedUtc { get; init; }
    public DateTimeOffset? CompletedUtc { get; init; }
}
