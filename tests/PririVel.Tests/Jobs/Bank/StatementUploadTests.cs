/*
 * Follows a statement upload from intake to import. A PDF whose lines are semicolon-separated
 * movements is accepted once, while the same bytes again and an empty file are rejected at intake.
 * The worker's upload task then turns the accepted file into an import of signed lines and
 * discards a PDF with no movement lines. The lines are metered to the firm that sponsors the
 * client, and a company no firm sponsors is held to its own plan's limit. A second test gives the
 * client a firm plan of one monthly bank line, so a two-line statement fails at settlement and
 * stays failed.
 */
using Microsoft.Extensions.DependencyInjection;
using PririVel.Abstractions.Persistence;
using PririVel.Application.BankMovements;
using PririVel.Application.Billing;
using PririVel.Domain.Billing;
using PririVel.Domain.BankMovements;
using PririVel.Tests.App;
using PririVel.Tests.Database;

namespace PririVel.Tests.Jobs.Bank;

/// <summary>A statement uploaded through the intake is extracted, metered and ingested by the start's upload task.</summary>
[Collection(DatabaseCollection.Name)]
public sealed class StatementUploadTests(AppFixture app)
{
    private static readonly CancellationToken Ct = CancellationToken.None;

    [Fact]
    public async Task AnUploadedStatementBecomesAnImportOfSignedLinesMeteredToTheFirm()
    {
        var scenario = new Scenario(app);
        var (ownerId, firmTenantId, clientTenantId, _) = await scenario.NewFirmWithClientAsync();
        // Amounts use a decimal comma; -12,50 is expected back as the debit -12.50 and 250,00 as a
        // credit.
        var pdf = Scenario.Pdf("Extrato Janeiro", "2026-01-05;COMPRA CONTINENTE LISBOA;-12,50;987,50", "2026-01-06;TRF RECEBIDA CLIENTE X;250,00;1237,50");

        var upload = await scenario.UploadStatementAsync(clientTenantId, ownerId, pdf);
        Assert.True(upload.Status == BankStatementUploadIntakeStatus.Accepted, upload.RejectionReason);
        // The same bytes uploaded again to the same tenant are rejected as duplicate content.
        Assert.Equal(BankStatementUploadIntakeStatus.RejectedDuplicateContent, (await scenario.UploadStatementAsync(clientTenantId, ownerId, pdf)).Status);
        Assert.Equal(BankStatementUploadIntakeStatus.RejectedEmptyFile, (await scenario.UploadStatementAsync(clientTenantId, ownerId, [])).Status);
        // A PDF with no movement lines; the worker discards it below.
        var notAStatement = await scenario.UploadStatementAsync(clientTenantId, ownerId, Scenario.Pdf("Fatura FT 1/2026", "Total: 12,30"));

        var uploadId = Guid.Parse(upload.UploadId!);
        var stored = await scenario.ProcessUploadAsync(clientTenantId, uploadId);
        Assert.Equal(BankStatementUploadStatus.discarded, (await scenario.ProcessUploadAsync(clientTenantId, Guid.Parse(notAStatement.UploadId!))).Status);
        Assert.Equal(BankStatementUploadStatus.completed, stored.Status);
        var lines = await scenario.WithAsync(sp => sp.GetRequiredService<IBankStatementImportRepository>()
            .ListLinesByImportAsync(clientTenantId, stored.ImportId!.Value, 1, 50, null, null, Ct));
        // Amounts come back signed and in line order, matching the rows of the PDF.
        Assert.Equal([-12.50m, 250.00m], lines.OrderBy(l => l.LineNo).Select(l => l.Amount!.Value));
        Assert.All(lines, l => Assert.Equal(BankStatementLineStatus.processed, l.Status));

        var metered = await scenario.WithAsync(sp => sp.GetRequiredService<IBankStatementMeterRepository>().GetAttributionAsync(clientTenantId, uploadId, Ct));
        // Both lines are metered to the firm that serves the client tenant, not to the client
        // itself.
        Assert.Equal((firmTenantId, 2), (metered!.FirmTenantId, metered.MeteredLines));

        // A company that no firm sponsors falls to its own plan's daily limit (one statement a day).
        var (loneOwner, _) = await scenario.NewUserAsync();
        var loneTenant = await scenario.NewCompanyAsync(loneOwner);
        // The same bytes that were rejected as a duplicate in the client tenant are accepted in
        // this other tenant.
        Assert.Equal(BankStatementUploadIntakeStatus.Accepted, (await scenario.UploadStatementAsync(loneTenant, loneOwner, pdf)).Status);
        var another = await scenario.UploadStatementAsync(loneTenant, loneOwner, Scenario.Pdf("2026-01-09;COMPRA C;-3,00;5,00"));
        Assert.Equal(BankStatementUploadIntakeStatus.RejectedQuotaExceeded, another.Status);
    }

    [Fact]
    public async Task AStatementBeyondTheClientsMonthlyLinesIsRefusedAtSettlementForGood()
    {
        var scenario = new Scenario(app);
        var (ownerId, firmTenantId, clientTenantId, relationship) = await scenario.NewFirmWithClientAsync();
        await scenario.WithAsync(async sp =>
        {
            var plans = sp.GetRequiredService<AccountingClientPlanService>();
            var plan = await plans.CreateAsync(ownerId, firmTenantId,
                new AccountingClientPlanTerms("Uma linha", "Extratos curtos", 50, null, "EUR") { MonthlyBankLines = 1 }, Ct);
            await plans.AssignAsync(ownerId, firmTenantId, relationship.Id, plan.Id, Ct);
            return 0;
        });

        var upload = await scenario.UploadStatementAsync(clientTenantId, ownerId,
            Scenario.Pdf("2026-01-07;COMPRA A;-1,00;10,00", "2026-01-08;COMPRA B;-2,00;8,00"));
        var uploadId = Guid.Parse(upload.UploadId!);
        var failed = await scenario.ProcessUploadAsync(clientTenantId, uploadId);
        // The upload fails with the client-quota code as its error message rather than being
        // ingested.
        Assert.Equal((BankStatementUploadStatus.failed, BankStatementMeterCodes.ClientQuota), (failed.Status, failed.ErrorMessage));

        await scenario.RunMaintenanceTaskAsync("bank_statement_uploads");
        // A further run of the upload task leaves the attempt count unchanged, so the failed
        // upload is not retried.
        Assert.Equal(failed.AttemptCount, (await scenario.UploadAsync(clientTenantId, uploadId)).AttemptCount);
    }
}
