using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Delivery;
using PririVel.Domain.Tenancy;
using PririVel.Tests.App;
using PririVel.Tests.Database;

namespace PririVel.Tests.Jobs.Identity;

/// <summary>An invoice-ready event delivered to its subscriptions, retried, logged and replayed.</summary>
[Collection(DatabaseCollection.Name)]
public sealed class DeliveryJobTests(AppFixture app)
{
    private readonly Scenario _scenario = new(app);
    private static readonly CancellationToken Ct = CancellationToken.None;

    /// <summary>A tenant with one uploaded document, subscribed to its invoice-ready event at the endpoint; the event raised.</summary>
    private async Task<(string UserId, Guid CompanyId, Guid MessageId)> RaiseInvoiceReadyAsync(string endpoint, TenantEntityType type = TenantEntityType.Company)
    {
        var (userId, _) = await _scenario.NewUserAsync();
        var tenantId = await _scenario.WithAsync(sp => sp.GetRequiredService<PririVel.Application.Tenancy.TenantService>().CreateAsync(userId, string.Empty, "Entidade Teste",
            type == TenantEntityType.Company ? Scenario.NewCompanyNif() : Scenario.NewPersonNif(), type, Ct));
        var upload = await _scenario.UploadAsync(tenantId, userId, Scenario.Pdf("Fatura FT 9/2026"));
        Assert.True(upload.DocumentId is not null, upload.RejectionReason);
        await using var connection = await app.Host.Services.GetRequiredService<NpgsqlDataSource>().OpenConnectionAsync();
        var driveFileId = await connection.ExecuteScalarAsync<string>("select drive_file_id from document_files where id = @id", new { id = Guid.Parse(upload.DocumentId!) });

        var companyId = Guid.Parse(tenantId);
        await _scenario.DoAsync(sp => sp.GetRequiredService<IDeliverySubscriptionRepository>().CreateAsync(new DeliverySubscription
        {
            Id = Guid.NewGuid(), CompanyId = companyId, EventName = DeliveryEventNames.InvoiceReadyForAccounting,
            EndpointUrl = endpoint, AuthType = AuthType.Bearer, AuthValue = "segredo", IsActive = true,
        }, Ct));
        Assert.Null(await _scenario.WithAsync(sp => sp.GetRequiredService<IDeliveryService>().MarkInvoiceReadyForAccountingAsync(
            new InvoiceReadyForAccountingRequest { CompanyId = tenantId, UserId = userId, DriveFileId = "no-such-file" }, Ct)));
        var messageId = await _scenario.WithAsync(sp => sp.GetRequiredService<IDeliveryService>().MarkInvoiceReadyForAccountingAsync(
            new InvoiceReadyForAccountingRequest { CompanyId = tenantId, UserId = userId, DriveFileId = driveFileId!, Data = { InvoiceNumber = "FT 9/2026" } }, Ct));
        return (userId, companyId, messageId!.Value);
    }

    /// <summary>Claims the due messages as of the given time, as a delivery worker would, and processes ours.</summary>
    private Task<DeliveryProcessResult> ProcessAsync(Guid messageId, DateTimeOffset now) => _scenario.WithAsync(async sp =>
    {
        var delivery = sp.GetRequiredService<IDeliveryService>();
        var message = Assert.Single(await delivery.LockPendingMessagesAsync(now, 100, Ct), m => m.Id == messageId);
        return await delivery.ProcessMessageAsync(message, Ct);
    });

