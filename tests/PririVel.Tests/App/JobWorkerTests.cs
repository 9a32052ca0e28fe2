/*
 * Drives a document export from request to download. A firm with a managed client uploads two PDFs
 * and requests an export of both. The test then polls the status until the worker marks it ready
 * or failed, and checks that the zip holds one entry per document. Every service call goes through
 * Scenario in its own scope, so the status can only change through work done outside the test's
 * calls.
 */
using System.IO.Compression;
using Microsoft.Extensions.DependencyInjection;
using PririVel.Application.Exports;
using PririVel.Domain.Exports;
using PririVel.Application.Invoices;
using PririVel.Tests.Database;

namespace PririVel.Tests.App;

[Collection(DatabaseCollection.Name)]
public sealed class JobWorkerTests(AppFixture app)
{
    [Fact]
    public async Task ADocumentExportIsRunByTheWorkerIntoAZipOfTheRequestedDocuments()
    {
        var scenario = new Scenario(app);
        var (ownerId, _, clientTenantId, relationship) = await scenario.NewFirmWithClientAsync();
        var first = await scenario.UploadAsync(clientTenantId, ownerId, Scenario.Pdf("Fatura FT 1/2026"), "a.pdf", relationship);
        var second = await scenario.UploadAsync(clientTenantId, ownerId, Scenario.Pdf("Fatura FT 2/2026"), "b.pdf", relationship);
        // The rejection reason is the assertion message, so a refused upload explains why it
        // failed.
        Assert.True(first.Status == InvoiceUploadIngestionStatus.Accepted, first.RejectionReason);
        Assert.Equal(InvoiceUploadIngestionStatus.Accepted, second.Status);

        var request = await scenario.WithAsync(sp => sp.GetRequiredService<DocumentExportService>().RequestAsync(
            new RequestDocumentExportCommand(ownerId, clientTenantId, [Guid.Parse(first.DocumentId!), Guid.Parse(second.DocumentId!)]),
            CancellationToken.None));
        Assert.Equal(DocumentExportRequestStatus.Created, request.Status);

        DocumentExportStatusView? status = null;
        // Polls at most 60 times at 500 ms, about 30 seconds. The loop also stops on "failed", so
        // a failing export ends early and the assertion below reports the status it saw.
        for (var i = 0; i < 60 && status?.Status is not ("ready" or "failed"); i++)
        {
            await Task.Delay(500);
            status = await scenario.WithAsync(sp => sp.GetRequiredService<DocumentExportService>()
                .GetStatusAsync(ownerId, clientTenantId, request.ExportId!.Value, CancellationToken.None));
        }
        Assert.Equal("ready", status?.Status);

        var download = await scenario.WithAsync(sp => sp.GetRequiredService<DocumentExportService>()
            .OpenDownloadAsync(ownerId, clientTenantId, request.ExportId!.Value, CancellationToken.None));
        Assert.Equal(DocumentExportDownloadStatus.Ok, download.Status);
        // The download content is read as a zip stream, and its two entries match the two document
        // ids in the request.
        using var zip = new ZipArchive(download.Content!);
        Assert.Equal(2, zip.Entries.Count);
    }
}
