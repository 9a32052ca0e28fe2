/*
 * Follows uploaded invoices through Drive mirroring in one test. It connects a Drive, uploads
 * three documents, and checks the sync service's queue answer for a document without an invoice
 * date, an unknown id, a user outside the company, a first request and a repeat. Two maintenance
 * tasks then run until the mirror rows reach the expected state. The upload task mirrors one
 * invoice and fails the one whose stored file was deleted, and the relocation task follows an
 * issue date moved from January to February. Finally the scanner and downloader read the Drive
 * side back and compare the name and the bytes.
 */
using Microsoft.Extensions.DependencyInjection;
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Persistence;
using PririVel.Application.Drive;
using PririVel.Domain.Drive;
using PririVel.Tests.App;
using PririVel.Tests.Database;

namespace PririVel.Tests.Jobs.Documents;

/// <summary>
/// A document uploaded for a company whose Drive is connected is
/// synced to the Drive replacement under its standard name, renamed and moved when its issue date
/// changes, found again by the Drive scanner and downloaded back unchanged.
/// </summary>
[Collection(DatabaseCollection.Name)]
public sealed class DriveSyncJobTests(AppFixture app)
{
    /// <summary>
    /// Passed to the services called directly, and it never cancels them.
    /// </summary>
    private static readonly CancellationToken Ct = CancellationToken.None;

    [Fact]
    public async Task AnUploadIsMirroredToDriveRenamedByItsNewDateAndFoundAndDownloadedBackUnchanged()
    {
        var scenario = new Scenario(app);
        var (userId, _) = await scenario.NewUserAsync();
        var tenantId = await scenario.NewCompanyAsync(userId);
        var drive = await scenario.ConnectDriveAsync(tenantId, userId);
        var root = await scenario.DriveRootAsync(drive, tenantId, userId);
        // These bytes are kept so the download at the end can be compared with them.
        var content = Scenario.InvoicePdf("501234567", "FT 2026/7", "2026-01-15");
        var upload = await scenario.UploadAsync(tenantId, userId, content);
        var documentId = Guid.Parse(upload.DocumentId!);
        // A PDF without invoice fields, used only to get the MissingInvoiceDate answer.
        var letter = await scenario.UploadAsync(tenantId, userId, Scenario.Pdf("Carta"), "carta.pdf");
        var lost = await scenario.UploadAsync(tenantId, userId, Scenario.InvoicePdf("501234567", "FT 2026/9", "2026-01-16"), "b.pdf");

        // Helpers for the owner's queue request and mirror row, so the repeated checks below stay
        // short.
        Task<InvoiceDriveSyncResult> Queue(Guid id) => scenario.WithAsync(sp => sp.GetRequiredService<IInvoiceDriveSyncService>().QueueAsync(tenantId, userId, id, Ct));
        Task<DocumentDriveMirrorState?> Mirror(Guid id) => scenario.WithAsync(sp => sp.GetRequiredService<IDocumentDriveMirrorRepository>().GetByDocumentFileIdAsync(tenantId, userId, id, Ct));
        Assert.Equal(InvoiceDriveSyncStatus.MissingInvoiceDate, (await Queue(Guid.Parse(letter.DocumentId!))).Status);
        // A random id matches no document, and the service answers Unauthorized rather than a
        // separate not-found status.
        Assert.Equal(InvoiceDriveSyncStatus.Unauthorized, (await Queue(Guid.NewGuid())).Status);
        var (otherUserId, _) = await scenario.NewUserAsync();
        // A user who is not part of the company is refused the same way for a real document.
        Assert.Equal(InvoiceDriveSyncStatus.Unauthorized, (await scenario.WithAsync(sp => sp.GetRequiredService<IInvoiceDriveSyncService>().QueueAsync(tenantId, otherUserId, documentId, Ct))).Status);
        await scenario.ProcessPendingAsync(tenantId);
        Assert.Equal(InvoiceDriveSyncStatus.Success, (await Queue(documentId)).Status);
        // A second request before the upload task runs reports AlreadyQueued instead of queueing
        // again.
        Assert.Equal(InvoiceDriveSyncStatus.AlreadyQueued, (await Queue(documentId)).Status);
        // The second invoice's stored file is gone: its mirror fails and keeps the reason.
        File.Delete(Path.Combine(app.FilesRoot, (await scenario.DocumentAsync(tenantId, userId, lost.DocumentId!)).FileLocalPath!));
        // Queueing still succeeds, because the missing file only surfaces when the upload task
        // reads it.
        Assert.Equal(InvoiceDriveSyncStatus.Success, (await Queue(Guid.Parse(lost.DocumentId!))).Status);

        // The upload task is repeated until both rows settle: mirrored for the first invoice and
        // failed for the one without a file.
        await scenario.RunMaintenanceUntilAsync<DriveMirrorUploadMaintenanceTask>(async () =>
            (await Mirror(documentId))?.Status == "mirrored" && (await Mirror(Guid.Parse(lost.DocumentId!)))?.Status == "failed");
        Assert.Contains("não está disponível", (await Mirror(Guid.Parse(lost.DocumentId!)))!.LastError);
        // Once a document is mirrored, queueing it again reports AlreadySynced.
        Assert.Equal(InvoiceDriveSyncStatus.AlreadySynced, (await Queue(documentId)).Status);
        var driveFileId = (await Mirror(documentId))!.DriveFileId!;
        // The name joins the issue date, the second InvoicePdf argument and the number, with the
        // space and slash turned into dashes: FT 2026/7 becomes FT-2026-7.
        Assert.Equal("2026-01-15_501234567_FT-2026-7.pdf", scenario.DriveItem(driveFileId)["name"]!.GetValue<string>());
        // The parent folder is named after the issue month in Portuguese, so January maps to
        // Janeiro.
        Assert.Equal("Janeiro", scenario.DriveItem(scenario.DriveItem(driveFileId)["parents"]![0]!.GetValue<string>())["name"]!.GetValue<string>());

        // The issue date is corrected to February: the relocation sweep renames and moves the mirror.
        await scenario.WithAsync(async sp =>
        {
            var documents = sp.GetRequiredService<IInvoiceManagementRepository>();
            var document = await documents.GetByIdAsync(documentId, tenantId, userId, Ct);
            // Moving the date to 3 February changes both the month folder and the date prefix of
            // the name.
            document!.IssueDate = new DateTime(2026, 2, 3);
            await documents.UpdateAsync(document, Ct);
            // WithAsync expects a result, so this update returns 0.
            return 0;
        });
        await scenario.RunMaintenanceUntilAsync<DriveMirrorRelocationMaintenanceTask>(async () => (await Mirror(documentId))?.TargetMonth == 2);
        // The same Drive file id now sits under Fevereiro, so the file was moved rather than
        // uploaded again.
        Assert.Equal("Fevereiro", scenario.DriveItem(scenario.DriveItem(driveFileId)["parents"]![0]!.GetValue<string>())["name"]!.GetValue<string>());

        // The scan of the root must find exactly one file, the renamed mirror, with the new date
        // prefix.
        var found = Assert.Single(await scenario.WithAsync(sp => sp.GetRequiredService<IDriveInvoiceScanner>().FindFilesAsync(drive, root, true, Ct)));
        Assert.Equal((driveFileId, "2026-02-03_501234567_FT-2026-7.pdf"), (found.Id, found.Name));
        var downloaded = await scenario.WithAsync(sp => sp.GetRequiredService<IDriveFileDownloader>().DownloadFileAsync(drive, found.Id, Ct));
        // The downloaded bytes equal the uploaded PDF.
        Assert.Equal(content, downloaded.Content);
    }
}
