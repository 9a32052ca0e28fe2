/*
 * Checks how an e-Fatura row is linked to a persisted invoice and how the reconciliation chain
 * shows that link. A supplier invoice is stored with a total of 99.00, and an e-Fatura row for the
 * same supplier, number and date carries 100.00. Matching the import links them automatically and
 * updates the document, and the chain shows one partial link from either side. The automatic match
 * is then removed, and the same document is suggested as the best candidate and confirmed by hand.
 */
using Microsoft.Extensions.DependencyInjection;
using PririVel.Abstractions.Persistence;
using PririVel.Application.EFatura;
using PririVel.Domain.EFatura;
using PririVel.Tests.App;
using PririVel.Tests.Database;

namespace PririVel.Tests.Jobs.EFaturaAssistant;

[Collection(DatabaseCollection.Name)]
public sealed class EFaturaMatchingTests(AppFixture app)
{
    [Fact]
    public async Task ARecordIsMatchedToItsInvoiceAutomaticallyOrByHandAndTheChainShowsTheLink()
    {
        var scenario = new Scenario(app);
        var (userId, _) = await scenario.NewUserAsync();
        var tenantId = await scenario.NewCompanyAsync(userId);
        var supplier = Scenario.NewCompanyNif();
        // The stored invoice's total is one unit below the e-Fatura row's, so the automatic match
        // must tolerate that difference.
        var documentId = await scenario.NewPersistedInvoiceAsync(tenantId, userId, supplier, "FT A/7", "2026-02-03", 99.00m);
        var import = await scenario.ImportEFaturaAsync(tenantId, userId, Scenario.EFaturaCsv(
            ($"{supplier} - Fornecedor Lda", "FT A/7 / JJ12AB34-7", "2026-02-03", 100.00m, 18.70m)));
        var matching = (IServiceProvider sp) => sp.GetRequiredService<EFaturaDocumentMatchingService>();
        var query = (IServiceProvider sp) => sp.GetRequiredService<EFaturaQueryService>();

        var outcome = await scenario.WithAsync(sp => matching(sp).MatchImportAsync(tenantId, Guid.Parse(import.ImportId!), CancellationToken.None));

        // One row is evaluated and matched automatically.
        Assert.Equal((EFaturaMatchImportOutcomeStatus.Completed, 1, 1), (outcome.Status, outcome.RowsEvaluated, outcome.AutoMatchedCount));
        var document = await scenario.WithAsync(sp => sp.GetRequiredService<IInvoiceManagementRepository>().GetByIdForTenantAsync(documentId, tenantId, CancellationToken.None));
        // The match copies the row's data onto the document: 99.00 becomes 100.00 and the ATCUD is
        // filled in.
        Assert.Equal((100.00m, "JJ12AB34-7"), (document!.TotalAmount, document.Atcud));
        // Read from the e-Fatura side or from the document side, the chain holds the same single
        // link, counted as partial.
        foreach (var anchor in new[] { EFaturaReconciliationChainAnchor.efatura, EFaturaReconciliationChainAnchor.document })
        {
            var chain = await scenario.WithAsync(sp => query(sp).ListReconciliationChainAsync(
                new EFaturaReconciliationChainFilter { TenantId = tenantId, Anchor = anchor, Periods = ["2026-02"] }, CancellationToken.None));
            Assert.Equal((documentId, 1), (Assert.Single(chain.Items).DocumentFileId, chain.PartialCount));
        }
        // No bank movement exists in this tenant, so the chain anchored on movements is empty.
        var movements = await scenario.WithAsync(sp => query(sp).ListReconciliationChainAsync(
            new EFaturaReconciliationChainFilter { TenantId = tenantId, Anchor = EFaturaReconciliationChainAnchor.movement }, CancellationToken.None));
        Assert.Equal(0, movements.Total);
        // The period summary agrees with the lists: one chain, and it is partial.
        var summary = await scenario.WithAsync(sp => query(sp).GetReconciliationChainSummaryAsync(tenantId, ["2026-02"], CancellationToken.None));
        Assert.Equal((1, 1), (summary.Total, summary.PartialCount));

        var rowId = (await scenario.WithAsync(sp => query(sp).ListEFaturaRecordsAsync(new EFaturaRecordListFilter { TenantId = tenantId }, CancellationToken.None))).Items.Single().Id!.Value;
        // Removing the automatic match returns true, which frees the row for a manual match.
        Assert.True(await scenario.WithAsync(sp => matching(sp).RemoveMatchAsync(tenantId, rowId, userId, CancellationToken.None)));
        // Candidates come ordered, so the first entry must be the same document, flagged as best.
        var best = (await scenario.WithAsync(sp => matching(sp).SuggestCandidatesAsync(tenantId, rowId, CancellationToken.None)))[0];
        Assert.Equal((documentId, true), (best.DocumentFileId, best.IsBestCandidate));
        // Confirming with an id that matches no document returns false and leaves the row
        // unmatched.
        Assert.False(await scenario.WithAsync(sp => matching(sp).ConfirmManualMatchAsync(tenantId, rowId, Guid.NewGuid(), userId, CancellationToken.None)));
        Assert.True(await scenario.WithAsync(sp => matching(sp).ConfirmManualMatchAsync(tenantId, rowId, documentId, userId, CancellationToken.None)));
        var detail = await scenario.WithAsync(sp => sp.GetRequiredService<EFaturaRecordDetailService>().GetAsync(tenantId, rowId, CancellationToken.None));
        // After the manual confirmation the row is Matched, with manual origin, and its detail
        // points at the document.
        Assert.Equal((EFaturaRecordState.Matched, EFaturaDocumentMatchOrigin.manual, documentId), (detail!.State, detail.Match!.MatchOrigin, detail.Document!.Id));
    }
}
