using System.Text.Json.Nodes;
using Google.Apis.Drive.v3;
using Microsoft.Extensions.DependencyInjection;
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Google;
using PririVel.Abstractions.Jobs;
using PririVel.Abstractions.Persistence;
using PririVel.Application.Exports;
using PririVel.Application.Google;
using PririVel.Application.Invoices;
using PririVel.Domain.Exports;
using PririVel.Domain.Invoices;

namespace PririVel.Tests.App;

/// <summary>The documents group's pieces: invoices the extractor stand-in reads, a connected Drive, processing.</summary>
public sealed partial class Scenario
{
    /// <summary>
    /// A PDF whose raw text holds the `label: value` lines that the invoice extractor stand-in reads
    /// (each on a line of its own inside the PDF string); a null number leaves that line out, and each
    /// item (`description; quantity; unit price; total`) is a `linha:` line.
    /// </summary>
    public static byte[] InvoicePdf(string supplierNif, string? number, string issueDate, string total = "123.00", string type = "fatura", params string[] items) =>
        Pdf($"\ntipo_documento: {type}\nfornecedor_nif: {supplierNif}\n" + (number is null ? "" : $"numero_fatura: {number}\n") +
            $"data_emissao: {issueDate}\ntotal: {total}\n" + string.Concat(items.Select(item => $"linha: {item}\n")));

    /// <summary>Uploads a file of the given declared type for a tenant through the upload job.</summary>
    public Task<InvoiceUploadIngestionResult> UploadFileAsync(string tenantId, string userId, byte[] content, string fileName, string contentType) =>
        WithAsync(sp => sp.GetRequiredService<InvoiceUploadIngestionService>().IngestAsync(new InvoiceUploadIngestionRequest
        {
            TenantId = tenantId,
            UserId = userId,
            OriginalFileName = fileName,
            DeclaredContentType = contentType,
            Content = new MemoryStream(content),
        }, CancellationToken.None));

    /// <summary>
    /// Connects the tenant's Google Drive as the consent callback would: the code goes to the OAuth
    /// stand-in, then the connection names the app root folder. Returns a Drive client for the user.
    /// </summary>
    public async Task<DriveService> ConnectDriveAsync(string tenantId, string userId)
    {
        await WithAsync(async sp =>
        {
            await sp.GetRequiredService<DriveOAuthService>().UpsertTokenFromCodeAsync(tenantId, userId, "consent-code", CancellationToken.None);
            await sp.GetRequiredService<GoogleDriveService>().ConnectAsync(tenantId, userId, "FiscalRecords", CancellationToken.None);
            return 0;
        });
        return await DriveAsync(tenantId, userId);
    }

    public Task<DriveService> DriveAsync(string tenantId, string userId) => WithAsync(sp =>
        sp.GetRequiredService<IGoogleDriveAuthService>().CreateAsync(tenantId, userId, CancellationToken.None));

    public Task<string> DriveRootAsync(DriveService drive, string tenantId, string userId) => WithAsync(async sp =>
        (await sp.GetRequiredService<ITenantDriveRootFolderService>().ResolveTenantRootFolderIdAsync(drive, tenantId, userId, CancellationToken.None))!);

    /// <summary>A file or folder as the Drive replacement keeps it (name, parents, trashed...).</summary>
    public JsonObject DriveItem(string id) =>
        JsonNode.Parse(File.ReadAllText(Path.Combine(app.StubDataFolder, "drive", id + ".json")))!.AsObject();

    /// <summary>
    /// Runs maintenance rounds of the start's job worker, which processes the documents waiting for
    /// it, until none of the tenant's documents waits (its own timer may take a document first).
    /// </summary>
    public Task ProcessPendingAsync(string tenantId) =>
        RepeatUntilAsync(app.RunWorkerMaintenanceAsync, () => WithAsync(async sp => !(await sp.GetRequiredService<IInvoiceRepository>()
            .ListReprocessableAsync(10_000, null, CancellationToken.None)).Any(c => c.TenantId == tenantId)));

    public Task<InvoiceFile> DocumentAsync(string tenantId, string userId, string documentId) => WithAsync(async sp =>
        (await sp.GetRequiredService<IInvoiceManagementRepository>().GetByIdAsync(Guid.Parse(documentId), tenantId, userId, CancellationToken.None))!);

    /// <summary>Polls an export's status while the worker is still preparing it.</summary>
    public async Task<DocumentExportStatusView> WaitForExportAsync(string userId, string clientTenantId, Guid exportId)
    {
        DocumentExportStatusView? status = null;
        for (var i = 0; i < 60 && status?.Status is null or "preparing"; i++)
        {
            await Task.Delay(300);
            status = await WithAsync(sp => sp.GetRequiredService<DocumentExportService>().GetStatusAsync(userId, clientTenantId, exportId, CancellationToken.None));
        }
        return status!;
    }

    /// <summary>
    /// Runs the start's maintenance task of the given type until the condition holds (the worker
    /// may run the same task at the same moment and take the work first).
    /// </summary>
    public Task RunMaintenanceUntilAsync<TTask>(Func<Task<bool>> done) where TTask : IJobMaintenanceTask =>
        RepeatUntilAsync(() => WithAsync(sp => sp.GetServices<IJobMaintenanceTask>().OfType<TTask>().Single().RunAsync(CancellationToken.None)), done);

    /// <summary>Runs the step until the condition holds, at most 20 times.</summary>
    private static async Task RepeatUntilAsync(Func<Task> step, Func<Task<bool>> done)
    {
        for (var i = 0; i < 20 && !await done(); i++)
        {
            await step();
            await Task.Delay(100);
        }
        Assert.True(await done());
    }
}
