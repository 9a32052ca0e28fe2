/*
 * Uploads an invoice PDF with two lines and a plain letter to a free-plan company, lets the worker
 * process them, and then follows both documents. The invoice is persisted with its fields, lines
 * and metered extraction, and the letter fails. The letter is used to show reprocess rules:
 * refused at first, then allowed against a granted credit that the reprocess spends. The invoice
 * is reprocessed to show that its lines are replaced, and then a bank-movement line is saved to
 * show the allocation link. A local helper checks the lines and extraction counts at each stage.
 */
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
/// Uploads are processed by the start's worker: extracted through the extractor stand-in, metered, and
/// persisted with their fields and lines; a document that is no invoice fails, and is reprocessed only
/// behind the plan's reprocess limit.
/// (The Drive download and rename of a Drive document: DriveScanJobTests.)
/// </summary>
[Collection(DatabaseCollection.Name)]
public sealed class ProcessJobTests(AppFixture app)
{
    private static readonly CancellationToken Ct = CancellationToken.None;

    [Fact]
    public async Task AnInvoiceIsPersistedWithItsFieldsAndLinesAndAFailedLetterIsReprocessedOnlyWithACredit()
    {
        var scenario = new Scenario(app);
        var (userId, _) = await scenario.NewUserAsync();
        var tenantId = await scenario.NewCompanyAsync(userId);
        // The supplier NIF has spaces and a prefix, the date is written day first, and line
        // amounts use a decimal comma. The persisted fields below show how each of these is read.
        var invoice = await scenario.UploadAsync(tenantId, userId, Scenario.InvoicePdf("PT 501 234 567", "FT 2026/8", "15/01/2026", "246.00", "fatura",
            "Farinha T65; 2; 15,00; 30,00", "Fermento; 1; 216,00; 216,00"));
        var letter = await scenario.UploadAsync(tenantId, userId, Scenario.Pdf("Carta de apresentacao"), "carta.pdf");

        await scenario.ProcessPendingAsync(tenantId);
        var persisted = await scenario.DocumentAsync(tenantId, userId, invoice.DocumentId!);
        // The NIF is kept as written, while the date 15/01/2026 becomes 15 January 2026 and the
        // total becomes 246.00.
        Assert.Equal((InvoiceFileStatus.persisted, InvoiceDocType.fatura, "PT 501 234 567", "FT 2026/8", new DateTime(2026, 1, 15), 246.00m),
            (persisted.Status, persisted.DocType, persisted.SupplierNif, persisted.InvoiceNumber, persisted.IssueDate, persisted.TotalAmount));
        await AssertLinesAndUsageAsync(1);
        var failed = await scenario.DocumentAsync(tenantId, userId, letter.DocumentId!);
        Assert.Equal(InvoiceFileStatus.failed, failed.Status);
        Assert.StartsWith(DocumentFailureMessages.UnsupportedDocTypePrefix, failed.ErrorMessage);
        // Both uploads count toward the tenant's ingestion for the current UTC month, the failed
        // letter included.
        Assert.Equal(2, (await scenario.WithAsync(sp => sp.GetRequiredService<ITenantUsageRepository>().GetAsync(tenantId, $"{DateTime.UtcNow:yyyy-MM}", Ct))).IngestionCount);

        // The free plan has no free reprocess: refused until an administrator grants a credit.
        var letterId = Guid.Parse(letter.DocumentId!);
        Assert.Equal(DelegatedReprocessOutcome.LimitReached,
            await scenario.WithAsync(sp => sp.GetRequiredService<InvoiceReprocessPolicy>().TryReprocessFailedForTenantAsync(letterId, tenantId, Ct)));
        await scenario.WithAsync(async sp =>
        {
            // A free_grant package with one reprocess credit, valid 30 days, is created under a
            // unique key. It is then granted to the tenant as a manual grant with no user target.
            var package = await sp.GetRequiredService<ProcessingPackageCatalogService>().CreatePackageAsync(new ProcessingPackageDefinition
            {
                Key = "reprocess-" + Guid.NewGuid().ToString("N"), Name = "Reprocessamento", Type = ProcessingPackageType.free_grant,
                ReprocessCredits = 1, ValidityDays = 30, IsActive = true,
            }, Ct);
            return await sp.GetRequiredService<ProcessingCreditsService>().GrantFromPackageAsync(
                package, tenantId, null, ProcessingCreditTargetType.tenant, ProcessingCreditSource.manual_grant, null, null, Ct);
        });
        // With the credit in place, the decision changes from a refusal to
        // AllowedButConsumesQuota.
        Assert.Equal(ReprocessDecisionStatus.AllowedButConsumesQuota,
            (await scenario.WithAsync(sp => sp.GetRequiredService<InvoiceReprocessPolicy>().CanReprocessAsync(letterId, tenantId, userId, Ct))).Status);
        await scenario.WithAsync(async sp =>
        {
            await sp.GetRequiredService<InvoiceReprocessPolicy>().RegisterReprocessAsync(letterId, tenantId, userId, Ct);
            return 0;
        });
        // Registering the reprocess spends the single credit, leaving none. It also puts the
        // letter back to detected with ReprocessCount 1.
        Assert.Equal(0, (await scenario.WithAsync(sp => sp.GetRequiredService<ProcessingCreditsService>().GetAvailableBalanceAsync(tenantId, userId, Ct))).ReprocessAvailable);
        var again = await scenario.DocumentAsync(tenantId, userId, letter.DocumentId!);
        Assert.Equal((InvoiceFileStatus.detected, 1), (again.Status, again.ReprocessCount));
        await scenario.ProcessPendingAsync(tenantId);
        // Processed again, the letter fails as before, since its content has not changed.
        Assert.Equal(InvoiceFileStatus.failed, (await scenario.DocumentAsync(tenantId, userId, letter.DocumentId!)).Status);

        // Processed again, the invoice's lines take the place of its earlier ones; each extraction is metered.
        await scenario.WithAsync(async sp =>
        {
            // The invoice is reprocessed through the overload that takes only the document id.
            await sp.GetRequiredService<InvoiceReprocessPolicy>().RegisterReprocessAsync(Guid.Parse(invoice.DocumentId!), Ct);
            return 0;
        });
        await scenario.ProcessPendingAsync(tenantId);
        // Two extractions are now metered, yet the invoice still has exactly its two lines, so the
        // second pass replaced them rather than adding more.
        await AssertLinesAndUsageAsync(2);

        // A line read as a bank movement (date, amount and type) is saved with the allocation that
        // links the document to that line.
        await scenario.WithAsync(async sp =>
        {
            // SaveLinesAsync is keyed by the invoice's Drive file id. It leaves one debit line of
            // -246 dated 20 January 2026, which 597 confirms is now the only line.
            await sp.GetRequiredService<IInvoiceRepository>().SaveLinesAsync(tenantId, userId, persisted.DriveFileId,
                [new InvoiceLine { LineNo = 1, Description = "TRF MOAGEM", LineTotal = -246m, MovDate = new DateTime(2026, 1, 20), MovType = "debito" }], Ct);
            return 0;
        });
        var movement = Assert.Single(await scenario.WithAsync(sp => sp.GetRequiredService<IInvoiceLineRepository>().ListByInvoiceAsync(tenantId, userId, Guid.Parse(invoice.DocumentId!), Ct)));
        var listed = await scenario.WithAsync(sp => sp.GetRequiredService<IInvoiceManagementRepository>().ListPagedAsync(
            new InvoiceListFilter { TenantId = tenantId, UserId = userId, Statuses = [InvoiceFileStatus.persisted] }, Ct));
        // The persisted invoice's listing points MatchedMovementLineId at the movement line just
        // saved.
        Assert.Equal(movement.Id, Assert.Single(listed.Items).MatchedMovementLineId);

        // Checks that the invoice has exactly its two extracted lines. Usage for the document must
        // show the given number of calls, all successful, with input and output tokens above zero.
        async Task AssertLinesAndUsageAsync(int extractions)
        {
            var documentId = Guid.Parse(invoice.DocumentId!);
            var lines = await scenario.WithAsync(sp => sp.GetRequiredService<IInvoiceLineRepository>().ListByInvoiceAsync(tenantId, userId, documentId, Ct));
            Assert.Equal([("Farinha T65", 30m), ("Fermento", 216m)], lines.Select(l => (l.Description, l.LineTotal!.Value)));
            var usage = await scenario.WithAsync(sp => sp.GetRequiredService<IGeminiUsageRepository>().GetSummaryForDocumentAsync(documentId, Ct));
            Assert.Equal((extractions, extractions), (usage.Calls, usage.SuccessfulCalls));
            Assert.True(usage.InputTokens > 0 && usage.OutputTokens > 0);
        }
    }
}
