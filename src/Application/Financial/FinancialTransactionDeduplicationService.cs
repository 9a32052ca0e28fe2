/*
 * Computes up to three deduplication keys (strong, medium and weak) for one bank statement line
 * and looks them up in the movement key repository to decide whether a financial transaction
 * already exists for that line. EvaluateAsync normalizes the line's fields through
 * BankStatementMovementDeduplicationPolicy and wraps each key value with BuildMovementKey. It
 * drops blank keys and queries only the ones that remain. Stored keys tied to a transaction are
 * grouped by transaction id: one strong or medium group gives a definite duplicate, several give
 * an ambiguous result, and weak-only matches give a potential duplicate with no existing id. The
 * candidate keys travel back in the result so the caller can persist them.
 */
using PririVel.Abstractions.Persistence;
using PririVel.Application.BankMovements;
using PririVel.Common.Financial;
using PririVel.Domain.BankMovements;
using PririVel.Domain.Financial;

namespace PririVel.Application.Financial;

/// <summary>
/// Resuelve potenciales duplicados antes de crear un <c>financial_transaction</c>,
/// consultando las movement keys ya registradas.
///
/// El servicio sólo consulta — nunca inserta. La inserción la hace el caller
/// con las keys que el servicio devuelve.
/// </summary>
public sealed class FinancialTransactionDeduplicationService
{
    /// <summary>
    /// Read-only key store; this service only calls GetByKeysAsync on it.
    /// </summary>
    private readonly IFinancialTransactionMovementKeyRepository _movementKeys;

    public FinancialTransactionDeduplicationService(IFinancialTransactionMovementKeyRepository movementKeys)
    {
        _movementKeys = movementKeys;
    }

    /// <summary>
    /// Builds the keys, drops blank ones, queries stored keys for the tenant, and maps the matches
    /// to a status, a confidence and, for strong or medium matches, the id of the existing
    /// transaction.
    /// </summary>
    public async Task<FinancialMovementDeduplicationResult> EvaluateAsync(
        FinancialTransactionDeduplicationRequest request,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.Line);

        // The tenant is trimmed before the blank check, so a whitespace-only tenant is rejected
        // too, and the trimmed value is the one written into every key and used for the lookup.
        string tenantId = request.TenantId.Trim();
        if (string.IsNullOrWhiteSpace(tenantId))
            throw new InvalidOperationException("TenantId is required.");

        BankStatementLine line = request.Line;
        // An explicit fingerprint wins whenever it normalizes to something non-blank; otherwise
        // the account is derived from the line's Origin.
        string bankAccount = ResolveBankAccountFingerprint(request.BankAccountFingerprint, line.Origin);
        string normalizedMovType = BankStatementMovementDeduplicationPolicy.NormalizeMovType(line.MovType);
        // Sign normalization takes the already normalized movement type, so NormalizeMovType must
        // run first.
        decimal? signed = BankStatementMovementDeduplicationPolicy.NormalizeAmountSign(normalizedMovType, line.Amount);
        // AmountDate is preferred over MovDate and the time part is dropped, so keys compare by
        // calendar day; it stays null when both dates are missing.
        DateTime? effectiveDate = (line.AmountDate ?? line.MovDate)?.Date;
        string currency = BankStatementMovementDeduplicationPolicy.NormalizeCurrency(line.Currency);
        string normalizedDescription = BankStatementMovementDeduplicationPolicy.NormalizeToken(line.Description);
        // The weak key uses this looser description form, while the medium key uses the
        // token-normalized one built above.
        string simplifiedBaseDescription = SimplifyDescription(line.Description);
        string reference = BankStatementMovementDeduplicationPolicy.ExtractReference(line.RawJson, line.Description, line.Origin);

        string strongKey = BankStatementMovementDeduplicationPolicy.BuildStrongMovementKey(
            tenantId,
            bankAccount,
            effectiveDate,
            reference,
            signed,
            currency);

        string mediumKey = BankStatementMovementDeduplicationPolicy.BuildFallbackMovementKey(
            tenantId,
            bankAccount,
            effectiveDate,
            signed,
            normalizedMovType,
            line.AccountBalance,
            normalizedDescription);

