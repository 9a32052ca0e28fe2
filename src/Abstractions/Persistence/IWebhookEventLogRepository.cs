using PririVel.Domain.Delivery;

namespace PririVel.Abstractions.Persistence;

/// <summary>
/// Every per-message call takes a companyId and answers null or false for a message outside that
/// company, the same as for one that does not exist. Keep that rule for any new per-message call,
/// so a foreign message never looks different from a missing one.
/// </summary>
public interface IWebhookEventLogRepository
{
    /// <summary>
    /// Lists outbox messages with keyset pagination for the company-scoped log.
    /// <c>delivery_attempt.error_message</c> is deliberately not selected —
    /// this is the list, not the detail.
    /// </summary>
    Task<WebhookEventLogPage> ListAsync(WebhookEventLogFilter filter, CancellationToken ct);

    /// <summary>
    /// Loads one message's attempt history scoped through its owning
    /// integration, ordered oldest first. Returns <c>null</c> not only when
    /// the message is absent but also when its owning integration belongs to
    /// another company — a foreign message must be indistinguishable from a
    /// non-existent one in the detail response, so error messages are safe to
    /// return verbatim.
    /// </summary>
    Task<IReadOnlyList<WebhookAttemptRow>?> ListAttemptsAsync(Guid messageId, Guid companyId, CancellationToken ct);

    /// <summary>
    /// Read-only selection of the replay candidates matching the filter.
    /// </summary>
    Task<IReadOnlyList<WebhookBatchReplayCandidate>> GetBatchCandidatesAsync(WebhookBatchReplayFilter filter, CancellationToken ct);

    /// <summary>Detail load of ONE message by id, scoped through the owning
    /// company. Returns null when the message is not in that company.</summary>
    Task<WebhookBatchReplayCandidate?> GetCandidateByIdAsync(Guid messageId, Guid companyId, CancellationToken ct);

    /// <summary>Claims the replay slot and rearms the message for redelivery.
    /// Returns whether the replay was accepted.</summary>
    Task<bool> AcceptReplayAsync(Guid messageId, Guid companyId, string requestedByUserId, DateTimeOffset now, CancellationToken ct);

    /// <summary>Deletes ONLY <c>delivery_attempt</c> rows. Never parent outbox
    /// messages, child attempt log entries, or delivery jobs — a delivery_job may
    /// be actively claimed by a worker right now, so retention is strictly
    /// attempt-rows-only by design.</summary>
    Task<int> PurgeAttemptsOlderThanAsync(DateTimeOffset cutoff, CancellationToken ct);
}
