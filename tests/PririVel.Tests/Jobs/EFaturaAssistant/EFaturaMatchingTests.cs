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
    public async Task AnImportIsMatchedToItsInvoiceWhoseFiscalFieldsTakeTheRegistryValues()
    {
        var scenario = new Scenario(app);
        var (userId, _) = await scenario.NewUserAsync();
        var tenantId = await scenario.NewCompanyAsync(userId);
        var supplier = Scenario.NewCompanyNif();
        var documentId = await scenario.NewPersistedInvoiceAsync(tenantId, userId, supplier, "FT A/7", "2026-02-03", 99.00m);
        var import = await scenario.ImportEFaturaAsync(tenantId, userId, Scenario.EFaturaCsv(
            ($"{supplier} - Fornecedor Lda", "FT A/7 / JJ12AB34-7", "2026-02-03", 100.00m, 18.70m)));

        var outcome = await scenario.WithAsync(sp => sp.GetRequiredService<EFaturaDocumentMatchingService>()
            .MatchImportAsync(tenantId, Guid.Parse(import.ImportId!), CancellationToken.None));

        Assert.Equal((EFaturaMatchImportOutcomeStatus.Completed, 1, 1), (outcome.Status, outcome.RowsEvaluated, outcome.AutoMatchedCount));
        var document = await scenario.WithAsync(sp => sp.GetRequiredService<IInvoiceManagementRepository>().GetByIdForTenantAsync(documentId, tenantId, CancellationToken.None));
        Assert.Equal((100.00m, "JJ12AB34-7"), (document!.TotalAmount, document.Atcud));
        var chain = await scenario.WithAsync(sp => sp.GetRequiredService<EFaturaQueryService>().ListReconciliationChainAsync(
            new EFaturaReconciliationChainFilter { TenantId = tenantId, Anchor = EFaturaReconciliationChainAnchor.efatura, Periods = ["2026-02"] }, CancellationToken.None));
        Assert.Equal((documentId, 1), (Assert.Single(chain.Items).DocumentFileId, chain.PartialCount));
        var summary = await scenario.WithAsync(sp => sp.GetRequiredService<EFaturaQueryService>().GetReconciliationChainSummaryAsync(tenantId, ["2026-02"], CancellationToken.None));
        Assert.Equal((1, 1), (summary.Total, summary.PartialCount));
    }
}
