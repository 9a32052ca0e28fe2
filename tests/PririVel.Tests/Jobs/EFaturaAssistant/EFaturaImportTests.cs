using Microsoft.Extensions.DependencyInjection;
using PririVel.Application.EFatura;
using PririVel.Domain.EFatura;
using PririVel.Tests.App;
using PririVel.Tests.Database;

namespace PririVel.Tests.Jobs.EFaturaAssistant;

[Collection(DatabaseCollection.Name)]
public sealed class EFaturaImportTests(AppFixture app)
{
    [Fact]
    public async Task AnImportedCsvIsListedAndDetailedRowByRow()
    {
        var scenario = new Scenario(app);
        var (userId, _) = await scenario.NewUserAsync();
        var tenantId = await scenario.NewCompanyAsync(userId);
        var csv = Scenario.EFaturaCsv(
            ("501234567 - Fornecedor Um Lda", "FT A/1 / ABCD1234-1", "2026-01-15", 123.00m, 23.00m),
            ("", "FT A/2 / ABCD1234-2", "2026-01-16", 10m, 0m));

        var outcome = await scenario.ImportEFaturaAsync(tenantId, userId, csv);

        Assert.Equal(EFaturaImportOutcomeStatus.PartiallyImported, outcome.Status);
        Assert.Equal((2, 1, 1), (outcome.RowCount, outcome.AcceptedRowCount, outcome.RejectedRowCount));
        var page = await scenario.WithAsync(sp => sp.GetRequiredService<EFaturaQueryService>().ListEFaturaRecordsAsync(
            new EFaturaRecordListFilter { TenantId = tenantId, Periods = ["2026-01"] }, CancellationToken.None));
        var row = Assert.Single(page.Items, r => r.ParseStatus == EFaturaRowParseStatus.accepted);
        Assert.Equal(("501234567", "FT A/1", "ABCD1234-1", 123.00m), (row.IssuerNif, row.DocumentNumberNormalized, row.Atcud, row.TotalAmount));
        var detail = await scenario.WithAsync(sp => sp.GetRequiredService<EFaturaRecordDetailService>().GetAsync(tenantId, row.Id!.Value, CancellationToken.None));
        Assert.Equal(EFaturaRecordState.Pending, detail!.State);
        await using var source = await scenario.WithAsync(sp => sp.GetRequiredService<EFaturaQueryService>().OpenSourceFileAsync(tenantId, Guid.Parse(outcome.ImportId!), CancellationToken.None));
        Assert.Equal(csv.Length, source!.Length);

        var again = await scenario.ImportEFaturaAsync(tenantId, userId, csv, "de-novo.csv");
        Assert.Equal(EFaturaImportOutcomeStatus.DuplicateFile, again.Status);
    }
}
