/*
 * Turns a bank statement line or an invoice document into a TransactionClassificationResult
 * carrying direction, nature, category, confidence, source, version and reason tags. For statement
 * lines, ResolveDirection runs first and adds its tag to a shared reasons list. The category hint
 * is then normalised. NatureFromCategory runs only when the nature hint is unusable, and it
 * receives the direction already resolved. Invoices take a fixed mapping keyed only on the
 * document type.
 */
using PririVel.Abstractions.Application;
using PririVel.Domain.BankMovements;
using PririVel.Domain.Financial;
using PririVel.Domain.Invoices;

namespace PririVel.Application.BankMovements;

/// <summary>
/// Rule-based classifier: the direction comes from the movement type or the amount's sign, and the
/// nature from an explicit hint when it names a known nature, otherwise from the category.
/// </summary>
public sealed class TransactionClassificationService : ITransactionClassificationService
{
    /// <summary>
    /// Source and Version fall back to these constants when the caller's hint is null or
    /// whitespace; a non-blank hint is trimmed and used instead.
    /// </summary>
    private const string DefaultSource = "rule";
    private const string DefaultVersion = "tx-classifier-v1";

    public TransactionClassificationResult ClassifyBankStatementLine(BankStatementTransactionClassificationInput input)
    {
        ArgumentNullException.ThrowIfNull(input);

        // Tags are appended in decision order: the direction tag first (none when the direction is
        // neutral), then exactly one nature tag.
        var reasons = new List<string>();
        var direction = ResolveDirection(input.MovType, input.Amount, reasons);
        // A hint that normalises to null, or to a name outside the allowed list, becomes
        // "uncategorized". NatureFromCategory has no arm for it, so it yields unknown unless a
        // nature hint applies.
        var category = BankMovementClassificationCategories.NormalizeCategory(input.CategoryHint);
        if (category is null || !BankMovementClassificationCategories.IsAllowedCategory(category))
            category = "uncategorized";

        TransactionNature nature;
        decimal confidence;
        // Enum.TryParse also accepts numeric strings such as "42", which parse to undefined
        // values; IsDefined rejects those. An explicit "unknown" also falls through to the
        // category rule.
        if (Enum.TryParse<TransactionNature>(input.NatureHint?.Trim(), ignoreCase: true, out var hinted)
            && Enum.IsDefined(hinted)
            && hinted != TransactionNature.unknown)
        {
            nature = hinted;
            // The hinted confidence defaults to 0.80 and is clamped to [0, 1], so a hint of 1.5
            // becomes 1 and -0.2 becomes 0.
            confidence = Math.Clamp(input.ConfidenceHint ?? 0.80m, 0m, 1m);
            reasons.Add("nature_hint");
        }
        else
        {
            nature = NatureFromCategory(category, direction);
            // A category match gets a fixed 0.70; no match gets 0 and the tag "no_rule_matched".
            confidence = nature == TransactionNature.unknown ? 0m : 0.70m;
            reasons.Add(nature == TransactionNature.unknown ? "no_rule_matched" : "category_rule");
        }

        return new TransactionClassificationResult
        {
            Direction = direction,
            Nature = nature,
            Category = category,
            Confidence = confidence,
            Source = string.IsNullOrWhiteSpace(input.SourceHint) ? DefaultSource : input.SourceHint.Trim(),
            Version = string.IsNullOrWhiteSpace(input.VersionHint) ? DefaultVersion : input.VersionHint.Trim(),
            Reasons = reasons
        };
    }

    /// <summary>
    /// Credit notes read as refunds received; every other document as an operational expense paid.
    /// </summary>
    public TransactionClassificationResult ClassifyInvoiceDocument(InvoiceTransactionClassificationInput input)
    {
        ArgumentNullException.ThrowIfNull(input);

        // Every document type other than nota_credito takes the expense branch.
        var isCreditNote = input.DocType == InvoiceDocType.nota_credito;
        return new TransactionClassificationResult
        {
            Direction = isCreditNote ? TransactionDirection.inflow : TransactionDirection.outflow,
            Nature = isCreditNote ? TransactionNature.refund : TransactionNature.operational_expense,
            Category = isCreditNote ? "other_income" : "supplies_and_operations",
            Confidence = isCreditNote ? 0.95m : 0.90m,
            Source = string.IsNullOrWhiteSpace(input.SourceHint) ? DefaultSource : input.SourceHint.Trim(),
            Version = string.IsNullOrWhiteSpace(input.VersionHint) ? DefaultVersion : input.VersionHint.Trim(),
            Reasons = new[] { isCreditNote ? "credit_note" : "document_expense" }
        };
    }

    /// <summary>
    /// The normalised movement type wins over the amount's sign, so type "debito" with an amount of
    /// +100 gives outflow. An unrecognised type with a null or zero amount gives neutral and adds
    /// no tag.
    /// </summary>
    private static TransactionDirection ResolveDirection(string? movType, decimal? amount, List<string> reasons)
    {
        var normalized = BankStatementMovementDeduplicationPolicy.NormalizeMovType(movType);
        if (normalized == "credito")
        {
            reasons.Add("mov_type_credit");
            return TransactionDirection.inflow;
        }

        if (normalized == "debito")
        {
            reasons.Add("mov_type_debit");
            return TransactionDirection.outflow;
        }

        if (amount is > 0m)
        {
            reasons.Add("amount_positive");
            return TransactionDirection.inflow;
        }

        if (amount is < 0m)
        {
            reasons.Add("amount_negative");
            return TransactionDirection.outflow;
        }

        return TransactionDirection.neutral;
    }

    /// <summary>
    /// Revenue and other_income map only for inflows, so an outflow filed under "revenue" yields
    /// unknown. The tax, fee and transfer arms ignore direction. Expense categories map only for
    /// outflows, so a neutral line in them stays unknown.
    /// </summary>
    private static TransactionNature NatureFromCategory(string category, TransactionDirection direction) => category switch
    {
        "revenue" when direction == TransactionDirection.inflow => TransactionNature.sale_collection,
        "other_income" when direction == TransactionDirection.inflow => TransactionNature.refund,
        "taxes_and_government" => TransactionNature.tax,
        "financial_costs" => TransactionNature.fee,
        "internal_and_owner_movements" => TransactionNature.transfer,
        "payroll_and_people" or "rent_and_facilities" or "utilities_and_telecom" or "software_and_subscriptions"
            or "supplies_and_operations" or "cost_of_goods_and_inventory" or "travel_meals_and_hospitality"
            or "marketing_and_sales" or "professional_and_legal_services"
            when direction == TransactionDirection.outflow => TransactionNature.operational_expense,
        _ => TransactionNature.unknown
    };
}
