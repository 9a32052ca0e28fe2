/*
 * Declares the webhook replay operations. These are paging the event log, listing one message's
 * delivery attempts within a company, previewing or executing a batch replay, and replaying a
 * single request.
 */
using PririVel.Domain.Delivery;

namespace PririVel.Abstractions.Application;

public interface IWebhookReplayService
{
    Task<WebhookEventLogPage> ListEventsAsync(WebhookEventLogFilter filter, CancellationToken ct);
    Task<IReadOnlyList<WebhookAttemptRow>> ListAttemptsAsync(Guid messageId, Guid companyId, CancellationToken ct);
    /// <summary>
    /// Preview and execute take the same filter type, so a caller can show a preview and then run
    /// the batch with that same filter.
    /// </summary>
    Task<WebhookBatchReplayPreview> PreviewBatchReplayAsync(WebhookBatchReplayFilter filter, CancellationToken ct);
    Task<WebhookBatchReplaySummary> ExecuteBatchReplayAsync(WebhookBatchReplayFilter filter, CancellationToken ct);
    Task<WebhookReplayResult> ReplaySingleAsync(WebhookReplayRequest request, CancellationToken ct);
}
