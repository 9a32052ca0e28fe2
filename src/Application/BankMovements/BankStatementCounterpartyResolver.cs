/*
 * Works out who a bank statement line was paid to or received from. ResolveAsync normalizes the
 * description and origin, builds up to four comparison texts, and tests them against the alias
 * rules the repository returns for the tenant; the best-ranked match wins. When no active rule
 * matches, a fallback keyed on operationType returns a fixed counterparty (Estado or Banco),
 * extracts a name from the text with per-type cleanup, or reports the line as unknown. Every
 * result carries a confidence clamped to 0..1 and a resolution source string.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.BankMovements;

namespace PririVel.Application.BankMovements;

public sealed class BankStatementCounterpartyResolver : IBankStatementCounterpartyResolver
{
    /// <summary>
    /// Queried once per ResolveAsync call for the tenant's applicable rules.
    /// </summary>
    private readonly IBankMovementCounterpartyAliasRepository _aliases;

    public BankStatementCounterpartyResolver(IBankMovementCounterpartyAliasRepository aliases)
    {
        _aliases = aliases;
    }

    public async Task<BankStatementCounterpartyResolution> ResolveAsync(
        string tenantId,
        string description,
        string rawOrigin,
        string operationType,
        string movType,
        decimal? amount,
        CancellationToken ct)
    {
        // A blank tenant id is rejected before any repository call.
        if (string.IsNullOrWhiteSpace(tenantId))
            throw new InvalidOperationException("TenantId is required.");

        var normalizedDescription = BankStatementDescriptionNormalizer.NormalizeForComparison(description);
        var normalizedOrigin = BankStatementDescriptionNormalizer.NormalizeForComparison(rawOrigin);
        // The raw description and origin are passed too, so the candidate list also holds their
        // independently normalized forms.
        var candidateTexts = BuildCandidateTexts(operationType, normalizedDescription, normalizedOrigin, description, rawOrigin);

        // The repository decides which rules are applicable; the ranking below still prefers rules
        // whose TenantId equals the caller's.
        var aliasRules = await _aliases.ListApplicableAsync(tenantId.Trim(), ct);
        var aliasMatch = TryMatchAlias(aliasRules, candidateTexts, tenantId);
        if (aliasMatch is not null)
            return aliasMatch;

        // Reached only when no active rule matched any candidate text.
        return ResolveFallback(description, rawOrigin, operationType, movType, amount);
    }

    /// <summary>
    /// Tests every active rule against every candidate text and keeps the single best match by a
    /// four-part rank compared left to right, lower being better: own-tenant rule first, then match
    /// type (exact, starts_with, contains, regex), then the rule's Priority, then the longer
    /// normalized pattern. For example, an own-tenant contains rule beats another tenant's exact
    /// rule, and between two contains rules with equal priority the pattern 'padaria central' beats
    /// 'padaria'. Returns null when nothing matches.
    /// </summary>
    private static BankStatementCounterpartyResolution? TryMatchAlias(
        IReadOnlyList<BankMovementCounterpartyAliasRule> aliasRules,
        IReadOnlyList<string> candidateTexts,
        string tenantId)
    {
        BankMovementCounterpartyAliasRule? bestRule = null;
        string? bestRawMatch = null;
        (int TenantRank, int MatchRank, int Priority, int PatternLength) bestRank = (int.MaxValue, int.MaxValue, int.MaxValue, -1);

        foreach (var rule in aliasRules)
        {
            if (!rule.IsActive)
                continue;

            // NormalizedPattern is preferred, with Pattern as fallback when it normalizes to null.
            // Both go through the same comparison normalizer as the candidates, so they meet in
            // lowercase, diacritic-free form.
            var normalizedPattern = BankStatementDescriptionNormalizer.NormalizePattern(rule.NormalizedPattern) ?? BankStatementDescriptionNormalizer.NormalizePattern(rule.Pattern);
            if (string.IsNullOrWhiteSpace(normalizedPattern))
                continue;

            foreach (var candidate in candidateTexts)
            {
                if (string.IsNullOrWhiteSpace(candidate))
                    continue;

                // Regex rules are tested with the raw Pattern against the normalized candidate, so
                // their expressions must target lowercase, diacritic-free text with punctuation
                // turned into spaces.
                if (!Matches(rule.MatchType, candidate, normalizedPattern, rule.Pattern))
                    continue;

                var tenantRank = string.Equals(rule.TenantId, tenantId, StringComparison.OrdinalIgnoreCase) ? 0 : 1;
                var matchRank = GetMatchRank(rule.MatchType);
                // Pattern length is negated so that a longer pattern sorts lower and wins.
                var rank = (TenantRank: tenantRank, MatchRank: matchRank, Priority: rule.Priority, PatternLength: -normalizedPattern.Length);
                // The comparison is strict, so on a full tie the earlier rule is kept, and for a
                // single rule the earlier candidate in list order is kept.
                if (bestRule is null || Comparer<(int TenantRank, int MatchRank, int Priority, int PatternLength)>.Default.Compare(rank, bestRank) < 0)
                {
                    bestRule = rule;
                    bestRawMatch = candidate;
                    bestRank = rank;
                }
            }
        }

        if (bestRule is null)
            return null;

        // CounterpartyRaw is the normalized candidate text that matched, not the original
        // statement text. Display falls back to the canonical name when the rule has none.
        return new BankStatementCounterpartyResolution
        {
            CounterpartyRaw = bestRawMatch,
            CounterpartyDisplay = string.IsNullOrWhiteSpace(bestRule.DisplayCounterparty) ? bestRule.CanonicalCounterparty : bestRule.DisplayCounterparty.Trim(),
            CounterpartyCanonical = bestRule.CanonicalCounterparty.Trim(),
            Confidence = ClampConfidence(bestRule.Confidence),
            ResolutionSource = "alias_rule",
            MatchedAliasRuleId = bestRule.Id
        };
    }

    /// <summary>
    /// Maps operationType, ignoring case, to a fixed or heuristic counterparty. Inputs are
    /// display-normalized, keeping case and accents, and a candidate name is extracted once up
    /// front. Bank-internal types get Banco or Estado, payment and purchase types get a title-cased
    /// name, and unknown or unlisted types get zero confidence with source unknown.
    /// </summary>
    private static BankStatementCounterpartyResolution ResolveFallback(
        string description,
        string rawOrigin,
        string operationType,
        string movType,
        decimal? amount)
    {
        var display = BankStatementDescriptionNormalizer.NormalizeForDisplay(description);
        var origin = BankStatementDescriptionNormalizer.NormalizeForDisplay(rawOrigin);
        var candidate = ExtractCandidate(operationType, display, origin);

        if (string.Equals(operationType, "government_payment", StringComparison.OrdinalIgnoreCase))
        {
            // Government and bank fee or tax lines keep the statement text as raw and ignore the
            // extracted candidate.
            return BuildFixed("Estado", "Estado", display ?? origin, 0.98m, "bank_internal");
        }

        if (string.Equals(operationType, "bank_fee", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(operationType, "bank_fee_reversal", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(operationType, "bank_tax", StringComparison.OrdinalIgnoreCase))
        {
            return BuildFixed("Banco", "Banco", display ?? origin, 0.98m, "bank_internal");
        }

        if (string.Equals(operationType, "loan_payment", StringComparison.OrdinalIgnoreCase))
        {
            // Loan and ATM lines name the bank but keep the extracted segment as raw text, with
            // lower confidence than fee lines.
            return BuildFixed("Banco", "Banco", candidate ?? display ?? origin, 0.85m, "deterministic_parser");
        }

        if (string.Equals(operationType, "atm_withdrawal", StringComparison.OrdinalIgnoreCase))
        {
            return BuildFixed("Banco", "Banco", candidate ?? display ?? origin, 0.80m, "deterministic_parser");
        }

        if (string.Equals(operationType, "unknown", StringComparison.OrdinalIgnoreCase))
        {
            // An explicit unknown type keeps the extracted text as raw but names no counterparty.
            return new BankStatementCounterpartyResolution
            {
                CounterpartyRaw = candidate,
                CounterpartyDisplay = null,
                CounterpartyCanonical = null,
                Confidence = 0.0m,
                ResolutionSource = "unknown"
            };
        }

        if (string.Equals(operationType, "refund", StringComparison.OrdinalIgnoreCase))
        {
            // Refunds prefer the extracted candidate, then the origin text, then the description.
            var refundName = candidate ?? origin ?? display;
            return BuildHeuristic(refundName, refundName, refundName, 0.65m, "deterministic_parser");
        }

        if (string.Equals(operationType, "paypal_payment", StringComparison.OrdinalIgnoreCase))
        {
            var paypalName = candidate ?? origin ?? display;
            return BuildHeuristic(paypalName, paypalName, paypalName, 0.60m, "deterministic_parser");
        }

        if (string.Equals(operationType, "direct_debit", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(operationType, "sepa_transfer", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(operationType, "bank_transfer_payment", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(operationType, "service_payment", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(operationType, "card_purchase", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(operationType, "online_card_purchase", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(operationType, "foreign_card_purchase", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(operationType, "mbway_purchase", StringComparison.OrdinalIgnoreCase))
        {
            var name = candidate ?? origin ?? display;
            // Confidence here depends on the name's word count and on which inputs were supplied.
            var confidence = EstimateConfidence(operationType, name, amount, movType);
            return BuildHeuristic(name, name, name, confidence, "deterministic_parser");
        }

        // Any other operationType, including null, gets the same shape as the unknown branch.
        return new BankStatementCounterpartyResolution
        {
            CounterpartyRaw = candidate,
            CounterpartyDisplay = null,
            CounterpartyCanonical = null,
            Confidence = 0.0m,
            ResolutionSource = "unknown"
        };
    }

    /// <summary>
    /// Builds an additive score: 0.55 base, plus 0.05 each for a non-blank operationType, movType
    /// and amount, plus 0.10 when the name has at most four words, so the score is at most 0.80.
    /// Example: 'Padaria Central' with movType and amount set scores 0.55 + 0.05 + 0.10 + 0.05 +
    /// 0.05 = 0.80, while a five-word name with no amount scores 0.65. A blank name scores 0.
    /// </summary>
    private static decimal EstimateConfidence(string operationType, string? candidate, decimal? amount, string movType)
    {
        if (string.IsNullOrWhiteSpace(candidate))
            return 0.0m;

        var score = 0.55m;
        if (!string.IsNullOrWhiteSpace(operationType))
            score += 0.05m;
        if (candidate.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length <= 4)
            score += 0.10m;
        if (!string.IsNullOrWhiteSpace(movType))
            score += 0.05m;
        if (amount.HasValue)
            score += 0.05m;

        return ClampConfidence(score);
    }

    /// <summary>
    /// Uses the names as given; only the confidence is clamped.
    /// </summary>
    private static BankStatementCounterpartyResolution BuildFixed(string counterparty, string display, string? raw, decimal confidence, string source)
    {
        return new BankStatementCounterpartyResolution
        {
            CounterpartyRaw = raw,
            CounterpartyDisplay = display,
            CounterpartyCanonical = counterparty,
            Confidence = ClampConfidence(confidence),
            ResolutionSource = source
        };
    }

    /// <summary>
    /// Title-cases the first non-null of canonical, display and raw and uses it as both display and
    /// canonical name. If that normalizes to nothing, the result is demoted to unknown with zero
    /// confidence, whatever confidence was passed in.
    /// </summary>
    private static BankStatementCounterpartyResolution BuildHeuristic(string? raw, string? display, string? canonical, decimal confidence, string source)
    {
        var normalized = NormalizeDisplayCandidate(canonical ?? display ?? raw);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return new BankStatementCounterpartyResolution
            {
                CounterpartyRaw = raw,
                CounterpartyDisplay = null,
                CounterpartyCanonical = null,
                Confidence = 0.0m,
                ResolutionSource = "unknown"
            };
        }

        return new BankStatementCounterpartyResolution
        {
            CounterpartyRaw = raw,
            CounterpartyDisplay = normalized,
            CounterpartyCanonical = normalized,
            Confidence = ClampConfidence(confidence),
            ResolutionSource = source
        };
    }

    /// <summary>
    /// Joins description and origin and applies per-type cleanup before FirstMeaningfulSegment cuts
    /// a short name. Prefix checks ignore case but do not fold accents, so they match
    /// comparison-normalized input directly, while display-normalized input matches only when
    /// written without accents. The result is null only for blank input; otherwise it may be an
    /// empty string.
    /// </summary>
    private static string? ExtractCandidate(string operationType, string? description, string? origin)
    {
        // A null part joins as empty text, and the trailing space this leaves is trimmed.
        var source = string.Join(' ', new[] { description, origin }).Trim();
        if (string.IsNullOrWhiteSpace(source))
            return null;

        var normalized = source.ToLowerInvariant();

        if (string.Equals(operationType, "refund", StringComparison.OrdinalIgnoreCase))
        {
            source = StripPrefix(source, "devol compra");
            source = StripPrefix(source, "devolucao compra");
            source = RemoveMaskTokens(source);
            source = RemoveTrailingNumbers(source);
            return FirstMeaningfulSegment(source);
        }

        if (string.Equals(operationType, "paypal_payment", StringComparison.OrdinalIgnoreCase))
        {
            // The lowercase copy makes the search case-blind. The text from 'paypal' onward
            // becomes the candidate without segment trimming; without it, control falls through to
            // the generic segment at the end.
            var idx = normalized.IndexOf("paypal", StringComparison.Ordinal);
            if (idx >= 0)
                return source[idx..].Trim();
        }

        if (string.Equals(operationType, "card_purchase", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(operationType, "online_card_purchase", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(operationType, "foreign_card_purchase", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(operationType, "mbway_purchase", StringComparison.OrdinalIgnoreCase))
        {
            source = StripCommonPurchasePrefix(source);
            source = RemoveMaskTokens(source);
            return FirstMeaningfulSegment(source);
        }

        if (string.Equals(operationType, "direct_debit", StringComparison.OrdinalIgnoreCase))
        {
            source = StripPrefix(source, "cobranca sdd");
            source = RemoveTrailingNumbers(source);
            // Keeps only the text before the first hyphen: 'cobranca sdd ACME SERVICOS - REF 55'
            // becomes 'ACME SERVICOS'.
            var direct = source.Split('-', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            return FirstMeaningfulSegment(direct.Length > 0 ? direct[0] : source);
        }

        if (string.Equals(operationType, "sepa_transfer", StringComparison.OrdinalIgnoreCase))
        {
            source = StripPrefix(source, "trf imediata sepa");
            source = StripPrefix(source, "pag trans bancaria");
            // The name is taken after ' de ' when present, otherwise after ' para '; the offsets 4
            // and 6 are the lengths of those separators.
            var deIdx = source.IndexOf(" de ", StringComparison.OrdinalIgnoreCase);
            var paraIdx = source.IndexOf(" para ", StringComparison.OrdinalIgnoreCase);
            if (deIdx >= 0)
                source = source[(deIdx + 4)..];
            else if (paraIdx >= 0)
                source = source[(paraIdx + 6)..];
            return FirstMeaningfulSegment(source);
        }

        if (string.Equals(operationType, "service_payment", StringComparison.OrdinalIgnoreCase))
        {
            source = StripPrefix(source, "pag serv");
            // Drops tokens such as 'app 12345' before the other standalone numbers are removed.
            source = RegexReplace(source, @"\bapp\s+\d+\b", " ");
            source = RemoveTrailingNumbers(source);
            return FirstMeaningfulSegment(source);
        }

        if (string.Equals(operationType, "government_payment", StringComparison.OrdinalIgnoreCase))
        {
            return "Estado";
        }

        if (string.Equals(operationType, "bank_fee", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(operationType, "bank_fee_reversal", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(operationType, "bank_tax", StringComparison.OrdinalIgnoreCase))
        {
            return "Banco";
        }

        if (string.Equals(operationType, "loan_payment", StringComparison.OrdinalIgnoreCase))
        {
            return FirstMeaningfulSegment(source);
        }

        if (string.Equals(operationType, "atm_withdrawal", StringComparison.OrdinalIgnoreCase))
        {
            return "Banco";
        }

        return FirstMeaningfulSegment(source);
    }

    /// <summary>
    /// Produces the texts that alias rules are tested against, in this order: extracted candidate,
    /// origin, description, then description and origin together, each comparison-normalized. Blank
    /// entries are dropped and duplicates are removed ignoring case, keeping the first, so this
    /// order decides which text is reported when one rule matches several.
    /// </summary>
    private static IReadOnlyList<string> BuildCandidateTexts(string operationType, string normalizedDescription, string normalizedOrigin, string rawDescription, string rawOrigin)
    {
        var candidate = ExtractCandidate(operationType, normalizedDescription, normalizedOrigin);
        var list = new List<string?>(4)
        {
            BankStatementDescriptionNormalizer.NormalizeForComparison(candidate),
            BankStatementDescriptionNormalizer.NormalizeForComparison(rawOrigin),
            BankStatementDescriptionNormalizer.NormalizeForComparison(rawDescription),
            BankStatementDescriptionNormalizer.NormalizeForComparison(normalizedDescription + " " + normalizedOrigin)
        };

        return list.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList()!;
    }

    /// <summary>
    /// Removes at most one prefix, the first in list order that the text starts with, so longer
    /// forms must come before the generic 'compra '.
    /// </summary>
    private static string StripCommonPurchasePrefix(string text)
    {
        var prefixes = new[]
        {
            "compra internet cartao",
            "compra mb cartao",
            "compra cartao",
            "compra mbw",
            "compra estrang",
            "compra estrange",
            "compra "
        };

        foreach (var prefix in prefixes)
        {
            if (text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                text = text[prefix.Length..].Trim();
                break;
            }
        }

        return text;
    }

    /// <summary>
    /// Ignores case; the remainder is trimmed only when the prefix was present.
    /// </summary>
    private static string StripPrefix(string text, string prefix)
    {
        if (!text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            return text;
        return text[prefix.Length..].Trim();
    }

    /// <summary>
    /// Replaces a run of asterisks, with any digits after it and one closing asterisk, by a space,
    /// e.g. '**1234*' or '****'.
    /// </summary>
    private static string RemoveMaskTokens(string text)
    {
        return RegexReplace(text, @"\*+\d*\*?", " ");
    }

    /// <summary>
    /// Replaces every standalone digit run, not only trailing ones; digits inside a word such as
    /// 'a1' stay.
    /// </summary>
    private static string RemoveTrailingNumbers(string text)
    {
        return RegexReplace(text, @"\b\d+\b", " ");
    }

    /// <summary>
    /// Keeps up to four leading tokens and stops at the first token in the stop set. 'Padaria
    /// Central PT 1234' gives 'Padaria Central'. If the very first token is a stop token, that
    /// token alone is returned, so 'PT Servicos Lda' gives 'PT'. Blank input gives an empty string.
    /// </summary>
    private static string FirstMeaningfulSegment(string? text)
    {
        var normalized = BankStatementDescriptionNormalizer.NormalizeForDisplay(text);
        if (string.IsNullOrWhiteSpace(normalized))
            return string.Empty;

        var parts = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
            return string.Empty;

        var stopTokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "pending", "app", "com", "d", "c", "cc", "ir", "irl", "lux", "ams", "eur", "pt", "es", "fr", "de", "it", "nl"
        };

        var meaningful = new List<string>();
        foreach (var part in parts)
        {
            if (stopTokens.Contains(part))
                break;
            meaningful.Add(part);
            if (meaningful.Count >= 4)
                break;
        }

        if (meaningful.Count == 0)
            meaningful.Add(parts[0]);

        return string.Join(' ', meaningful);
    }

    /// <summary>
    /// Lowercases first because TextInfo.ToTitleCase leaves all-uppercase words unchanged, so
    /// 'PADARIA CENTRAL' becomes 'Padaria Central'.
    /// </summary>
    private static string NormalizeDisplayCandidate(string? value)
    {
        var normalized = BankStatementDescriptionNormalizer.NormalizeForDisplay(value);
        if (string.IsNullOrWhiteSpace(normalized))
            return string.Empty;

        return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(normalized.ToLowerInvariant());
    }

    private static string RegexReplace(string value, string pattern, string replacement)
    {
        return Regex.Replace(value, pattern, replacement, RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Lower is preferred. Unrecognized types get 4 but never reach ranking, because Matches
    /// rejects them.
    /// </summary>
    private static int GetMatchRank(string? matchType)
    {
        return matchType?.Trim().ToLowerInvariant() switch
        {
            "exact" => 0,
            "starts_with" => 1,
            "contains" => 2,
            "regex" => 3,
            _ => 4
        };
    }

    /// <summary>
    /// Null or unrecognized match types never match. Exact, starts_with and contains use the
    /// normalized pattern and ignore case, while regex uses the raw pattern.
    /// </summary>
    private static bool Matches(string? matchType, string candidate, string? normalizedPattern, string? rawPattern)
    {
        return matchType?.Trim().ToLowerInvariant() switch
        {
            "exact" => string.Equals(candidate, normalizedPattern, StringComparison.OrdinalIgnoreCase),
            "starts_with" => candidate.StartsWith(normalizedPattern!, StringComparison.OrdinalIgnoreCase),
            "contains" => candidate.Contains(normalizedPattern!, StringComparison.OrdinalIgnoreCase),
            "regex" => Regex.IsMatch(candidate, rawPattern!, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant),
            _ => false
        };
    }

    /// <summary>
    /// Rounds to four decimals with halves away from zero, then limits the result to 0..1; 0.12345
    /// gives 0.1235 and 1.2 gives 1.
    /// </summary>
    private static decimal ClampConfidence(decimal value)
    {
        return Math.Min(1m, Math.Max(0m, decimal.Round(value, 4, MidpointRounding.AwayFromZero)));
    }
}
