using Microsoft.Extensions.DependencyInjection;
using PririVel.Abstractions.Persistence;
using PririVel.Application.Invoices;
using PririVel.Tests.App;
using PririVel.Tests.Database;

namespace PririVel.Tests.Jobs.Documents;

/// <summary>
/// An upload is checked by its signature, stored, charged to the client's allowance and
/// refused when its content was sent before; the duplicate review groups persisted look-alikes.
/// </summary>
[Collection(DatabaseCollection.Name)]
public sealed class UploadJobTests(AppFixture app)
{
    [Fact]
    public async Task AnUploadIsStoredAndChargedOnceAndTheReviewGroupsLookAlikes()
    {
        var scenario = new Scenario(app);
        var (ownerId, _, clientTenantId, relationship) = await scenario.NewFirmWithClientAsync();
        var invoice = Scenario.InvoicePdf("501234567", "FT 2026/31", "2026-01-20", "50.00");

        var upload = await scenario.UploadAsync(clientTenantId, ownerId, invoice, "../fatura.pdf", relationship);
        Assert.True(upload.Status == InvoiceUploadIngestionStatus.Accepted, upload.RejectionReason);
        var stored = await scenario.DocumentAsync(clientTenantId, ownerId, upload.DocumentId!);
        Assert.Equal("fatura.pdf", stored.OriginalFileName);
        Assert.Equal(invoice, await File.ReadAllBytesAsync(Path.Combine(app.FilesRoot, stored.FileLocalPath!)));
        Assert.Equal(InvoiceUploadIngestionStatus.RejectedDuplicateContent,
            (await scenario.UploadAsync(clientTenantId, ownerId, invoice, "again.pdf", relationship)).Status);
        Assert.Equal(InvoiceUploadIngestionStatus.RejectedEmptyFile, (await scenario.UploadAsync(clientTenantId, ownerId, [], "empty.pdf", relationship)).Status);
        Assert.Equal(InvoiceUploadIngestionStatus.RejectedInvalidFormat,
            (await scenario.UploadAsync(clientTenantId, ownerId, "fornecedor_nif: 501234567"u8.ToArray(), "text.pdf", relationship)).Status);
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(Path.Combine(app.FilesRoot, stored.FileLocalPath!))!));
        var allowance = await scenario.WithAsync(sp => sp.GetRequiredService<IAccountingProcessingReadRepository>()
            .GetAllowanceAsync(relationship.Id, $"{DateTime.UtcNow:yyyy-MM}", CancellationToken.None));
        Assert.Equal(1, allowance.ConsumedIngestionCredits);

        // A receipt of the same supplier, day and total but with no number is persisted beside the
        // invoice, and the review shows the two as one group.
        var receipt = await scenario.UploadAsync(clientTenantId, ownerId,
            Scenario.InvoicePdf("501234567", null, "2026-01-20", "50.00", "recibo"), "recibo.pdf", relationship);
        await scenario.ProcessPendingAsync(clientTenantId);
        var group = Assert.Single(await scenario.WithAsync(sp => sp.GetRequiredService<InvoiceDuplicateDetectionService>()
            .ListGroupsAsync(clientTenantId, ownerId, CancellationToken.None)));
        Assert.Equal(new[] { upload.DocumentId, receipt.DocumentId }.Order(), group.Candidates.Select(c => c.Id.ToString()).Order());
    }
}
