/*
 * Turns two assistant actions into signed, confirmable proposals and later carries them out:
 * reminding a client about open document requests, and reprocessing a client's failed documents.
 * ProposeAsync checks the actor's access, reads the client's pending work, picks a capped, ordered
 * set of target ids and has the token service sign them with the actor, firm, client and expiry.
 * ConfirmAsync verifies that token, matches it against the caller, checks access again, then runs
 * only the signed targets through the reminder service or the reprocess policy. Each item gets its
 * own result, and Summarize folds those results into one overall status. Both public entry points
 * record latency and outcome metrics around their core method.
 */
using System.Diagnostics;
using System.Globalization;

using PririVel.Application.Assistant;
using PririVel.Application.Invoices;
using PririVel.Domain.Assistant;
using PririVel.Domain.Billing;
using PririVel.Domain.Tenancy;
using PririVel.Options;

using Microsoft.Extensions.Logging;

namespace PririVel.Application.Tenancy;

/// <summary>
/// Executes — never invents — the two bounded first actions:
/// reprocess a client's recently-failed and specifically reminder-able
/// documents, and send pending document requests a reminder. Propose
/// reads the posture through the real bounded query and signs only what
/// is actually actionable (or a safe "nothing to do"); confirm
/// re-resolves the signed world independently, in order — a verified
/// token proves we once signed it, never that it is still true.
/// </summary>
public class AccountingAssistantActionService
{
    private readonly AccountingPortfolioService _portfolio;
    private readonly AccountingPendingWorkService _pendingWork;
    private readonly AccountingDocumentRequestReminderService _reminders;
    private readonly InvoiceReprocessPolicy _reprocess;
    private readonly AssistantActionTokenService _tokens;
    private readonly AssistantBudgetOptions _budgets;
    /// <summary>
    /// Clock source that defaults to the system UTC clock when none is injected; propose reads it
    /// once and uses that single value for both the cooldown filter and the token's issue and
    /// expiry times.
    /// </summary>
    private readonly Func<DateTimeOffset> _utcNow;
    private readonly ILogger<AccountingAssistantActionService>? _logger;

    public AccountingAssistantActionService(
        AccountingPortfolioService portfolio,
        AccountingPendingWorkService pendingWork,
        AccountingDocumentRequestReminderService reminders,
        InvoiceReprocessPolicy reprocess,
        AssistantActionTokenService tokens,
        AssistantBudgetOptions budgets,
        Func<DateTimeOffset>? utcNow = null,
        ILogger<AccountingAssistantActionService>? logger = null)
    {
        _portfolio = portfolio;
        _pendingWork = pendingWork;
        _reminders = reminders;
        _reprocess = reprocess;
        _tokens = tokens;
        _budgets = budgets;
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
        _logger = logger;
    }

    /// <summary>
    /// Proposals can only be signed when the token service is configured; ProposeAsync checks the
    /// same flag and returns NotConfigured before doing any other work.
    /// </summary>
    public virtual bool IsConfigured => _tokens.IsConfigured;

    /// <summary>
    /// Reminders need only DocumentsRead, while reprocessing needs DocumentsWrite; the same mapping
    /// is used at propose and again at confirm, so both phases check the same capability.
    /// </summary>
    private static AccountingCapability CapabilityFor(AssistantActionType type)
        => type == AssistantActionType.SendDocumentReminder
            ? AccountingCapability.DocumentsRead
            : AccountingCapability.DocumentsWrite;

    /// <summary>
    /// Reminder batches are capped by both limits, reprocess batches only by the budget: with
    /// MaxActionTargets 50 and MaxReminderItems 20, a reminder proposal signs at most 20 ids and a
    /// reprocess proposal at most 50.
    /// </summary>
    private int TargetCap(AssistantActionType type)
        => type == AssistantActionType.SendDocumentReminder
            ? Math.Min(_budgets.MaxActionTargets, AccountingBatchLimits.MaxReminderItems) // never unbounded
            : _budgets.MaxActionTargets;

