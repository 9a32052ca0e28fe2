/*
 * Checks a firm's portfolio views over one managed client. The client has two imported e-Fatura
 * purchases with no documents and one uploaded PDF whose processing fails. The views checked are
 * the client list, pending work, work distribution, monthly readiness, insights, and the attention
 * list with its snooze and not-applicable feedback. A second test checks that another firm sees
 * nothing of the client, and that snoozing an unknown item or snoozing until a past time is
 * refused. The setup creates the data that each later count depends on, so changing the supplier
 * list or the upload changes the expected numbers below.
 */
using Microsoft.Extensions.DependencyInjection;
using PririVel.Application.EFatura;
using PririVel.Application.Invoices;
using PririVel.Application.Metering;
using PririVel.Application.Tenancy;
using PririVel.Domain.Tenancy;
using PririVel.Tests.App;
using PririVel.Tests.Database;

namespace PririVel.Tests.Jobs.Tenants;

/// <summary>Portfolio overview, attention and feedback, pending work, work distribution, monthly readiness, insights.</summary>
[Collection(DatabaseCollection.Name)]
public sealed class PortfolioJobTests(AppFixture app)
{
    /// <summary>
    /// Fresh Scenario per test, as xUnit builds a class instance for each test.
    /// </summary>
    private readonly Scenario _scenario = new(app);

