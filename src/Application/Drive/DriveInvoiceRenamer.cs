using Google.Apis.Drive.v3;
using PririVel.Abstractions.Application;
using PririVel.Domain.Invoices;

namespace PririVel.Application.Drive;

/// <summary>
/// Names a Drive invoice from its extraction in the DriveMirrorFileName pattern.
/// </summary>
public sealed class DriveInvoiceRenamer : IInvoiceRenamer
{
    /// <summary>
    /// Without an extraction the original name is kept, as it is when the extraction lacks an
    /// issue date, a supplier or an invoice number.
    /// </summary>
    public Task<string> BuildNewNameAsync(string? extractedInvoiceJson, string? originalFileName, CancellationToken ct)
    {
        var original = originalFileName ?? string.Empty;
        if (string.IsNullOrWhiteSpace(extractedInvoiceJson))
            return Task.FromResult(original);

        var invoice = InvoiceExtractionJsonMapper.Map(string.Empty, original, extractedInvoiceJson);
        return Task.FromResult(DriveMirrorFileName.Build(
            invoice.IssueDate, invoice.SupplierNif, invoice.SupplierName, invoice.InvoiceNumber, original));
    }

    public async Task RenameAsync(DriveService drive, string fileId, string newName, CancellationToken ct)
    {
        var update = drive.Files.Update(new global::Google.Apis.Drive.v3.Data.File { Name = newName }, fileId);
        update.Fields = "id,name";
        update.SupportsAllDrives = true;
        await update.ExecuteAsync(ct);
    }
}
