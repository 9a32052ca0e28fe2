/*
 * Builds the accountant's attention list from the pending-work items returned by
 * AccountingPendingWorkService. ComposeAsync groups those items into one entry per client and
 * category, then reads stored feedback to set aside groups that are marked Not Applicable or
 * snoozed, and sorts what remains. The snooze, Not Applicable and revoke operations all call
 * ComposeAsync again through FindAsync, so each action works on the same grouping and keys the
 * list shows. Not Applicable and its revocation also check, through the relationship repository,
 * that the actor holds document write access for that client under the same accounting tenant.
 */
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Tenancy;
using Microsoft.Extensions.Logging;

namespace PririVel.Application.Tenancy;

/// <summary>
/// Turns raw work that needs accountant attention into a short, calm
/// collection. It reuses the Pending Work semantics so visible counts cannot
/// drift, then applies the durable snooze and Not Applicable feedback
/// server-side so the choice follows the accountant to every device.
/// </summary>
public class AccountingPortfolioAttentionService
{
    private readonly AccountingPendingWorkService _pendingWork;
    private readonly IAccountingAttentionFeedbackRepository _feedback;
    private readonly IAccountingRelationshipRepository _relationships;
    /// <summary>
    /// Clock used for snooze limits, reminder cooldowns and feedback lookup; tests can inject it,
    /// otherwise the system UTC time is used.
    /// </summary>
    private readonly Func<DateTimeOffset> _utcNow;
    /// <summary>
    /// Optional; when null, ListAsync skips its debug log.
    /// </summary>
    private readonly ILogger<AccountingPortfolioAttentionService>? _logger;

    public AccountingPortfolioAttentionService(
        AccountingPendingWorkService pendingWork,
        IAccountingAttentionFeedbackRepository feedback,
        IAccountingRelationshipRepository relationships,
        Func<DateTimeOffset>? utcNow = null,
        ILogger<AccountingPortfolioAttentionService>? logger = null)
    {
        _pendingWork = pendingWork;
        _feedback = feedback;
        _relationships = relationships;
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
        _logger = logger;
    }

    /// <summary>
    /// Returns the composed overview unchanged; the log line reports only how many groups are
    /// visible and how many are suppressed.
    /// </summary>
    public virtual async Task<AccountingAttentionOverview> ListAsync(
        string accountingTenantId,
        string actorUserId,
        CancellationToken ct)
    {
        var overview = await ComposeAsync(accountingTenantId, actorUserId, ct);
        _logger?.LogDebug(
            "Attention composed: {Visible} visible, {Suppressed} suppressed.",
            overview.Items.Count, overview.Suppressed.Count);
        return overview;
    }

    public async Task SnoozeAsync(
        string accountingTenantId,
        string actorUserId,
        string attentionKey,
        DateTimeOffset expiresUtc,
        CancellationToken ct)
    {
        var now = _utcNow();
        // The expiry must be strictly later than now, while an expiry of exactly now plus
        // MaxSnooze is still accepted.
        if (expiresUtc <= now)
        {
            throw new ArgumentException("A snooze must expire in the future.", nameof(expiresUtc));
        }
        if (expiresUtc > now + AccountingAttentionPolicy.MaxSnooze)
        {
            throw new ArgumentException(
                $"A snooze can last at most {AccountingAttentionPolicy.MaxSnooze.TotalDays:0} days.",
                nameof(expiresUtc));
        }

        // The item's current evidence count is stored with the snooze, so ComposeAsync can show
        // the group again once more work arrives.
        var item = await FindAsync(accountingTenantId, actorUserId, attentionKey, ct);
        await _feedback.UpsertSnoozeAsync(
            accountingTenantId, item.ClientTenantId, item.Category, actorUserId,
            item.Evidence.Count, expiresUtc, ct);
    }

    public async Task MarkNotApplicableAsync(
        string accountingTenantId,
        string actorUserId,
        string attentionKey,
        CancellationToken ct)
    {
        var item = await FindAsync(accountingTenantId, actorUserId, attentionKey, ct);
        // The category is checked before authorization, so a category that cannot be marked fails
        // with ArgumentException even for an actor without write access.
        if (!AccountingAttentionPolicy.AllowsNotApplicable(item.Category))
        {
            throw new ArgumentException(
                "This kind of attention cannot be marked as not applicable.",
                nameof(attentionKey));
        }
        await RequireWriteAsync(accountingTenantId, actorUserId, item.ClientTenantId, ct);
        // The stored fingerprint ties the dismissal to the exact set of member identifiers;
        // ComposeAsync suppresses the group only while the fingerprint still matches.
        await _feedback.UpsertNotApplicableAsync(
            accountingTenantId, item.ClientTenantId, item.Category, actorUserId,
            item.EvidenceFingerprint, ct);
    }

