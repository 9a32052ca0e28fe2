/*
 * Checks what a company owner sees across three flows: the pending-attention state as a firm's
 * access request and then its sponsorship proposal arrive and are decided, the commercial context
 * once the sponsorship is approved, and the monthly dashboard totals after a bank statement is
 * ingested and posted. It also checks that a user outside the company gets nothing and can record
 * no view. Every service call goes through the shared Scenario's WithAsync with a service
 * provider, and steps run in order because each assertion depends on the state that the earlier
 * steps left behind.
 */
using Microsoft.Extensions.DependencyInjection;
using PririVel.Abstractions.Application;
using PririVel.Application.BankMovements;
using PririVel.Application.Invoices;
using PririVel.Application.Tenancy;
using PririVel.Domain.Tenancy;
using PririVel.Tests.App;
using PririVel.Tests.Database;

namespace PririVel.Tests.Jobs.Tenants;

/// <summary>
/// Pending attention, dashboard summary and company context of a company (delegated
/// access is followed in <see cref="AccountingFirmJobTests"/>).
/// </summary>
[Collection(DatabaseCollection.Name)]
public sealed class CompanyContextJobTests(AppFixture app)
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own Scenario over the
    /// shared app fixture.
    /// </summary>
    private readonly Scenario _scenario = new(app);

    [Fact]
    public async Task TheCompanySeesWhatAwaitsItsDecisionItsSponsoringFirmAndItsMonthsFigures()
    {
        // The firm is verified and subscribed before it acts, and the company is registered under
        // the same NIF that the firm names in its access request.
        var (firmOwnerId, firmId) = await _scenario.NewVerifiedFirmAsync();
        await _scenario.SubscribeFirmAsync(firmOwnerId, firmId);
        var (ownerId, _) = await _scenario.NewUserAsync();
        var nif = Scenario.NewCompanyNif();
        var companyId = await _scenario.NewCompanyAsync(ownerId, nif);
        // These lambdas query again on each call, so each assertion sees the state at that moment
        // rather than a value captured earlier.
        var attention = (IServiceProvider sp) => sp.GetRequiredService<PendingAttentionService>();
        var state = () => _scenario.WithAsync(sp => attention(sp).GetStateAsync(companyId, ownerId, default));
        var context = () => _scenario.WithAsync(sp => sp.GetRequiredService<CompanyExperienceContextResolver>().ResolveAsync(companyId, default));

        // A firm's access request awaits the owner; once seen, the badge waits 36 hours.
        var request = await _scenario.WithAsync(sp => sp.GetRequiredService<ManagedClientService>()
            .CreateAsync(firmOwnerId, firmId, "Cliente", nif, TenantEntityType.Company, default));
        // The task is projected into a tuple so count and badge are compared together; one pending
        // request, badge shown because it has not been viewed yet.
        Assert.Equal((1, true), await state().ContinueWith(t => (t.Result.ActiveCount, t.Result.ShowBadge)));
        // Recording a view returns true for the owner, unlike the outsider case further down.
        Assert.True(await _scenario.WithAsync(sp => attention(sp).RecordViewedAsync(companyId, ownerId, default)));
        // The request stays pending, so the count stays 1 while only the badge flips off.
        Assert.Equal((1, false), await state().ContinueWith(t => (t.Result.ActiveCount, t.Result.ShowBadge)));
        await _scenario.WithAsync(sp => sp.GetRequiredService<AccountingRelationshipApprovalService>().ApproveAsync(request.Id, companyId, ownerId, default));
        // Approving the request resolves it, which leaves nothing pending.
        Assert.Equal(0, (await state()).ActiveCount);

        // A sponsorship proposal awaits the owner too; once approved, the company works under its firm.
        Assert.Equal(CompanyCommercialMode.Direct, (await context()).Mode);
        // The proposal is tied to the relationship created by the approved request, so request.Id
        // serves as the relationship id.
        var sponsorship = await _scenario.WithAsync(sp => sp.GetRequiredService<AccountingSponsorshipService>().RequestAsync(request.Id, firmId, firmOwnerId, default));
        // The proposal is a new pending item for the owner, so the count rises from 0 back to 1.
        Assert.Equal(1, (await state()).ActiveCount);
        await _scenario.WithAsync(sp => sp.GetRequiredService<AccountingSponsorshipService>().ApproveAsync(sponsorship.Id, companyId, ownerId, default));
        // Record equality checks all four values at once: sponsored mode, the sponsoring firm's id
        // and name, and the relationship id.
        Assert.Equal(new CompanyExperienceContext(CompanyCommercialMode.AccountingSponsored, firmId, "Contas Certas Lda", request.Id), await context());

        // The dashboard sums the month's movements that a statement posted to the ledger.
        var today = DateTime.UtcNow.Date;
        // Two lines dated today: a credit of 100 and a debit of -40; the random SourceId keeps
        // each run's import distinct.
        var import = await _scenario.WithAsync(sp => sp.GetRequiredService<IBankStatementIngestionService>().IngestAsync(new BankStatementIngestionRequest
        {
            TenantId = companyId, UserId = ownerId, SourceType = "host", SourceId = Guid.NewGuid().ToString("N"), AccountExternalRefHint = "PT50000201231234567890154",
            Lines = [new BankStatementIngestionLine { LineNo = 1, MovDate = today, AmountDate = today, Description = "Venda", Amount = 100m, MovType = "credito" },
                     new BankStatementIngestionLine { LineNo = 2, MovDate = today, AmountDate = today, Description = "Compra", Amount = -40m, MovType = "debito" }],
        }, default));
        // Posting uses the ImportId returned by ingestion, so it must run after ingestion.
        await _scenario.WithAsync(sp => sp.GetRequiredService<IBankStatementFinancialPostingService>().PostImportAsync(
            new BankStatementFinancialPostingRequest { TenantId = companyId, ImportId = import.ImportId }, default));
        var dashboard = await _scenario.WithAsync(sp => sp.GetRequiredService<DashboardSummaryService>().GetAsync(companyId, ownerId, today.Year, today.Month, default));
        // Revenue 100, expense as an absolute 40, balance 100 − 40 = 60, and no pending documents.
        Assert.Equal((100m, 40m, 60m, 0), (dashboard.RevenueAbs, dashboard.ExpenseAbs, dashboard.Balance, dashboard.PendingDocumentsCount));
    }

    [Fact]
    public async Task AnOutsiderHasNoPendingAttentionNorAViewToRecord()
    {
        var (ownerId, _) = await _scenario.NewUserAsync();
        var companyId = await _scenario.NewCompanyAsync(ownerId);
        var (strangerId, _) = await _scenario.NewUserAsync();

        // For a user with no link to the company, recording a view returns false instead of
        // throwing.
        Assert.False(await _scenario.WithAsync(sp => sp.GetRequiredService<PendingAttentionService>().RecordViewedAsync(companyId, strangerId, default)));
        // The same outsider reads an empty state, with zero active items.
        Assert.Equal(0, (await _scenario.WithAsync(sp => sp.GetRequiredService<PendingAttentionService>().GetStateAsync(companyId, strangerId, default))).ActiveCount);
    }
}
