/*
 * Holds SQL fragments for case-insensitive substring search over document, supplier, transaction
 * and bank-statement-line text, plus a helper that turns a fragment into an ILIKE predicate.
 */
namespace PririVel.Infrastructure.Persistence;

internal static class TextSearchExpressions
{
    /// <summary>
    /// Goes between concatenated fields, so a search term without wildcards can't match text that
    /// spans two fields. COALESCE keeps one null field from nulling the whole concatenation.
    /// </summary>
    private const string FieldSeparator = "chr(1)";

    internal const string DocumentSearchExpression =
        $"public.immutable_unaccent(COALESCE(supplier_name, '') || {FieldSeparator} || COALESCE(supplier_nif, '') || {FieldSeparator} || COALESCE(invoice_number, '') || {FieldSeparator} || COALESCE(original_file_name, ''))";

    internal const string DocumentSupplierSearchExpression =
        $"public.immutable_unaccent(COALESCE(supplier_name, '') || {FieldSeparator} || COALESCE(supplier_nif, ''))";

    internal const string FinancialTransactionSearchExpression =
        $"public.immutable_unaccent(COALESCE(description, '') || {FieldSeparator} || COALESCE(classification_category, ''))";

    internal const string BankStatementLineTagsSearchExpression =
        "public.immutable_unaccent(COALESCE(ai_tags_json, ''))";

    internal static string BuildSubstringPredicate(string expression, string searchLikeParameterName)
    {
        return $"{expression} ILIKE public.immutable_unaccent(@{searchLikeParameterName})";
    }
}