    public async Task RevokeSnoozeAsync(
        string accountingTenantId,
        string actorUserId,
        string attentionKey,
        CancellationToken ct)
    {
        var item = await FindAsync(accountingTenantId, actorUserId, attentionKey, ct);
        // The snooze delete is keyed by actor as well as client and category, while the Not
        // Applicable delete is not.
        await _feedback.DeleteSnoozeAsync(
            accountingTenantId, item.ClientTenantId, item.Category, actorUserId, ct);
    }

    public async Task RevokeNotApplicableAsync(
        string accountingTenantId,
        string actorUserId,
        string attentionKey,
        CancellationToken ct)
    {
        var item = await FindAsync(accountingTenantId, actorUserId, attentionKey, ct);
        await RequireWriteAsync(accountingTenantId, actorUserId, item.ClientTenantId, ct);
        await _feedback.DeleteNotApplicableAsync(
            accountingTenantId, item.ClientTenantId, item.Category, ct);
    }

    private async Task<AccountingAttentionItem> FindAsync(
        string accountingTenantId,
        string actorUserId,
        string attentionKey,
        CancellationToken ct)
    {
        var overview = await ComposeAsync(accountingTenantId, actorUserId, ct);
        // Suppressed items are searched too, so a hidden group can still be revoked by its key; an
        // unknown key raises KeyNotFoundException.
        return overview.Items
            .Concat(overview.Suppressed.Select(s => s.Item))
            .FirstOrDefault(i => string.Equals(i.AttentionKey, attentionKey, StringComparison.Ordinal))
            ?? throw new KeyNotFoundException("Attention item not found.");
    }

    private async Task RequireWriteAsync(
        string accountingTenantId,
        string actorUserId,
        string clientTenantId,
        CancellationToken ct)
    {
        var relationship = await _relationships.FindActiveForActorAsync(
            actorUserId, clientTenantId, AccountingCapability.DocumentsWrite, ct);
        // A relationship found for the actor and client is rejected when it belongs to a different
        // accounting tenant, so write rights held through another firm do not count.
        if (relationship is null || !string.Equals(relationship.AccountingTenantId, accountingTenantId, StringComparison.Ordinal))
        {
            throw new UnauthorizedAccessException(
                "Actor is not authorized to change this client's attention.");
        }
    }

