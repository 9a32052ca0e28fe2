/*
 * Decides whether one bank statement line duplicates an earlier one. Evaluate normalises the
 * line's type, signed amount, effective date, account key, description and reference, and builds
 * three SHA-256 keys: strong, fallback and weak. If the required fields are present, it passes
 * them to FindBestCandidate. A reference, strong key or fallback key match returns at once as
 * StrongDuplicateSkipped; otherwise the best description or weak-key match is kept as
 * SuspectedDuplicate. The class is static and holds no state, and its normalisers are internal so
 * that the same input always yields the same canonical string and hash.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PririVel.Domain.BankMovements;

namespace PririVel.Application.BankMovements;

internal static class BankStatementMovementDeduplicationPolicy
{
    /// <summary>
    /// Checked in this order, and the first string property with a non-empty normalised value wins.
    /// Property lookup in JsonElement is case-sensitive, so a property named "Reference" is not
    /// matched.
    /// </summary>
    private static readonly string[] ReferenceKeys =
    {
        "external_ref", "external_reference", "reference", "payment_reference", "transaction_id", "transaction_ref", "movement_ref", "ref"
    };

    public static BankStatementMovementDeduplicationResult Evaluate(
        BankStatementMovementDeduplicationRequest request,
        IReadOnlyList<BankStatementMovementDuplicateCandidate> candidates)
    {
        ArgumentNullException.ThrowIfNull(request);
        var line = request.Line ?? throw new InvalidOperationException("Line is required.");

        var normalizedMovType = NormalizeMovType(line.MovType);
        var signedAmount = NormalizeAmountSign(normalizedMovType, line.Amount);
        // Prefers AmountDate over MovDate and drops the time of day, so two movements on the same
        // day compare equal whatever their clock times.
        var effectiveDate = (line.AmountDate ?? line.MovDate)?.Date;
        var accountKey = NormalizeAccountKey(request.FinancialAccountExternalRef, request.AccountExternalRefHint);
        // When neither external reference gives a key, the normalised origin text becomes the
        // account key.
        if (string.IsNullOrWhiteSpace(accountKey))
            accountKey = NormalizeAccountKey(financialAccountExternalRef: null, line.Origin);
        var normalizedDescription = NormalizeToken(line.Description);
        var simplifiedDescription = SimplifyDescription(line.Description);
        // Never null: with no JSON reference it falls back to a normalised description or origin,
        // which may be empty.
        var normalizedReference = ExtractReference(line.RawJson, line.Description, line.Origin);
        var currency = NormalizeCurrency(line.Currency);

        // The keys are computed before validation, so even a failed result carries them. With a
        // missing date or movement type, the fallback and weak keys are empty, while the strong
        // key needs only tenant, account and amount.
        var result = new BankStatementMovementDeduplicationResult
        {
            StrongMovementKey = BuildStrongMovementKey(request.TenantId, accountKey, effectiveDate, normalizedReference, signedAmount, currency),
            FallbackMovementKey = BuildFallbackMovementKey(request.TenantId, accountKey, effectiveDate, signedAmount, normalizedMovType, line.AccountBalance, normalizedDescription),
            WeakSimilarityKey = BuildWeakSimilarityKey(request.TenantId, accountKey, effectiveDate, signedAmount, normalizedMovType, simplifiedDescription)
        };

        // On failure no candidate is compared, DuplicateStatus is left unset, and the reason is
        // the fixed text 'failed_validation'.
        if (string.IsNullOrWhiteSpace(request.TenantId) ||
            string.IsNullOrWhiteSpace(accountKey) ||
            signedAmount is null ||
            effectiveDate is null ||
            string.IsNullOrWhiteSpace(normalizedMovType))
        {
            result.CanPostToLedger = false;
            result.DuplicateReason = "failed_validation";
            result.Evidence = new[] { "missing required movement fields" };
            return result;
        }

        // The JSON-origin flag is found by parsing the sources a second time. It tells
        // FindBestCandidate whether differing running balances may veto a reference match.
        var match = FindBestCandidate(
            candidates,
            accountKey,
            normalizedReference,
            JsonReference(line.RawJson, line.Description, line.Origin) is not null,
            line.AccountBalance,
            signedAmount.Value,
            effectiveDate.Value,
            currency,
            normalizedDescription,
            simplifiedDescription,
            result.FallbackMovementKey,
            result.WeakSimilarityKey);

        // Without a match, CanPostToLedger stays true and only the keys are set.
        if (match is null)
            return result;

        result.DuplicateOfLineId = match.LineId;
        result.Evidence = match.Evidence;
        result.DuplicateScore = match.Score;

        if (match.Kind == BankStatementDuplicateStatus.StrongDuplicateSkipped)
        {
            result.DuplicateStatus = BankStatementDuplicateStatus.StrongDuplicateSkipped;
            result.CanPostToLedger = false;
            result.DuplicateReason = match.Reason;
            return result;
        }

        if (match.Kind == BankStatementDuplicateStatus.SuspectedDuplicate)
        {
            result.DuplicateStatus = BankStatementDuplicateStatus.SuspectedDuplicate;
            result.CanPostToLedger = false;
            result.DuplicateReason = match.Reason;
            return result;
        }

        return result;
    }

    /// <summary>
    /// Scans candidates in the order given. The first strong or fallback match ends the scan, so
    /// with several such siblings the earliest in the list wins. Suspected matches are collected
    /// and the highest score is returned; the strict &gt; keeps the earlier candidate on a tie.
    /// </summary>
    private static DuplicateMatch? FindBestCandidate(
        IReadOnlyList<BankStatementMovementDuplicateCandidate> candidates,
        string accountKey,
        string? extractedReference,
        bool referenceFromJson,
        decimal? accountBalance,
        decimal signedAmount,
        DateTime effectiveDate,
        string currency,
        string normalizedDescription,
        string simplifiedDescription,
        string fallbackKey,
        string weakKey)
    {
        DuplicateMatch? suspectedCandidate = null;

        foreach (var candidate in candidates)
        {
            var candidateAccountKey = NormalizeAccountKey(candidate.FinancialAccountExternalRef, candidate.AccountExternalRefHint);
            // The same origin fallback as the line's own key, as the candidate query applies it.
            if (string.IsNullOrWhiteSpace(candidateAccountKey))
                candidateAccountKey = NormalizeAccountKey(financialAccountExternalRef: null, candidate.Origin);
            if (!string.Equals(candidateAccountKey, accountKey, StringComparison.Ordinal))
                continue;

            // Candidate amounts get the same sign rule as the line, so a debit stored as 20 and
            // one stored as -20 both compare as -20.
            var candidateSignedAmount = NormalizeAmountSign(NormalizeMovType(candidate.MovType), candidate.Amount);
            if (candidateSignedAmount is null)
                continue;

            var candidateDate = (candidate.AmountDate ?? candidate.MovDate)?.Date;
            if (candidateDate is null)
                continue;

            // Both amounts are rounded to cents before comparing: 10.004 equals 10.00, while
            // 10.005 rounds away from zero to 10.01.
            if (decimal.Round(candidateSignedAmount.Value, 2, MidpointRounding.AwayFromZero) != decimal.Round(signedAmount, 2, MidpointRounding.AwayFromZero))
                continue;

            var candidateCurrency = NormalizeCurrency(candidate.Currency);
            // Both sides map a blank currency to EUR, so a line with no currency matches a
            // candidate stored in EUR.
            if (!string.IsNullOrWhiteSpace(currency) && !string.Equals(candidateCurrency, currency, StringComparison.OrdinalIgnoreCase))
                continue;

            // The absolute distance in whole days. A line on the 3rd and a candidate on the 1st
            // are 2 apart and still match; 3 days apart does not. The fallback and weak keys do
            // not use this tolerance, because they embed the exact date.
            var dayDistance = Math.Abs((candidateDate.Value - effectiveDate.Date).Days);
            var dateMatches = dayDistance <= 2;
            var candidateReference = ExtractReference(candidate.RawJson, candidate.Description, candidate.Origin);
            var strongReferenceMatch = !string.IsNullOrWhiteSpace(extractedReference) &&
                                       !string.IsNullOrWhiteSpace(candidateReference) &&
                                       string.Equals(extractedReference, candidateReference, StringComparison.Ordinal);
            // Rebuilds the line's strong key with the candidate's tenant and account key so that
            // it is comparable with the candidate's stored strong key. The tenant is trimmed and
            // lowercased inside the builder, so spacing or case differences in the tenant id do
            // not matter.
            var lineStrongKey = BuildStrongMovementKey(candidate.TenantId, candidateAccountKey, effectiveDate, extractedReference, signedAmount, currency);
            var strongKeyMatch = !string.IsNullOrWhiteSpace(candidate.StrongMovementKey) &&
                                 !string.IsNullOrWhiteSpace(lineStrongKey) &&
                                 string.Equals(candidate.StrongMovementKey, lineStrongKey, StringComparison.Ordinal);

            // A reference taken from the description rather than from JSON only proves the same
            // movement when the running balances agree (or one is missing), so two equal movements
            // of one day with their own balances are not a strong match.
            var sameBalance = referenceFromJson || accountBalance is null || candidate.AccountBalance is null
                              || candidate.AccountBalance == accountBalance;

            // A reference match counts only within the two-day window, while a strong-key match
            // needs no window because the key already embeds the date. In both cases the balance
            // check must also hold.
            if (((strongReferenceMatch && dateMatches) || strongKeyMatch) && sameBalance)
            {
                return new DuplicateMatch
                {
                    LineId = candidate.LineId,
                    Kind = BankStatementDuplicateStatus.StrongDuplicateSkipped,
                    Score = 1m,
                    Reason = strongReferenceMatch ? "matching normalized reference" : "matching strong key",
                    Evidence = new[]
                    {
                        $"account:{accountKey}",
                        $"amount:{decimal.Round(signedAmount, 2, MidpointRounding.AwayFromZero).ToString("0.00", CultureInfo.InvariantCulture)}",
                        $"date:{effectiveDate:yyyy-MM-dd}",
                        string.IsNullOrWhiteSpace(extractedReference) ? "reference:missing" : $"reference:{extractedReference}"
                    }
                };
            }

            // Compared with the candidate's stored fallback key. That key embeds the running
            // balance, so two equal movements with different balances yield different keys even
            // though sameBalance is not checked here.
            if (!string.IsNullOrWhiteSpace(fallbackKey) &&
                !string.IsNullOrWhiteSpace(candidate.FallbackMovementKey) &&
                string.Equals(candidate.FallbackMovementKey, fallbackKey, StringComparison.Ordinal))
            {
                return new DuplicateMatch
                {
                    LineId = candidate.LineId,
                    Kind = BankStatementDuplicateStatus.StrongDuplicateSkipped,
                    Score = 0.98m,
                    Reason = "matching fallback key",
                    Evidence = new[] { $"fallback_key:{fallbackKey}" }
                };
            }

            var descriptionSimilarity = SimilarityScore(normalizedDescription, NormalizeToken(candidate.Description));
            var weakKeyMatch = !string.IsNullOrWhiteSpace(weakKey) &&
                               !string.IsNullOrWhiteSpace(candidate.WeakSimilarityKey) &&
                               string.Equals(candidate.WeakSimilarityKey, weakKey, StringComparison.Ordinal);

            // && binds tighter than ||, so a weak-key match qualifies on its own whatever the day
            // distance, while description similarity also needs the two-day window.
            if (dateMatches && descriptionSimilarity >= 0.84m || weakKeyMatch)
            {
                // A weak-key match lifts the score to at least 0.90. For example, a similarity of
                // 0.50 with a weak-key match scores 0.90, and a similarity of 0.95 stays 0.95.
                var similarityScore = Math.Max(descriptionSimilarity, weakKeyMatch ? 0.90m : 0m);
                if (suspectedCandidate is null || similarityScore > suspectedCandidate.Score)
                {
                    suspectedCandidate = new DuplicateMatch
                    {
                        LineId = candidate.LineId,
                        Kind = BankStatementDuplicateStatus.SuspectedDuplicate,
                        Score = similarityScore,
                        Reason = weakKeyMatch ? "matching weak similarity key" : "same account/date/amount with similar description",
                        Evidence = new[]
                        {
                            $"date_distance_days:{dayDistance}",
                            $"description_similarity:{similarityScore.ToString("0.00", CultureInfo.InvariantCulture)}"
                        }
                    };
                }
            }
        }

        return suspectedCandidate;
    }

    internal static string ExtractReference(string? rawJson, string? description, string? origin)
    {
        // With no JSON reference, the normalized description becomes the "reference", so two lines
        // with equal descriptions and balances count as a reference match. Descriptions over 128
        // characters are replaced by origin.
        return JsonReference(rawJson, description, origin)
            ?? NormalizeToken(description is { Length: <= 128 } ? description : origin);
    }

    private static string? JsonReference(string? rawJson, string? description, string? origin)
    {
        // Description and origin only give a reference here if they are themselves a JSON object
        // with a reference property. Plain text gives none.
        foreach (var source in new[] { rawJson, description, origin })
        {
            // Sources that are blank or contain only punctuation are skipped before any parse is
            // attempted.
            if (string.IsNullOrWhiteSpace(NormalizeToken(source)))
                continue;

            if (TryExtractReferenceFromJson(source, out var jsonReference))
                return jsonReference!;
        }

        return null;
    }

    /// <summary>
    /// Blank or null becomes EUR; anything else is trimmed and uppercased, so ' eur ' becomes
    /// 'EUR'.
    /// </summary>
    internal static string NormalizeCurrency(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return "EUR";
        return raw.Trim().ToUpperInvariant();
    }

    internal static string NormalizeAccountKey(string? financialAccountExternalRef, string? accountExternalRefHint)
    {
        var raw = !string.IsNullOrWhiteSpace(financialAccountExternalRef) ? financialAccountExternalRef : accountExternalRefHint;
        return NormalizeToken(raw);
    }

    /// <summary>
    /// Returns an empty string for blank input, which fails validation in Evaluate. Any other value
    /// is trimmed and lowercased, so ' Debito ' also reaches 'debito' through the last step.
    /// </summary>
    internal static string NormalizeMovType(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return string.Empty;

        if (string.Equals(raw, "credito", StringComparison.OrdinalIgnoreCase))
            return "credito";
        if (string.Equals(raw, "debito", StringComparison.OrdinalIgnoreCase))
            return "debito";

        return raw.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Debits become negative and credits positive, unrounded: a debit of 12.5 or of -12.5 both
    /// give -12.5. Any other type keeps its stored sign and is rounded to cents, so 3.456 gives
    /// 3.46.
    /// </summary>
    internal static decimal? NormalizeAmountSign(string normalizedMovType, decimal? amount)
    {
        if (amount is null)
            return null;

        if (string.Equals(normalizedMovType, "debito", StringComparison.Ordinal))
            return -Math.Abs(amount.Value);

        if (string.Equals(normalizedMovType, "credito", StringComparison.Ordinal))
            return Math.Abs(amount.Value);

        return decimal.Round(amount.Value, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Joins the fields with '|' and hashes them to 64 lowercase hex characters, or returns an
    /// empty string when tenant, account or amount is missing. A missing date leaves an empty
    /// segment rather than blocking the key. The amount is written with two decimals in the
    /// invariant culture, so 5 becomes 5.00.
    /// </summary>
    internal static string BuildStrongMovementKey(
        string? tenantId,
        string? accountKey,
        DateTime? date,
        string? externalReference,
        decimal? signedAmount,
        string? currency)
    {
        if (string.IsNullOrWhiteSpace(tenantId) ||
            string.IsNullOrWhiteSpace(accountKey) ||
            signedAmount is null)
        {
            return string.Empty;
        }

        return ToSha256Hex(string.Join('|',
            tenantId.Trim().ToLowerInvariant(),
            accountKey.Trim().ToLowerInvariant(),
            date?.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty,
            NormalizeToken(externalReference),
            signedAmount.Value.ToString("0.00", CultureInfo.InvariantCulture),
            NormalizeCurrency(currency)));
    }

    /// <summary>
    /// Unlike the strong key, this one also requires a date and a movement type. It embeds the
    /// running balance, left empty when null, and the full normalised description.
    /// </summary>
    internal static string BuildFallbackMovementKey(
        string? tenantId,
        string? accountKey,
        DateTime? date,
        decimal? signedAmount,
        string? normalizedMovType,
        decimal? accountBalance,
        string? normalizedDescription)
    {
        if (string.IsNullOrWhiteSpace(tenantId) ||
            string.IsNullOrWhiteSpace(accountKey) ||
            date is null ||
            signedAmount is null ||
            string.IsNullOrWhiteSpace(normalizedMovType))
        {
            return string.Empty;
        }

        return ToSha256Hex(string.Join('|',
            tenantId.Trim().ToLowerInvariant(),
            accountKey.Trim().ToLowerInvariant(),
            date.Value.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            signedAmount.Value.ToString("0.00", CultureInfo.InvariantCulture),
            normalizedMovType.Trim().ToLowerInvariant(),
            accountBalance?.ToString("0.00", CultureInfo.InvariantCulture) ?? string.Empty,
            normalizedDescription));
    }

    /// <summary>
    /// The same fields as the fallback key, without the balance and with the simplified
    /// description. Lines that differ only in numbers, one-character tokens or balance therefore
    /// share this key.
    /// </summary>
    internal static string BuildWeakSimilarityKey(
        string? tenantId,
        string? accountKey,
        DateTime? date,
        decimal? signedAmount,
        string? normalizedMovType,
        string? simplifiedDescription)
    {
        if (string.IsNullOrWhiteSpace(tenantId) ||
            string.IsNullOrWhiteSpace(accountKey) ||
            date is null ||
            signedAmount is null ||
            string.IsNullOrWhiteSpace(normalizedMovType))
        {
            return string.Empty;
        }

        return ToSha256Hex(string.Join('|',
            tenantId.Trim().ToLowerInvariant(),
            accountKey.Trim().ToLowerInvariant(),
            date.Value.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            signedAmount.Value.ToString("0.00", CultureInfo.InvariantCulture),
            normalizedMovType.Trim().ToLowerInvariant(),
            simplifiedDescription));
    }

    /// <summary>
    /// Lowercases the text, keeps letters and digits, and collapses every run of other characters
    /// into one space, with none at the start or end. For example, 'Card Pay.#42' becomes 'card pay
    /// 42'.
    /// </summary>
    internal static string NormalizeToken(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        var result = new StringBuilder(value.Length);
        var previousWasSeparator = false;

        foreach (var ch in value.Trim().ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(ch))
            {
                if (previousWasSeparator && result.Length > 0)
                    result.Append(' ');
                result.Append(ch);
                previousWasSeparator = false;
                continue;
            }

            previousWasSeparator = true;
        }

        return result.ToString();
    }

    /// <summary>
    /// Drops one-character tokens and any token that parses as a number. NumberStyles.Any allows
    /// exponents, so a token like '1e5' is removed too: 'card pay 42 x' becomes 'card pay'.
    /// </summary>
    internal static string SimplifyDescription(string? value)
    {
        var normalized = NormalizeToken(value);
        if (string.IsNullOrWhiteSpace(normalized))
            return string.Empty;

        var tokens = normalized
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(token => token.Length > 1 && !decimal.TryParse(token, NumberStyles.Any, CultureInfo.InvariantCulture, out _))
            .ToArray();

        return string.Join(' ', tokens);
    }

    /// <summary>
    /// Jaccard index over distinct tokens, rounded to four places. 'card pay shop' against 'card
    /// pay market' shares 2 of 4 tokens and scores 0.5. Reaching the 0.84 threshold with one extra
    /// token on one side needs 6 shared tokens, since 6/7 ≈ 0.8571 while 5/6 ≈ 0.8333.
    /// </summary>
    internal static decimal SimilarityScore(string left, string right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
            return 0m;

        if (string.Equals(left, right, StringComparison.Ordinal))
            return 1m;

        var leftTokens = left.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var rightTokens = right.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        if (leftTokens.Length == 0 || rightTokens.Length == 0)
            return 0m;

        var intersection = leftTokens.Intersect(rightTokens, StringComparer.Ordinal).Count();
        var unionCount = leftTokens.Distinct(StringComparer.Ordinal).Union(rightTokens.Distinct(StringComparer.Ordinal), StringComparer.Ordinal).Count();

        if (unionCount == 0)
            return 0m;

        return decimal.Round((decimal)intersection / unionCount, 4, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Invalid JSON is caught and reported as no reference. A root that is not an object yields
    /// nothing, and a non-string value such as {"ref": 123} is skipped.
    /// </summary>
    private static bool TryExtractReferenceFromJson(string? rawJson, out string? reference)
    {
        reference = null;
        if (string.IsNullOrWhiteSpace(rawJson))
            return false;

        try
        {
            using var jsonDocument = JsonDocument.Parse(rawJson);
            var root = jsonDocument.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return false;

            foreach (var key in ReferenceKeys)
            {
                if (!root.TryGetProperty(key, out var value))
                    continue;

                if (value.ValueKind != JsonValueKind.String)
                    continue;

                var normalized = NormalizeToken(value.GetString());
                if (string.IsNullOrWhiteSpace(normalized))
                    continue;

                reference = normalized;
                return true;
            }
        }
        catch
        {
            return false;
        }

        return false;
    }

    private static string ToSha256Hex(string raw)
    {
        // UTF-8 bytes hashed with SHA-256 and written as 64 lowercase hex characters. The
        // lowercase form matters because keys are compared ordinally.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>
    /// Internal carrier for FindBestCandidate's choice; Evaluate copies its fields into the public
    /// result.
    /// </summary>
    private sealed class DuplicateMatch
    {
        public Guid LineId { get; init; }
        public BankStatementDuplicateStatus Kind { get; init; }
        public decimal Score { get; init; }
        public string Reason { get; init; } = string.Empty;
        public IReadOnlyList<string> Evidence { get; init; } = Array.Empty<string>();
    }
}
