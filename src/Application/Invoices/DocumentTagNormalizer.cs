/*
 * Turns free-text tags into lowercase comparison keys: it trims, decomposes to FormD, drops
 * non-spacing marks, lowercases letters and digits, and collapses each run of other characters
 * into one space.
 */
namespace PririVel.Application.Invoices;

/// <summary>
/// Normalização de etiquetas para filtros e ordenação (alinhado ao SQL:
/// minúsculas, sem marcas diacríticas, apenas letras/dígitos com espaços colapsados).
/// </summary>
public sealed class DocumentTagNormalizer
{
    public string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var d = value.Trim().Normalize(System.Text.NormalizationForm.FormD);
        var sb = new System.Text.StringBuilder(d.Length);
        var lastWasSpace = false;
        foreach (var ch in d)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) ==
                System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            if (char.IsLetterOrDigit(ch))
            {
                sb.Append(char.ToLowerInvariant(ch));
                lastWasSpace = false;
                continue;
            }

            // For example, " Café-Bar!! " trims to "Café-Bar!!", loses the accent, and builds
            // "cafe bar " here; the final Trim then gives "cafe bar".
            if (!lastWasSpace)
            {
                sb.Append(' ');
                lastWasSpace = true;
            }
        }

        return sb.ToString().Normalize(System.Text.NormalizationForm.FormC).Trim();
    }
}
