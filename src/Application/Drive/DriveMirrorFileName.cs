using System.Globalization;
using System.Text;
using PririVel.Common.Text;

namespace PririVel.Application.Drive;

/// <summary>
/// Drive names follow the pattern {yyyy-MM-dd}_{supplier}_{number}.{ext}, so the issue date leads
/// the name. The supplier is the normalised NIF, or the folded supplier name when there is no NIF.
/// </summary>
public static class DriveMirrorFileName
{
    internal const string DateFormat = "yyyy-MM-dd";

    /// <summary>
    /// Without an issue date, a supplier or an invoice number the fallback name is kept. For
    /// example 2024-03-05, NIF "PT 501 234 567" and number "FT 2024/15" with fallback "scan.PDF"
    /// give "2024-03-05_501234567_FT-2024-15.PDF"; the extension comes from the fallback name.
    /// </summary>
    public static string Build(DateTime? issueDate, string? supplierNif, string? supplierName, string? invoiceNumber, string fallbackName)
    {
        var supplier = Segment(string.IsNullOrWhiteSpace(supplierNif) ? supplierName : NifNormalizer.Normalize(supplierNif));
        var number = Segment(invoiceNumber);
        if (issueDate is not { } date || supplier.Length == 0 || number.Length == 0)
            return fallbackName;

        return $"{date.ToString(DateFormat, CultureInfo.InvariantCulture)}_{supplier}_{number}{Path.GetExtension(fallbackName)}";
    }

    /// <summary>
    /// Swaps the leading date of a name in that pattern for the issue date, e.g.
    /// "2024-02-28_123_FT1.pdf" with 2024-03-01 gives "2024-03-01_123_FT1.pdf". Returns null when
    /// the name already carries that date or does not start with a date followed by '_', so such a
    /// name is left as it is.
    /// </summary>
    public static string? WithIssueDate(string? name, DateTime issueDate)
    {
        if (string.IsNullOrEmpty(name) || name.Length <= DateFormat.Length || name[DateFormat.Length] != '_')
            return null;

        if (!DateTime.TryParseExact(name[..DateFormat.Length], DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var current)
            || current.Date == issueDate.Date)
            return null;

        return issueDate.ToString(DateFormat, CultureInfo.InvariantCulture) + name[DateFormat.Length..];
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