    [Fact]
    public async Task TheFirmSeesItsClientsWorkAndSilencesOrDismissesWhatNeedsAttention()
    {
        var (ownerId, firmId, clientId, relationship) = await _scenario.NewFirmWithClientAsync();
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        // Two suppliers give two e-Fatura rows dated today, and neither has a matching document,
        // so two "document missing" entries appear below.
        await _scenario.ImportPurchasesAsync(clientId, ownerId, relationship, today, "123456789 - Loja Lda", "987654321 - Oficina Lda");
        // The upload itself is accepted; the failure only comes when processing runs.
        var upload = await _scenario.UploadAsync(clientId, ownerId, Scenario.Pdf("Fatura FT 9/2026"), "a.pdf", relationship);
        Assert.Equal(InvoiceUploadIngestionStatus.Accepted, upload.Status);
        await _scenario.ProcessPendingAsync(clientId); // fails: the file says nothing the extractor reads
        // The employee joins the firm as a plain member and is then granted read access to
        // documents on this relationship, which is what assigns them to the client.
        var employeeId = await _scenario.NewMemberAsync(firmId, ownerId);
        await _scenario.DoAsync(sp => sp.GetRequiredService<AccountingRelationshipCapabilityService>().GrantAsync(ownerId, firmId, relationship.Id, employeeId,
            AccountingCapability.DocumentsRead, default));

        var portfolio = await _scenario.WithAsync(sp => sp.GetRequiredService<AccountingPortfolioService>().ListAsync(firmId, ownerId, default));
        // The one client in the portfolio is compared by name and relationship status together.
        Assert.Equal(("Cliente Gerido Lda", AccountingRelationshipStatus.Active), (portfolio.Single().Name, portfolio.Single().Status));
        var pending = await _scenario.WithAsync(sp => sp.GetRequiredService<AccountingPendingWorkService>().ListAsync(firmId, ownerId, default));
        // One pending entry per row without a document: 2.
        Assert.Equal(2, pending.Count(p => p.Type == AccountingPendingWorkType.EFaturaDocumentMissing));
        // The processing failure comes first in the list and points at the uploaded file by its
        // DocumentId.
        Assert.Equal((AccountingPendingWorkType.DocumentProcessingFailed, Guid.Parse(upload.DocumentId!)), (pending[0].Type, pending[0].DocumentFileId));

        var distribution = await _scenario.WithAsync(sp => sp.GetRequiredService<AccountingWorkDistributionService>().GetOverviewAsync(firmId, ownerId, default));
        // The single capability grant gives the employee one assigned client.
        Assert.Equal((employeeId, 1), (distribution.EmployeeWorkloads.Single().UserId, distribution.EmployeeWorkloads.Single().AssignedClientCount));
        // With that assignment, the only client is no longer unassigned.
        Assert.Empty(distribution.UnassignedClients);

        var readiness = await _scenario.WithAsync(sp => sp.GetRequiredService<AccountingMonthlyReadinessService>().LoadAsync(firmId, ownerId, clientId, today.Year, today.Month, default));
        // The two missing documents put this month in AttentionRequired.
        Assert.Equal(AccountingMonthlyReadinessState.AttentionRequired, readiness!.State);
        // The readiness signal carries the same count of 2 as the pending work.
        Assert.Equal(2, readiness.Signals.Single(s => s.Type == AccountingMonthlyReadinessSignalType.EFaturaDocumentMissing).Count);

        var insights = (IServiceProvider sp) => sp.GetRequiredService<AccountingPortfolioInsightsService>();
        // The record is compared by value; the firm has the single client created above.
        Assert.Equal(new PortfolioClientCounts(1, 1, 0, 0), await _scenario.WithAsync(sp => insights(sp).GetClientCountsAsync(firmId, ownerId, default)));
        // The 5 limits the ranking; the one uploaded PDF is the month's only document, from this
        // client.
        var activity = await _scenario.WithAsync(sp => insights(sp).GetDocumentActivityAsync(firmId, ownerId, today.Year, today.Month, 5, default));
        Assert.Equal((1, clientId), (activity.TotalDocuments, activity.Top.Single().ClientTenantId));
        var usage = await _scenario.WithAsync(sp => insights(sp).GetProcessingUsageAsync(firmId, ownerId, today.Year, today.Month, 5, default));
        // One processing attempt was consumed, against a limit of 50 for the client.
        Assert.Equal((1, 50), (usage!.Top.Single().Consumed, usage.Top.Single().Limit));
        var clientUserId = await _scenario.NewClientUserAsync(ownerId, clientId);
        // A client user is added through delegated management so a login can be recorded for them;
        // the call returns true.
        Assert.True(await _scenario.WithAsync(sp => sp.GetRequiredService<UserUsageService>().RecordLoginAsync(clientUserId, "web", default)));
        // The window of one hour either side of now contains the login just recorded.
        var users = await _scenario.WithAsync(sp => insights(sp).GetUserActivityAsync(firmId, ownerId, DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddHours(1), 5, default));
        Assert.Equal((PortfolioUserActivityOutcome.Ok, clientUserId, 1), (users.Outcome, users.Rows.Single().Usage.UserId, users.Rows.Single().Usage.Logins));

        // Attention: one item for the two missing documents; a snooze hides it until it is revoked.
        var attention = (IServiceProvider sp) => sp.GetRequiredService<AccountingPortfolioAttentionService>();
        var item = (await _scenario.WithAsync(sp => attention(sp).ListAsync(firmId, ownerId, default))).Items
            .Single(i => i.Category == AccountingAttentionCategory.EFaturaDocumentMissing);
        // The single attention item holds one piece of evidence per missing row.
        Assert.Equal(2, item.Evidence.Count);
        // The snooze ends two days from now, so the item moves out of Items.
        await _scenario.DoAsync(sp => attention(sp).SnoozeAsync(firmId, ownerId, item.AttentionKey, DateTimeOffset.UtcNow.AddDays(2), default));
        var overview = await _scenario.WithAsync(sp => attention(sp).ListAsync(firmId, ownerId, default));
        // The snoozed item is listed under Suppressed, with feedback kind Snooze.
        Assert.Equal(AccountingAttentionFeedbackKind.Snooze, overview.Suppressed.Single(s => s.Item.AttentionKey == item.AttentionKey).Suppression.Kind);
        // While snoozed, this item cannot also be marked not applicable; the service throws
        // ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => _scenario.DoAsync(sp => attention(sp).MarkNotApplicableAsync(firmId, ownerId, item.AttentionKey, default)));
        await _scenario.DoAsync(sp => attention(sp).RevokeSnoozeAsync(firmId, ownerId, item.AttentionKey, default));
        // Revoking the snooze brings the same key back into Items.
        Assert.Contains((await _scenario.WithAsync(sp => attention(sp).ListAsync(firmId, ownerId, default))).Items, i => i.AttentionKey == item.AttentionKey);

        // A requested document can be dismissed as not applicable, and brought back.
        await _scenario.WithAsync(sp => sp.GetRequiredService<EFaturaDocumentRequestService>().CreateAsync(clientId, pending.First(p => p.EFaturaRecordId is not null).EFaturaRecordId!.Value,
            relationship.Id, ownerId, default));
        // Requesting one document creates an item of category EFaturaDocumentRequested, separate
        // from the missing one.
        var requested = (await _scenario.WithAsync(sp => attention(sp).ListAsync(firmId, ownerId, default))).Items
            .Single(i => i.Category == AccountingAttentionCategory.EFaturaDocumentRequested);
        // The requested item, unlike the missing one at 210, accepts being marked not applicable.
        await _scenario.DoAsync(sp => attention(sp).MarkNotApplicableAsync(firmId, ownerId, requested.AttentionKey, default));
        overview = await _scenario.WithAsync(sp => attention(sp).ListAsync(firmId, ownerId, default));
        // Only this item is suppressed now, since the snooze was revoked earlier.
        Assert.Equal(AccountingAttentionFeedbackKind.NotApplicable, overview.Suppressed.Single().Suppression.Kind);
        await _scenario.DoAsync(sp => attention(sp).RevokeNotApplicableAsync(firmId, ownerId, requested.AttentionKey, default));
        // After the revoke the client shows 2 items outside the processing failure, which counts
        // items, not documents.
        Assert.Equal(2, (await _scenario.WithAsync(sp => attention(sp).ListAsync(firmId, ownerId, default))).Items.Count(i => i.ClientTenantId == clientId && i.Category != AccountingAttentionCategory.DocumentProcessingFailed));
    }

