/*
 * Decides whether already delivered webhook messages may be replayed, and records accepted replays
 * for one message or for a filtered batch. Each entry point first evaluates the company's feature
 * gate once, then runs each candidate through EvaluateEligibility, which returns a prefixed block
 * reason or null. The preview only classifies and counts. The batch and single executions call the
 * repository's AcceptReplayAsync inside a transaction they own unless one is already open, and
 * they report a false return as a concurrent update.
 */
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Delivery;

namespace PririVel.Application.Delivery;

/// <summary>
/// Handles replay eligibility enforcement and batch orchestration.
///
/// Replay eligibility rules (enforced server-side, in order):
///   1. Feature gate — plan/trial must allow webhook access.
///   2. Has-been-delivered — the message must have a first success timestamp.
///   3. No-prior-use — replay_used must be false (one use per message, non-negotiable).
///   4. Window — 7 days from first_success_at.
///
/// Batch replay rules:
///   - Each eligible event is replayed at most once (same replay_used constraint).
///   - Dry-run (preview) returns the eligible set with block reasons for ineligible ones.
/// </summary>
public sealed class WebhookReplayService : IWebhookReplayService
{
    /// <summary>
    /// Measured from the first successful delivery. The end point itself is still eligible, because
    /// the check uses a strict greater-than.
    /// </summary>
    private static readonly TimeSpan ReplayWindow = TimeSpan.FromDays(7);

    private readonly IWebhookEventLogRepository _repo;
    private readonly IWebhookFeatureGate _featureGate;
    private readonly IUnitOfWork _uow;

    public WebhookReplayService(
        IWebhookEventLogRepository repo,
        IWebhookFeatureGate featureGate,
        IUnitOfWork uow)
    {
        _repo = repo;
        _featureGate = featureGate;
        _uow = uow;
    }

    public Task<WebhookEventLogPage> ListEventsAsync(WebhookEventLogFilter filter, CancellationToken ct)
        => _repo.ListAsync(filter, ct);

    public Task<IReadOnlyList<WebhookAttemptRow>> ListAttemptsAsync(Guid messageId, Guid companyId, CancellationToken ct)
        => _repo.ListAttemptsAsync(messageId, companyId, ct);

    // ── Batch replay — dry-run preview ────────────────────────────────────────

    public async Task<WebhookBatchReplayPreview> PreviewBatchReplayAsync(
        WebhookBatchReplayFilter filter,
        CancellationToken ct)
    {
        // The gate is evaluated once and applied to every candidate, so a denied gate blocks all
        // of them with plan_not_eligible.
        var gate = await _featureGate.EvaluateAsync(filter.CompanyId.ToString(), ct);
        var candidates = await _repo.GetBatchCandidatesAsync(filter, ct);
        // One timestamp for the whole batch, so every candidate is judged against the same window
        // end.
        var now = DateTimeOffset.UtcNow;

        var eligible = new List<WebhookBatchReplayItem>();
        var blocked = new List<WebhookBatchReplayItem>();
        int blockedNoSuccess = 0, blockedAlreadyUsed = 0, blockedWindowExpired = 0, blockedPlan = 0;

        foreach (var c in candidates)
        {
            var blockReason = EvaluateEligibility(c, gate, now);
            var item = new WebhookBatchReplayItem
            {
                MessageId = c.MessageId,
                EventName = c.EventName,
                EntityId = c.EntityId,
                CreatedAt = c.CreatedAt,
                BlockReason = blockReason
            };

            if (blockReason is null)
            {
                eligible.Add(item);
            }
            else
            {
                blocked.Add(item);
                // The counters match on the prefixes EvaluateEligibility produces. A reason with
                // another prefix would still appear in Blocked but in none of the counters.
                if (blockReason.StartsWith("no_success")) blockedNoSuccess++;
                else if (blockReason.StartsWith("already_replayed")) blockedAlreadyUsed++;
                else if (blockReason.StartsWith("window_expired")) blockedWindowExpired++;
                else if (blockReason.StartsWith("plan_not_eligible")) blockedPlan++;
            }
        }

        // TotalFound always equals eligible plus blocked, since each candidate lands in exactly
        // one list.
        return new WebhookBatchReplayPreview
        {
            TotalFound = candidates.Count,
            TotalEligible = eligible.Count,
            BlockedNoSuccess = blockedNoSuccess,
            BlockedAlreadyReplayed = blockedAlreadyUsed,
            BlockedWindowExpired = blockedWindowExpired,
            BlockedPlanNotEligible = blockedPlan,
            Eligible = eligible,
            Blocked = blocked
        };
    }

    // ── Batch replay — execute ────────────────────────────────────────────────

