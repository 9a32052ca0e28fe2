/*
 * Stores an accounting firm's feedback on attention items, per client tenant and category. A
 * snooze carries the acting user, a snooze count and an expiry. A not-applicable mark carries an
 * evidence fingerprint instead.
 */
using PririVel.Domain.Tenancy;

namespace PririVel.Abstractions.Persistence;

public interface IAccountingAttentionFeedbackRepository
{
    /// <summary>
    /// The caller supplies nowUtc, so what counts as effective is judged at that instant.
    /// </summary>
    Task<IReadOnlyList<AccountingAttentionFeedback>> ListEffectiveAsync(
        string accountingTenantId,
        string actorUserId,
        DateTimeOffset nowUtc,
        CancellationToken ct);

    Task UpsertSnoozeAsync(
        string accountingTenantId,
        string clientTenantId,
        AccountingAttentionCategory category,
        string actorUserId,
        int snoozedCount,
        DateTimeOffset expiresUtc,
        CancellationToken ct);

    Task UpsertNotApplicableAsync(
        string accountingTenantId,
        string clientTenantId,
        AccountingAttentionCategory category,
        string actorUserId,
        string evidenceFingerprint,
        CancellationToken ct);

    Task<bool> DeleteSnoozeAsync(
        string accountingTenantId,
        string clientTenantId,
        AccountingAttentionCategory category,
        string actorUserId,
        CancellationToken ct);

    /// <summary>
    /// Unlike snooze deletion, this takes no actor user id. A not-applicable mark is removed by
    /// firm, client and category alone.
    /// </summary>
    Task<bool> DeleteNotApplicableAsync(
        string accountingTenantId,
        string clientTenantId,
        AccountingAttentionCategory category,
        CancellationToken ct);
}
