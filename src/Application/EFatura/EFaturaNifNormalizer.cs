namespace PririVel.Application.EFatura;

/// <summary>
/// Normalizes a NIF for comparison: strips whitespace and, when present,
/// a leading two-letter country prefix.
/// </summary>
public static class EFaturaNifNormalizer
{
    /// <summary>
    /// Any two leading letters are removed, not only "PT", provided at least one character follows:
    /// "PT123" gives "123", while "PT" stays "PT".
    /// </summary>
    public static string Normalize(string value)
    {
        var trimmed = value.Trim();
        var stripped = new string(trimmed.Where(c => !char.IsWhiteSpace(c)).ToArray());
        const string sourcePrefix = "PT";
        return stripped.Length > sourcePrefix.Length
            && char.IsLetter(stripped[0]) && char.IsLetter(stripped[1])
            ? stripped[sourcePrefix.Length..]
            : stripped;
    }
}