    /// <summary>
    /// Builds and signs a proposal, or explains why nothing can be
    /// signed. Never mutates. <c>targets</c> are the EXACT ids signed
    /// here; confirm executes those and nothing else.
    /// </summary>
    public virtual async Task<AssistantActionProposalResult> ProposeAsync(
        string accountingTenantId, string actorUserId, string clientTenantId,
        AssistantActionType type, CancellationToken ct)
    {
        // This early return happens before the stopwatch starts, so NotConfigured outcomes never
        // reach the latency or proposed metrics.
        if (!_tokens.IsConfigured)
        {
            return new AssistantActionProposalResult(AssistantActionProposalOutcome.NotConfigured, null, null, null);
        }
        var clock = Stopwatch.StartNew();
        var result = await ProposeCoreAsync(accountingTenantId, actorUserId, clientTenantId, type, ct);
        clock.Stop();
        // The action_type tag is shared by the latency histogram and the proposed counter; latency
        // is recorded for every outcome, but the proposed counter is only incremented for a real
        // proposal.
        var tags = new KeyValuePair<string, object?>("action_type", type.ToString());
        AssistantMetrics.ActionLatencyMs.Record(
            clock.ElapsedMilliseconds,
            tags,
            new KeyValuePair<string, object?>("phase", "propose"),
            new KeyValuePair<string, object?>("outcome", result.Outcome.ToString()));
        if (result.Outcome == AssistantActionProposalOutcome.Proposed)
        {
            AssistantMetrics.ActionProposed.Add(1, tags);
        }
        return result;
    }

