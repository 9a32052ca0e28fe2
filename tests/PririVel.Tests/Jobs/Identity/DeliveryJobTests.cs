/*
 * Integration tests that raise an invoice-ready-for-accounting delivery event for a fresh tenant
 * and drive it through the job worker to e-mail, local HTTP and stub endpoints.
 * RaiseInvoiceReadyAsync builds the user, tenant, uploaded document and an active bearer
 * subscription, then returns the message id. DeliverAsync runs worker rounds and reads the status
 * straight from delivery.message. PassBackoffAsync pulls next_retry_at into the past. A retry test
 * therefore calls them in the order raise, deliver, pass backoff, deliver again. Replay and
 * event-log checks go through the replay service.
 */
using Dapper;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Delivery;
using PririVel.Domain.Tenancy;
using PririVel.Tests.App;
using PririVel.Tests.Database;

namespace PririVel.Tests.Jobs.Identity;

/// <summary>An invoice-ready event delivered by the start's worker to its subscriptions, retried, logged and replayed.</summary>
[Collection(DatabaseCollection.Name)]
public sealed class DeliveryJobTests(AppFixture app)
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own Scenario over the
    /// shared fixture.
    /// </summary>
    private readonly Scenario _scenario = new(app);
    private static readonly CancellationToken Ct = CancellationToken.None;

    /// <summary>A tenant with one uploaded document, subscribed to its invoice-ready event at the endpoint; the event raised.</summary>
    private async Task<(string UserId, Guid CompanyId, Guid MessageId)> RaiseInvoiceReadyAsync(string endpoint, TenantEntityType type = TenantEntityType.Company)
    {
        var (userId, _) = await _scenario.NewUserAsync();
        // The NIF generator follows the entity type, so a self-employed tenant gets a personal NIF
        // and a company gets a company NIF.
        var tenantId = await _scenario.WithAsync(sp => sp.GetRequiredService<PririVel.Application.Tenancy.TenantService>().CreateAsync(userId, string.Empty, "Entidade Teste",
            type == TenantEntityType.Company ? Scenario.NewCompanyNif() : Scenario.NewPersonNif(), type, Ct));
        var upload = await _scenario.UploadAsync(tenantId, userId, Scenario.Pdf("Fatura FT 9/2026"));
        // The rejection reason is the assertion message, so a refused upload reports why.
        Assert.True(upload.DocumentId is not null, upload.RejectionReason);
        await using var connection = await app.Host.Services.GetRequiredService<NpgsqlDataSource>().OpenConnectionAsync();
        // The mark request names the document by its Drive file id, not by the document id, so the
        // id is read directly from document_files.
        var driveFileId = await connection.ExecuteScalarAsync<string>("select drive_file_id from document_files where id = @id", new { id = Guid.Parse(upload.DocumentId!) });

        var companyId = Guid.Parse(tenantId);
        await _scenario.DoAsync(sp => sp.GetRequiredService<IDeliverySubscriptionRepository>().CreateAsync(new DeliverySubscription
        {
            Id = Guid.NewGuid(), CompanyId = companyId, EventName = DeliveryEventNames.InvoiceReadyForAccounting,
            EndpointUrl = endpoint, AuthType = AuthType.Bearer, AuthValue = "segredo", IsActive = true,
        }, Ct));
        // A request naming a Drive file the tenant does not have returns null and raises no
        // message; only the call below yields an id.
        Assert.Null(await _scenario.WithAsync(sp => sp.GetRequiredService<IDeliveryService>().MarkInvoiceReadyForAccountingAsync(
            new InvoiceReadyForAccountingRequest { CompanyId = tenantId, UserId = userId, DriveFileId = "no-such-file" }, Ct)));
        // The invoice number put in Data is what the e-mail test later finds in the HTML body.
        var messageId = await _scenario.WithAsync(sp => sp.GetRequiredService<IDeliveryService>().MarkInvoiceReadyForAccountingAsync(
            new InvoiceReadyForAccountingRequest { CompanyId = tenantId, UserId = userId, DriveFileId = driveFileId!, Data = { InvoiceNumber = "FT 9/2026" } }, Ct));
        return (userId, companyId, messageId!.Value);
    }

    /// <summary>
    /// Runs maintenance rounds of the start's job worker, which delivers the due messages, until our
    /// message is no longer waiting or being sent (its own timer may take it first); returns its status.
    /// </summary>
    private async Task<(DeliveryStatus Status, int AttemptCount)> DeliverAsync(Guid messageId)
    {
        // One connection is opened and reused for every status read in the loop.
        await using var connection = await app.Host.Services.GetRequiredService<NpgsqlDataSource>().OpenConnectionAsync();
        (string Status, int AttemptCount) state;
        var round = 0;
        // A do-while, so at least one worker round runs even when the message is already settled.
        do
        {
            await app.RunWorkerMaintenanceAsync();
            state = await connection.QuerySingleAsync<(string, int)>("select status, attempt_count from delivery.message where id = @messageId", new { messageId });
        }
        while (state.Status is "Pending" or "Processing" && ++round < 20);
        // The status is stored as the enum's name, so Enum.Parse maps it back; an unknown name
        // would throw.
        return (Enum.Parse<DeliveryStatus>(state.Status), state.AttemptCount);
    }

    /// <summary>Lets the retry's backoff pass: the message becomes due now.</summary>
    private async Task PassBackoffAsync(Guid messageId)
    {
        await using var connection = await app.Host.Services.GetRequiredService<NpgsqlDataSource>().OpenConnectionAsync();
        // One second before now(), so the message is already due when the next round compares
        // against the clock.
        await connection.ExecuteAsync("update delivery.message set next_retry_at = now() - interval '1 second' where id = @messageId", new { messageId });
    }

    [Fact]
    public async Task AnEmailSubscriptionReceivesTheEventWhichCanBeReplayedOnce()
    {
        var address = Scenario.NewEmail();
        // A mailto: endpoint makes the delivery an e-mail to that address.
        var (userId, companyId, messageId) = await RaiseInvoiceReadyAsync("mailto:" + address);

        Assert.Equal(DeliveryStatus.Delivered, (await DeliverAsync(messageId)).Status);
        var email = app.LastEmailTo(address)!;
        Assert.Equal(DeliveryEventNames.InvoiceReadyForAccounting, email["Subject"]!.GetValue<string>());
        Assert.Contains("FT 9/2026", email["HtmlBody"]!.GetValue<string>());
        // The event log for this fresh company holds exactly this one message, and the message can
        // still be replayed.
        var logged = Assert.Single((await _scenario.WithAsync(sp => sp.GetRequiredService<IWebhookReplayService>().ListEventsAsync(new WebhookEventLogFilter { CompanyId = companyId }, Ct))).Items);
        Assert.Equal((messageId, "Delivered", true), (logged.MessageId, logged.Status, logged.ReplayAvailable));

        // A window one hour each side of now is certain to include the message just delivered.
        var filter = new WebhookBatchReplayFilter
        {
            CompanyId = companyId, EntityId = logged.EntityId, RequestedByUserId = userId,
            PeriodStart = DateTimeOffset.UtcNow.AddHours(-1), PeriodEnd = DateTimeOffset.UtcNow.AddHours(1),
        };
        Assert.Equal(1, (await _scenario.WithAsync(sp => sp.GetRequiredService<IWebhookReplayService>().PreviewBatchReplayAsync(filter, Ct))).TotalEligible);
        Assert.Equal(1, (await _scenario.WithAsync(sp => sp.GetRequiredService<IWebhookReplayService>().ExecuteBatchReplayAsync(filter, Ct))).Dispatched);
        // After the batch replay, a single replay of the same message is denied with a reason
        // starting "already_replayed", so a message can be replayed only once.
        var again = await _scenario.WithAsync(sp => sp.GetRequiredService<IWebhookReplayService>().ReplaySingleAsync(new WebhookReplayRequest { MessageId = messageId, CompanyId = companyId, RequestedByUserId = userId }, Ct));
        Assert.StartsWith("already_replayed", again.DenialReason);

        // The replay is dispatched under the same message id, and the next worker rounds bring it
        // back to Delivered.
        Assert.Equal(DeliveryStatus.Delivered, (await DeliverAsync(messageId)).Status);
        Assert.Equal(2, _scenario.EmailsTo(address).Count);
        var attempts = await _scenario.WithAsync(sp => sp.GetRequiredService<IWebhookReplayService>().ListAttemptsAsync(messageId, companyId, Ct));
        // Attempts come back in order: the original delivery first, then the manual replay.
        Assert.Equal([false, true], attempts.Select(a => a.IsManualReplay));
    }

    [Fact]
    public async Task AWebhookThatFailsOnceIsRetriedAfterItsBackoffAndDeliveredOnALaterRound()
    {
        // The counter is shared with the request handler, which runs on server threads, hence
        // Interlocked.
        var calls = 0;
        var builder = WebApplication.CreateBuilder();
        // Port 0 lets the OS pick a free port; receiver.Urls holds the actual address once the
        // server has started.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        await using var receiver = builder.Build();
        // Only the first call gets 503. Every later call gets 200.
        receiver.MapPost("/hook", () => Interlocked.Increment(ref calls) == 1 ? Results.StatusCode(503) : Results.Ok());
        await receiver.StartAsync();
        var (_, _, messageId) = await RaiseInvoiceReadyAsync(receiver.Urls.First() + "/hook");

        Assert.Equal((DeliveryStatus.RetryScheduled, 1), await DeliverAsync(messageId));
        Assert.Equal((DeliveryStatus.RetryScheduled, 1), await DeliverAsync(messageId)); // not due yet
        await PassBackoffAsync(messageId);
        Assert.Equal(DeliveryStatus.Delivered, (await DeliverAsync(messageId)).Status);
        // Exactly two HTTP calls reach the receiver, the failed one and the successful retry, so
        // the not-due round sent nothing.
        Assert.Equal(2, calls);
    }

    [Fact]
    public async Task AFailingWebhookIsRetriedOnScheduleUntilDeadLetterAndASelfEmployedTenantMayNotReplay()
    {
        // A path the stub does not serve, which answers 404 as asserted below.
        var endpoint = app.StubUrl + "/no-such-webhook";
        // A self-employed tenant still gets its messages delivered and retried; only the replay is
        // refused at the end.
        var (userId, companyId, messageId) = await RaiseInvoiceReadyAsync(endpoint, TenantEntityType.SelfEmployed);

        Assert.Equal((DeliveryStatus.RetryScheduled, 1), await DeliverAsync(messageId));
        var results = new List<DeliveryStatus>();
        // Five more due rounds after the first failure: four reschedule and the fifth
        // dead-letters, giving the six attempts counted below.
        for (var i = 0; i < 5; i++)
        {
            await PassBackoffAsync(messageId);
            results.Add((await DeliverAsync(messageId)).Status);
        }
        Assert.Equal([.. Enumerable.Repeat(DeliveryStatus.RetryScheduled, 4), DeliveryStatus.DeadLetter], results);

        // The ErrorsOnly filter still lists the dead-lettered message, together with its last HTTP
        // status and its endpoint.
        var logged = Assert.Single((await _scenario.WithAsync(sp => sp.GetRequiredService<IWebhookReplayService>().ListEventsAsync(new WebhookEventLogFilter { CompanyId = companyId, ErrorsOnly = true }, Ct))).Items);
        Assert.Equal(("DeadLetter", 404, endpoint, 6), (logged.Status, logged.LastHttpStatusCode, logged.EndpointUrl, logged.AttemptCount));
        var replay = await _scenario.WithAsync(sp => sp.GetRequiredService<IWebhookReplayService>().ReplaySingleAsync(new WebhookReplayRequest { MessageId = messageId, CompanyId = companyId, RequestedByUserId = userId }, Ct));
        Assert.Equal("plan_not_eligible:webhooks_not_available_for_self_employed", replay.DenialReason);
        // The feature gate refuses this tenant too, matching the plan-based denial reason above.
        Assert.False((await _scenario.WithAsync(sp => sp.GetRequiredService<IWebhookFeatureGate>().EvaluateAsync(companyId.ToString(), Ct))).Allowed);
    }
}
