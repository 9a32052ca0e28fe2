/*
 * Builds up to two deduplication keys for one bank statement line, both scoped by tenant and
 * account fingerprint. The strong key comes from the date, extracted reference, signed amount and
 * currency. The medium fallback key comes from the date, signed amount, movement type, balance and
 * description. Every line field passes through the deduplication policy's normalizers before any
 * key is built. A key the policy returns blank is dropped, so the list holds zero, one or two
 * entries, with the strong key first.
 */
using PririVel.Domain.BankMovements;
using PririVel.Domain.Financial;

namespace PririVel.Application.BankMovements;

/// <summary>
/// Generates persistable movement keys for one bank statement line.
/// </summary>
internal static class BankStatementLedgerMovementKeyFactory
{
    /// <summary>
    /// tenantId is trimmed without a null check, so it must not be null. A blank sourceType becomes
    /// "bank_statement_line" and a blank sourceId becomes an empty string.
    /// </summary>
    public static IReadOnlyList<FinancialTransactionMovementKey> BuildPersistableKeys(
        string tenantId,
        BankStatementLine line,
        string? bankAccountFingerprint,
        string sourceType,
        string sourceId)
    {
        ArgumentNullException.ThrowIfNull(line);

        var normalizedTenantId = tenantId.Trim();
        // The explicit fingerprint is tried first. Only when it normalizes to blank is the line's
        // Origin used as the source of the account key.
        var normalizedAccountFingerprint = BankStatementMovementDeduplicationPolicy.NormalizeAccountKey(
            bankAccountFingerprint,
            null);
        if (string.IsNullOrWhiteSpace(normalizedAccountFingerprint))
        {
            normalizedAccountFingerprint = BankStatementMovementDeduplicationPolicy.NormalizeAccountKey(
                null,
                line.Origin);
        }

        var normalizedMovType = BankStatementMovementDeduplicationPolicy.NormalizeMovType(line.MovType);
        // The amount's sign is derived from the normalized movement type, so the type must be
        // normalized before this call.
        var normalizedAmount = BankStatementMovementDeduplicationPolicy.NormalizeAmountSign(normalizedMovType, line.Amount);
        // AmountDate takes precedence over MovDate and the time of day is dropped. With neither
        // date set, the date stays null and is passed on as null.
        var normalizedDate = (line.AmountDate ?? line.MovDate)?.Date;
        var normalizedCurrency = BankStatementMovementDeduplicationPolicy.NormalizeCurrency(line.Currency);
        var normalizedDescription = BankStatementMovementDeduplicationPolicy.NormalizeToken(line.Description);
        var reference = BankStatementMovementDeduplicationPolicy.ExtractReference(
            line.RawJson,
            line.Description,
            line.Origin);

        var normalizedSourceType = string.IsNullOrWhiteSpace(sourceType) ? "bank_statement_line" : sourceType.Trim();
        var normalizedSourceId = string.IsNullOrWhiteSpace(sourceId) ? string.Empty : sourceId.Trim();

        // Capacity 2 matches the at most two keys this method adds, strong then medium.
        var outputKeys = new List<FinancialTransactionMovementKey>(capacity: 2);

        var strongKey = BankStatementMovementDeduplicationPolicy.BuildStrongMovementKey(
            normalizedTenantId,
            normalizedAccountFingerprint,
            normalizedDate,
            reference,
            normalizedAmount,
            normalizedCurrency);

        // The policy signals that no strong key applies by returning blank, and such a key is not
        // persisted.
        if (!string.IsNullOrWhiteSpace(strongKey))
        {
            // A blank fingerprint is stored as null rather than as an empty string.
            outputKeys.Add(new FinancialTransactionMovementKey
            {
                TenantId = normalizedTenantId,
                BankAccountFingerprint = string.IsNullOrWhiteSpace(normalizedAccountFingerprint)
                    ? null
                    : normalizedAccountFingerprint.Trim(),
                KeyType = "strong",
                KeyValue = strongKey,
                Confidence = FinancialMovementDeduplicationConfidence.Strong,
                SourceType = normalizedSourceType,
                SourceId = normalizedSourceId,
            });
        }

        // The medium key does not use the extracted reference. It draws instead on movement type,
        // running balance and description.
        var mediumKey = BankStatementMovementDeduplicationPolicy.BuildFallbackMovementKey(
            normalizedTenantId,
            normalizedAccountFingerprint,
            normalizedDate,
            normalizedAmount,
            normalizedMovType,
            line.AccountBalance,
            normalizedDescription);

        if (!string.IsNullOrWhiteSpace(mediumKey))
        {
            outputKeys.Add(new FinancialTransactionMovementKey
            {
                TenantId = normalizedTenantId,
                BankAccountFingerprint = string.IsNullOrWhiteSpace(normalizedAccountFingerprint)
                    ? null
                    : normalizedAccountFingerprint.Trim(),
                KeyType = "medium",
                KeyValue = mediumKey,
                Confidence = FinancialMovementDeduplicationConfidence.Medium,
                SourceType = normalizedSourceType,
                SourceId = normalizedSourceId,
            });
        }

        return outputKeys;
    }
}
