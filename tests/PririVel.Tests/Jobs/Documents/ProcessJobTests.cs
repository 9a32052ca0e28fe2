using Microsoft.Extensions.DependencyInjection;
using PririVel.Abstractions.Persistence;
using PririVel.Application.Billing;
using PririVel.Application.Invoices;
using PririVel.Domain.Billing;
using PririVel.Domain.Invoices;
using PririVel.Tests.App;
using PririVel.Tests.Database;

namespace PririVel.Tests.Jobs.Documents;

/// <summary>
/// Uploads are extracted through the extractor stand-in and persisted with their fields; a
/// document that is no invoice fails, and is reprocessed only behind the plan's reprocess limit.
/// (The Drive download and rename of a Drive document: DriveScanJobTests.)
/// </summary>
[Collection(DatabaseCollection.Name)]
public sealed class ProcessJobTests(AppFixture app)
{
    private static readonly CancellationToken Ct = CancellationToken.None;

    [Fact]
    public async Task AnInvoiceIsPersistedWithItsFieldsAndAFailedLetterIsReprocessedOnlyWithACredit()
    {
        var scenario = new Scenario(app);
        var (userId, _) = await scenario.NewUserAsync();
        var tenantId = await scenario.NewCompanyAsync(userId);
        var invoice = await scenario.UploadAsync(tenantId, userId, Scenario.InvoicePdf("PT 501 234 567", "FT 2026/8", "15/01/2026", "246.00"));
        var letter = await scenario.UploadAsync(tenantId, userId, Scenario.Pdf("Carta de apresentacao"), "carta.pdf");

        Assert.Equal(2, (await scenario.ProcessPendingAsync(tenantId)).Count);
        Assert.Empty(await scenario.ProcessPendingAsync(tenantId));
        var persisted = await scenario.DocumentAsync(tenantId, userId, invoice.DocumentId!);
        Assert.Equal((InvoiceFileStatus.persisted, InvoiceDocType.fatura, "PT 501 234 567", "FT 2026/8", new DateTime(2026, 1, 15), 246.00m),
            (persisted.Status, persisted.DocType, persisted.SupplierNif, persisted.InvoiceNumber, persisted.IssueDate, persisted.TotalAmount));
        var failed = await scenario.DocumentAsync(tenantId, userId, letter.DocumentId!);
        Assert.Equal(InvoiceFileStatus.failed, failed.Status);
        Assert.StartsWith(DocumentFailureMessages.UnsupportedDocTypePrefix, failed.ErrorMessage);
        Assert.Equal(2, (await scenario.WithAsync(sp => sp.GetRequiredService<ITenantUsageRepository>().GetAsync(tenantId, $"{DateTime.UtcNow:yyyy-MM}", Ct))).IngestionCount);

        // The free plan has no free reprocess: refused until an administrator grants a credit.
        var letterId = Guid.Parse(letter.DocumentId!);
        Assert.Equal(DelegatedReprocessOutcome.LimitReached,
            await scenario.WithAsync(sp => sp.GetRequiredService<InvoiceReprocessPolicy>().TryReprocessFailedForTenantAsync(letterId, tenantId, Ct)));
        await scenario.WithAsync(async sp =>
        {
            var package = await sp.GetRequiredService<ProcessingPackageCatalogService>().CreatePackageAsync(new ProcessingPackageDefinition
            {
                Key = "reprocess-" + Guid.NewGuid().ToString("N"), Name = "Reprocessamento", Type = ProcessingPackageType.free_grant,
                ReprocessCredits = 1, ValidityDays = 30, IsActive = true,
            }, Ct);
            return await sp.GetRequiredService<ProcessingCreditsService>().GrantFromPackageAsync(
                package, tenantId, null, ProcessingCreditTargetType.tenant, ProcessingCreditSource.manual_grant, null, null, Ct);
        });
        Assert.Equal(ReprocessDecisionStatus.AllowedButConsumesQuota,
            (await scenario.WithAsync(sp => sp.GetRequiredService<InvoiceReprocessPolicy>().CanReprocessAsync(letterId, tenantId, userId, Ct))).Status);
        await scenario.WithAsync(async sp =>
        {
            await sp.GetRequiredService<InvoiceReprocessPolicy>().RegisterReprocessAsync(letterId, tenantId, userId, Ct);
            return 0;
        });
        Assert.Equal(0, (await scenario.WithAsync(sp => sp.GetRequiredService<ProcessingCreditsService>().GetAvailableBalanceAsync(tenantId, userId, Ct))).ReprocessAvailable);
        var again = await scenario.DocumentAsync(tenantId, userId, letter.DocumentId!);
        Assert.Equal((InvoiceFileStatus.detected, 1), (again.Status, again.ReprocessCount));
        Assert.Equal(InvoiceFileStatus.failed, Assert.Single(await scenario.ProcessPendingAsync(tenantId)).Status);
    }
}
