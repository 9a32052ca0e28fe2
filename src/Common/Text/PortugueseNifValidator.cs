/*
 * Validates the mod-11 check digit of a nine-digit NIF after normalization.
 */
using System.Linq;

namespace PririVel.Common.Text;

public static class PortugueseNifValidator
{
    public static bool IsValid(string nif)
    {
        if (string.IsNullOrWhiteSpace(nif))
        {
            return false;
        }

        var normalized = NifNormalizer.Normalize(nif);
        if (normalized.Length != 9 || !normalized.All(char.IsDigit))
        {
            return false;
        }

        // The first eight digits are weighted 9 down to 2; for "123456789" the sum is 156, 156 mod
        // 11 is 2 and 11 - 2 = 9 matches the last digit, while results of 10 or 11 map to 0.
        var sum = 0;
        for (var index = 0; index < 8; index++)
        {
            sum += (normalized[index] - '0') * (9 - index);
        }

        var checkDigit = 11 - (sum % 11);
        if (checkDigit >= 10)
        {
            checkDigit = 0;
        }

        return checkDigit == normalized[8] - '0';
    }
}
