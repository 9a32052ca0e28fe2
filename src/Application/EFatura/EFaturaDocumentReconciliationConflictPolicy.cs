/*
 * Decides whether a stored invoice conflicts with a document during reconciliation, and trims a
 * set of such conflicts to a short ranked list. Classify collects reason codes for each identity
 * signal the two share: supplier NIF, supplier name, document number and an ATCUD with the same
 * series and number. It returns null when none of these agree. RankAndLimit then orders the
 * conflicts by which reasons they carry and keeps the top few. The ATCUD check treats the text
 * after the last dash as a number, so leading zeros do not matter.
 */
using PririVel.Abstractions.Persistence;
using PririVel.Domain.EFatura;
using PririVel.Domain.Invoices;

namespace PririVel.Application.EFatura;

public static class EFaturaDocumentReconciliationConflictPolicy
{
    /// <summary>
    /// Upper bound on the number of conflicts RankAndLimit returns.
    /// </summary>
    private const int MaxConflicts = 5;

    public static EFaturaDocumentReconciliationConflict? Classify(
        InvoiceFile document,
        InvoiceReconciliationConflictCandidate candidate)
    {
        // Classify never compares date or amount itself. It assumes the candidate was already
        // selected for sharing both, so these two reasons are always present.
        var reasons = new List<string> { "same_issue_date", "same_total_amount" };

        var sameNif = !string.IsNullOrWhiteSpace(document.SupplierNif)
            && !string.IsNullOrWhiteSpace(candidate.SupplierNif)
            && string.Equals(
                EFaturaNifNormalizer.Normalize(document.SupplierNif),
                EFaturaNifNormalizer.Normalize(candidate.SupplierNif),
                StringComparison.OrdinalIgnoreCase);
        if (sameNif) reasons.Add("same_supplier_nif");

        // Supplier names are compared exactly (ordinal) after NormalizeSupplierName has lowercased
        // them and removed punctuation.
        var sameSupplierName = !string.IsNullOrWhiteSpace(document.SupplierName)
            && !string.IsNullOrWhiteSpace(candidate.SupplierName)
            && string.Equals(
                NormalizeSupplierName(document.SupplierName),
                NormalizeSupplierName(candidate.SupplierName),
                StringComparison.Ordinal);
        if (sameSupplierName) reasons.Add("same_supplier_name");

        var sameDocumentNumber = !string.IsNullOrWhiteSpace(document.InvoiceNumber)
            && !string.IsNullOrWhiteSpace(candidate.InvoiceNumber)
            && string.Equals(
                NormalizeDocumentNumber(document.InvoiceNumber),
                NormalizeDocumentNumber(candidate.InvoiceNumber),
                StringComparison.OrdinalIgnoreCase);
        if (sameDocumentNumber) reasons.Add("same_document_number");

        var equivalentAtcud = IsAtcudDiagnosticEquivalent(document.Atcud, candidate.Atcud);
        if (equivalentAtcud) reasons.Add("equivalent_atcud_sequence");

        // Sharing only date and amount is not enough. At least one identity signal must agree, or
        // no conflict is reported.
        if (!(sameNif || sameSupplierName || sameDocumentNumber || equivalentAtcud))
            return null;

        // These flags are added after the null check, so an active match or bank allocation alone
        // never creates a conflict.
        if (candidate.HasActiveEFaturaMatch) reasons.Add("active_efatura_match");
        if (candidate.HasActiveBankAllocation) reasons.Add("active_bank_allocation");

        // The conflict describes the candidate invoice, not the document being reconciled; only
        // the reasons come from the comparison.
        return new EFaturaDocumentReconciliationConflict
        {
            DocumentFileId = candidate.DocumentFileId,
            DocumentNumber = candidate.InvoiceNumber,
            SupplierName = candidate.SupplierName,
            SupplierNif = candidate.SupplierNif,
            Atcud = candidate.Atcud,
            IssueDate = candidate.IssueDate,
            TotalAmount = candidate.TotalAmount,
            Currency = candidate.Currency,
            FileUrl = candidate.FileUrl,
            DeliveryPdfUrl = candidate.DeliveryPdfUrl,
            HasActiveEFaturaMatch = candidate.HasActiveEFaturaMatch,
            HasActiveBankAllocation = candidate.HasActiveBankAllocation,
            Reasons = reasons
        };
    }

    /// <summary>
    /// Sort keys are booleans in descending order, so true ranks first, in priority order ATCUD,
    /// NIF, number, name, then both active links. LINQ ordering is stable, so ties keep their input
    /// order. At most MaxConflicts entries remain; an empty input gives an empty list.
    /// </summary>
    public static IReadOnlyList<EFaturaDocumentReconciliationConflict> RankAndLimit(
        IEnumerable<EFaturaDocumentReconciliationConflict> conflicts)
        => conflicts
            .OrderByDescending(c => c.Reasons.Contains("equivalent_atcud_sequence"))
            .ThenByDescending(c => c.Reasons.Contains("same_supplier_nif"))
            .ThenByDescending(c => c.Reasons.Contains("same_document_number"))
            .ThenByDescending(c => c.Reasons.Contains("same_supplier_name"))
            .ThenByDescending(c => c.HasActiveEFaturaMatch && c.HasActiveBankAllocation)
            .Take(MaxConflicts)
            .ToList();

    /// <summary>
    /// Lowercases the name, removes punctuation and collapses whitespace runs into single spaces.
    /// For example, "  Acme,  Lda. " becomes "acme lda".
    /// </summary>
    private static string NormalizeSupplierName(string value)
    {
        var alnumSpace = new string(value.Trim().ToLowerInvariant()
            .Where(c => !char.IsPunctuation(c)).ToArray());
        // Split with a null separator array splits on any whitespace, and RemoveEmptyEntries drops
        // the gaps.
        return string.Join(' ', alnumSpace.Split(default(char[]),
            StringSplitOptions.RemoveEmptyEntries));
    }

    private static string NormalizeDocumentNumber(string value)
        => new(value.Where(char.IsLetterOrDigit).ToArray());

    /// <summary>
    /// Two ATCUDs are equivalent when the text before the last dash matches (ignoring case and
    /// whitespace) and the digit-only text after it is equal once leading zeros are removed. For
    /// example, "AB12-0007" and "ab12-7" are equivalent.
    /// </summary>
    private static bool IsAtcudDiagnosticEquivalent(string? left, string? right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) return false;
        var a = new string(left.Trim().Where(c => !char.IsWhiteSpace(c)).ToArray());
        var b = new string(right.Trim().Where(c => !char.IsWhiteSpace(c)).ToArray());
        var aDash = a.LastIndexOf('-');
        var bDash = b.LastIndexOf('-');
        // Without a dash there is no sequence part to compare, so the two values are not
        // equivalent.
        if (aDash < 0 || bDash < 0) return false;
        var aPrefix = a[..aDash];
        var bPrefix = b[..bDash];
        if (!string.Equals(aPrefix, bPrefix, StringComparison.OrdinalIgnoreCase)) return false;
        var aSuffix = a[(aDash + 1)..];
        var bSuffix = b[(bDash + 1)..];
        if (aSuffix.Length == 0 || bSuffix.Length == 0) return false;
        // Any non-digit in either suffix rules out equivalence.
        if (!aSuffix.All(char.IsDigit) || !bSuffix.All(char.IsDigit)) return false;
        // An all-zero suffix trims to empty, so "X-000" and "X-0" are equivalent.
        var aTrim = aSuffix.TrimStart('0');
        var bTrim = bSuffix.TrimStart('0');
        return string.Equals(aTrim, bTrim, StringComparison.Ordinal);
    }
}
