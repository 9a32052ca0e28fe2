/*
 * Checks two flows between a firm and a client whose owner can be reached. Requested-document
 * reminders are e-mailed to the client owner, repeated only after a day, reported item by item in
 * a batch, and refused to another firm. Sponsorship proposals are e-mailed, conflict if one is
 * already open, and are approved, ended, or withdrawn; the client's user capacity depends on
 * whether the sponsorship is active. NewFirmWithOwnedClientAsync sets up an active relationship,
 * and each step relies on the state left by the one before.
 */
using Microsoft.Extensions.DependencyInjection;
using PririVel.Application.EFatura;
using PririVel.Application.Tenancy;
using PririVel.Domain.Billing;
using PririVel.Domain.Tenancy;
using PririVel.Tests.App;
using PririVel.Tests.Database;

namespace PririVel.Tests.Jobs.Tenants;

/// <summary>Document request reminders and client notifications; sponsorships.</summary>
[Collection(DatabaseCollection.Name)]
public sealed class RemindersAndSponsorshipJobTests(AppFixture app)
{
    /// <summary>
    /// New Scenario per test instance, as xUnit creates the class anew for each test.
    /// </summary>
    private readonly Scenario _scenario = new(app);

    [Fact]
    public async Task TheClientOwnerIsRemindedOfARequestedDocumentOnceADay()
    {
        var (firmOwnerId, firmId, _, clientEmail, clientId, relationship) = await _scenario.NewFirmWithOwnedClientAsync();
        // One supplier gives exactly one pending entry, which the Single below relies on.
        await _scenario.ImportPurchasesAsync(clientId, firmOwnerId, relationship, DateOnly.FromDateTime(DateTime.UtcNow), "123456789 - Loja Lda");
        // ListForClientAsync returns null for an unrelated firm, hence the null-forgiving operator
        // here.
        var pending = await _scenario.WithAsync(sp => sp.GetRequiredService<AccountingPendingWorkService>().ListForClientAsync(firmId, firmOwnerId, clientId, default));
        var request = await _scenario.WithAsync(sp => sp.GetRequiredService<EFaturaDocumentRequestService>()
            .CreateAsync(clientId, pending!.Single().EFaturaRecordId!.Value, relationship.Id, firmOwnerId, default));
        var reminders = (IServiceProvider sp) => sp.GetRequiredService<AccountingDocumentRequestReminderService>();

        // The first reminder for a new request is sent; the base URL goes into the e-mail's link.
        Assert.Equal(AccountingDocumentRequestReminderService.ReminderOutcome.Sent, await _scenario.WithAsync(sp =>
            reminders(sp).SendAsync(firmId, clientId, request!.Id!.Value, firmOwnerId, "https://app.example.pt", default)));
        var email = app.LastEmailTo(clientEmail)!;
        Assert.Equal("Documento pendente em Fiscal Records", email["Subject"]!.GetValue<string>());
        // The link is the given base URL with the e-Fatura path appended.
        Assert.Contains("https://app.example.pt/efatura", email["HtmlBody"]!.GetValue<string>());
        // Two items: the request just reminded, and a random id that matches no request; no base
        // URL is passed.
        var batch = await _scenario.WithAsync(sp => reminders(sp).SendBatchAsync(firmId, firmOwnerId, [(clientId, request!.Id!.Value), (clientId, Guid.NewGuid())], null, default));
        // Results follow input order: the same request is skipped as reminded too recently, and
        // the unknown id fails as not available.
        Assert.Equal([(AccountingBatchItemStatus.Skipped, "recently_reminded"), (AccountingBatchItemStatus.Failed, "not_available")], batch.Select(b => (b.Status, b.ReasonCode)));

        var (otherOwnerId, otherFirmId) = await _scenario.NewVerifiedFirmAsync();
        // A firm with no relationship to the client is refused with UnauthorizedAccessException.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => _scenario.WithAsync(sp =>
            reminders(sp).SendAsync(otherFirmId, clientId, request!.Id!.Value, otherOwnerId, null, default)));
    }

    [Fact]
    public async Task AFirmProposesToSponsorItsClientWhichIsToldApprovesAndLaterEndsIt()
    {
        var (firmOwnerId, firmId, clientOwnerId, clientEmail, clientId, relationship) = await _scenario.NewFirmWithOwnedClientAsync();
        var sponsorships = (IServiceProvider sp) => sp.GetRequiredService<AccountingSponsorshipService>();

        // The proposal is made on the active relationship by the firm's owner.
        var proposal = await _scenario.WithAsync(sp => sponsorships(sp).RequestAsync(relationship.Id, firmId, firmOwnerId, default));
        // Making the proposal e-mails the client owner.
        Assert.StartsWith("Proposta de patrocínio", app.LastEmailTo(clientEmail)!["Subject"]!.GetValue<string>());
        // A second proposal while one is open throws a conflict.
        await Assert.ThrowsAsync<AccountingSponsorshipConflictException>(() => _scenario.WithAsync(sp => sponsorships(sp).RequestAsync(relationship.Id, firmId, firmOwnerId, default)));
        // The client owner sees the proposal both on the firm link and in their list of requests
        // awaiting approval.
        Assert.Equal(proposal.Id, (await _scenario.WithAsync(sp => sponsorships(sp).ListFirmLinksAsync(clientId, clientOwnerId, default))).Single().Sponsorship!.Id);
        Assert.Equal(proposal.Id, (await _scenario.WithAsync(sp => sponsorships(sp).ListRequestedForApproverAsync(clientOwnerId, default))).Single().Id);

        // No direct subscription of the client: the sponsorship is active at once and lifts the client's own user limit.
        Assert.Equal(AccountingSponsorshipStatus.Active, await _scenario.WithAsync(sp => sponsorships(sp).ApproveAsync(proposal.Id, clientId, clientOwnerId, default)));
        // Five more users are allowed while the sponsorship is active.
        var capacity = await _scenario.WithAsync(sp => sp.GetRequiredService<TenantCapacityPolicy>().CanAddUsersAsync(clientId, 5, default));
        Assert.Equal(QuotaEvaluationStatus.Allowed, capacity.Status);
        // Approving an already active sponsorship throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _scenario.WithAsync(sp => sponsorships(sp).ApproveAsync(proposal.Id, clientId, clientOwnerId, default)));

        await _scenario.DoAsync(sp => sponsorships(sp).EndAsync(proposal.Id, clientId, clientOwnerId, default));
        capacity = await _scenario.WithAsync(sp => sp.GetRequiredService<TenantCapacityPolicy>().CanAddUsersAsync(clientId, 5, default));
        // After the sponsorship ends, the same five users exceed the client's own hard limit.
        Assert.Equal(QuotaEvaluationStatus.HardLimitExceeded, capacity.Status);

        // A new proposal can be withdrawn by the firm, after which nothing is open.
        await _scenario.WithAsync(sp => sponsorships(sp).RequestAsync(relationship.Id, firmId, firmOwnerId, default));
        // Withdrawal is addressed by relationship and firm, not by proposal id.
        await _scenario.DoAsync(sp => sponsorships(sp).WithdrawAsync(relationship.Id, firmId, firmOwnerId, default));
        // With the proposal withdrawn, the firm has no open proposal on the relationship.
        Assert.Null(await _scenario.WithAsync(sp => sponsorships(sp).GetOpenForFirmAsync(relationship.Id, firmId, firmOwnerId, default)));
    }
}
