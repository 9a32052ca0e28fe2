/*
 * Maps a bank statement line to a fixed operation-type code by testing the normalized description
 * and origin against an ordered list of text rules. The first matching rule decides the code, and
 * "unknown" is returned when none match.
 */
using PririVel.Abstractions.Application;

namespace PririVel.Application.BankMovements;

/// <summary>
/// Resolução determinística para descrições de operação que ainda estão em português técnico.
/// </summary>
public sealed class BankStatementOperationTypeResolver : IBankStatementOperationTypeResolver
{
    public string ResolveOperationType(string description, string? origin = null, string? movType = null)
    {
        var normalizedDescription = BankStatementDescriptionNormalizer.NormalizeForComparison(description) ?? string.Empty;
        var normalizedOrigin = BankStatementDescriptionNormalizer.NormalizeForComparison(origin) ?? string.Empty;
        // Description and origin are joined with a space and trimmed, so a rule can match on
        // origin text when the description is empty.
        var text = string.Join(' ', normalizedDescription, normalizedOrigin).Trim();

        if (StartsWith(text, "devol compra"))
            return "refund";

        // This test must come before the generic "compra " prefix rule, which would otherwise
        // classify foreign purchases as card_purchase. The Contains branch also catches "compra
        // estrange" appearing later in the text.
        if (StartsWith(text, "compra estrang") || Contains(text, "compra estrange"))
            return "foreign_card_purchase";

        if (StartsWith(text, "compra mbw"))
            return "mbway_purchase";

        if (StartsWith(text, "compra internet cartao"))
            return "online_card_purchase";

        if (StartsWith(text, "compra mb cartao"))
            return "card_purchase";

        if (StartsWith(text, "compra cartao"))
            return "card_purchase";

        // This is the catch-all for any text starting with "compra " that no more specific
        // purchase prefix above claimed.
        if (StartsWith(text, "compra "))
            return "card_purchase";

        if (StartsWith(text, "paypal"))
            return "paypal_payment";

        if (StartsWith(text, "cobranca sdd"))
            return "direct_debit";

        // The spaces around "sepa" require it to stand as a separate word inside the text. A text
        // that merely begins with "sepa" does not match this branch.
        if (StartsWith(text, "trf imediata sepa") || Contains(text, " sepa "))
            return "sepa_transfer";

        if (StartsWith(text, "pag trans bancaria"))
            return "bank_transfer_payment";

        if (StartsWith(text, "pag serv"))
            return "service_payment";

        if (StartsWith(text, "pag estado"))
            return "government_payment";

        if (StartsWith(text, "pagamento prestacao ch"))
            return "loan_payment";

        // The Contains rules from here down run only after every prefix rule has failed. A text
        // starting with "compra " that also mentions "imposto do selo" is therefore still
        // card_purchase.
        if (Contains(text, "imposto do selo"))
            return "bank_tax";

        if (Contains(text, "bonif comiss"))
            return "bank_fee_reversal";

        if (Contains(text, "comissao disponibilizacao cartao"))
            return "bank_fee";

        if (Contains(text, "levantamento") || Contains(text, "lev atm"))
            return "atm_withdrawal";

        return "unknown";
    }

    private static bool StartsWith(string text, string prefix)
        => text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);

    private static bool Contains(string text, string token)
        => text.Contains(token, StringComparison.OrdinalIgnoreCase);
}