    private async Task<AssistantActionProposalResult> ProposeCoreAsync(
        string accountingTenantId, string actorUserId, string clientTenantId,
        AssistantActionType type, CancellationToken ct)
    {
        var capability = CapabilityFor(type);
        // Access is checked with the capability the action needs; a null result ends the proposal
        // as ClientUnavailable before any pending work is read.
        var access = await _portfolio.GetActiveClientAsync(accountingTenantId, clientTenantId, actorUserId, capability, ct);
        if (access == null)
        {
            return new AssistantActionProposalResult(AssistantActionProposalOutcome.ClientUnavailable, null, null, null);
        }

        // A null pending-work list also means ClientUnavailable, which is different from an empty
        // list: an empty list carries on and ends as NothingToDo.
        var work = await _pendingWork.ListForClientAsync(accountingTenantId, actorUserId, clientTenantId, ct);
        if (work == null)
        {
            return new AssistantActionProposalResult(AssistantActionProposalOutcome.ClientUnavailable, null, null, null);
        }

        // The real bounded answer already carries the (already access-
        // validated) portfolio label; fall back to the access-scoped
        // lookup only when the visible posture is empty.
        var clientName = work.Count > 0 ? work[0].ClientName : null;
        // The name is still null when the list is empty or when its first item has no name; the
        // second lookup passes no capability, and if it finds nothing the client tenant id is
        // shown as the name.
        if (clientName == null)
        {
            var client = await _portfolio.GetActiveClientAsync(accountingTenantId, clientTenantId, actorUserId, ct);
            clientName = client?.Name ?? clientTenantId;
        }

        var now = _utcNow();
        // The cap is applied while targets are being chosen, and the same TargetCap is checked
        // again at confirm, so a token holding more ids than the current cap is refused.
        var cap = TargetCap(type);
        string? nothingReason = null;
        List<string> targets;
        if (type == AssistantActionType.SendDocumentReminder)
        {
            // All requested items, before the cooldown filter, kept only to tell
            // "recently_reminded" apart from "not_available" when no target remains.
            var all = work.Where(i => i.Type == AccountingPendingWorkType.EFaturaDocumentRequested).ToList();
            // A request qualifies if it was never reminded, or was last reminded at least one
            // cooldown before now; with a 24-hour cooldown, a request reminded 10 hours ago is
            // left out. Oldest first, with ties broken by request id, gives a stable choice when
            // the cap trims the list.
            targets = work
                .Where(i => i.Type == AccountingPendingWorkType.EFaturaDocumentRequested)
                .Where(i => i is { DocumentRequestLastReminderSentUtc: null }
                    || i.DocumentRequestLastReminderSentUtc <= now - AccountingDocumentRequestReminderService.ReminderCooldown)
                .OrderBy(i => i.OccurredUtc).ThenBy(i => i.DocumentRequestId)
                .Take(cap)
                .Select(i => i.DocumentRequestId!.Value.ToString("D"))
                .ToList();
            if (targets.Count == 0)
            {
                // Open requests that all sit inside the cooldown give "recently_reminded"; having
                // no open requests at all gives "not_available".
                nothingReason = all.Count > 0 ? "recently_reminded" : "not_available";
            }
        }
        else
        {
            // Reprocess targets are built in a loop rather than a query because each document
            // needs an awaited policy check, made one at a time in oldest-first order.
            targets = new List<string>();
            foreach (var item in work
                .Where(i => i.Type == AccountingPendingWorkType.DocumentProcessingFailed)
                .OrderBy(i => i.OccurredUtc).ThenBy(i => i.DocumentFileId))
            {
                // The cap counts only ids that were signed, so documents rejected by the hard
                // limit do not use up places in the batch.
                if (targets.Count >= cap)
                {
                    break;
                }
                // Only a hard-limit decision stops a document from being signed; every other
                // decision status lets it through, and confirm re-runs the policy per item anyway.
                var decision = await _reprocess.CanReprocessAsync(item.DocumentFileId!.Value, clientTenantId, ct);
                // LimitExceeded (monthly batch) is TRANSIENT: signed and
                // let confirm re-run the authoritative policy and park
                // item-by-item. Only HardLimitExceeded is never signed.
                if (decision.Status != ReprocessDecisionStatus.HardLimitExceeded)
                {
                    targets.Add(item.DocumentFileId!.Value.ToString("D"));
                }
            }
            if (targets.Count == 0)
            {
                // Failed documents that were all refused by the hard limit give "limit_reached";
                // having no failed documents gives "not_available".
                nothingReason = work.Any(i => i.Type == AccountingPendingWorkType.DocumentProcessingFailed)
                    ? "limit_reached"
                    : "not_available";
            }
        }

        // NothingToDo still returns the resolved client name and the reason code, but issues no
        // token, so there is nothing that could be confirmed later.
        if (targets.Count == 0)
        {
            return new AssistantActionProposalResult(AssistantActionProposalOutcome.NothingToDo, null, clientName, nothingReason);
        }

        // The action id is a new GUID in "D" form; Matches compares it without regard to case when
        // the confirm request comes back.
        var actionId = Guid.NewGuid().ToString("D");
        var expiresUtc = now + _tokens.TimeToLive;
        // The token binds the action id, type, actor, firm, client, exact target list, issue time
        // and expiry; confirm trusts only these signed values and never targets supplied by the
        // caller.
        var token = _tokens.Issue(new AssistantActionTokenPayload(
            actionId, type, actorUserId, accountingTenantId, clientTenantId, targets, now, expiresUtc));

        var isReminder = type == AssistantActionType.SendDocumentReminder;
        var count = targets.Count;
        // The user-facing sentence formats the count with the invariant culture and picks the
        // singular noun only when the count is 1; for example, 3 gives the plural form.
        var command = isReminder
            ? $"Posso enviar um lembrete ao cliente {clientName} por {count.ToString(CultureInfo.InvariantCulture)} {(count == 1 ? "pedido" : "pedidos")} de documento em aberto."
            : $"Posso reprocessar {count.ToString(CultureInfo.InvariantCulture)} {(count == 1 ? "documento com falha" : "documentos com falha")} de {clientName}.";
        // The listed preconditions describe what confirm will check again; they are not enforced
        // here, since the reminder service and reprocess policy do that per item when the action
        // runs.
        var proposal = new AssistantActionProposal(
            actionId,
            type,
            command,
            new[]
            {
                new AssistantActionAffectedEntity(
                    isReminder ? AssistantActionEntityKind.OpenDocumentRequest : AssistantActionEntityKind.FailedDocument,
                    clientName,
                    count)
            },
            isReminder ? AssistantActionImpact.SendsEmailToClient : AssistantActionImpact.RetriggersDocumentProcessing,
            isReminder
                ? new[]
                {
                    AssistantActionPrecondition.ActorKeepsAccessAndCapability,
                    AssistantActionPrecondition.RequestsStillOpen,
                    AssistantActionPrecondition.NoReminderInTheLast24Hours
                }
                : new[]
                {
                    AssistantActionPrecondition.ActorKeepsAccessAndCapability,
                    AssistantActionPrecondition.DocumentsStillFailed,
                    AssistantActionPrecondition.WithinPlanReprocessLimit
                },
            RequiresConfirmation: true,
            expiresUtc,
            targets,
            token);
        // On success the proposal carries the token, while the result's reason field stays null
        // because a reason is only given for NothingToDo.
        return new AssistantActionProposalResult(AssistantActionProposalOutcome.Proposed, proposal, clientName, null);
    }

