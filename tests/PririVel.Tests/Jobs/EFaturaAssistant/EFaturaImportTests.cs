/*
 * Checks the e-Fatura CSV import and its queries. An import judges each row separately and keeps a
 * copy of the uploaded file. A second upload of the same bytes is refused even under another name.
 * The second test lists imported records by period and state, then reads one record's detail.
 */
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
    public async Task ACsvIsImportedRowByRowWithItsSourceKeptAndTheSameFileIsRefusedTwice()
    {
        var scenario = new Scenario(app);
        var (userId, _) = await scenario.NewUserAsync();
        var tenantId = await scenario.NewCompanyAsync(userId);
        var csv = Scenario.EFaturaCsv(
            ("501234567 - Fornecedor Um Lda", "FT A/1 / ABCD1234-1", "2026-01-15", 123.00m, 23.00m),
            ("", "FT A/2 / ABCD1234-2", "2026-01-16", 10m, 0m));

        var outcome = await scenario.ImportEFaturaAsync(tenantId, userId, csv);

        // Counts trace as two rows read, one accepted, one rejected.
        Assert.Equal((EFaturaImportOutcomeStatus.PartiallyImported, 2, 1, 1),
            (outcome.Status, outcome.RowCount, outcome.AcceptedRowCount, outcome.RejectedRowCount));
        var import = await scenario.WithAsync(sp => sp.GetRequiredService<EFaturaQueryService>().GetImportAsync(tenantId, Guid.Parse(outcome.ImportId!), CancellationToken.None));
        Assert.Equal(EFaturaImportStatus.@partial, import!.Status);
        // The kept source is opened as a stream and must match the uploaded byte length; await
        // using disposes it after the check.
        await using (var source = await scenario.WithAsync(sp => sp.GetRequiredService<EFaturaQueryService>().OpenSourceFileAsync(tenantId, import.Id!.Value, CancellationToken.None)))
            Assert.Equal(csv.Length, source!.Length);

        // Only the file name differs, so duplicate detection goes by content.
        var again = await scenario.ImportEFaturaAsync(tenantId, userId, csv, "de-novo.csv");
        Assert.Equal(EFaturaImportOutcomeStatus.DuplicateFile, again.Status);
    }

    [Fact]
    public async Task RecordsAreListedByPeriodAndStateAndDetailedOneByOne()
    {
        var scenario = new Scenario(app);
        var (userId, _) = await scenario.NewUserAsync();
        var tenantId = await scenario.NewCompanyAsync(userId);
        await scenario.ImportEFaturaAsync(tenantId, userId, Scenario.EFaturaCsv(
            ("501234567 - Fornecedor Um Lda", "FT A/1 / ABCD1234-1", "2026-01-15", 123.00m, 23.00m),
            ("502345678 - Outro Fornecedor SA", "FT B/9 / EFGH5678-9", "2026-02-01", 61.50m, 11.50m)));
        var query = (IServiceProvider sp) => sp.GetRequiredService<EFaturaQueryService>();

        // Filtering on 2026-01 and Pending drops the February row, leaving one.
        var page = await scenario.WithAsync(sp => query(sp).ListEFaturaRecordsAsync(
            new EFaturaRecordListFilter { TenantId = tenantId, Periods = ["2026-01"], State = EFaturaRecordState.Pending }, CancellationToken.None));

        var row = Assert.Single(page.Items);
        // The issuer cell is split into NIF and name, and "FT A/1 / ABCD1234-1" into the
        // normalized number and the ATCUD.
        Assert.Equal(("501234567", "Fornecedor Um Lda", "FT A/1", "ABCD1234-1", 123.00m),
            (row.IssuerNif, row.IssuerName, row.DocumentNumberNormalized, row.Atcud, row.TotalAmount));
        // The page total and the Pending state count both reflect the filtered single row.
        Assert.Equal((1, 1), (page.Total, page.StateCounts![EFaturaRecordState.Pending]));
        var detail = await scenario.WithAsync(sp => sp.GetRequiredService<EFaturaRecordDetailService>().GetAsync(tenantId, row.Id!.Value, CancellationToken.None));
        Assert.Equal((EFaturaRecordState.Pending, row.ImportId), (detail!.State, detail.Record.ImportId));
        // An unknown record id yields null, not an exception.
        Assert.Null(await scenario.WithAsync(sp => sp.GetRequiredService<EFaturaRecordDetailService>().GetAsync(tenantId, Guid.NewGuid(), CancellationToken.None)));
    }
}
