using System.Globalization;

namespace PririVel.Application.Drive;

/// <summary>
/// Mirror names follow the renamer's pattern {yyyy-MM-dd}_{supplier}_{number}.{ext}, so the issue
/// date leads the name.
/// </summary>
public static class DriveMirrorFileName
{
    internal const string DateFormat = "yyyy-MM-dd";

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
}
