/*
 * Sets up a firm with a client holding two processed invoices, plus an unrelated user, and drives
 * DocumentExportService. Bad or unauthorised selections are refused first. A new-documents export
 * then runs through the queue to a zip with both files, after which the same request finds nothing
 * left. States, summary and history are read back. Last, the export's expiry is moved into the
 * past so maintenance removes its files.
 */
using System.IO.Compression;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using PririVel.Application.Exports;
using PririVel.Domain.Exports;
using PririVel.Tests.App;
using PririVel.Tests.Database;

namespace PririVel.Tests.Jobs.Documents;

/// <summary>
/// The firm's new documents are exported once through the queue; a selection of unknown
/// documents, or by someone outside the firm, is refused (the selected-documents happy path is
/// App/JobWorkerTests).
/// </summary>
[Collection(DatabaseCollection.Name)]
public sealed class ExportJobTests(AppFixture app)
{
    private static readonly CancellationToken Ct = CancellationToken.None;

    [Fact]
    public async Task NewDocumentsAreExportedOnceAndForeignOrUnknownSelectionsAreRefused()
    {
        var scenario = new Scenario(app);
        var (ownerId, _, clientTenantId, relationship) = await scenario.NewFirmWithClientAsync();
        var (strangerId, _) = await scenario.NewUserAsync();
        var first = await scenario.UploadAsync(clientTenantId, ownerId, Scenario.InvoicePdf("501234567", "FT 1/2026", "2026-01-05"), "a.pdf", relationship);
        var second = await scenario.UploadAsync(clientTenantId, ownerId, Scenario.InvoicePdf("501234567", "FT 2/2026", "2026-01-06"), "b.pdf", relationship);
        await scenario.ProcessPendingAsync(clientTenantId);

        Task<DocumentExportRequestResult> Request(string userId, params Guid[] ids) => scenario.WithAsync(sp =>
            sp.GetRequiredService<DocumentExportService>().RequestAsync(new RequestDocumentExportCommand(userId, clientTenantId, ids), Ct));
        Task<DocumentExportRequestResult> RequestNew() => scenario.WithAsync(sp =>
            sp.GetRequiredService<DocumentExportService>().RequestNewDocumentsAsync(new RequestNewDocumentsExportCommand(ownerId, clientTenantId), Ct));
        // An empty id list is an invalid selection. So is a list with one unknown id, even when a
        // valid id sits beside it.
        Assert.Equal(DocumentExportRequestStatus.InvalidSelection, (await Request(ownerId)).Status);
        Assert.Equal(DocumentExportRequestStatus.InvalidSelection, (await Request(ownerId, Guid.Parse(first.DocumentId!), Guid.NewGuid())).Status);
        // A user outside the firm gets NotAuthorized even for a real document.
        Assert.Equal(DocumentExportRequestStatus.NotAuthorized, (await Request(strangerId, Guid.Parse(first.DocumentId!))).Status);

        var export = await RequestNew();
        Assert.Equal(DocumentExportRequestStatus.Created, export.Status);
        // The request returns Created at once; the export reaches ready only after the worker has
        // run it.
        Assert.Equal("ready", (await scenario.WaitForExportAsync(ownerId, clientTenantId, export.ExportId!.Value)).Status);
        var download = await scenario.WithAsync(sp => sp.GetRequiredService<DocumentExportService>().OpenDownloadAsync(ownerId, clientTenantId, export.ExportId!.Value, Ct));
        // The downloaded artifact is a zip with one entry for each of the two new documents.
        using (var zip = new ZipArchive(download.Content!))
            Assert.Equal(2, zip.Entries.Count);
        // Both documents were included by the first export, so a second new-documents request
        // returns NothingToExport rather than making an empty export.
        Assert.Equal(DocumentExportRequestStatus.NothingToExport, (await RequestNew()).Status);

        var states = await scenario.WithAsync(sp => sp.GetRequiredService<DocumentExportService>()
            .GetStatesAsync(ownerId, clientTenantId, [Guid.Parse(first.DocumentId!), Guid.Parse(second.DocumentId!)], Ct));
        Assert.All(states!.Values, s => Assert.Equal(DocumentExportState.Included, s));
        var summary = await scenario.WithAsync(sp => sp.GetRequiredService<DocumentExportService>().GetSummaryAsync(ownerId, clientTenantId, null, Ct));
        // The summary counts none new and two included, matching the per-document states just
        // read.
        Assert.Equal((0, 2), (summary!.NewCount, summary.IncludedCount));
        var history = await scenario.WithAsync(sp => sp.GetRequiredService<DocumentExportService>().ListHistoryAsync(ownerId, clientTenantId, 1, 10, Ct));
        var item = Assert.Single(history!.Items);
        // Page one of the history, with ten per page, holds only this export. It is recorded as a
        // new_documents selection requested by the owner.
        Assert.Equal(("ready", "new_documents", true), (item.Status, item.SelectionMode, item.RequestedByMe));

        // Past its retention the maintenance task deletes the artifact and expires the export.
        await using (var connection = await app.Host.Services.GetRequiredService<NpgsqlDataSource>().OpenConnectionAsync())
            await connection.ExecuteAsync("update document_export_batches set expires_utc = now() - interval '1 minute' where id = @id", new { id = export.ExportId });
        // Maintenance runs until the export reads expired. After that the download is NotReady and
        // the export's folder under exports is gone.
        await scenario.RunMaintenanceUntilAsync<DocumentExportMaintenanceService>(async () =>
            (await scenario.WaitForExportAsync(ownerId, clientTenantId, export.ExportId!.Value)).Status == "expired");
        Assert.Equal(DocumentExportDownloadStatus.NotReady, (await scenario.WithAsync(sp => sp.GetRequiredService<DocumentExportService>()
            .OpenDownloadAsync(ownerId, clientTenantId, export.ExportId!.Value, Ct))).Status);
        Assert.False(Directory.Exists(Path.Combine(app.FilesRoot, "exports", clientTenantId, export.ExportId!.Value.ToString("N"))));
    }
}
