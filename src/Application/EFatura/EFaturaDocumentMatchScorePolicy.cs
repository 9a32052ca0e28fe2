/*
 * Scores how well one e-Fatura import row matches one stored invoice document. Each signal that
 * agrees adds a fixed weight to the score and a reason code to the list: ATCUD, issuer NIF, total
 * amount, issue date and document number. Score also decides whether the pair may be auto-matched:
 * either the ATCUD matches exactly, or ATCUD is absent on one side while both NIF and document
 * number agree. The result describes the document side and is never flagged as best candidate
 * here.
 */
using PririVel.Domain.EFatura;
using PririVel.Domain.Invoices;

namespace PririVel.Application.EFatura;

public static class EFaturaDocumentMatchScorePolicy
{
    /// <summary>
    /// Amounts within one cent count as equal. For example, 120.00 against 120.01 gives a
    /// difference of 0.01, which passes, while 120.00 against 120.02 does not.
    /// </summary>
    private static readonly decimal AmountTolerance = 0.01m;

    public static EFaturaDocumentMatchCandidate Score(EFaturaImportRow record, InvoiceFile document)
    {
        var reasons = new List<string>();
        var score = 0m;

        var exactAtcud = false;
        // The ATCUD weight of 1000 is larger than all the other weights combined (100 + 50 + 30 +
        // 40 = 220). So any candidate with an exact ATCUD outranks every candidate without one.
        if (!string.IsNullOrWhiteSpace(record.Atcud)
            && !string.IsNullOrWhiteSpace(document.Atcud)
            && string.Equals(NormalizeAtcud(record.Atcud), NormalizeAtcud(document.Atcud), StringComparison.OrdinalIgnoreCase))
        {
            exactAtcud = true;
            score += 1000m;
            reasons.Add("atcud_exact");
        }

        var issuerNif = !string.IsNullOrWhiteSpace(record.IssuerNif)
            && !string.IsNullOrWhiteSpace(document.SupplierNif)
            && string.Equals(
                EFaturaNifNormalizer.Normalize(record.IssuerNif),
                EFaturaNifNormalizer.Normalize(document.SupplierNif),
                StringComparison.OrdinalIgnoreCase);
        if (issuerNif)
        {
            score += 100m;
            reasons.Add("issuer_nif_exact");
        }

        var amount = record.TotalAmount.HasValue
            && document.TotalAmount.HasValue
            && Math.Abs(record.TotalAmount.Value - document.TotalAmount.Value) <= AmountTolerance;
        if (amount)
        {
            score += 50m;
            reasons.Add("amount_exact");
        }

        // Only the calendar date of the document's DateTime is compared, so any time-of-day part
        // is ignored.
        var issueDate = record.IssueDate.HasValue
            && document.IssueDate.HasValue
            && DateOnly.FromDateTime(document.IssueDate.Value) == record.IssueDate.Value;
        if (issueDate)
        {
            score += 30m;
            reasons.Add("issue_date_exact");
        }

        // Both sides drop everything but letters and digits before a case-insensitive compare, so
        // "FT A/15" and "fta15" are equal.
        var documentNumber = !string.IsNullOrWhiteSpace(record.DocumentNumberNormalized)
            && !string.IsNullOrWhiteSpace(document.InvoiceNumber)
            && string.Equals(
                Normalize(record.DocumentNumberNormalized),
                Normalize(document.InvoiceNumber),
                StringComparison.OrdinalIgnoreCase);
        if (documentNumber)
        {
            score += 40m;
            reasons.Add("document_number_exact");
        }

        // The fallback applies only when at least one side has no ATCUD. If both sides carry
        // different ATCUDs, matching NIF and number still do not make the pair auto-match
        // eligible.
        var fallbackComplete = (string.IsNullOrWhiteSpace(record.Atcud)
            || string.IsNullOrWhiteSpace(document.Atcud))
            && issuerNif
            && documentNumber;

        // document.Id must be set, because reading .Value on a null Guid? throws
        // InvalidOperationException.
        return new EFaturaDocumentMatchCandidate
        {
            DocumentFileId = document.Id!.Value,
            DocumentNumber = document.InvoiceNumber,
            SupplierName = document.SupplierName,
            SupplierNif = document.SupplierNif,
            Atcud = document.Atcud,
            IssueDate = document.IssueDate,
            TotalAmount = document.TotalAmount,
            Currency = document.Currency,
            Score = score,
            IsBestCandidate = false,
            IsAutoMatchEligible = exactAtcud || fallbackComplete,
            Reasons = reasons
        };
    }

    private static string Normalize(string value) => new(value.Where(char.IsLetterOrDigit).ToArray());

    /// <summary>
    /// All whitespace is removed, including inner spaces; case is handled by the OrdinalIgnoreCase
    /// compare above.
    /// </summary>
    private static string NormalizeAtcud(string value) => new(value.Trim().Where(c => !char.IsWhiteSpace(c)).ToArray());
}
