/*
 * Computes a stable SHA-256 signature for a bank movement from its tenant, account reference,
 * effective date, amount, movement type and currency. Each part is normalized before hashing, so
 * equal movements written differently produce the same lowercase hex string. It returns null when
 * the tenant, a date, the amount or the movement type is missing.
 */
using System.Security.Cryptography;
using System.Text;
using PririVel.Common.Financial;

namespace PririVel.Application.BankMovements;

public static class BankStatementSourceSignatureFactory
{
    public static string? Build(
        string tenantId,
        string? financialAccountExternalRef,
        DateTime? movDate,
        DateTime? amountDate,
        decimal? amount,
        string? movType,
        string? currency)
    {
        if (string.IsNullOrWhiteSpace(tenantId))
            return null;

        var effectiveDate = (amountDate ?? movDate)?.Date;
        if (!effectiveDate.HasValue || !amount.HasValue || string.IsNullOrWhiteSpace(movType))
            return null;

        var normalizedTenant = tenantId.Trim().ToLowerInvariant();
        var normalizedExternalRef = FinancialAccountExternalRefBuilder.NormalizeExternalRef(financialAccountExternalRef);
        // Lines without an account reference share this placeholder, so they still hash
        // consistently with one another.
        if (string.IsNullOrWhiteSpace(normalizedExternalRef))
            normalizedExternalRef = "__unknown_account__";

        var normalizedCurrency = string.IsNullOrWhiteSpace(currency) ? "EUR" : currency.Trim().ToUpperInvariant();
        // Invariant culture keeps "." as the decimal separator in the payload. Amounts are rounded
        // half away from zero to two places, so 12.345 becomes "12.35" and -5 becomes "-5.00".
        var payload = string.Join(
            '|',
            normalizedTenant,
            normalizedExternalRef,
            effectiveDate.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            decimal.Round(amount.Value, 2, MidpointRounding.AwayFromZero).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
            movType.Trim().ToLowerInvariant(),
            normalizedCurrency);

        var bytes = Encoding.UTF8.GetBytes(payload);
        var hash = SHA256.HashData(bytes);
        // The 32-byte hash becomes a 64-character hex string, lower-cased so comparisons do not
        // depend on case.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