    public async Task<WebhookBatchReplaySummary> ExecuteBatchReplayAsync(
        WebhookBatchReplayFilter filter,
        CancellationToken ct)
    {
        // Gate and candidates are read before the transaction begins. If AcceptReplayAsync then
        // returns false, the item is reported as concurrent_update.
        var gate = await _featureGate.EvaluateAsync(filter.CompanyId.ToString(), ct);
        var candidates = await _repo.GetBatchCandidatesAsync(filter, ct);
        var now = DateTimeOffset.UtcNow;
        int dispatched = 0;
        var blockedItems = new List<WebhookBatchReplayItem>();

        // A single transaction covers all acceptances. An exception on any candidate rolls back
        // every replay accepted earlier in the batch and rethrows, so no summary is returned.
        bool ownsTransaction = _uow.Transaction is null;
        if (ownsTransaction) await _uow.BeginAsync(ct);
        try
        {
            foreach (var c in candidates)
            {
                var blockReason = EvaluateEligibility(c, gate, now);
                if (blockReason is not null)
                {
                    blockedItems.Add(new WebhookBatchReplayItem
                    {
                        MessageId = c.MessageId,
                        EventName = c.EventName,
                        EntityId = c.EntityId,
                        CreatedAt = c.CreatedAt,
                        BlockReason = blockReason
                    });
                    continue;
                }

                var accepted = await _repo.AcceptReplayAsync(
                    c.MessageId,
                    filter.CompanyId,
                    filter.RequestedByUserId,
                    now,
                    ct);

                // Dispatched counts replays the repository accepted, not webhook deliveries.
                if (accepted)
                {
                    dispatched++;
                }
                else
                {
                    // Race condition: another request beat us — treat as blocked.
                    blockedItems.Add(new WebhookBatchReplayItem
                    {
                        MessageId = c.MessageId,
                        EventName = c.EventName,
                        EntityId = c.EntityId,
                        CreatedAt = c.CreatedAt,
                        BlockReason = "concurrent_update"
                    });
                }
            }

            if (ownsTransaction) await _uow.CommitAsync(ct);
        }
        catch
        {
            if (ownsTransaction) await _uow.RollbackAsync(ct);
            throw;
        }

        return new WebhookBatchReplaySummary
        {
            Dispatched = dispatched,
            Blocked = blockedItems.Count,
            BlockedItems = blockedItems
        };
    }

    public async Task<WebhookReplayResult> ReplaySingleAsync(
        WebhookReplayRequest request,
        CancellationToken ct)
    {
        // The gate is checked before the lookup, so a denied company gets plan_not_eligible even
        // for an unknown message id.
        var gate = await _featureGate.EvaluateAsync(request.CompanyId.ToString(), ct);
        if (!gate.Allowed)
        {
            return WebhookReplayResult.Denied("plan_not_eligible:" + gate.DenialReason);
        }

        // The lookup is scoped by company, so another company's message reads as
        // message_not_found.
        var candidate = await _repo.GetCandidateByIdAsync(request.MessageId, request.CompanyId, ct);
        if (candidate is null)
        {
            return WebhookReplayResult.Denied("message_not_found");
        }

        var now = DateTimeOffset.UtcNow;
        // The gate check inside passes here, so only the delivery, prior-use and window rules can
        // block.
        var blockReason = EvaluateEligibility(candidate, gate, now);
        if (blockReason is not null)
        {
            return WebhookReplayResult.Denied(blockReason);
        }

        bool ownsTransaction = _uow.Transaction is null;
        if (ownsTransaction) await _uow.BeginAsync(ct);
        try
        {
            var accepted = await _repo.AcceptReplayAsync(
                request.MessageId, request.CompanyId,
                request.RequestedByUserId, now, ct);
            if (ownsTransaction) await _uow.CommitAsync(ct);
            // The commit happens before the result is chosen. A false acceptance cannot tell a
            // race from prior use, hence the combined reason.
            return accepted ? WebhookReplayResult.Ok() : WebhookReplayResult.Denied("concurrent_update_or_already_used");
        }
        catch
        {
            if (ownsTransaction) await _uow.RollbackAsync(ct);
            throw;
        }
    }

    // ── Eligibility evaluation ────────────────────────────────────────────────

    /// <summary>
    /// Returns a human-readable block reason, or null if the event is eligible.
    /// </summary>
    private static string? EvaluateEligibility(
        WebhookBatchReplayCandidate c,
        WebhookFeatureGateResult gate,
        DateTimeOffset now)
    {
        // Rule order decides which reason is reported: a message never delivered and already
        // replayed reports no_success.
        if (!gate.Allowed)
            return "plan_not_eligible:" + gate.DenialReason;

        if (c.FirstSuccessAt is null)
            return "no_success:at_least_one_2xx_required";

        if (c.ReplayUsed)
            return "already_replayed:replay_already_used_for_this_message";

        // Example: a first success at noon on day 0 stays eligible through noon on day 7 and is
        // blocked from one tick after that.
        if (now > c.FirstSuccessAt.Value.Add(ReplayWindow))
            return "window_expired:7_day_replay_window_has_passed";

        return null;
    }
}