        string weakKey = BankStatementMovementDeduplicationPolicy.BuildWeakSimilarityKey(
            tenantId,
            bankAccount,
            effectiveDate,
            signed,
            normalizedMovType,
            simplifiedBaseDescription);

        // All three keys share the tenant, account and source; only the key type label, the value
        // and the confidence differ.
        FinancialTransactionMovementKey strong = BuildMovementKey(tenantId, bankAccount, "strong", strongKey, FinancialMovementDeduplicationConfidence.Strong, request.SourceType, request.SourceId);
        FinancialTransactionMovementKey medium = BuildMovementKey(tenantId, bankAccount, "medium", mediumKey, FinancialMovementDeduplicationConfidence.Medium, request.SourceType, request.SourceId);
        FinancialTransactionMovementKey weak = BuildMovementKey(tenantId, bankAccount, "weak", weakKey, FinancialMovementDeduplicationConfidence.Weak, request.SourceType, request.SourceId);

        // A key whose value is blank is left out and plays no part in the lookup or in the
        // returned candidates.
        var candidateKeys = new List<FinancialTransactionMovementKey>(3);
        if (!string.IsNullOrWhiteSpace(strong.KeyValue)) candidateKeys.Add(strong);
        if (!string.IsNullOrWhiteSpace(medium.KeyValue)) candidateKeys.Add(medium);
        if (!string.IsNullOrWhiteSpace(weak.KeyValue)) candidateKeys.Add(weak);

        // With no usable key the repository is never queried.
        if (candidateKeys.Count == 0)
        {
            return new FinancialMovementDeduplicationResult
            {
                Status = FinancialMovementDeduplicationStatus.NoDuplicate,
                Confidence = FinancialMovementDeduplicationConfidence.None,
                CandidateKeys = Array.Empty<FinancialTransactionMovementKey>()
            };
        }

        var existingKeys = await _movementKeys.GetByKeysAsync(tenantId, candidateKeys, ct);
        // Stored keys with no transaction id, or with Guid.Empty, are ignored as matches.
        var keysWithTx = existingKeys
            .Where(x => x.FinancialTransactionId.HasValue && x.FinancialTransactionId.Value != Guid.Empty)
            .ToList();

        if (keysWithTx.Count == 0)
        {
            return new FinancialMovementDeduplicationResult
            {
                Status = FinancialMovementDeduplicationStatus.NoDuplicate,
                Confidence = FinancialMovementDeduplicationConfidence.None,
                CandidateKeys = candidateKeys
            };
        }

        // One group per existing transaction, so several keys matching the same transaction count
        // as one match.
        var groups = keysWithTx
            .GroupBy(x => x.FinancialTransactionId!.Value)
            .ToList();

        // A group counts as strong or medium if any of its keys is; a group needs every key to be
        // weak to land in weakOnlyGroups.
        var strongOrMediumGroups = groups
            .Where(g => g.Any(m => m.Confidence is FinancialMovementDeduplicationConfidence.Strong or FinancialMovementDeduplicationConfidence.Medium))
            .ToList();

        var weakOnlyGroups = groups
            .Where(g => g.All(m => m.Confidence == FinancialMovementDeduplicationConfidence.Weak))
            .ToList();

        // Two or more distinct transactions matched by strong or medium keys cannot be told apart,
        // so no existing id is returned.
        if (strongOrMediumGroups.Count > 1)
        {
            return new FinancialMovementDeduplicationResult
            {
                Status = FinancialMovementDeduplicationStatus.AmbiguousDuplicate,
                Confidence = FinancialMovementDeduplicationConfidence.Ambiguous,
                Reason = "multiple_strong_medium_ledger_matches",
                CandidateKeys = candidateKeys
            };
        }

