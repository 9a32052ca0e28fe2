/*
 * Builds a firm with a sponsored client, connects the client's Drive, and puts two PDFs in the
 * client's January 2026 month folder. It then follows one Drive file through the process. A full
 * scan runs while nothing has been detected, the file is registered idempotently, and an
 * incremental scan starts from the last detection. The firm's allowance is then charged, and the
 * worker downloads, extracts and renames the file in Drive.
 */
using Microsoft.Extensions.DependencyInjection;
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Google;
using PririVel.Abstractions.Persistence;
using PririVel.Application.Google;
using PririVel.Application.Invoices;
using PririVel.Domain.Invoices;
using PririVel.Tests.App;
using PririVel.Tests.Database;
using DriveFile = Google.Apis.Drive.v3.Data.File;

namespace PririVel.Tests.Jobs.Documents;

/// <summary>
/// The scanner finds the files of a sponsored client's Drive
/// folder, fully and then only what changed; each is registered once, charged to the firm's
/// allowance, downloaded from Drive, extracted and renamed there.
/// </summary>
[Collection(DatabaseCollection.Name)]
public sealed class DriveScanJobTests(AppFixture app)
{
    private static readonly CancellationToken Ct = CancellationToken.None;

    [Fact]
    public async Task ASponsoredClientsDriveFileIsFoundChargedProcessedAndRenamed()
    {
        var scenario = new Scenario(app);
        var (ownerId, firmTenantId, clientTenantId, relationship) = await scenario.NewFirmWithClientAsync();
        var drive = await scenario.ConnectDriveAsync(clientTenantId, ownerId);
        var root = await scenario.DriveRootAsync(drive, clientTenantId, ownerId);
        var january = await scenario.WithAsync(sp => sp.GetRequiredService<IDriveFolderResolver>().EnsureMonthFolderIdUnderRootAsync(drive, root, 2026, 1, Ct));
        // antigo.pdf is created through the Drive client with a modified time two days back. The
        // later incremental scan, bounded by the last detection, must leave it out.
        var old = drive.Files.Create(new DriveFile { Name = "antigo.pdf", Parents = [january], ModifiedTimeDateTimeOffset = DateTimeOffset.UtcNow.AddDays(-2) },
            new MemoryStream(Scenario.Pdf("Antigo")), "application/pdf");
        await old.UploadAsync(Ct);
        await scenario.WithAsync(sp => sp.GetRequiredService<GoogleDriveService>().UploadFileAsync(
            drive, january, "scan.pdf", new MemoryStream(Scenario.InvoicePdf("501234567", "FT 2026/12", "2026-01-22")), "application/pdf", Ct));

        Task<IReadOnlyList<Application.Drive.DetectedFile>> Scan(DateTime? lastSeen) => scenario.WithAsync(sp =>
            sp.GetRequiredService<IDriveInvoiceScanner>().FindFilesIncrementalAsync(drive, root, true, lastSeen, Ct));
        // No file has been registered for this tenant and user yet, so last-seen is null and the
        // scan lists both files.
        var lastSeen = await scenario.WithAsync(sp => sp.GetRequiredService<IInvoiceRepository>().GetLastSeenUtcAsync(clientTenantId, ownerId, Ct));
        Assert.Null(lastSeen);
        Assert.Equal(["antigo.pdf", "scan.pdf"], (await Scan(lastSeen)).Select(f => f.Name).Order());
        var scan = (await Scan(lastSeen)).Single(f => f.Name == "scan.pdf");
        // Register builds a detected, Drive-sourced InvoiceFile from scan.pdf's Drive id, parent
        // and name, with a new Guid on each call.
        Task<Guid> Register() => scenario.WithAsync(sp => sp.GetRequiredService<IInvoiceRepository>().UpsertDetectedAsync(new InvoiceFile
        {
            Id = Guid.NewGuid(), TenantId = clientTenantId, UserId = ownerId, Source = InvoiceFileSource.drive, Status = InvoiceFileStatus.detected,
            DriveFileId = scan.Id, DriveFolderId = scan.ParentId, OriginalFileName = scan.Name, CurrentFileName = scan.Name,
            DriveCreatedUtc = scan.CreatedUtc, DetectedUtc = DateTime.UtcNow, StatusUpdatedUtc = DateTimeOffset.UtcNow,
        }, Ct));
        var documentId = await Register();
        // The second registration returns the first id, not its own new Guid, so the upsert keeps
        // one row for the detected file.
        Assert.Equal(documentId, await Register());

        // Only what changed since the last detection (less the margin) is listed again.
        lastSeen = await scenario.WithAsync(sp => sp.GetRequiredService<IInvoiceRepository>().GetLastSeenUtcAsync(clientTenantId, ownerId, Ct));
        // With last-seen now set, only scan.pdf is listed, because antigo.pdf was modified two
        // days earlier.
        Assert.Equal(scan.Id, Assert.Single(await Scan(lastSeen)).Id);

        Task<SponsoredDriveChargeOutcome> Charge(string tenantId) => scenario.WithAsync(sp =>
            sp.GetRequiredService<SponsoredDriveIngestionService>().TryChargeAsync(tenantId, documentId, Ct));
        // Charging under the client tenant succeeds because the firm sponsors it. For the firm's
        // own tenant, the same document is NotSponsored.
        Assert.Equal(SponsoredDriveChargeOutcome.Charged, await Charge(clientTenantId));
        Assert.Equal(SponsoredDriveChargeOutcome.NotSponsored, await Charge(firmTenantId));
        // The charge consumes one ingestion credit on the relationship's allowance for the current
        // UTC month, keyed as yyyy-MM.
        Assert.Equal(1, (await scenario.WithAsync(sp => sp.GetRequiredService<IAccountingProcessingReadRepository>()
            .GetAllowanceAsync(relationship.Id, $"{DateTime.UtcNow:yyyy-MM}", Ct))).ConsumedIngestionCredits);

        await scenario.ProcessPendingAsync(clientTenantId);
        // After processing, the file in Drive is renamed to the issue date, supplier NIF and
        // invoice number. The space and slash in the number become dashes.
        Assert.Equal("2026-01-22_501234567_FT-2026-12.pdf", scenario.DriveItem(scan.Id)["name"]!.GetValue<string>());
        var document = await scenario.DocumentAsync(clientTenantId, ownerId, documentId.ToString());
        // The document ends persisted with the number read from the PDF, so the file was
        // downloaded and extracted.
        Assert.Equal((InvoiceFileStatus.persisted, "FT 2026/12"), (document.Status, document.InvoiceNumber));
    }
}
