/*
 * Puts invoice-ready events into a delivery outbox and later pushes each queued message to every
 * active subscription of its company. MarkInvoiceReadyForAccountingAsync marks the invoice
 * persisted, resolves its id and enqueues a pending message only when subscriptions exist,
 * building the payload and idempotency key here. ProcessMessageAsync takes a message, as returned
 * by LockPendingMessagesAsync, picks one dispatcher per subscription and records one attempt row
 * per subscription. Through PersistProcessingOutcomeAsync it then marks the message delivered,
 * schedules a retry chosen by the retry policy, or dead-letters it. Both writing paths join an
 * open unit-of-work transaction if there is one, and otherwise begin, commit or roll back their
 * own.
 */
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Delivery;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Delivery;
using Microsoft.Extensions.Logging;

namespace PririVel.Application.Delivery;

public sealed class DeliveryService : IDeliveryService
{
    /// <summary>
    /// One shared options instance with web defaults, reused for every payload serialization.
    /// </summary>
    private static readonly JsonSerializerOptions PayloadJsonOptions = new(JsonSerializerDefaults.Web);
    private readonly IUnitOfWork _uow;
    private readonly IInvoiceRepository _invoices;
    private readonly IDeliveryRepository _messages;
    private readonly IDeliverySubscriptionRepository _subscriptions;
    private readonly IDeliveryAttemptRepository _attempts;
    private readonly IRetryPolicyService _retryPolicy;
    private readonly IReadOnlyList<IDeliveryDispatcher> _dispatchers;
    private readonly ILogger<DeliveryService> _logger;

    public DeliveryService(
        IUnitOfWork uow,
        IInvoiceRepository invoices,
        IDeliveryRepository messages,
        IDeliverySubscriptionRepository subscriptions,
        IDeliveryAttemptRepository attempts,
        IRetryPolicyService retryPolicy,
        IEnumerable<IDeliveryDispatcher> dispatchers,
        ILogger<DeliveryService> logger)
    {
        _uow = uow;
        _invoices = invoices;
        _messages = messages;
        _subscriptions = subscriptions;
        _attempts = attempts;
        _retryPolicy = retryPolicy;
        // Copied to a list once. Order matters, because dispatch picks the first dispatcher whose
        // CanDispatch accepts a subscription.
        _dispatchers = dispatchers.ToList();
        _logger = logger;
    }

    public async Task<Guid?> MarkInvoiceReadyForAccountingAsync(
        InvoiceReadyForAccountingRequest request,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Begin, commit and roll back only when no transaction is already open. Otherwise the
        // caller's transaction decides, so the persisted mark and the outbox row commit or fail
        // together.
        bool ownsTransaction = _uow.Transaction is null;
        if (ownsTransaction)
        {
            await _uow.BeginAsync(ct);
        }

        try
        {
            // This write happens before every early return below, so it is committed even when no
            // message is enqueued.
            await _invoices.MarkPersistedAsync(request.CompanyId, request.UserId, request.DriveFileId, ct);

            // The outbox keys on a Guid company id. An unparsable id still commits the persisted
            // mark, logs a warning and returns null.
            if (!Guid.TryParse(request.CompanyId, out Guid companyGuid))
            {
                _logger.LogWarning(
                    "Skipping delivery outbox for invoice ready event due to invalid company id format: {CompanyId}",
                    request.CompanyId);
                if (ownsTransaction)
                {
                    await _uow.CommitAsync(ct);
                }

                return null;
            }

            var status = await _invoices.GetStatusByDriveFileIdAsync(request.CompanyId, request.UserId, request.DriveFileId, ct);
            Guid? invoiceId = status?.Id;

            // No invoice row, or an empty id, for this drive file means there is nothing to point
            // the event at, so the method commits and returns null.
            if (invoiceId is null || invoiceId == Guid.Empty)
            {
                if (ownsTransaction)
                {
                    await _uow.CommitAsync(ct);
                }

                return null;
            }

            // With no active subscriber nothing is enqueued. A null return lets callers tell "no
            // message" apart from an enqueued id.
            var subs = await _subscriptions.ListActiveByCompanyAndEventAsync(companyGuid, "invoice.ready.for.accounting", ct);
            if (subs.Count == 0)
            {
                if (ownsTransaction)
                {
                    await _uow.CommitAsync(ct);
                }

                return null;
            }

            // The key depends only on company, event name, entity type and invoice id. Marking the
            // same invoice ready twice therefore yields the same key, which is stored on the
            // message.
            string idempotencyKey = BuildIdempotencyKey(companyGuid, "invoice.ready.for.accounting", "invoice", invoiceId.Value);

            // The message id is also written into the payload as eventId, so receivers see the
            // outbox row's id.
            var messageId = Guid.NewGuid();
            var now = DateTimeOffset.UtcNow;
            string payload = JsonSerializer.Serialize(new
            {
                eventName = "invoice.ready.for.accounting",
                eventId = messageId,
                companyId = companyGuid,
                entityType = "invoice",
                entityId = invoiceId.Value,
                occurredAtUtc = now,
                idempotencyKey,
                data = request.Data
            }, PayloadJsonOptions);

            // New messages start Pending with zero attempts and NextRetryAt equal to their
            // creation time.
            Guid? result = await _messages.EnqueueAsync(new DeliveryMessage
            {
                Id = messageId,
                CompanyId = companyGuid,
                EventName = "invoice.ready.for.accounting",
                EntityType = "invoice",
                EntityId = invoiceId.Value,
                Payload = payload,
                Status = DeliveryStatus.Pending,
                AttemptCount = 0,
                NextRetryAt = now,
                IdempotencyKey = idempotencyKey,
                CreatedAt = now,
                UpdatedAt = now
            }, ct);

            if (ownsTransaction)
            {
                await _uow.CommitAsync(ct);
            }

            return result;
        }
        catch
        {
            if (ownsTransaction)
            {
                // Any failure, cancellation included, undoes only a transaction this method began;
                // the exception is always rethrown.
                await _uow.RollbackAsync(ct);
            }

            throw;
        }
    }

