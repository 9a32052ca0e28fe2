/*
 * Builds a PDF download name from an uploaded file name: last path segment, no extension, control
 * and reserved characters removed, trailing dots trimmed, capped at 120 characters, with a
 * document-id fallback.
 */
namespace PririVel.Application.Invoices;

/// <summary>Nome de ficheiro PDF seguro derivado do nome original.</summary>
public static class DocumentPdfFileName
{
    private const int MaxBaseLength = 120;

    public static string Build(string? originalFileName, Guid documentId)
    {
        var normalized = (originalFileName ?? string.Empty).Replace('\\', '/');
        // For example, "C:\scans\fatura:01.jpg" becomes "fatura:01.jpg", then "fatura01", and
        // finally "fatura01.pdf".
        var fileName = normalized.Split('/').Last();
        var withoutExtension = Path.GetFileNameWithoutExtension(fileName);
        var unsafeChars = "\"\\/:*?<>|;";
        var cleaned = new string(withoutExtension
            .Where(c => !char.IsControl(c) && unsafeChars.IndexOf(c) < 0)
            .ToArray())
            .Trim()
            .TrimEnd('.');
        if (cleaned.Length > MaxBaseLength)
            cleaned = cleaned[..MaxBaseLength].TrimEnd();
        if (cleaned.Length == 0)
            cleaned = $"documento-{documentId:N}";
        return cleaned + ".pdf";
    }
}