    /// <summary>
    /// Verifies the token, revalidates the whole signed world, then
    /// executes. Expired → typed expiry without side effects; any
    /// bound value changed → refuse. Each item re-resolves its own
    /// precondition at execution time.
    /// </summary>
    public virtual async Task<AssistantActionExecutionResult> ConfirmAsync(
        string accountingTenantId, string actorUserId,
        string actionId, string proposalToken, string baseUrl,
        CancellationToken ct)
    {
        // The stopwatch covers only the core. A cancellation thrown from the core skips the
        // metrics below, because the core does not catch OperationCanceledException.
        var clock = Stopwatch.StartNew();
        var result = await ConfirmCoreAsync(accountingTenantId, actorUserId, actionId, proposalToken, baseUrl, ct);
        clock.Stop();
        // Type is null on the Unauthorized path before a payload is trusted, so those confirms are
        // tagged "Unknown".
        var tags = new KeyValuePair<string, object?>(
            "action_type", result.Type?.ToString() ?? "Unknown");
        AssistantMetrics.ActionLatencyMs.Record(
            clock.ElapsedMilliseconds,
            tags,
            new KeyValuePair<string, object?>("phase", "confirm"),
            new KeyValuePair<string, object?>("outcome", result.Status.ToString()));
        return result;
    }

    private async Task<AssistantActionExecutionResult> ConfirmCoreAsync(
        string accountingTenantId, string actorUserId,
        string actionId, string proposalToken, string? baseUrl,
        CancellationToken ct)
    {
        // The token check gives a status and, when the token can be read, its payload; even an
        // expired token can still carry a payload.
        var (status, payload) = _tokens.Verify(proposalToken);

        // An expired token only gets the typed Expired result if it still matches the caller's
        // firm, actor and action id; an expired token that does not match falls through to
        // Unauthorized below.
        if (status == AssistantActionTokenStatus.Expired
            && payload != null
            && Matches(payload, accountingTenantId, actorUserId, actionId))
        {
            AssistantMetrics.ActionExpired.Add(
                1, new KeyValuePair<string, object?>("action_type", payload.Type.ToString()));
            return new AssistantActionExecutionResult(
                payload.ActionId, payload.Type, AssistantActionStatus.Expired, Array.Empty<AssistantActionItemResult>());
        }

        // A verified signature is not enough on its own: the payload must match the caller, and
        // its target count must not exceed the current cap, so a token signed under a larger
        // budget is refused after that budget is lowered.
        if (status != AssistantActionTokenStatus.Valid
            || payload == null
            || !Matches(payload, accountingTenantId, actorUserId, actionId)
            || payload.Targets.Count > TargetCap(payload.Type))
        {
            AssistantMetrics.ActionRevalidationFailed.Add(
                1, new KeyValuePair<string, object?>("action_type", payload?.Type.ToString() ?? "Unknown"));
            return new AssistantActionExecutionResult(
                actionId, null, AssistantActionStatus.Unauthorized, Array.Empty<AssistantActionItemResult>());
        }

        // The confirmed counter is incremented before access is checked again, so one confirm can
        // be counted as both confirmed and revalidation-failed.
        var tags = new KeyValuePair<string, object?>("action_type", payload.Type.ToString());
        AssistantMetrics.ActionConfirmed.Add(1, tags);

        // The actor's CURRENT access and capability
        // over THIS client is re-checked at confirmation time,
        // independently — signature proves authorship, not standing.
        var access = await _portfolio.GetActiveClientAsync(
            accountingTenantId, payload.Client, actorUserId, CapabilityFor(payload.Type), ct);
        // The client comes from the signed payload, not from the caller, so confirm can only ever
        // act on the client that was proposed.
        if (access == null)
        {
            AssistantMetrics.ActionRevalidationFailed.Add(1, tags);
            _logger?.LogWarning(
                "Assistant action {ActionType} denied at confirmation (access no longer valid) correlation={ActionId}.",
                payload.Type, payload.ActionId);
            return new AssistantActionExecutionResult(
                payload.ActionId, payload.Type, AssistantActionStatus.Unauthorized, Array.Empty<AssistantActionItemResult>());
        }

        // Any exception except cancellation turns into a Failed result listing every signed target
        // as "unexpected_error"; cancellation passes up to the caller.
        try
        {
            var items = payload.Type == AssistantActionType.SendDocumentReminder
                ? await ExecuteRemindersAsync(accountingTenantId, actorUserId, payload, baseUrl, ct)
                : await ExecuteReprocessAsync(payload, ct);

            // Summarize decides the overall status, and the switch below only maps that status to
            // one metric counter: Stale counts as skipped, and any status not handled by name
            // counts as failed.
            var outcome = Summarize(items);
            switch (outcome)
            {
                case AssistantActionStatus.Succeeded:
                case AssistantActionStatus.PartiallySucceeded:
                    AssistantMetrics.ActionSucceeded.Add(1, tags);
                    break;
                case AssistantActionStatus.Skipped:
                case AssistantActionStatus.Stale:
                    AssistantMetrics.ActionSkipped.Add(1, tags);
                    break;
                default:
                    AssistantMetrics.ActionFailed.Add(1, tags);
                    break;
            }

            // The structured log records the succeeded, skipped and failed item counts alongside
            // the correlation id, so one action can be traced from its log line to its metrics.
            _logger?.LogInformation(
                "Assistant action {ActionType} {Outcome} actor={ActorUserId} firm={AccountingTenantId} client={ClientTenantId} correlation={ActionId} items={Succeeded}/{Skipped}/{Failed}",
                payload.Type, outcome, actorUserId, accountingTenantId, payload.Client, payload.ActionId,
                items.Count(i => i.Status == AssistantActionItemStatus.Succeeded),
                items.Count(i => i.Status == AssistantActionItemStatus.Skipped),
                items.Count(i => i.Status == AssistantActionItemStatus.Failed));
            return new AssistantActionExecutionResult(payload.ActionId, payload.Type, outcome, items);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger?.LogError(ex,
                "Assistant action {ActionType} failed unexpectedly correlation={ActionId}.",
                payload.Type, payload.ActionId);
            AssistantMetrics.ActionFailed.Add(1, tags);
            // This fallback result has one Failed item for each entry in the signed target list.
            return new AssistantActionExecutionResult(
                payload.ActionId, payload.Type, AssistantActionStatus.Failed,
                payload.Targets.Select(t => new AssistantActionItemResult(
                    t, AssistantActionItemStatus.Failed, "unexpected_error")).ToList());
        }
    }

