/*
 * Reduces a NIF to its digits, "PT 123 456 789" to "123456789", falling back to the trimmed input
 * when it has no digits; Matches normalizes the folder name and compares it ordinally with an
 * already normalized NIF.
 */
using System;
using System.Linq;

namespace PririVel.Common.Text;

public static class NifNormalizer
{
    public static string Normalize(string nif)
    {
        if (string.IsNullOrWhiteSpace(nif))
        {
            return string.Empty;
        }

        var digits = new string(nif.Where(char.IsDigit).ToArray());
        return string.IsNullOrWhiteSpace(digits) ? nif.Trim() : digits;
    }

    public static bool Matches(string folderName, string normalizedNif)
    {
        if (string.IsNullOrWhiteSpace(folderName) || string.IsNullOrWhiteSpace(normalizedNif))
        {
            return false;
        }

        return string.Equals(Normalize(folderName), normalizedNif, StringComparison.Ordinal);
    }
}
