using System.Globalization;
using System.Text;
using Google.Apis.Drive.v3;
using PririVel.Abstractions.Application;
using PririVel.Common.Text;
using PririVel.Domain.Invoices;

namespace PririVel.Application.Drive;

/// <summary>
/// Names a Drive invoice {yyyy-MM-dd}_{supplier}_{number}.{ext} from its extraction: the supplier
/// is the normalised NIF, or the folded issuer name when there is no NIF.
/// </summary>
public sealed class DriveInvoiceRenamer : IInvoiceRenamer
{
    /// <summary>
    /// Without an extraction, an issue date, a supplier or an invoice number the original name is
    /// kept. For example 2024-03-05, NIF "PT 501 234 567" and number "FT 2024/15" on "scan.PDF"
    /// give "2024-03-05_501234567_FT-2024-15.PDF".
    /// </summary>
    public Task<string> BuildNewNameAsync(string? extractedInvoiceJson, string? originalFileName, CancellationToken ct)
    {
        var original = originalFileName ?? string.Empty;
        if (string.IsNullOrWhiteSpace(extractedInvoiceJson))
            return Task.FromResult(original);

        var invoice = InvoiceExtractionJsonMapper.Map(string.Empty, original, extractedInvoiceJson);
        var supplier = Segment(string.IsNullOrWhiteSpace(invoice.SupplierNif)
            ? invoice.SupplierName
            : NifNormalizer.Normalize(invoice.SupplierNif));
        var number = Segment(invoice.InvoiceNumber);
        if (invoice.IssueDate is not { } issueDate || supplier.Length == 0 || number.Length == 0)
            return Task.FromResult(original);

        var date = issueDate.ToString(DriveMirrorFileName.DateFormat, CultureInfo.InvariantCulture);
        return Task.FromResult($"{date}_{supplier}_{number}{Path.GetExtension(original)}");
    }

    public async Task RenameAsync(DriveService drive, string fileId, string newName, CancellationToken ct)
    {
        var update = drive.Files.Update(new global::Google.Apis.Drive.v3.Data.File { Name = newName }, fileId);
        update.Fields = "id,name";
        update.SupportsAllDrives = true;
        await update.ExecuteAsync(ct);
    }

    /// <summary>
    /// Folds accents and turns every run of other characters into one '-', trimmed at both ends.
    /// </summary>
    private static string Segment(string? value)
    {
        var folded = DiacriticFolding.Fold(value?.Trim() ?? string.Empty);
        var builder = new StringBuilder(folded.Length);
        foreach (var c in folded)
        {
            if (char.IsLetterOrDigit(c))
                builder.Append(c);
            else if (builder.Length > 0 && builder[^1] != '-')
                builder.Append('-');
        }

        return builder.ToString().TrimEnd('-');
    }
}