    private async Task<AccountingAttentionOverview> ComposeAsync(
        string accountingTenantId,
        string actorUserId,
        CancellationToken ct)
    {
        var now = _utcNow();
        var pending = await _pendingWork.ListAsync(accountingTenantId, actorUserId, ct);
        // ToDictionary throws ArgumentException if two feedback rows of the same kind share a
        // client and category.
        var feedbacks = await _feedback.ListEffectiveAsync(accountingTenantId, actorUserId, now, ct);
        var notApplicable = feedbacks
            .Where(f => f.Kind == AccountingAttentionFeedbackKind.NotApplicable)
            .ToDictionary(f => (f.ClientTenantId, f.Category));
        var snoozes = feedbacks
            .Where(f => f.Kind == AccountingAttentionFeedbackKind.Snooze)
            .ToDictionary(f => (f.ClientTenantId, f.Category));

        var visible = new List<AccountingAttentionItem>();
        var snoozed = new List<AccountingAttentionSuppressedItem>();

        // Each group becomes exactly one item, and ComputeKey uses the same category, accounting
        // tenant and client, so every group has its own attention key.
        foreach (var group in pending.GroupBy(item => (item.ClientTenantId, Category: ToCategory(item.Type))))
        {
            var members = group.ToList();
            var category = group.Key.Category;
            // OrderBy is stable, so when dates tie, the earliest member in pending-work order
            // supplies the client name and relationship.
            var oldest = members.OrderBy(m => m.OccurredUtc).First();
            // For missing e-Fatura documents a group of 20 or more members is flagged as possibly
            // truncated; other categories take the flag from their members.
            var truncated = category == AccountingAttentionCategory.EFaturaDocumentMissing
                ? members.Count >= 20
                : members.Any(m => m.SourceMayBeTruncated);
            // The most recent request reminder the group knows about (the latest
            // across its request rows), and whether another reminder may be sent
            // now: some request row was never reminded or its cooldown has passed.
            DateTimeOffset? lastReminderSentUtc = category == AccountingAttentionCategory.EFaturaDocumentRequested
                ? members.Max(m => m.DocumentRequestLastReminderSentUtc)
                : null;
            var reminderEligibleNow = category == AccountingAttentionCategory.EFaturaDocumentRequested
                && members.Any(m => !m.DocumentRequestLastReminderSentUtc.HasValue
                    || now - m.DocumentRequestLastReminderSentUtc.Value
                        >= AccountingDocumentRequestReminderService.ReminderCooldown);

            // The fingerprint uses each member's request id, then its e-Fatura record id, then its
            // file id; a member with none of these stops the whole composition with
            // InvalidOperationException.
            var item = new AccountingAttentionItem(
                AccountingAttentionPolicy.ComputeKey(category, accountingTenantId, oldest.ClientTenantId),
                oldest.ClientTenantId,
                oldest.ClientName,
                oldest.RelationshipId,
                category,
                AccountingAttentionPolicy.NextActionFor(category),
                oldest.OccurredUtc,
                new AccountingAttentionEvidence(
                    members.Count,
                    truncated,
                    oldest.OccurredUtc,
                    lastReminderSentUtc,
                    reminderEligibleNow),
                AccountingAttentionPolicy.AllowsNotApplicable(category),
                AccountingAttentionPolicy.ComputeEvidenceFingerprint(
                    members.Select(m => m.DocumentRequestId
                        ?? m.EFaturaRecordId
                        ?? m.DocumentFileId
                        ?? throw new InvalidOperationException(
                            "Pending work item has no canonical identifier."))));

            // Not Applicable is checked first and wins over a snooze; any added or removed member
            // changes the fingerprint and brings the group back.
            if (notApplicable.TryGetValue((item.ClientTenantId, category), out var n)
                && string.Equals(n.EvidenceFingerprint, item.EvidenceFingerprint, StringComparison.Ordinal))
            {
                snoozed.Add(new AccountingAttentionSuppressedItem(
                    item,
                    new AccountingAttentionSuppression(AccountingAttentionFeedbackKind.NotApplicable, null)));
                continue;
            }

            // A group snoozed at 3 items stays hidden while it has 3 or fewer and reappears at 4;
            // a null count counts as 0, which never hides a non-empty group.
            if (snoozes.TryGetValue((item.ClientTenantId, category), out var s)
                && item.Evidence.Count <= (s.SnoozedCount ?? 0))
            {
                snoozed.Add(new AccountingAttentionSuppressedItem(
                    item,
                    new AccountingAttentionSuppression(AccountingAttentionFeedbackKind.Snooze, s.ExpiresUtc)));
                continue;
            }

            visible.Add(item);
        }

        // Visible and suppressed lists are both sorted by oldest date, then client name ignoring
        // case, then key.
        return new AccountingAttentionOverview(
            Order(visible),
            snoozed.OrderBy(s => s.Item.RelevantDateUtc).ThenBy(s => s.Item.ClientName, StringComparer.OrdinalIgnoreCase).ThenBy(s => s.Item.AttentionKey, StringComparer.Ordinal).ToList());
    }

    /// <summary>
    /// The case-sensitive name sort only breaks ties between names that differ in case alone, which
    /// keeps the order deterministic.
    /// </summary>
    internal static IReadOnlyList<AccountingAttentionItem> Order(IEnumerable<AccountingAttentionItem> items)
        => items
            .OrderBy(i => i.RelevantDateUtc)
            .ThenBy(i => i.ClientName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(i => i.ClientName, StringComparer.Ordinal)
            .ThenBy(i => i.AttentionKey, StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// Any pending-work type outside these three throws, which aborts composing the whole overview.
    /// </summary>
    internal static AccountingAttentionCategory ToCategory(AccountingPendingWorkType type) => type switch
    {
        AccountingPendingWorkType.DocumentProcessingFailed => AccountingAttentionCategory.DocumentProcessingFailed,
        AccountingPendingWorkType.EFaturaDocumentMissing => AccountingAttentionCategory.EFaturaDocumentMissing,
        AccountingPendingWorkType.EFaturaDocumentRequested => AccountingAttentionCategory.EFaturaDocumentRequested,
        _ => throw new ArgumentOutOfRangeException(nameof(type), type, "Unsupported pending-work type for attention.")
    };
}