    [Fact]
    public async Task AnotherFirmSeesNothingOfTheClientAndAnUnknownOrPastSnoozeIsRefused()
    {
        // The first firm owns the client; the second firm is unrelated to it.
        var (ownerId, firmId, clientId, _) = await _scenario.NewFirmWithClientAsync();
        var (otherOwnerId, otherFirmId) = await _scenario.NewVerifiedFirmAsync();
        var today = DateTime.UtcNow;

        // For an unrelated firm, per-client pending work and readiness return null rather than
        // throwing.
        Assert.Null(await _scenario.WithAsync(sp => sp.GetRequiredService<AccountingPendingWorkService>().ListForClientAsync(otherFirmId, otherOwnerId, clientId, default)));
        Assert.Null(await _scenario.WithAsync(sp => sp.GetRequiredService<AccountingMonthlyReadinessService>().LoadAsync(otherFirmId, otherOwnerId, clientId, today.Year, today.Month, default)));
        // Asking for the first firm's overview as the other firm's owner is refused with
        // UnauthorizedAccessException.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => _scenario.WithAsync(sp => sp.GetRequiredService<AccountingWorkDistributionService>().GetOverviewAsync(firmId, otherOwnerId, default)));
        // A future snooze on a key that matches no item throws KeyNotFoundException.
        await Assert.ThrowsAsync<KeyNotFoundException>(() => _scenario.DoAsync(sp => sp.GetRequiredService<AccountingPortfolioAttentionService>()
            .SnoozeAsync(firmId, ownerId, "unknown", DateTimeOffset.UtcNow.AddDays(1), default)));
        // The same unknown key with a past time throws ArgumentException instead, so the time is
        // checked before the key is looked up.
        await Assert.ThrowsAsync<ArgumentException>(() => _scenario.DoAsync(sp => sp.GetRequiredService<AccountingPortfolioAttentionService>()
            .SnoozeAsync(firmId, ownerId, "unknown", DateTimeOffset.UtcNow.AddDays(-1), default)));
    }
}
