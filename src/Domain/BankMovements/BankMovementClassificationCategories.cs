/*
 * Normalizes free-form category and tag text into a fixed vocabulary. NormalizeCategory and
 * NormalizeTag both pass input through NormalizeToken, which turns camel case, spaces, hyphens and
 * punctuation into lowercase snake case. Categories then go through a case-insensitive alias
 * lookup before being checked against AllowedCategories, while tags are only checked against
 * AllowedTags. FilterAllowedTags applies NormalizeTag to a sequence and removes duplicates. Every
 * member is static, and the lists are shared.
 */
using System.Text.RegularExpressions;

namespace PririVel.Domain.BankMovements;

public static class BankMovementClassificationCategories
{
    /// <summary>
    /// Canonical category spellings; a non-null result from NormalizeCategory is always one of
    /// these lowercase values.
    /// </summary>
    public static readonly IReadOnlyList<string> AllowedCategories = new[]
    {
        "uncategorized",
        "revenue",
        "other_income",
        "payroll_and_people",
        "rent_and_facilities",
        "utilities_and_telecom",
        "software_and_subscriptions",
        "supplies_and_operations",
        "cost_of_goods_and_inventory",
        "travel_meals_and_hospitality",
        "marketing_and_sales",
        "professional_and_legal_services",
        "taxes_and_government",
        "financial_costs",
        "internal_and_owner_movements"
    };

    /// <summary>
    /// Canonical tag spellings. Some entries, such as bank_fee, payroll and utilities, are also
    /// category alias keys, so one normalized word can be a valid tag and also map to a category.
    /// </summary>
    public static readonly IReadOnlyList<string> AllowedTags = new[]
    {
        "recurring",
        "one_off",
        "monthly",
        "quarterly",
        "annual",
        "urgent",
        "high_value",
        "low_value",
        "vendor_new",
        "vendor_recurring",
        "client_new",
        "client_recurring",
        "contract",
        "invoice_related",
        "statement_related",
        "manual_adjustment",
        "refund",
        "chargeback",
        "cash",
        "bank_transfer",
        "card",
        "debit_card",
        "credit_card",
        "atm",
        "pos",
        "online",
        "marketplace",
        "subscription",
        "license",
        "hosting",
        "cloud",
        "software",
        "hardware",
        "equipment",
        "maintenance",
        "repair",
        "utilities",
        "electricity",
        "water",
        "gas",
        "internet",
        "phone",
        "office",
        "travel",
        "transport",
        "fuel",
        "toll",
        "parking",
        "meal",
        "hospitality",
        "advertising",
        "marketing",
        "sales",
        "accounting",
        "legal",
        "insurance",
        "tax",
        "vat",
        "payroll",
        "salary",
        "benefits",
        "training",
        "health",
        "education",
        "inventory",
        "supplier_payment",
        "customer_receipt",
        "internal_transfer",
        "owner_funds",
        "capital",
        "financing",
        "bank_fee",
        "interest",
        "penalty",
        "other"
    };

