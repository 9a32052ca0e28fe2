/*
 * Builds a supplier grouping key, preferring the tax number and falling back to the name, each
 * reduced to lowercase letters and digits.
 */
namespace PririVel.Domain.Invoices;

public static class SupplierIdentity
{
    /// <summary>
    /// " PT 123-456 " gives "nif:pt123456"; with no usable nif, "Blue-Sky  Co." gives "name:blue
    /// sky co"; if both reduce to empty, null.
    /// </summary>
    public static string? BuildKey(string? nif, string? name)
    {
        var normalizedNif = NormalizeAlphaNumeric(nif, compact: true);
        if (!string.IsNullOrEmpty(normalizedNif))
        {
            return $"nif:{normalizedNif}";
        }

        var normalizedName = NormalizeAlphaNumeric(name, compact: false);
        return string.IsNullOrEmpty(normalizedName) ? null : $"name:{normalizedName}";
    }

    private static string NormalizeAlphaNumeric(string? value, bool compact)
    {
        // Null, empty or whitespace input returns an empty string, which the caller treats as
        // missing.
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var chars = new System.Text.StringBuilder(value.Length);
        var previousWasSeparator = false;
        foreach (var ch in value.Trim().ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(ch))
            {
                // In name mode a run of separators becomes one space, written only before a later
                // letter or digit, so none leads or trails.
                if (!compact && previousWasSeparator && chars.Length > 0)
                {
                    chars.Append(' ');
                }

                chars.Append(ch);
                previousWasSeparator = false;
            }
            else if (!compact)
            {
                previousWasSeparator = true;
            }
        }

        return chars.ToString();
    }
}
