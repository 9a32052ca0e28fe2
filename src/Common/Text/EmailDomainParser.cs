/*
 * Takes the domain after the last '@' of a validated, lowercased email, trims trailing dots and
 * converts it to its ASCII form with IdnMapping, so Unicode domains come back punycode-encoded. On
 * any false return after validation, normalizedEmail keeps the normalized address while
 * normalizedDomain holds no usable domain.
 */
using System.Globalization;

namespace PririVel.Common.Text;

public static class EmailDomainParser
{
    public static bool TryNormalizeDomain(string email, out string normalizedEmail, out string normalizedDomain)
    {
        normalizedEmail = string.Empty;
        normalizedDomain = string.Empty;

        if (!EmailAddressNormalizer.TryNormalize(email, out normalizedEmail))
        {
            return false;
        }

        var atIndex = normalizedEmail.LastIndexOf('@');
        if (atIndex <= 0 || atIndex >= normalizedEmail.Length - 1)
        {
            return false;
        }

        var rawDomain = normalizedEmail[(atIndex + 1)..].Trim().TrimEnd('.');
        if (string.IsNullOrWhiteSpace(rawDomain))
        {
            return false;
        }

        try
        {
            normalizedDomain = new IdnMapping().GetAscii(rawDomain).ToLowerInvariant();
            return !string.IsNullOrWhiteSpace(normalizedDomain);
        }
        catch (ArgumentException)
        {
            return false;
        }
    }
}
