/*
 * Builds canonical account references of the form bank:<value>, card:<value> or
 * card:<brand>:<last4>, and cash:<token> from manual form fields, a single identifier, free-text
 * statement origins or an already matched reference, and compares refs for provisioning. Every
 * builder passes its result through NormalizeExternalRef, which trims, lowercases, strips
 * whitespace and rewrites the tail of each prefix, so refs reached by different paths compare as
 * equal strings. Bank tails end up as uppercase A-Z0-9 with any bank slug dropped, while card and
 * cash tails become lowercase hyphenated tokens. Builders return null when their inputs clean down
 * to nothing usable.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using PririVel.Domain.Financial;

namespace PririVel.Common.Financial;

public static class FinancialAccountExternalRefBuilder
{
    /// <summary>
    /// Picks the builder for the account type and ignores the fields meant for the other types; any
    /// other account type yields null, as does a bank with no IBAN or a card whose last4 is not
    /// exactly four digits.
    /// </summary>
    public static string? BuildManual(
        FinancialAccountType accountType,
        string? bankName = null,
        string? iban = null,
        string? cardBrand = null,
        string? cardLast4 = null,
        string? cashLabel = null)
    {
        return accountType switch
        {
            FinancialAccountType.bank_account => BuildBankExternalRef(bankName, iban),
            FinancialAccountType.credit_card => BuildCardExternalRef(cardBrand, cardLast4),
            FinancialAccountType.cash => BuildCashExternalRef(cashLabel),
            _ => null
        };
    }

    public static string? BuildManualFromIdentifier(FinancialAccountType accountType, string? identifier)
    {
        if (string.IsNullOrWhiteSpace(identifier))
        {
            return null;
        }

        return accountType switch
        {
            FinancialAccountType.bank_account => BuildBankFromIdentifier(identifier),
            FinancialAccountType.credit_card => BuildCardFromIdentifier(identifier),
            FinancialAccountType.cash => BuildCashExternalRef(identifier),
            _ => null
        };
    }

    /// <summary>
    /// Tries, in order, an already-prefixed ref, an IBAN-like string, exactly four digits, a long
    /// purely numeric account number, a cash keyword and finally a bank slug; the first match wins,
    /// so reordering the checks changes results.
    /// </summary>
    public static string? BuildFromStatementOrigin(string? origin)
    {
        if (string.IsNullOrWhiteSpace(origin))
        {
            return null;
        }

        var raw = origin.Trim();
        var normalizedExisting = NormalizeExternalRef(raw);
        if (!string.IsNullOrWhiteSpace(normalizedExisting) &&
            (normalizedExisting.StartsWith("bank:", StringComparison.OrdinalIgnoreCase) ||
             normalizedExisting.StartsWith("card:", StringComparison.OrdinalIgnoreCase) ||
             normalizedExisting.StartsWith("cash:", StringComparison.OrdinalIgnoreCase)))
        {
            return normalizedExisting;
        }

        var iban = NormalizeIban(raw);
        // Two letters followed by at least ten letters or digits after NormalizeIban counts as an
        // IBAN, so "PT50 1234 5678 90" becomes "bank:PT501234567890".
        if (Regex.IsMatch(iban, @"^[A-Z]{2}[A-Z0-9]{10,}$"))
        {
            return NormalizeExternalRef("bank:" + iban);
        }

        var digits = NormalizeDigits(raw);
        // Digits are gathered from the whole text, so "Visa 1844" (too short for the IBAN test)
        // becomes "card:1844".
        if (digits.Length == 4)
        {
            return NormalizeExternalRef($"card:{digits}");
        }

        // Eight or more digits count as a bank number only when the text has nothing but
        // whitespace, digits and - . * /; "0012-3456.789" becomes "bank:00123456789".
        if (digits.Length >= 8 && Regex.IsMatch(raw, @"^[\s\d\-\.\*\/]+$"))
        {
            return NormalizeExternalRef($"bank:{digits}");
        }

        var token = NormalizeIdentityToken(raw);
        if (string.IsNullOrWhiteSpace(token))
        {
            return null;
        }

        if (LooksLikeCash(raw))
        {
            return NormalizeExternalRef($"cash:{token}");
        }

        // NormalizeBankRef turns the slug into uppercase A-Z0-9, so "Conta à ordem" ends as
        // "bank:CONTAAORDEM".
        return NormalizeExternalRef($"bank:{token}");
    }

    /// <summary>
    /// A matched ref that survives normalization wins outright; otherwise the ref is built by type,
    /// with cash preferring the name hint and any other type using the normalized identifier
    /// itself.
    /// </summary>
    public static string? BuildAuto(FinancialAccountType accountType, string? matchedRef, string? identifier, string? nameHint)
    {
        var normalizedMatchedRef = NormalizeExternalRef(matchedRef);
        if (!string.IsNullOrWhiteSpace(normalizedMatchedRef))
        {
            return normalizedMatchedRef;
        }

        return accountType switch
        {
            FinancialAccountType.bank_account => BuildBankAutoExternalRef(identifier, nameHint),
            FinancialAccountType.credit_card => BuildCardAutoExternalRef(identifier, nameHint),
            FinancialAccountType.cash => BuildCashExternalRef(!string.IsNullOrWhiteSpace(nameHint) ? nameHint : identifier),
            _ => NormalizeExternalRef(identifier)
        };
    }

    // Statement ingestion should not create ad-hoc finance_account rows for transient
    // ids (for example XPTO/card-1844). We keep canonical bank/card refs only so
    // statement entries can be linked later from Manage Accounts with stable identity.
    public static string? BuildAutoForStatementProvisioning(
        FinancialAccountType accountType,
        string? matchedRef,
        string? identifier,
        string? nameHint)
    {
        // A ref such as "card:visa:1234" passes the stability check and is reused, while
        // "card:gold" is dropped and the ref is rebuilt from identifier and name hint without a
        // further check.
        var normalizedMatchedRef = NormalizeExternalRef(matchedRef);
        if (!string.IsNullOrWhiteSpace(normalizedMatchedRef) &&
            IsStableAutoStatementExternalRef(normalizedMatchedRef))
        {
            return normalizedMatchedRef;
        }

        return BuildAuto(accountType, null, identifier, nameHint);
    }

    /// <summary>
    /// All whitespace is removed, not only the ends, so "card: Visa : 1234" reads "card:visa:1234".
    /// Text without a bank, card or cash prefix comes back lowercased and unspaced but otherwise
    /// unchanged.
    /// </summary>
    public static string? NormalizeExternalRef(string? externalRef)
    {
        if (string.IsNullOrWhiteSpace(externalRef))
        {
            return null;
        }

        var normalized = externalRef.Trim().ToLowerInvariant();
        normalized = Regex.Replace(normalized, @"\s+", string.Empty);

        if (string.IsNullOrWhiteSpace(normalized))
        {
            return null;
        }

        if (normalized.StartsWith("bank:", StringComparison.Ordinal))
        {
            return NormalizeBankRef(normalized);
        }

        if (normalized.StartsWith("card:", StringComparison.Ordinal))
        {
            return NormalizeCardRef(normalized);
        }

        if (normalized.StartsWith("cash:", StringComparison.Ordinal))
        {
            return NormalizeCashRef(normalized);
        }

        return normalized;
    }

    public static string NormalizeForComparisonLoose(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var normalized = RemoveDiacritics(value).Trim().ToLowerInvariant();
        return Regex.Replace(normalized, @"[^a-z0-9]", string.Empty);
    }

    /// <summary>
    /// Refs match when they normalize equal, or when they share a prefix and their tails, loosely
    /// normalized with all later segments joined, are equal or one contains the other. Containment
    /// counts only when the contained tail has at least 8 characters: "cash:carteira" matches
    /// "cash:carteira-pessoal", but "cash:casa" does not match "cash:casa-2".
    /// </summary>
    public static bool AreEquivalentForProvisioning(string? leftExternalRef, string? rightExternalRef)
    {
        var left = NormalizeExternalRef(leftExternalRef);
        var right = NormalizeExternalRef(rightExternalRef);

        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
        {
            return false;
        }

        if (string.Equals(left, right, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var leftParts = left.Split(':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var rightParts = right.Split(':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (leftParts.Length < 2 || rightParts.Length < 2)
        {
            return false;
        }

        // Keep provider prefix strict (bank/card/cash), but allow tolerance on name part.
        if (!string.Equals(leftParts[0], rightParts[0], StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var leftNamePart = NormalizeForComparisonLoose(string.Join(":", leftParts.Skip(1)));
        var rightNamePart = NormalizeForComparisonLoose(string.Join(":", rightParts.Skip(1)));
        if (string.IsNullOrWhiteSpace(leftNamePart) || string.IsNullOrWhiteSpace(rightNamePart))
        {
            return false;
        }

        if (leftNamePart == rightNamePart)
        {
            return true;
        }

        // Tolerate trailing short suffix/variant (e.g., FAMILYCARD vs TVFAMILYCARD).
        if (leftNamePart.Length >= 8 && rightNamePart.Contains(leftNamePart, StringComparison.Ordinal))
        {
            return true;
        }

        if (rightNamePart.Length >= 8 && leftNamePart.Contains(rightNamePart, StringComparison.Ordinal))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// " São João &amp; Filhos " becomes "sao-joao-filhos": accents removed, whitespace runs turned
    /// into hyphens, other symbols dropped, repeated and edge hyphens cleaned up.
    /// </summary>
    public static string NormalizeIdentityToken(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var normalized = RemoveDiacritics(value).Trim().ToLowerInvariant();
        normalized = Regex.Replace(normalized, @"\s+", "-");
        normalized = Regex.Replace(normalized, @"[^a-z0-9-]", string.Empty);
        normalized = Regex.Replace(normalized, @"-+", "-").Trim('-');
        return normalized;
    }

    /// <summary>
    /// The bank slug segment is dropped again by NormalizeBankRef, which keeps only the last
    /// segment, so the result is bank:&lt;IBAN in uppercase&gt;.
    /// </summary>
    private static string? BuildBankExternalRef(string? bankName, string? iban)
    {
        var cleanIban = NormalizeIban(iban);
        if (string.IsNullOrWhiteSpace(cleanIban))
        {
            return null;
        }

        var bankSlug = NormalizeIdentityToken(bankName);
        return NormalizeExternalRef(string.IsNullOrWhiteSpace(bankSlug) ? $"bank:{cleanIban}" : $"bank:{bankSlug}:{cleanIban}");
    }

    /// <summary>
    /// NormalizeIban is non-empty whenever the identifier has any ASCII letter or digit, so the
    /// slug branch is reached only for text such as "é", which ends as "bank:E".
    /// </summary>
    private static string? BuildBankFromIdentifier(string identifier)
    {
        var iban = NormalizeIban(identifier);
        if (!string.IsNullOrWhiteSpace(iban))
        {
            return NormalizeExternalRef($"bank:{iban}");
        }

        var token = NormalizeIdentityToken(identifier);
        if (string.IsNullOrWhiteSpace(token))
        {
            return null;
        }

        return NormalizeExternalRef($"bank:{token}");
    }

    /// <summary>
    /// The name hint is used only when the identifier is blank or holds no ASCII letter or digit.
    /// </summary>
    private static string? BuildBankAutoExternalRef(string? identifier, string? nameHint)
    {
        var iban = NormalizeIban(identifier);
        if (!string.IsNullOrWhiteSpace(iban))
        {
            return NormalizeExternalRef($"bank:{iban}");
        }

        var token = NormalizeIdentityToken(!string.IsNullOrWhiteSpace(nameHint) ? nameHint : identifier);
        if (string.IsNullOrWhiteSpace(token))
        {
            return null;
        }

        return NormalizeExternalRef($"bank:{token}");
    }

    /// <summary>
    /// Only the last segment is checked: bank tails must look like an IBAN, card tails must be
    /// exactly four digits, cash tails need at least two characters, and any other prefix is
    /// unstable.
    /// </summary>
    private static bool IsStableAutoStatementExternalRef(string externalRef)
    {
        var normalized = NormalizeExternalRef(externalRef);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return false;
        }

        var parts = normalized.Split(':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length < 2)
        {
            return false;
        }

        if (string.Equals(parts[0], "bank", StringComparison.OrdinalIgnoreCase))
        {
            // The case-sensitive pattern works because NormalizeBankRef has already uppercased the
            // tail.
            return Regex.IsMatch(parts[^1], @"^[A-Z]{2}[A-Z0-9]{10,}$");
        }

        if (string.Equals(parts[0], "card", StringComparison.OrdinalIgnoreCase))
        {
            return Regex.IsMatch(parts[^1], @"^\d{4}$");
        }

        if (string.Equals(parts[0], "cash", StringComparison.OrdinalIgnoreCase))
        {
            return !string.IsNullOrWhiteSpace(parts[^1]) && parts[^1].Length >= 2;
        }

        return false;
    }

    private static string? BuildCardExternalRef(string? cardBrand, string? cardLast4)
    {
        var brand = NormalizeIdentityToken(cardBrand);
        var last4 = NormalizeDigits(cardLast4);

        if (string.IsNullOrWhiteSpace(brand) || string.IsNullOrWhiteSpace(last4) || last4.Length != 4)
        {
            return null;
        }

        return NormalizeExternalRef($"card:{brand}:{last4}");
    }

    /// <summary>
    /// Exactly four digits make a brandless ref; a full card number stays a slug, so "1234 5678
    /// 9012 3456" gives "card:1234-5678-9012-3456".
    /// </summary>
    private static string? BuildCardFromIdentifier(string identifier)
    {
        var digits = NormalizeDigits(identifier);
        if (digits.Length == 4)
        {
            return NormalizeExternalRef($"card:{digits}");
        }

        var token = NormalizeIdentityToken(identifier);
        if (string.IsNullOrWhiteSpace(token))
        {
            return null;
        }

        return NormalizeExternalRef($"card:{token}");
    }

    private static string? BuildCardAutoExternalRef(string? identifier, string? nameHint)
    {
        var digits = NormalizeDigits(identifier);
        // Unlike BuildCardFromIdentifier, four or more digits are cut to the last four, so "****
        // **** **** 1844" becomes "card:1844".
        if (digits.Length >= 4)
        {
            return NormalizeExternalRef($"card:{digits[^4..]}");
        }

        var token = NormalizeIdentityToken(!string.IsNullOrWhiteSpace(nameHint) ? nameHint : identifier);
        if (string.IsNullOrWhiteSpace(token))
        {
            return null;
        }

        return NormalizeExternalRef($"card:{token}");
    }

    private static string? BuildCashExternalRef(string? cashLabel)
    {
        var token = NormalizeIdentityToken(cashLabel);
        if (string.IsNullOrWhiteSpace(token))
        {
            return null;
        }

        return NormalizeExternalRef($"cash:{token}");
    }

    /// <summary>
    /// Plain substring tests, so any origin that contains one of these words counts as cash.
    /// </summary>
    private static bool LooksLikeCash(string raw)
    {
        var lower = raw.Trim().ToLowerInvariant();
        return lower.Contains("caixa", StringComparison.Ordinal)
            || lower.Contains("cash", StringComparison.Ordinal)
            || lower.Contains("wallet", StringComparison.Ordinal);
    }

    /// <summary>
    /// Keeps the last segment as uppercase A-Z0-9, so "bank:caixa-geral:pt50123" becomes
    /// "bank:PT50123". Only when that leaves nothing is a slug used instead, and if that is empty
    /// too the result is "bank:unknown".
    /// </summary>
    private static string NormalizeBankRef(string raw)
    {
        // Supports new: bank:<slug>:<iban> and legacy: bank:<iban>
        var parts = raw.Split(':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var ibanCandidate = parts.Length >= 2 ? parts[^1] : string.Empty;
        ibanCandidate = NormalizeIban(ibanCandidate);

        if (string.IsNullOrWhiteSpace(ibanCandidate))
        {
            var slugCandidate = parts.Length >= 2 ? parts[^1] : raw[5..];
            ibanCandidate = NormalizeIdentityToken(slugCandidate);
        }

        if (!string.IsNullOrWhiteSpace(ibanCandidate))
        {
            return $"bank:{ibanCandidate}";
        }

        return "bank:unknown";
    }

    /// <summary>
    /// Segments between brand and last one are dropped, so "card:visa:gold:12-34" becomes
    /// "card:visa:1234"; a tail that slugs to nothing gives "card:unknown".
    /// </summary>
    private static string NormalizeCardRef(string raw)
    {
        // Supports new: card:<brand>:<last4> and legacy: card:<last4>
        var parts = raw.Split(':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length >= 3)
        {
            var brand = NormalizeIdentityToken(parts[1]);
            var maybeLast4 = parts[^1];
            var digits = NormalizeDigits(maybeLast4);
            if (digits.Length == 4)
            {
                return $"card:{brand}:{digits}";
            }

            var token = NormalizeIdentityToken(maybeLast4);
            return string.IsNullOrWhiteSpace(token) ? "card:unknown" : $"card:{brand}:{token}";
        }

        if (parts.Length == 2)
        {
            var candidate = parts[1];
            var digits = NormalizeDigits(candidate);
            if (digits.Length == 4)
            {
                return $"card:{digits}";
            }

            var token = NormalizeIdentityToken(candidate);
            return string.IsNullOrWhiteSpace(token) ? "card:unknown" : $"card:{token}";
        }

        return "card:unknown";
    }

    private static string NormalizeCashRef(string raw)
    {
        var parts = raw.Split(':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var candidate = parts.Length >= 2 ? NormalizeIdentityToken(parts[^1]) : string.Empty;
        return string.IsNullOrWhiteSpace(candidate) ? "cash:unknown" : $"cash:{candidate}";
    }

    /// <summary>
    /// Accented letters are dropped along with spaces and punctuation, not folded; "pt50 1234-5678"
    /// becomes "PT5012345678".
    /// </summary>
    private static string NormalizeIban(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var normalized = value.Trim().ToUpperInvariant();
        normalized = Regex.Replace(normalized, @"\s+", string.Empty);
        normalized = Regex.Replace(normalized, @"[^A-Z0-9]", string.Empty);
        return normalized;
    }

    private static string NormalizeDigits(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        return Regex.Replace(value, @"\D", string.Empty);
    }

    /// <summary>
    /// Decomposes letters into base plus combining marks, drops the marks and recomposes, so "ç"
    /// becomes "c"; characters with no decomposition pass through.
    /// </summary>
    private static string RemoveDiacritics(string value)
    {
        var normalized = value.Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(normalized.Length);

        foreach (var c in normalized)
        {
            var category = CharUnicodeInfo.GetUnicodeCategory(c);
            if (category != UnicodeCategory.NonSpacingMark)
            {
                builder.Append(c);
            }
        }

        return builder.ToString().Normalize(NormalizationForm.FormC);
    }
}