    /// <summary>
    /// The action id is compared without regard to case, while actor and firm must match exactly;
    /// the client is not compared here because confirm takes no client argument.
    /// </summary>
    private static bool Matches(AssistantActionTokenPayload payload, string accountingTenantId, string actorUserId, string actionId)
        => string.Equals(payload.ActionId, actionId, StringComparison.OrdinalIgnoreCase)
        && string.Equals(payload.Actor, actorUserId, StringComparison.Ordinal)
        && string.Equals(payload.Firm, accountingTenantId, StringComparison.Ordinal);

    /// <summary>
    /// Reminders are SEQUENTIAL by construction:
    /// <see cref="AccountingDocumentRequestReminderService.SendBatchAsync"/>
    /// loads the signed requests and calls the per-request send one at
    /// a time. No fan-out path reaches mail here.
    /// </summary>
    private async Task<IReadOnlyList<AssistantActionItemResult>> ExecuteRemindersAsync(
        string accountingTenantId, string actorUserId, AssistantActionTokenPayload payload, string? baseUrl, CancellationToken ct)
    {
        var parsed = new List<(string ClientTenantId, Guid RequestId)>();
        var results = new List<AssistantActionItemResult>();
        // Duplicate ids in the token give only one item result, because each id is handled once.
        foreach (var target in payload.Targets.Distinct(StringComparer.Ordinal))
        {
            // An id that fails to parse, or the empty GUID, is recorded as Failed "not_available"
            // without reaching the reminder service; if every item ends this way, Summarize
            // reports Stale.
            if (!Guid.TryParse(target, out var parsedId) || parsedId == Guid.Empty)
            {
                results.Add(new AssistantActionItemResult(target, AssistantActionItemStatus.Failed, "not_available"));
                continue;
            }
            parsed.Add((payload.Client, parsedId));
        }
        // When no id parsed, the batch service is never called and only the parse failures are
        // returned.
        if (parsed.Count == 0)
        {
            return results;
        }
        // Every parsed request is paired with the signed client, so the batch can only reach
        // requests of the client in the token.
        var batch = await _reminders.SendBatchAsync(accountingTenantId, actorUserId, parsed, baseUrl, ct);
        foreach (var item in batch)
        {
            // Item ids and reason codes pass through from the batch; any batch status other than
            // Succeeded or Skipped is reported as Failed.
            results.Add(new AssistantActionItemResult(
                item.ItemId,
                item.Status switch
                {
                    AccountingBatchItemStatus.Succeeded => AssistantActionItemStatus.Succeeded,
                    AccountingBatchItemStatus.Skipped => AssistantActionItemStatus.Skipped,
                    _ => AssistantActionItemStatus.Failed
                },
                item.ReasonCode));
        }
        return results;
    }

