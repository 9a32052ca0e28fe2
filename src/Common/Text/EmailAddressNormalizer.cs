/*
 * Accepts an email only when MailAddress parses the trimmed text and returns it lowercased;
 * Normalize throws InvalidOperationException where TryNormalize returns false.
 */
using System.Net.Mail;

namespace PririVel.Common.Text;

public static class EmailAddressNormalizer
{
    public static bool TryNormalize(string email, out string normalizedEmail)
    {
        normalizedEmail = string.Empty;
        if (string.IsNullOrWhiteSpace(email))
        {
            return false;
        }

        var rawEmail = email.Trim();
        try
        {
            var parsed = new MailAddress(rawEmail);
            if (!string.Equals(parsed.Address, rawEmail, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            normalizedEmail = parsed.Address.Trim().ToLowerInvariant();
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    public static string Normalize(string email)
    {
        if (TryNormalize(email, out var normalizedEmail))
        {
            return normalizedEmail;
        }

        throw new InvalidOperationException("Invalid email format.");
    }
}