    public Task<IReadOnlyList<DeliveryMessage>> LockPendingMessagesAsync(
        DateTimeOffset now,
        int batchSize,
        CancellationToken ct)
    {
        return _messages.LockPendingBatchAsync(now, batchSize, ct);
    }

    public async Task<DeliveryProcessResult> ProcessMessageAsync(
        DeliveryMessage message,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(message);

        var subscriptions = await _subscriptions.ListActiveByCompanyAndEventAsync(
            message.CompanyId,
            message.EventName,
            ct);

        // One processing pass is one attempt number, shared by every attempt row written in this
        // pass, however many subscriptions there are.
        int nextAttemptCount = message.AttemptCount + 1;
        // A pass counts as a manual replay only when both the replay flag and its timestamp are
        // set; both values are copied onto each attempt row.
        bool isManualReplayAttempt = message.ReplayUsed && message.ReplayUsedAt.HasValue;
        // If no subscription is active when the message is processed, the message is marked
        // Delivered with no attempt rows and its count advanced by one.
        if (subscriptions.Count == 0)
        {
            var noSubscriptionsResult = new DeliveryProcessResult
            {
                FinalStatus = DeliveryStatus.Delivered,
                AttemptCount = nextAttemptCount
            };

            await PersistProcessingOutcomeAsync(
                message.Id,
                Array.Empty<DeliveryAttempt>(),
                noSubscriptionsResult,
                ct);

            return noSubscriptionsResult;
        }

        var dispatchFailures = new List<string>();
        var attemptsToPersist = new List<DeliveryAttempt>(subscriptions.Count);
        // Set when any dispatch result asks to consume an attempt. Otherwise every outcome below
        // keeps the stored count; for example, a stored count of 2 becomes 3 only if some result
        // had ConsumeAttempt.
        bool consumeAttemptBudget = false;

        foreach (var subscription in subscriptions)
        {
            var dispatcher = _dispatchers.FirstOrDefault(d => d.CanDispatch(subscription));
            // A subscription with no matching dispatcher counts as a failure with a zero-duration
            // attempt row. It never sets consumeAttemptBudget.
            if (dispatcher is null)
            {
                string reason = $"No dispatcher found for subscription={subscription.Id}";
                dispatchFailures.Add(reason);
                attemptsToPersist.Add(new DeliveryAttempt
                {
                    Id = Guid.NewGuid(),
                    MessageId = message.Id,
                    AttemptNumber = nextAttemptCount,
                    RequestPayload = message.Payload,
                    ErrorMessage = reason,
                    DurationMs = 0,
                    CreatedAt = DateTimeOffset.UtcNow,
                    IsManualReplay = isManualReplayAttempt,
                    ReplayRequestedByUserId = message.ReplayRequestedByUserId,
                    ReplayRequestedAt = message.ReplayUsedAt,
                    EndpointUrl = subscription.EndpointUrl
                });
                continue;
            }

            // The stopwatch is only read in the catch path. A returned result carries the
            // dispatcher's own DurationMs.
            var sw = Stopwatch.StartNew();
            DeliveryDispatchResult dispatchResult;
            try
            {
                dispatchResult = await dispatcher.DispatchAsync(message, subscription, ct);
            }
            catch (Exception ex)
            {
                sw.Stop();
                dispatchResult = new DeliveryDispatchResult
                {
                    Success = false,
                    ErrorMessage = ex.Message,
                    DurationMs = (int)sw.ElapsedMilliseconds
                };
            }

            if (dispatchResult.ConsumeAttempt)
            {
                consumeAttemptBudget = true;
            }

            attemptsToPersist.Add(new DeliveryAttempt
            {
                Id = Guid.NewGuid(),
                MessageId = message.Id,
                AttemptNumber = nextAttemptCount,
                RequestPayload = message.Payload,
                ResponseStatusCode = dispatchResult.StatusCode,
                ResponseBody = dispatchResult.ResponseBody,
                ErrorMessage = dispatchResult.ErrorMessage,
                DurationMs = dispatchResult.DurationMs,
                CreatedAt = DateTimeOffset.UtcNow,
                IsManualReplay = isManualReplayAttempt,
                ReplayRequestedByUserId = message.ReplayRequestedByUserId,
                ReplayRequestedAt = message.ReplayUsedAt,
                EndpointUrl = subscription.EndpointUrl
            });

            // One failing subscription fails the whole message. A retry pass loops over every
            // active subscription again, including those that succeeded here.
            if (!dispatchResult.Success)
            {
                dispatchFailures.Add(
                    $"subscription={subscription.Id} status={dispatchResult.StatusCode?.ToString() ?? "n/a"} error={dispatchResult.ErrorMessage ?? "unknown"}");
            }
        }

        if (dispatchFailures.Count == 0)
        {
            // Delivered keeps the stored count unless some dispatch consumed an attempt.
            int successNextAttemptCount = consumeAttemptBudget ? nextAttemptCount : message.AttemptCount;
            var successResult = new DeliveryProcessResult
            {
                FinalStatus = DeliveryStatus.Delivered,
                AttemptCount = successNextAttemptCount
            };

            await PersistProcessingOutcomeAsync(
                message.Id,
                attemptsToPersist,
                successResult,
                ct);

            return successResult;
        }

        var now = DateTimeOffset.UtcNow;
        // The policy sees the count stored before this pass, not nextAttemptCount. With
        // RetryPolicyService, a stored count of 0 retries after one minute and a stored count of 5
        // gives no retry, so the message is dead-lettered.
        var retryDecision = _retryPolicy.Evaluate(message.AttemptCount, now);
        // A decision that says retry but gives no time falls through to dead letter.
        if (retryDecision.ShouldRetry && retryDecision.NextRetryAt.HasValue)
        {
            int retryAttemptCount = consumeAttemptBudget ? nextAttemptCount : message.AttemptCount;
            var retryResult = new DeliveryProcessResult
            {
                FinalStatus = DeliveryStatus.RetryScheduled,
                AttemptCount = retryAttemptCount,
                FailureReason = string.Join(" | ", dispatchFailures)
            };

            await PersistProcessingOutcomeAsync(
                message.Id,
                attemptsToPersist,
                retryResult,
                ct,
                retryDecision.NextRetryAt.Value);

            return retryResult;
        }

        // The retry policy declined, so the message is dead-lettered with every subscription's
        // failure joined into one reason.
        var deadLetterResult = new DeliveryProcessResult
        {
            FinalStatus = DeliveryStatus.DeadLetter,
            AttemptCount = consumeAttemptBudget ? nextAttemptCount : message.AttemptCount,
            FailureReason = string.Join(" | ", dispatchFailures)
        };

        await PersistProcessingOutcomeAsync(
            message.Id,
            attemptsToPersist,
            deadLetterResult,
            ct);

        return deadLetterResult;
    }

