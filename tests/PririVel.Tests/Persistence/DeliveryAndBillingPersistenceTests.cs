/*
 * Exercises the webhook delivery queue, its subscriptions and execution log, checkout fulfilment
 * records and the direct subscription billing state against the test database. The message test
 * follows one message through its lifecycle in order: enqueue, a duplicate enqueue by idempotency
 * key, locking, a failed attempt, a retry, delivery and dead-lettering. It then checks the final
 * row with raw SQL. The billing tests check that repeated or out-of-date inputs are refused: a
 * second fulfilment registration for the same session and an older synchronisation event both
 * return false.
 */
using PririVel.Domain.Billing;
using PririVel.Domain.Delivery;
using PririVel.Infrastructure.Persistence;
using PririVel.Tests.Database;

namespace PririVel.Tests.Persistence;

/// <summary>Webhook delivery (schema delivery), checkout fulfilment and the direct subscription state.</summary>
public sealed class DeliveryAndBillingPersistenceTests(DatabaseFixture db) : PersistenceTest(db)
{
    /// <summary>
    /// Builds a pending message. Each call gets new message and entity ids, so two messages with
    /// the same key differ only in their ids.
    /// </summary>
    private static DeliveryMessage Message(Guid company, string key) => new()
    {
        Id = Guid.NewGuid(), CompanyId = company, EntityId = Guid.NewGuid(), EventName = "invoice.ready", EntityType = "invoice",
        Payload = "{\"a\":1}", IdempotencyKey = key, Status = DeliveryStatus.Pending, CreatedAt = DateTimeOffset.UtcNow.AddMinutes(-1),
        UpdatedAt = DateTimeOffset.UtcNow,
    };

    [Fact]
    public async Task MessageEnqueueOnceLockRetryAndDeliver()
    {
        var deliveries = new DeliveryRepository(Uow);
        var company = Guid.NewGuid();
        var message = Message(company, NewId("key"));

        Assert.Equal(message.Id, await deliveries.EnqueueAsync(message, Ct));
        // A second message with the same key returns the first message's id instead of its own.
        Assert.Equal(message.Id, await deliveries.EnqueueAsync(Message(company, message.IdempotencyKey), Ct));

        // Other tests' pending messages may be locked too, so the batch is filtered by id. Locking
        // moves the message to Processing, and the jsonb payload comes back with a space after the
        // colon.
        var locked = Assert.Single(await deliveries.LockPendingBatchAsync(DateTimeOffset.UtcNow, 1000, Ct), m => m.Id == message.Id);
        Assert.Equal(("{\"a\": 1}", DeliveryStatus.Processing), (locked.Payload, locked.Status));
        await new DeliveryAttemptRepository(Uow).InsertAsync(new DeliveryAttempt
        {
            Id = Guid.NewGuid(), MessageId = message.Id, AttemptNumber = 1, ResponseStatusCode = 500, DurationMs = 12,
            CreatedAt = DateTimeOffset.UtcNow, RequestPayload = "{}",
        }, Ct);
        // The retry time is a minute in the past, so the next lock picks the message up again.
        await deliveries.ScheduleRetryAsync(message.Id, 1, DateTimeOffset.UtcNow.AddMinutes(-1), Ct);
        Assert.Contains(await deliveries.LockPendingBatchAsync(DateTimeOffset.UtcNow, 1000, Ct), m => m.Id == message.Id);
        await deliveries.MarkDeliveredAsync(message.Id, 2, Ct);
        // Dead-lettering after delivery leaves DeadLetter as the final status and writes one
        // dead_letter row.
        await deliveries.MarkDeadLetterAsync(message.Id, 2, "gone", "410", Ct);

        Assert.Equal("DeadLetter", await Scalar<string>("select status from delivery.message where id = @Id", new { message.Id }));
        Assert.Equal(1, await Scalar<int>("select count(*)::int from delivery.dead_letter where message_id = @Id", new { message.Id }));
    }