        if (strongOrMediumGroups.Count == 1)
        {
            Guid existingId = strongOrMediumGroups[0].Key;
            // Picks the best matched key, lowest ConfidenceRank first, then key type by name; for
            // example a group holding a weak key (rank 2) and a medium key (rank 1) gives the
            // medium key, and so DuplicateMedium.
            FinancialTransactionMovementKey bestKey = strongOrMediumGroups[0]
                .ToList()
                .OrderBy(x => ConfidenceRank(x.Confidence))
                .ThenBy(x => x.KeyType, StringComparer.OrdinalIgnoreCase)
                .First();

            FinancialMovementDeduplicationStatus status = bestKey.Confidence == FinancialMovementDeduplicationConfidence.Strong
                ? FinancialMovementDeduplicationStatus.DuplicateStrong
                : FinancialMovementDeduplicationStatus.DuplicateMedium;

            return new FinancialMovementDeduplicationResult
            {
                Status = status,
                Confidence = bestKey.Confidence,
                ExistingFinancialTransactionId = existingId,
                MatchedKeyType = bestKey.KeyType,
                Reason = $"matched_{bestKey.KeyType}_ledger_key",
                CandidateKeys = candidateKeys
            };
        }

        // Reached only when no strong or medium group exists; the existing id is withheld even if
        // only one transaction matched, leaving the decision to review.
        if (weakOnlyGroups.Count > 0)
        {
            return new FinancialMovementDeduplicationResult
            {
                Status = FinancialMovementDeduplicationStatus.PotentialDuplicate,
                Confidence = FinancialMovementDeduplicationConfidence.Weak,
                ExistingFinancialTransactionId = null,
                MatchedKeyType = "weak",
                Reason = "weak_key_match_requires_review",
                CandidateKeys = candidateKeys
            };
        }

        // Reached only when every matched group holds some confidence other than strong, medium or
        // weak and none of them is strong or medium.
        return new FinancialMovementDeduplicationResult
        {
            Status = FinancialMovementDeduplicationStatus.NoDuplicate,
            Confidence = FinancialMovementDeduplicationConfidence.None,
            CandidateKeys = candidateKeys
        };
    }

    /// <summary>
    /// A blank fingerprint becomes null, a blank key value or source becomes an empty string, and
    /// every other value is trimmed.
    /// </summary>
    private static FinancialTransactionMovementKey BuildMovementKey(
        string tenantId,
        string bankAccountFingerprint,
        string keyType,
        string keyValue,
        FinancialMovementDeduplicationConfidence confidence,
        string sourceType,
        string sourceId)
    {
        return new FinancialTransactionMovementKey
        {
            TenantId = tenantId,
            BankAccountFingerprint = string.IsNullOrWhiteSpace(bankAccountFingerprint) ? null : bankAccountFingerprint.Trim(),
            KeyType = keyType,
            KeyValue = string.IsNullOrWhiteSpace(keyValue) ? string.Empty : keyValue.Trim(),
            Confidence = confidence,
            SourceType = string.IsNullOrWhiteSpace(sourceType) ? string.Empty : sourceType.Trim(),
            SourceId = string.IsNullOrWhiteSpace(sourceId) ? string.Empty : sourceId.Trim()
        };
    }

    private static string ResolveBankAccountFingerprint(string explicitFingerprint, string origin)
    {
        string normalized = FinancialAccountExternalRefBuilder.NormalizeExternalRef(explicitFingerprint);
        if (!string.IsNullOrWhiteSpace(normalized)) return normalized;
        return FinancialAccountExternalRefBuilder.BuildFromStatementOrigin(origin);
    }

    /// <summary>
    /// Lower ranks are better; the rank only orders keys within one matched group.
    /// </summary>
    private static int ConfidenceRank(FinancialMovementDeduplicationConfidence confidence) => confidence switch
    {
        FinancialMovementDeduplicationConfidence.Strong => 0,
        FinancialMovementDeduplicationConfidence.Medium => 1,
        FinancialMovementDeduplicationConfidence.Weak => 2,
        FinancialMovementDeduplicationConfidence.None => 3,
        FinancialMovementDeduplicationConfidence.Ambiguous => 4,
        _ => 5
    };

    /// <summary>
    /// Versión simplificada de la descripción base — para la
    /// weak similarity key. Reutiliza FinancialAccountExternalRefBuilder para
    /// no duplicar lógica de normalización.
    /// </summary>
    private static string SimplifyDescription(string? value)
    {
        // A blank description gives an empty simplified form, so the weak key is then built
        // without any description text.
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        return FinancialAccountExternalRefBuilder.NormalizeForComparisonLoose(value);
    }
}