    public Task<int> RecoverStuckMessagesAsync(
        DateTimeOffset processingBefore,
        DateTimeOffset nextRetryAt,
        CancellationToken ct)
    {
        return _messages.RecoverStuckProcessingAsync(processingBefore, nextRetryAt, ct);
    }

    private static string BuildIdempotencyKey(Guid companyId, string eventName, string entityType, Guid entityId)
    {
        // The N format writes each Guid as 32 hex digits without hyphens, and fields are joined
        // with pipes. The SHA-256 hex is lowercased, giving 64 lowercase hex characters.
        string raw = $"{companyId:N}|{eventName}|{entityType}|{entityId:N}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).ToLowerInvariant();
    }

    private async Task PersistProcessingOutcomeAsync(
        Guid messageId,
        IReadOnlyList<DeliveryAttempt> attempts,
        DeliveryProcessResult result,
        CancellationToken ct,
        DateTimeOffset? nextRetryAt = null)
    {
        // Same ownership rule as above: when owned, the attempt inserts and the status change
        // commit atomically.
        bool ownsTransaction = _uow.Transaction is null;
        if (ownsTransaction)
        {
            await _uow.BeginAsync(ct);
        }

        try
        {
            // Attempt rows are written first, in subscription order.
            foreach (var attempt in attempts)
            {
                await _attempts.InsertAsync(attempt, ct);
            }

            if (result.FinalStatus == DeliveryStatus.Delivered)
            {
                await _messages.MarkDeliveredAsync(messageId, result.AttemptCount, ct);
            }
            else if (result.FinalStatus == DeliveryStatus.RetryScheduled && nextRetryAt.HasValue)
            {
                await _messages.ScheduleRetryAsync(messageId, result.AttemptCount, nextRetryAt.Value, ct);
            }
            else if (result.FinalStatus == DeliveryStatus.DeadLetter)
            {
                // The reason code is fixed. The detail is the joined failure text, or
                // delivery_failed when it is null.
                await _messages.MarkDeadLetterAsync(
                    messageId,
                    result.AttemptCount,
                    "max_attempts_exceeded",
                    result.FailureReason ?? "delivery_failed",
                    ct);
            }

            if (ownsTransaction)
            {
                await _uow.CommitAsync(ct);
            }
        }
        catch
        {
            if (ownsTransaction)
            {
                await _uow.RollbackAsync(ct);
            }

            throw;
        }
    }
}