    [Fact]
    public async Task AnEmailSubscriptionReceivesTheEventWhichCanBeReplayedOnce()
    {
        var address = Scenario.NewEmail();
        var (userId, companyId, messageId) = await RaiseInvoiceReadyAsync("mailto:" + address);

        Assert.Equal(DeliveryStatus.Delivered, (await ProcessAsync(messageId, DateTimeOffset.UtcNow)).FinalStatus);
        var email = app.LastEmailTo(address)!;
        Assert.Equal(DeliveryEventNames.InvoiceReadyForAccounting, email["Subject"]!.GetValue<string>());
        Assert.Contains("FT 9/2026", email["HtmlBody"]!.GetValue<string>());
        var logged = Assert.Single((await _scenario.WithAsync(sp => sp.GetRequiredService<IWebhookReplayService>().ListEventsAsync(new WebhookEventLogFilter { CompanyId = companyId }, Ct))).Items);
        Assert.Equal((messageId, "Delivered", true), (logged.MessageId, logged.Status, logged.ReplayAvailable));

        var filter = new WebhookBatchReplayFilter
        {
            CompanyId = companyId, EntityId = logged.EntityId, RequestedByUserId = userId,
            PeriodStart = DateTimeOffset.UtcNow.AddHours(-1), PeriodEnd = DateTimeOffset.UtcNow.AddHours(1),
        };
        Assert.Equal(1, (await _scenario.WithAsync(sp => sp.GetRequiredService<IWebhookReplayService>().PreviewBatchReplayAsync(filter, Ct))).TotalEligible);
        Assert.Equal(1, (await _scenario.WithAsync(sp => sp.GetRequiredService<IWebhookReplayService>().ExecuteBatchReplayAsync(filter, Ct))).Dispatched);
        var again = await _scenario.WithAsync(sp => sp.GetRequiredService<IWebhookReplayService>().ReplaySingleAsync(new WebhookReplayRequest { MessageId = messageId, CompanyId = companyId, RequestedByUserId = userId }, Ct));
        Assert.StartsWith("already_replayed", again.DenialReason);

        Assert.Equal(DeliveryStatus.Delivered, (await ProcessAsync(messageId, DateTimeOffset.UtcNow)).FinalStatus);
        Assert.Equal(2, _scenario.EmailsTo(address).Count);
        var attempts = await _scenario.WithAsync(sp => sp.GetRequiredService<IWebhookReplayService>().ListAttemptsAsync(messageId, companyId, Ct));
        Assert.Equal([false, true], attempts.Select(a => a.IsManualReplay));
    }

    [Fact]
    public async Task AFailingWebhookIsRetriedOnScheduleUntilDeadLetterAndASelfEmployedTenantMayNotReplay()
    {
        var endpoint = app.StubUrl + "/no-such-webhook";
        var (userId, companyId, messageId) = await RaiseInvoiceReadyAsync(endpoint, TenantEntityType.SelfEmployed);

        var first = await ProcessAsync(messageId, DateTimeOffset.UtcNow);
        Assert.Equal((DeliveryStatus.RetryScheduled, 1), (first.FinalStatus, first.AttemptCount));
        Assert.DoesNotContain(await _scenario.WithAsync(sp => sp.GetRequiredService<IDeliveryService>().LockPendingMessagesAsync(DateTimeOffset.UtcNow, 100, Ct)), m => m.Id == messageId);
        var results = new List<DeliveryStatus>();
        for (var i = 0; i < 5; i++)
            results.Add((await ProcessAsync(messageId, DateTimeOffset.UtcNow.AddDays(1))).FinalStatus);
        Assert.Equal([.. Enumerable.Repeat(DeliveryStatus.RetryScheduled, 4), DeliveryStatus.DeadLetter], results);

        var logged = Assert.Single((await _scenario.WithAsync(sp => sp.GetRequiredService<IWebhookReplayService>().ListEventsAsync(new WebhookEventLogFilter { CompanyId = companyId, ErrorsOnly = true }, Ct))).Items);
        Assert.Equal(("DeadLetter", 404, endpoint, 6), (logged.Status, logged.LastHttpStatusCode, logged.EndpointUrl, logged.AttemptCount));
        var replay = await _scenario.WithAsync(sp => sp.GetRequiredService<IWebhookReplayService>().ReplaySingleAsync(new WebhookReplayRequest { MessageId = messageId, CompanyId = companyId, RequestedByUserId = userId }, Ct));
        Assert.Equal("plan_not_eligible:webhooks_not_available_for_self_employed", replay.DenialReason);
        Assert.False((await _scenario.WithAsync(sp => sp.GetRequiredService<IWebhookFeatureGate>().EvaluateAsync(companyId.ToString(), Ct))).Allowed);
    }
}