    [Fact]
    public async Task SubscriptionsAndExecutionLog()
    {
        var subscriptions = new DeliverySubscriptionRepository(Uow);
        var company = Guid.NewGuid();
        var subscription = new DeliverySubscription
        {
            Id = Guid.NewGuid(), CompanyId = company, EventName = "invoice.ready", EndpointUrl = "https://x.test/hook",
            AuthType = AuthType.Bearer, AuthValue = "t", IsActive = true, CreatedAt = DateTimeOffset.UtcNow, UpdatedAt = DateTimeOffset.UtcNow,
        };

        await subscriptions.CreateAsync(subscription, Ct);
        Assert.Equal(AuthType.Bearer, Assert.Single(await subscriptions.ListActiveByCompanyAndEventAsync(company, "invoice.ready", Ct)).AuthType);
        subscription.IsActive = false;
        // Deactivating through UpdateAsync removes the subscription from the active list. Delete
        // and get are scoped by company as well as by id.
        await subscriptions.UpdateAsync(subscription, Ct);
        Assert.Empty(await subscriptions.ListActiveByCompanyAndEventAsync(company, "invoice.ready", Ct));
        await subscriptions.DeleteAsync(subscription.Id, company, Ct);
        Assert.Null(await subscriptions.GetByIdAsync(subscription.Id, company, Ct));

        var logs = new DeliveryExecutionLogRepository(Uow);
        await logs.InsertAsync(new DeliveryExecutionLog { Id = Guid.NewGuid(), WorkerInstance = "w", Message = "m", Level = "info", CreatedAt = DateTimeOffset.UtcNow.AddYears(-5) }, Ct);
        // The five-year-old entry falls before the four-year cutoff. Other tests' old entries can
        // make the count larger than 1.
        Assert.True(await logs.DeleteOlderThanAsync(DateTimeOffset.UtcNow.AddYears(-4), Ct) >= 1);
    }

    [Fact]
    public async Task CheckoutFulfilmentRegistersOnceAndSettles()
    {
        var fulfilments = new BillingCheckoutFulfillmentRepository(Uow);
        var session = NewId("cs");

        Assert.True((await fulfilments.TryRegisterReceivedAsync(session, "purchase", "evt", NewId("tenant"), "pkg", "tenant", "u", Ct))!.WasRegistered);
        // Registering the same session again reports WasRegistered false.
        Assert.False((await fulfilments.TryRegisterReceivedAsync(session, "purchase", "evt", NewId("tenant"), "pkg", "tenant", "u", Ct))!.WasRegistered);
        Assert.Equal(BillingCheckoutFulfillmentStatus.received, (await fulfilments.GetForUpdateAsync(session, Ct))!.Status);
        // Marking for review stores the reason code, which the next read returns.
        Assert.True(await fulfilments.MarkReviewRequiredAsync(session, "amount_mismatch", Ct));
        Assert.Equal("amount_mismatch", (await fulfilments.GetForUpdateAsync(session, Ct))!.ReasonCode);
    }

    [Fact]
    public async Task DirectSubscriptionNonRenewalAndSynchronize()
    {
        var state = new DirectSubscriptionStateRepository(Uow);
        var tenant = NewId("tenant");
        var sub = "sub_" + tenant;
        // Seeds the billing row directly, with an active status and the subscription id that the
        // state methods look up.
        await Exec("insert into tenant_billing (tenant_id, plan_key, status, stripe_subscription_id) values (@tenant, 'essential', 'active', @sub)", new { tenant, sub });

        Assert.True(await state.TryScheduleNonRenewalAsync(tenant, sub, DateTime.UtcNow.AddDays(20), Ct));
        Assert.True(await state.TryClearNonRenewalAsync(tenant, sub, Ct));
        // The first synchronisation sets the status to past_due. A later call with an older
        // timestamp returns false and leaves the status as it was.
        Assert.True(await state.SynchronizeAsync(sub, "past_due", null, true, "evt_1", DateTime.UtcNow, Ct));
        Assert.False(await state.SynchronizeAsync(sub, "active", null, false, "evt_0", DateTime.UtcNow.AddHours(-1), Ct));
        Assert.Equal("past_due", await Scalar<string>("select status from tenant_billing where tenant_id = @tenant", new { tenant }));
    }
}
