/*
 * Carries one month from a posted, reconciled payment through enrichment, the drift report and the
 * monthly summary job. A debit is posted to the ledger and reconciled against the first of two
 * invoices from one supplier; enrichment must then create an alias rule carrying that supplier's
 * number, and the drift report must count the one allocation. The summary is composed directly,
 * then requested as a job twice to show both requests share one job. The job is advanced by
 * running the worker's maintenance task: it stops at drive_pending while no Drive connection
 * exists and completes once one is made.
 */
using Microsoft.Extensions.DependencyInjection;
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Persistence;
using PririVel.Application.BankMovements;
using PririVel.Application.Google;
using PririVel.Domain.Reconciliation;
using PririVel.Tests.App;
using PririVel.Tests.Database;

namespace PririVel.Tests.Jobs.Bank;

/// <summary>
/// A reconciled payment enriches the counterparty with the supplier's NIF and shows in the
/// drift report; the month's summary is requested once, written by the start's worker and stored
/// in the company's Drive.
/// </summary>
[Collection(DatabaseCollection.Name)]
public sealed class MonthlySummaryTests(AppFixture app)
{
    private static readonly CancellationToken Ct = CancellationToken.None;

    [Fact]
    public async Task AReconciledMonthIsEnrichedReportedAndSummarisedIntoDrive()
    {
        var scenario = new Scenario(app);
        var (ownerId, _, tenantId, relationship) = await scenario.NewFirmWithClientAsync();
        // Both invoices carry this supplier number, and it is the number the alias rule must hold.
        var supplierNif = Scenario.NewCompanyNif();
        var invoiceId = await scenario.NewInvoiceAsync(tenantId, ownerId, relationship, "FT 2026/81", 123m, "2026-08-05", supplierNif);
        // This 50 invoice is never reconciled, so it must later show among the documents without a
        // movement.
        await scenario.NewInvoiceAsync(tenantId, ownerId, relationship, "FT 2026/82", 50m, "2026-08-12", supplierNif);
        // The account's external reference is passed as the account hint to the ingestion below.
        var account = await scenario.NewBankAccountAsync(tenantId, "iban:PT50003500001234567890800");
        var (importId, lines) = await scenario.IngestStatementAsync(tenantId, ownerId, account.ExternalRef,
            Scenario.Movement("2026-08-06", "TRF SEPA+ PARA ALFA FORNECIMENTOS LDA", -123m));
        var movementId = lines[0].Id!.Value;
        // The import is posted to the ledger before the reconciliation is saved, so enrichment and
        // the summary work on a posted movement.
        await scenario.WithAsync(sp => sp.GetRequiredService<IBankStatementFinancialPostingService>().PostImportAsync(
            new BankStatementFinancialPostingRequest { TenantId = tenantId, ImportId = importId }, Ct));
        await scenario.WithAsync(sp => sp.GetRequiredService<IInvoiceReconciliationCommandService>().SaveAsync(tenantId, ownerId, invoiceId, movementId, Ct));

        var enrichment = await scenario.WithAsync(sp => sp.GetRequiredService<IReconciliationEnrichmentService>().SyncForMovementAsync(tenantId, ownerId, movementId, Ct));
        Assert.Contains(enrichment.Decisions, d => d.Reason == "alias_nif_rule_created");
        var rules = await scenario.WithAsync(sp => sp.GetRequiredService<IBankMovementCounterpartyAliasRepository>().ListAsync(tenantId, false, Ct));
        Assert.Equal(supplierNif, Assert.Single(rules).SupplierNif);
        // A movement id that does not exist gives an empty list of decisions rather than an
        // exception.
        Assert.Empty((await scenario.WithAsync(sp => sp.GetRequiredService<IReconciliationEnrichmentService>().SyncForMovementAsync(tenantId, ownerId, Guid.NewGuid(), Ct))).Decisions);

        var drift = await scenario.WithAsync(sp => sp.GetRequiredService<IReconciliationDriftService>().BuildReportAsync(tenantId, Ct));
        // The single saved reconciliation counts once among active N2N allocations and once in
        // N2NWithoutLegacy.
        Assert.Equal((1, 1), (drift.Report!.N2NActiveAllocations, drift.Report.N2NWithoutLegacy));

        // The year and month are those of both invoices and the movement; the same request object
        // is used for composing and for both job requests.
        var request = new MonthlyReconciliationSummaryRequest { TenantId = tenantId, RequestedByUserId = ownerId, Year = 2026, Month = 8 };
        var summary = await scenario.WithAsync(sp => sp.GetRequiredService<IMonthlyReconciliationSummaryService>().ComposeAsync(request, Ct));
        // Allocated in full, but the document has no e-Fatura record yet.
        Assert.Equal(MonthlyReconciliationStatus.DocumentWithoutEFatura, Assert.Single(summary.Movements).Status);
        // Only the unreconciled second invoice lacks a movement.
        Assert.Equal("FT 2026/82", Assert.Single(summary.DocumentsWithoutMovement).InvoiceNumber);

        var job = await scenario.WithAsync(sp => sp.GetRequiredService<IMonthlyReconciliationSummaryService>().RequestAsync(request, Ct));
        // A second request for the same tenant and month returns the job already created instead
        // of a new one.
        Assert.Equal(job.Id, (await scenario.WithAsync(sp => sp.GetRequiredService<IMonthlyReconciliationSummaryService>().RequestAsync(request, Ct))).Id);
        // Without a Drive connection the summary is written but waits for Drive.
        MonthlyReconciliationJob? waiting = null;
        // Up to 40 rounds of the worker task, stopping at drive_pending or failed. On the first
        // pass waiting is null, so the pattern test is true and the loop runs. A job that ends
        // failed or never settles fails the assertion below.
        for (var i = 0; i < 40 && waiting?.Status is not (MonthlyReconciliationJobStatus.drive_pending or MonthlyReconciliationJobStatus.failed); i++)
        {
            await scenario.RunMaintenanceTaskAsync("monthly_reconciliation_summaries");
            waiting = await scenario.WithAsync(sp => sp.GetRequiredService<IMonthlyReconciliationSummaryRepository>().GetForRequesterAsync(job.Id, tenantId, ownerId, Ct));
        }
        Assert.Equal((MonthlyReconciliationJobStatus.drive_pending, "drive_unavailable"), (waiting!.Status, waiting.LastErrorCode));
        // The summary text is already written and stored while the job waits for Drive.
        Assert.StartsWith("RESUMO MENSAL DE CONCILIAÇÃO", waiting.FinalContent);

        await scenario.WithAsync(async sp =>
        {
            // A token is stored from an authorization code and Drive is connected for the owner;
            // the 0 returned from the lambda is not used.
            await sp.GetRequiredService<DriveOAuthService>().UpsertTokenFromCodeAsync(tenantId, ownerId, "stub-code", Ct);
            await sp.GetRequiredService<GoogleDriveService>().ConnectAsync(tenantId, ownerId, "PririVel", Ct);
            return 0;
        });
        MonthlyReconciliationJob? stored = null;
        for (var i = 0; i < 40 && stored?.Status is not (MonthlyReconciliationJobStatus.completed or MonthlyReconciliationJobStatus.failed); i++)
        {
            await scenario.RunMaintenanceTaskAsync("monthly_reconciliation_summaries");
            stored = await scenario.WithAsync(sp => sp.GetRequiredService<IMonthlyReconciliationSummaryRepository>().GetForRequesterAsync(job.Id, tenantId, ownerId, Ct));
        }
        // LastErrorCode is passed as the assertion message, so a failed job reports its code.
        Assert.True(stored!.Status == MonthlyReconciliationJobStatus.completed, stored.LastErrorCode);
        // Uploading to Drive does not change the stored text written during the drive_pending
        // stage.
        Assert.Equal(waiting.FinalContent, stored.FinalContent);
        // Exactly one file under the stub data folder's drive directory has the summary's text, so
        // it was uploaded once and unaltered.
        var file = Directory.EnumerateFiles(Path.Combine(app.StubDataFolder, "drive"), "*", SearchOption.AllDirectories)
            .Select(File.ReadAllText).Where(text => text == stored.FinalContent);
        Assert.Single(file);
        // A month of 13 is refused with an InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => scenario.WithAsync(sp => sp.GetRequiredService<IMonthlyReconciliationSummaryService>().RequestAsync(
            new MonthlyReconciliationSummaryRequest { TenantId = tenantId, RequestedByUserId = ownerId, Year = 2026, Month = 13 }, Ct)));
    }
}
