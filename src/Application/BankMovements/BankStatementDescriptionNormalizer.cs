/*
 * Cleans free-form bank statement text into one of two forms: a comparison form that is lowercase
 * and free of accents, and a display form that keeps case and accents. Both forms remove
 * apostrophes, turn other punctuation into spaces, join spaced card masks and collapse whitespace,
 * and both return null when the result is blank.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace PririVel.Application.BankMovements;

public static class BankStatementDescriptionNormalizer
{
    private static readonly Regex MultiSpaceRegex = new("\\s+", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex NonComparisonCharRegex = new(@"[^\p{L}\p{Nd}\*\s]+", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches a card mask with inner spaces such as '** 1234 *', which is then rewritten as
    /// '**1234*'.
    /// </summary>
    private static readonly Regex MaskSpaceRegex = new(@"\*+\s+(\d+)(?:\s*\*)?", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static string? NormalizeForComparison(string? value)
    {
        return Normalize(value, preserveCase: false);
    }

    public static string? NormalizeForDisplay(string? value)
    {
        return Normalize(value, preserveCase: true);
    }

    public static string? NormalizePattern(string? value)
    {
        return NormalizeForComparison(value);
    }

    /// <summary>
    /// In comparison mode 'Compra  Cartão ** 1234 *  Café-Bar' becomes 'compra cartao **1234* cafe
    /// bar'. Asterisks and digits survive punctuation stripping, so masks stay visible to later
    /// matching.
    /// </summary>
    private static string? Normalize(string? value, bool preserveCase)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        var normalized = value.Trim();
        normalized = normalized.Replace('\u00A0', ' ');
        normalized = normalized.ReplaceLineEndings(" ");
        normalized = normalized.Replace("'", string.Empty);
        normalized = normalized.Replace("’", string.Empty);
        normalized = NormalizeCardMaskSpacing(normalized);

        if (!preserveCase)
        {
            normalized = RemoveDiacritics(normalized);
            normalized = normalized.ToLowerInvariant();
        }

        normalized = NonComparisonCharRegex.Replace(normalized, " ");
        normalized = MultiSpaceRegex.Replace(normalized, " ").Trim();
        return string.IsNullOrWhiteSpace(normalized) ? null : normalized;
    }

    private static string NormalizeCardMaskSpacing(string value)
    {
        return MaskSpaceRegex.Replace(value, m => m.Value.Replace(" ", string.Empty));
    }

    private static string RemoveDiacritics(string value)
    {
        // Decomposes accented letters, drops the combining marks, then recomposes, so 'ç' becomes
        // 'c'.
        var normalized = value.Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(normalized.Length);
        foreach (var ch in normalized)
        {
            var category = CharUnicodeInfo.GetUnicodeCategory(ch);
            if (category != UnicodeCategory.NonSpacingMark)
                builder.Append(ch);
        }

        return builder.ToString().Normalize(NormalizationForm.FormC);
    }
}
