/*
 * Runs against the shared database fixture. Each test creates a fresh user and company through
 * Scenario, ingests statements, and reads the results back through repositories resolved from a
 * service provider. The checks cover the monthly movement list, the period summary, and the
 * pending list of alias proposals.
 */
using Microsoft.Extensions.DependencyInjection;
using PririVel.Abstractions.Persistence;
using PririVel.Application.BankMovements;
using PririVel.Domain.Invoices;
using PririVel.Tests.App;
using PririVel.Tests.Database;

namespace PririVel.Tests.Jobs.Bank;

/// <summary>Statements of the bank repositories that no job reaches: the movement list and period summary, and the review of an alias proposal.</summary>
[Collection(DatabaseCollection.Name)]
public sealed class BankReadModelTests(AppFixture app)
{
    private static readonly CancellationToken Ct = CancellationToken.None;

    [Fact]
    public async Task TheMonthsMovementsLeaveTheFlaggedCopyOut()
    {
        var scenario = new Scenario(app);
        var (ownerId, _) = await scenario.NewUserAsync();
        var tenantId = await scenario.NewCompanyAsync(ownerId);
        await scenario.IngestStatementAsync(tenantId, ownerId, "iban:PT50003500001234567890900",
            Scenario.Movement("2026-09-01", "TRF RECEBIDA ALFA", 200m), Scenario.Movement("2026-09-02", "PAGAMENTO EDP", -50m));
        // Ingesting the EDP payment again on the same account creates the copy that the list and
        // the summary must leave out.
        await scenario.IngestStatementAsync(tenantId, ownerId, "iban:PT50003500001234567890900", Scenario.Movement("2026-09-02", "PAGAMENTO EDP", -50m));

        // Only the two distinct amounts come back for September 2026, so the repeated -50 is not
        // listed twice.
        var page = await scenario.WithAsync(sp => sp.GetRequiredService<IBankMovementRepository>().ListPagedAsync(
            new BankMovementListFilter { TenantId = tenantId, UserId = ownerId, Year = 2026, Month = 9 }, Ct));
        Assert.Equal([-50m, 200m], page.Items.Select(i => i.Amount!.Value).Order());
        // Revenue and expense are reported as absolute values and the balance is their difference:
        // 200 − 50 = 150, which also shows the copy was not counted.
        var summary = await scenario.WithAsync(sp => sp.GetRequiredService<IBankMovementRepository>().GetPeriodSummaryAsync(tenantId, ownerId, 2026, 9, Ct));
        Assert.Equal((200m, 50m, 150m), (summary.RevenueAbs, summary.ExpenseAbs, summary.Balance));
    }

    [Fact]
    public async Task AReviewedProposalLeavesThePendingList()
    {
        var scenario = new Scenario(app);
        var (ownerId, _) = await scenario.NewUserAsync();
        var tenantId = await scenario.NewCompanyAsync(ownerId);
        var (importId, _) = await scenario.IngestStatementAsync(tenantId, ownerId, null, Scenario.Movement("2026-09-03", "TRF SEPA+ DE BETA LDA", 10m));
        var proposals = new List<Guid>();
        // The two proposals differ only in name and canonical counterparty, so each is created
        // with its own id.
        foreach (var name in new[] { "beta lda", "gama lda" })
            proposals.Add((await scenario.WithAsync(sp => sp.GetRequiredService<IBankMovementCounterpartyAliasProposalService>().TryProposeAsync(
                new BankMovementCounterpartyAliasProposalDraft { TenantId = tenantId, SourceImportId = importId, SourceLineNo = 1, Pattern = name.ToUpperInvariant(), CanonicalCounterparty = name }, Ct))).Id!.Value);

        // The updated proposal comes back with the new status and the reviewing user.
        var reviewed = await scenario.WithAsync(sp => sp.GetRequiredService<IBankMovementCounterpartyAliasProposalRepository>().MarkReviewedAsync(
            proposals[0], tenantId, "approved", ownerId, "Confirmado no extrato.", null, Ct));
        Assert.Equal(("approved", ownerId), (reviewed!.ReviewStatus, reviewed.ReviewedByUserId));
        // Only the second proposal, which was never reviewed, is still listed as pending.
        var pending = await scenario.WithAsync(sp => sp.GetRequiredService<IBankMovementCounterpartyAliasProposalRepository>().ListAsync(tenantId, "pending", Ct));
        Assert.Equal(proposals[1], Assert.Single(pending).Id);
    }
}
