/*
 * Sealed records hold accounting attention data with value equality. Each item nests one evidence
 * record, so items compare equal only when their evidence matches too. A separate suppression
 * record pairs a feedback kind with an optional expiry.
 */
using System;

namespace PririVel.Domain.Tenancy
{
    public sealed record AccountingAttentionEvidence(int Count, bool CountMayBeTruncated, DateTimeOffset OldestUtc, DateTimeOffset? LastReminderSentUtc, bool ReminderAvailable);

    /// <summary>
    /// EvidenceFingerprint is the only optional parameter, so callers can build an item without
    /// supplying it.
    /// </summary>
    public sealed record AccountingAttentionItem(
        string AttentionKey,
        string ClientTenantId,
        string ClientName,
        string? RelationshipId,
        AccountingAttentionCategory Category,
        AccountingAttentionNextAction NextAction,
        DateTimeOffset RelevantDateUtc,
        AccountingAttentionEvidence Evidence,
        bool CanMarkNotApplicable,
        string EvidenceFingerprint = "");

    public sealed record AccountingAttentionSuppression(AccountingAttentionFeedbackKind Kind, DateTimeOffset? ExpiresUtc);
}