    /// <summary>
    /// Alternative names mapped onto AllowedCategories entries. Keys are looked up after
    /// NormalizeToken, so they match only in its output form; for example "Software SaaS" becomes
    /// software_saa_s and hits that key.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> CategoryAliases =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["sales_revenue"] = "revenue",
            ["sales_income"] = "revenue",
            ["service_revenue"] = "revenue",
            ["finance_income"] = "other_income",
            ["tax_refund"] = "other_income",
            ["payroll"] = "payroll_and_people",
            ["health_wellbeing"] = "payroll_and_people",
            ["education_training"] = "payroll_and_people",
            ["rent"] = "rent_and_facilities",
            ["maintenance_repairs"] = "rent_and_facilities",
            ["utilities"] = "utilities_and_telecom",
            ["telecom_it"] = "utilities_and_telecom",
            ["software_saas"] = "software_and_subscriptions",
            ["software_saa_s"] = "software_and_subscriptions",
            ["saas"] = "software_and_subscriptions",
            ["software"] = "software_and_subscriptions",
            ["subscriptions"] = "software_and_subscriptions",
            ["office_supplies"] = "supplies_and_operations",
            ["operational_expense"] = "supplies_and_operations",
            ["other_operational"] = "supplies_and_operations",
            ["suppliers"] = "supplies_and_operations",
            ["inventory_purchases"] = "cost_of_goods_and_inventory",
            ["cogs"] = "cost_of_goods_and_inventory",
            ["travel_transport"] = "travel_meals_and_hospitality",
            ["meals_hospitality"] = "travel_meals_and_hospitality",
            ["marketing_ads"] = "marketing_and_sales",
            ["marketing"] = "marketing_and_sales",
            ["professional_fees"] = "professional_and_legal_services",
            ["legal_compliance"] = "professional_and_legal_services",
            ["taxes_fees"] = "taxes_and_government",
            ["vat_settlement"] = "taxes_and_government",
            ["insurance"] = "financial_costs",
            ["banking_fees"] = "financial_costs",
            ["bank_fee"] = "financial_costs",
            ["loan_financing"] = "financial_costs",
            ["transfers_internal"] = "internal_and_owner_movements",
            ["credit_card_payment"] = "internal_and_owner_movements",
            ["cash_withdrawal"] = "internal_and_owner_movements",
            ["owner_withdrawal"] = "internal_and_owner_movements",
            ["capital_injection"] = "internal_and_owner_movements",
        };

    /// <summary>
    /// Returns the canonical category or null. For example, "Bank-Fee" becomes bank_fee once the
    /// hyphen turns into an underscore and the text is lowercased, and the alias table then gives
    /// financial_costs.
    /// </summary>
    public static string? NormalizeCategory(string? rawCategory)
    {
        if (string.IsNullOrWhiteSpace(rawCategory))
        {
            return null;
        }

        var normalized = NormalizeToken(rawCategory);
        // Input made only of separators, such as "---", normalizes to an empty string and yields
        // null here.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return null;
        }

        if (string.Equals(normalized, "uncategorized", StringComparison.OrdinalIgnoreCase))
        {
            return "uncategorized";
        }

        if (CategoryAliases.TryGetValue(normalized, out var aliased))
        {
            return aliased;
        }

        // A token that is neither an alias nor a listed category gives null; for example
        // "costOfGoods" becomes cost_of_goods, which appears in neither table.
        return AllowedCategories.Contains(normalized, StringComparer.OrdinalIgnoreCase)
            ? normalized
            : null;
    }

    /// <summary>
    /// True exactly when NormalizeCategory can map the input, so aliases and differently cased or
    /// spaced spellings also count as allowed.
    /// </summary>
    public static bool IsAllowedCategory(string? category)
        => NormalizeCategory(category) is not null;

    /// <summary>
    /// Keeps the first occurrence of each normalized tag in input order and drops null, blank or
    /// unknown tags; for example ["Bank Fee", "bank_fee", "foo"] yields ["bank_fee"]. A null
    /// sequence gives an empty list.
    /// </summary>
    public static IReadOnlyList<string> FilterAllowedTags(IEnumerable<string>? tags)
    {
        if (tags is null)
        {
            return Array.Empty<string>();
        }

        var normalized = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var tag in tags)
        {
            var normalizedTag = NormalizeTag(tag);
            // seen.Add returns false for a value already kept, so duplicates are caught after
            // normalization, not on the raw text.
            if (normalizedTag is null || !seen.Add(normalizedTag))
            {
                continue;
            }

            normalized.Add(normalizedTag);
        }

        return normalized;
    }

    /// <summary>
    /// Unlike categories, tags have no alias step: the normalized token must appear in AllowedTags
    /// itself.
    /// </summary>
    public static string? NormalizeTag(string? rawTag)
    {
        if (string.IsNullOrWhiteSpace(rawTag))
        {
            return null;
        }

        var normalized = NormalizeToken(rawTag);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return null;
        }

        return AllowedTags.Contains(normalized, StringComparer.OrdinalIgnoreCase)
            ? normalized
            : null;
    }

    /// <summary>
    /// The steps run in a fixed order: trim, split camel case, turn whitespace and hyphen runs into
    /// underscores, replace other symbols, collapse underscores, then strip the edge underscores
    /// and lowercase.
    /// </summary>
    private static string NormalizeToken(string value)
    {
        var normalized = value.Trim();
        if (normalized.Length == 0)
        {
            return string.Empty;
        }

        // This step must come before lowercasing because it needs the capital letter. It only
        // splits after a lowercase letter or digit, so "vatRefund" becomes vat_Refund while "VAT"
        // stays whole.
        normalized = Regex.Replace(normalized, @"([a-z0-9])([A-Z])", "$1_$2");
        normalized = Regex.Replace(normalized, @"[\s\-]+", "_");
        normalized = Regex.Replace(normalized, @"[^a-zA-Z0-9_]+", "_");
        // Merges the underscores left by earlier steps; for example "a & b" becomes a_&_b, then
        // a___b, and finally a_b.
        normalized = Regex.Replace(normalized, @"_+", "_");
        // Strips the underscores that leading or trailing symbols leave behind, so "(rent)"
        // becomes rent.
        return normalized.Trim('_').ToLowerInvariant();
    }
}
