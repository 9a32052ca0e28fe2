using Microsoft.Extensions.DependencyInjection;
using PririVel.Abstractions.Persistence;
using PririVel.Application.BankMovements;
using PririVel.Domain.BankMovements;
using PririVel.Tests.App;
using PririVel.Tests.Database;

namespace PririVel.Tests.Jobs.Bank;

/// <summary>Job 31: a statement uploaded through the intake is extracted, metered and ingested by the start's upload task.</summary>
[Collection(DatabaseCollection.Name)]
public sealed class StatementUploadTests(AppFixture app)
{
    private static readonly CancellationToken Ct = CancellationToken.None;

    [Fact]
    public async Task AnUploadedStatementBecomesAnImportOfSignedLinesMeteredToTheFirm()
    {
        var scenario = new Scenario(app);
        var (ownerId, firmTenantId, clientTenantId, _) = await scenario.NewFirmWithClientAsync();
        var pdf = Scenario.Pdf("Extrato Janeiro", "2026-01-05;COMPRA CONTINENTE LISBOA;-12,50;987,50", "2026-01-06;TRF RECEBIDA CLIENTE X;250,00;1237,50");

        var upload = await scenario.UploadStatementAsync(clientTenantId, ownerId, pdf);
        Assert.True(upload.Status == BankStatementUploadIntakeStatus.Accepted, upload.RejectionReason);
        Assert.Equal(BankStatementUploadIntakeStatus.RejectedDuplicateContent, (await scenario.UploadStatementAsync(clientTenantId, ownerId, pdf)).Status);
        Assert.Equal(BankStatementUploadIntakeStatus.RejectedEmptyFile, (await scenario.UploadStatementAsync(clientTenantId, ownerId, [])).Status);
        var notAStatement = await scenario.UploadStatementAsync(clientTenantId, ownerId, Scenario.Pdf("Fatura FT 1/2026", "Total: 12,30"));

        var uploadId = Guid.Parse(upload.UploadId!);
        var stored = await scenario.ProcessUploadAsync(clientTenantId, uploadId);
        Assert.Equal(BankStatementUploadStatus.discarded, (await scenario.ProcessUploadAsync(clientTenantId, Guid.Parse(notAStatement.UploadId!))).Status);
        Assert.Equal(BankStatementUploadStatus.completed, stored.Status);
        var lines = await scenario.WithAsync(sp => sp.GetRequiredService<IBankStatementImportRepository>()
            .ListLinesByImportAsync(clientTenantId, stored.ImportId!.Value, 1, 50, null, null, Ct));
        Assert.Equal([-12.50m, 250.00m], lines.OrderBy(l => l.LineNo).Select(l => l.Amount!.Value));
        Assert.All(lines, l => Assert.Equal(BankStatementLineStatus.processed, l.Status));

        var metered = await scenario.WithAsync(sp => sp.GetRequiredService<IBankStatementMeterRepository>().GetAttributionAsync(clientTenantId, uploadId, Ct));
        Assert.Equal((firmTenantId, 2), (metered!.FirmTenantId, metered.MeteredLines));
    }
}
