/*
 * Validation applied to a transaction and its entries before they are persisted. It returns
 * nothing on success and throws InvalidOperationException at the first broken rule.
 */
namespace PririVel.Domain.Financial;

public static class FinancialTransactionRules
{
    public static void EnsureCanPersist(FinancialTransaction transaction, IReadOnlyList<FinancialEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(transaction);
        ArgumentNullException.ThrowIfNull(entries);
        if (string.IsNullOrWhiteSpace(transaction.TenantId))
            throw new InvalidOperationException("Financial transaction tenant_id is required.");

        if (entries.Count == 0)
            throw new InvalidOperationException("Financial transaction must contain at least one entry.");

        // Currency is trimmed and upper-cased on both sides, so " eur " on an entry matches "EUR"
        // on the transaction.
        var currency = transaction.Currency.Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(currency))
            throw new InvalidOperationException("Financial transaction currency is required.");

        // A single running sum is enough because every entry must already share the transaction
        // currency.
        var net = 0m;
        foreach (var entry in entries)
        {
            if (string.IsNullOrWhiteSpace(entry.TenantId))
                throw new InvalidOperationException("Financial entry tenant_id is required.");

            // The tenant comparison is ordinal and exact, so ids that differ only in case or
            // whitespace are rejected.
            if (!string.Equals(entry.TenantId, transaction.TenantId, StringComparison.Ordinal))
                throw new InvalidOperationException("Financial entry tenant_id must match transaction tenant_id.");

            if (entry.FinancialAccountId == Guid.Empty)
                throw new InvalidOperationException("Financial entry account_id is required.");

            if (!string.Equals(entry.Currency.Trim().ToUpperInvariant(), currency, StringComparison.Ordinal))
                throw new InvalidOperationException("Financial entry currency must match transaction currency.");

            net += entry.Amount;
        }

        // The net is rounded to two decimals before the zero check. A residue of 0.004 rounds to
        // 0.00 and passes, while 0.005 rounds away from zero to 0.01 and fails.
        if (decimal.Round(net, 2, MidpointRounding.AwayFromZero) != 0m)
            throw new InvalidOperationException("Financial transaction entries must be balanced by currency.");
    }
}
