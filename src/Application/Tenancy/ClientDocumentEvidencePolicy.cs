using PririVel.Domain.Assistant;
using PririVel.Domain.Invoices;

namespace PririVel.Application.Tenancy;

/// <summary>
/// Pure shaping of document-evidence candidates into the Assistant's provenance DTOs.
///
/// Ranking (all tiers): exact selector hits first, then the strongest text-match rank, then
/// newest date, then a deterministic id tiebreak — so the same question returns the same
/// references. The description excerpt is populated only when a description match actually
/// surfaced the document in the lexical tier; exact selectors (and, in that tier, the header
/// text the SQL always-returns) are already metadata the client reviewed in the UI, and an
/// amount the user typed is echoed by design. It is always bounded and sanitized.
/// </summary>
public static class ClientDocumentEvidencePolicy
{
    public static IReadOnlyList<AssistantDocumentEvidence> Shape(
        IReadOnlyList<DocumentEvidenceCandidateRow> rows,
        DocumentEvidenceSelectors selectors,
        DocumentEvidenceTier tier,
        int maxEvidence)
    {
        var ranked = rows
            .Select(row => (Row: row, Reasons: ReasonsFor(row, selectors, tier)))
            .OrderByDescending(x => x.Reasons.Count(IsExactIdentifier))
            .ThenByDescending(x => x.Row.DescriptionRank ?? -1d)
            .ThenByDescending(x => x.Row.HeaderTextHit)
            .ThenByDescending(x => x.Row.IssueDate ?? DateOnly.MinValue)
            .ThenBy(x => x.Row.Id)
            .Take(Math.Max(1, maxEvidence))
            .ToList();

        var evidence = new List<AssistantDocumentEvidence>(ranked.Count);
        for (var index = 0; index < ranked.Count; index++)
        {
            var (row, reasons) = ranked[index];
            // Any exact identifier outranks the tier label. Outside the lexical tier, a row
            // without one is reported as a structured filter.
            var method = reasons.Any(IsExactIdentifier)
                ? AssistantRetrievalMethod.ExactIdentifier
                : tier == DocumentEvidenceTier.Lexical
                    ? AssistantRetrievalMethod.Lexical
                    : AssistantRetrievalMethod.StructuredFilter;

            evidence.Add(new AssistantDocumentEvidence(
                DocumentId: row.Id.ToString("D"),
                DocumentType: string.IsNullOrWhiteSpace(row.DocType) ? "documento" : row.DocType.Trim().ToLowerInvariant(),
                Date: row.IssueDate,
                Supplier: Trim(row.SupplierName),
                SupplierNif: Trim(row.SupplierNif),
                InvoiceNumber: Trim(row.InvoiceNumber),
                Atcud: Trim(row.Atcud),
                Amount: row.TotalAmount,
                Currency: row.Currency,
                MatchReasons: reasons,
                Excerpt: reasons.Contains(AssistantDocumentMatchReason.DescriptionText)
                    ? SanitizeExcerpt(row.DescriptionExcerpt)
                    : null,
                RetrievalMethod: method,
                Rank: index + 1));
        }

        return evidence;
    }

    private static bool IsExactIdentifier(AssistantDocumentMatchReason reason)
        => reason is AssistantDocumentMatchReason.Nif or AssistantDocumentMatchReason.Atcud
            or AssistantDocumentMatchReason.InvoiceNumber;

    /// <summary>
    /// Selector reasons come from the query, not the row, so every row in one call gets the same
    /// selector reasons. Only the lexical tier adds per-row header and description reasons.
    /// </summary>
    private static IReadOnlyList<AssistantDocumentMatchReason> ReasonsFor(
        DocumentEvidenceCandidateRow row,
        DocumentEvidenceSelectors selectors,
        DocumentEvidenceTier tier)
    {
        var reasons = new List<AssistantDocumentMatchReason>();
        if (selectors.Nif is not null)
        {
            reasons.Add(AssistantDocumentMatchReason.Nif);
        }

        if (selectors.Atcud is not null)
        {
            reasons.Add(AssistantDocumentMatchReason.Atcud);
        }

        if (selectors.InvoiceNumber is not null)
        {
            reasons.Add(AssistantDocumentMatchReason.InvoiceNumber);
        }

        if (selectors.Amount is not null)
        {
            reasons.Add(AssistantDocumentMatchReason.Amount);
        }

        if (selectors.IssueFrom is not null || selectors.IssueTo is not null)
        {
            reasons.Add(AssistantDocumentMatchReason.IssueDate);
        }

        if (selectors.SupplierText is not null)
        {
            reasons.Add(AssistantDocumentMatchReason.Supplier);
        }

        if (tier == DocumentEvidenceTier.Lexical)
        {
            if (row.HeaderTextHit)
            {
                reasons.Add(AssistantDocumentMatchReason.HeaderText);
            }

            if (row.DescriptionExcerpt is not null)
            {
                reasons.Add(AssistantDocumentMatchReason.DescriptionText);
            }
        }

        return reasons;
    }

    private static string? Trim(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>Collapse whitespace and control characters, then bound the length.</summary>
    public static string? SanitizeExcerpt(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // Tabs, newlines and other control characters become spaces first, so that splitting on a
        // single space collapses every run.
        var cleaned = new string(text.Select(c => char.IsControl(c) || char.IsWhiteSpace(c) ? ' ' : c).ToArray());
        var collapsed = string.Join(
            ' ',
            cleaned.Split(' ', StringSplitOptions.RemoveEmptyEntries));

        if (collapsed.Length == 0)
        {
            return null;
        }

        // At most 160 characters: longer text keeps 159, drops trailing space and adds an
        // ellipsis. For example, 200 characters become 159 or fewer plus "…".
        return collapsed.Length <= AccountingClientDocumentSearchService.MaxExcerptLength ? collapsed : collapsed[..159].TrimEnd() + "…";
    }
}