    /// <summary>
    /// Re-runs the authoritative policy per document: still failed,
    /// permission, owner, and never the archived/payment-gated case —
    /// that gate lives inside <see cref="InvoiceReprocessPolicy.TryReprocessFailedForTenantAsync"/>.
    /// </summary>
    private async Task<IReadOnlyList<AssistantActionItemResult>> ExecuteReprocessAsync(
        AssistantActionTokenPayload payload, CancellationToken ct)
    {
        var results = new List<AssistantActionItemResult>();
        foreach (var target in payload.Targets.Distinct(StringComparer.Ordinal))
        {
            if (!Guid.TryParse(target, out var parsedId) || parsedId == Guid.Empty)
            {
                results.Add(new AssistantActionItemResult(target, AssistantActionItemStatus.Failed, "not_available"));
                continue;
            }
            // Each document has its own try block, so an error on one document is recorded and the
            // rest of the signed list still runs; cancellation stops the whole loop.
            try
            {
                // The policy is run again here with the signed client, so a document that changed
                // state after propose is judged on how it stands now.
                var outcome = await _reprocess.TryReprocessFailedForTenantAsync(parsedId, payload.Client, ct);
                // A document that is no longer failed is Skipped rather than Failed; not-found
                // gives "not_available", and every other outcome is reported as "limit_reached".
                results.Add(outcome switch
                {
                    DelegatedReprocessOutcome.Reprocessed => new AssistantActionItemResult(
                        target, AssistantActionItemStatus.Succeeded, null),
                    DelegatedReprocessOutcome.NotFailed => new AssistantActionItemResult(
                        target, AssistantActionItemStatus.Skipped, "no_longer_failed"),
                    DelegatedReprocessOutcome.NotFound => new AssistantActionItemResult(
                        target, AssistantActionItemStatus.Failed, "not_available"),
                    _ => new AssistantActionItemResult(target, AssistantActionItemStatus.Failed, "limit_reached")
                });
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger?.LogError(ex, "Assistant reprocess item failed correlation={ActionId}.", payload.ActionId);
                results.Add(new AssistantActionItemResult(target, AssistantActionItemStatus.Failed, "unexpected_error"));
            }
        }
        return results;
    }

    /// <summary>
    /// Folds item results into one status, in order: empty gives Failed; all succeeded gives
    /// Succeeded; some succeeded gives PartiallySucceeded; all failed with "not_available" gives
    /// Stale; otherwise any failure gives Failed, else Skipped.
    /// </summary>
    public static AssistantActionStatus Summarize(IReadOnlyList<AssistantActionItemResult> items)
    {
        if (items.Count == 0)
        {
            return AssistantActionStatus.Failed;
        }
        var succeeded = items.Count(i => i.Status == AssistantActionItemStatus.Succeeded);
        if (succeeded == items.Count) return AssistantActionStatus.Succeeded;
        if (succeeded > 0) return AssistantActionStatus.PartiallySucceeded;
        // For example, two items both Failed "not_available" give Stale, [Skipped, Failed
        // "limit_reached"] gives Failed, and [Skipped, Skipped] gives Skipped.
        if (items.All(i => i.Status == AssistantActionItemStatus.Failed && i.ReasonCode == "not_available"))
            return AssistantActionStatus.Stale;
        // Recorded non-executions (no longer failed, already reminded) are
        // SKIPPED, not FAILED: only real failures make the action FAILED.
        return items.Any(i => i.Status == AssistantActionItemStatus.Failed)
            ? AssistantActionStatus.Failed
            : AssistantActionStatus.Skipped;
    }
}
