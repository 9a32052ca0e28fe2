/*
 * Suggests which invoices a bank movement may pay, ranks them, and picks at most one for automatic
 * matching. Both public entry points load the movement and list candidate invoices, one scoped by
 * tenant and user and the other by tenant alone. Each hands a candidate-listing delegate to the
 * shared builder, which works out the movement's date window, loads tags for the movement and the
 * candidates, and scores each invoice. The score is the policy score plus bonuses for a supplier
 * tax id match and for shared tags. Candidates are ordered by score, then by reference date, and
 * auto-match is offered only when exactly one candidate is an exact match under the policy.
 */
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Invoices;

namespace PririVel.Application.Invoices;

/// <summary>
/// Builds the first 1:1 bank-movement ↔ invoice matching suggestion for reconciliation.
/// It scores explicit tags over candidate invoices in a deterministic way.
/// </summary>
public sealed class BankMovementMatchSuggestionService : IBankMovementMatchSuggestionService
{
    private readonly IBankMovementRepository _bankMovementRepository;
    private readonly IDocumentEntityTagRepository _tagRepository;

    public BankMovementMatchSuggestionService(
        IBankMovementRepository bankMovementRepository,
        IDocumentEntityTagRepository tagRepository)
    {
        _bankMovementRepository = bankMovementRepository;
        _tagRepository = tagRepository;
    }

    public async Task<BankMovementMatchSuggestionResult> SuggestForMovementAsync(
        string tenantId,
        string userId,
        Guid movementLineId,
        CancellationToken ct)
    {
        InvoiceLine? movement = await _bankMovementRepository
            .GetByIdAsync(tenantId, userId, movementLineId, ct)
            .ConfigureAwait(false);
        if (movement is null)
        {
            throw new InvalidOperationException($"Bank movement '{movementLineId}' was not found.");
        }

        // The lambda captures tenantId, userId and ct, so the shared builder can list candidates
        // for the window it computes without knowing how the lookup is scoped.
        return await BuildSuggestionAsync(
                tenantId,
                movementLineId,
                movement,
                (fromDate, toDate) => _bankMovementRepository.ListCandidateInvoicesAsync(
                    tenantId,
                    userId,
                    fromDate,
                    toDate,
                    movementLineId,
                    ct),
                ct)
            .ConfigureAwait(false);
    }

    public async Task<BankMovementMatchSuggestionResult> SuggestForMovementForTenantAsync(
        string tenantId,
        Guid movementLineId,
        CancellationToken ct)
    {
        InvoiceLine? movement = await _bankMovementRepository
            .GetByIdForTenantAsync(tenantId, movementLineId, ct)
            .ConfigureAwait(false);
        if (movement is null)
        {
            throw new InvalidOperationException($"Bank movement '{movementLineId}' was not found.");
        }

        return await BuildSuggestionAsync(
                tenantId,
                movementLineId,
                movement,
                (fromDate, toDate) => _bankMovementRepository.ListCandidateInvoicesForTenantAsync(
                    tenantId,
                    fromDate,
                    toDate,
                    movementLineId,
                    ct),
                ct)
            .ConfigureAwait(false);
    }

    private async Task<BankMovementMatchSuggestionResult> BuildSuggestionAsync(
        string tenantId,
        Guid movementLineId,
        InvoiceLine movement,
        Func<DateTime, DateTime, Task<IReadOnlyList<InvoiceFile>>> listCandidateInvoicesAsync,
        CancellationToken ct)
    {
        // The amount date is preferred over the movement date, and .Date drops the time so the
        // window is measured in whole days. If both dates or the line total are null, the result
        // carries only the movement id: no candidates and no auto-match.
        DateTime? relevantDate = movement.AmountDate?.Date ?? movement.MovDate?.Date;
        decimal? amount = movement.LineTotal;
        if (amount is null || relevantDate is null)
        {
            return new BankMovementMatchSuggestionResult { MovementLineId = movementLineId };
        }

        // The window is symmetric around the relevant date. A date D gives D minus N days to D
        // plus N days, where N is the policy's maximum distance, and both ends fall at midnight.
        DateTime fromDate = relevantDate.Value.AddDays(-ReconciliationCandidateScorePolicy.CandidateSearchMaxDateDistanceDays);
        DateTime toDate = relevantDate.Value.AddDays(ReconciliationCandidateScorePolicy.CandidateSearchMaxDateDistanceDays);
        IReadOnlyList<InvoiceFile> invoices = await listCandidateInvoicesAsync(fromDate, toDate)
            .ConfigureAwait(false);
        // With no invoices in the window, the tag lookups are skipped entirely.
        if (invoices.Count == 0)
        {
            return new BankMovementMatchSuggestionResult { MovementLineId = movementLineId };
        }

        IReadOnlyList<DocumentEntityTag> movementTags = await _tagRepository
            .ListByEntityAsync(tenantId, DocumentEntityType.document_line, movementLineId, ct)
            .ConfigureAwait(false);
        // Only invoices that have an id can carry tags. Invoices without one are also dropped from
        // the candidates further down.
        Guid[] invoiceIds = invoices
            .Where(x => x.Id.HasValue)
            .Select(x => x.Id!.Value)
            .ToArray();
        // The repository call is skipped when no invoice has an id.
        IReadOnlyList<DocumentEntityTag> invoiceTags = invoiceIds.Length == 0
            ? Array.Empty<DocumentEntityTag>()
            : await _tagRepository.ListByEntityIdsAsync(
                    tenantId,
                    DocumentEntityType.invoice_file,
                    invoiceIds,
                    ct)
                .ConfigureAwait(false);

        // Tags are grouped per invoice for lookup in BuildCandidate. An invoice with no tags has
        // no entry in the dictionary and gets no tag score.
        Dictionary<Guid, IReadOnlyList<DocumentEntityTag>> tagsByInvoiceId = invoiceTags
            .GroupBy(x => x.EntityId)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<DocumentEntityTag>)g.ToList());

        // Invoices without an Id or a TotalAmount are excluded because BuildCandidate dereferences
        // both with !. Among equal scores, the later reference date ranks first, and a null
        // reference date sorts after any value.
        List<BankMovementMatchCandidate> candidates = invoices
            .Where(x => x.Id.HasValue && x.TotalAmount.HasValue)
            .Select(invoice => BuildCandidate(
                movement,
                relevantDate.Value,
                movementTags,
                invoice,
                tagsByInvoiceId))
            .OrderByDescending(x => x.Score)
            .ThenByDescending(x => x.ReconciliationReferenceDate)
            .ToList();
        // Only the top candidate after sorting is flagged as best. An empty list flags none.
        for (int index = 0; index < candidates.Count; index++)
        {
            candidates[index].IsBestCandidate = index == 0;
        }

        List<BankMovementMatchCandidate> eligibleCandidates = candidates
            .Where(x => x.IsAutoMatchEligible)
            .ToList();
        // Auto-match requires exactly one eligible candidate, so zero or two or more eligible
        // candidates leave it off. Eligibility comes only from the policy's exact match, so tag
        // bonuses can change the best candidate but not which one is auto-matched.
        bool hasEligibleAutoMatch = eligibleCandidates.Count == 1;

        return new BankMovementMatchSuggestionResult
        {
            MovementLineId = movementLineId,
            HasEligibleAutoMatch = hasEligibleAutoMatch,
            AutoMatchInvoiceFileId = hasEligibleAutoMatch
                ? eligibleCandidates[0].InvoiceFileId
                : null,
            BestCandidate = candidates.FirstOrDefault(),
            Candidates = candidates
        };
    }

    /// <summary>
    /// Scores one invoice against the movement: the policy score, plus 20 for a supplier tax id
    /// match, plus the tag overlap score. Every reason is collected in a single list.
    /// </summary>
    private static BankMovementMatchCandidate BuildCandidate(
        InvoiceLine movement,
        DateTime relevantDate,
        IReadOnlyList<DocumentEntityTag> movementTags,
        InvoiceFile invoice,
        IReadOnlyDictionary<Guid, IReadOnlyList<DocumentEntityTag>> tagsByInvoiceId)
    {
        // The caller's filter guarantees that Id and TotalAmount have values, so these
        // dereferences hold.
        Guid invoiceId = invoice.Id!.Value;
        decimal invoiceAmount = invoice.TotalAmount!.Value;
        // The due date is preferred over the issue date as the reference; tag matching is scored
        // separately here, outside the policy.
        ReconciliationCandidateScore evaluatedScore = ReconciliationCandidateScorePolicy.Evaluate(
            relevantDate,
            movement.LineTotal,
            invoice.PaymentDueDate ?? invoice.IssueDate,
            invoiceAmount);
        decimal score = evaluatedScore.Score;
        List<string> reasons = evaluatedScore.Reasons.ToList();

        // Only the movement's reference tags keyed supplier_nif count here, matched
        // case-insensitively on the key and with a non-blank normalized value.
        List<DocumentEntityTag> movementSupplierNifTags = movementTags
            .Where(tag =>
                tag.TagType == DocumentTagType.reference &&
                tag.TagKey.Equals("supplier_nif", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(tag.TagNormalized))
            .ToList();
        bool supplierNifConflict = false;
        if (!string.IsNullOrWhiteSpace(invoice.SupplierNif))
        {
            // The invoice's id is trimmed and lowercased, then compared ordinally to
            // TagNormalized. For example, " ABC " becomes "abc" and matches a tag normalized to
            // "abc".
            string invoiceNif = invoice.SupplierNif.Trim().ToLowerInvariant();
            bool matches = movementSupplierNifTags.Any(tag =>
                string.Equals(tag.TagNormalized, invoiceNif, StringComparison.Ordinal));
            if (matches)
            {
                // If the invoice also carries the same supplier_nif reference tag, the tag pass
                // adds a further 25.
                score += 20m;
                reasons.Add("supplier_nif_match");
            }
            else
            {
                // A conflict is flagged only when the movement has supplier_nif tags and none of
                // them equals the invoice's id. No such tags, or a blank invoice id, means no
                // conflict, and a conflict does not lower the score.
                supplierNifConflict = movementSupplierNifTags.Count > 0;
            }
        }

        if (tagsByInvoiceId.TryGetValue(invoiceId, out IReadOnlyList<DocumentEntityTag>? currentInvoiceTags))
        {
            score += ScoreTagMatches(movementTags, currentInvoiceTags, reasons);
        }

        // The reference date repeats the due-then-issue choice made for the policy. Eligibility
        // reflects the policy's exact match only.
        return new BankMovementMatchCandidate
        {
            InvoiceFileId = invoiceId,
            InvoiceNumber = invoice.InvoiceNumber ?? string.Empty,
            SupplierName = invoice.SupplierName ?? string.Empty,
            SupplierNif = invoice.SupplierNif,
            IssueDate = invoice.IssueDate,
            PaymentDueDate = invoice.PaymentDueDate,
            ReconciliationReferenceDate = invoice.PaymentDueDate ?? invoice.IssueDate,
            Amount = invoiceAmount,
            Currency = invoice.Currency,
            Score = score,
            IsAutoMatchEligible = evaluatedScore.IsExactMatch,
            Reasons = reasons,
            SupplierNifConflict = supplierNifConflict
        };
    }

    /// <summary>
    /// Each non-blank movement tag whose type, key and normalized value also occur on the invoice
    /// adds 25 for reference, 10 for classification or 5 for semantic, and other types add 0.
    /// Reasons are appended to the caller's list. Duplicate movement tags each score again; for
    /// example, a matching reference tag plus a matching semantic tag gives 30.
    /// </summary>
    private static decimal ScoreTagMatches(
        IReadOnlyList<DocumentEntityTag> movementTags,
        IReadOnlyList<DocumentEntityTag> invoiceTags,
        List<string> reasons)
    {
        decimal score = 0m;
        // The key comparer makes duplicate invoice tags collapse into one set entry.
        HashSet<DocumentEntityTag> invoiceTagKeys = invoiceTags
            .Where(tag => !string.IsNullOrWhiteSpace(tag.TagNormalized))
            .ToHashSet(DocumentEntityTagKeyComparer.Instance);

        foreach (DocumentEntityTag tag in movementTags.Where(tag => !string.IsNullOrWhiteSpace(tag.TagNormalized)))
        {
            if (!invoiceTagKeys.Contains(tag))
            {
                continue;
            }

            switch (tag.TagType)
            {
                case DocumentTagType.reference:
                    score += 25m;
                    reasons.Add($"reference:{tag.TagKey}");
                    break;
                case DocumentTagType.classification:
                    score += 10m;
                    reasons.Add($"classification:{tag.TagKey}");
                    break;
                case DocumentTagType.semantic:
                    score += 5m;
                    reasons.Add($"semantic:{tag.TagKey}");
                    break;
            }
        }

        return score;
    }

    /// <summary>
    /// Compares tags by type, key and normalized value, ignoring persistence identity.
    /// </summary>
    private sealed class DocumentEntityTagKeyComparer : IEqualityComparer<DocumentEntityTag>
    {
        /// <summary>
        /// Shared stateless instance used as the comparer of the invoice tag set.
        /// </summary>
        public static readonly DocumentEntityTagKeyComparer Instance = new();

        public bool Equals(DocumentEntityTag? x, DocumentEntityTag? y)
        {
            if (x is null || y is null)
            {
                return false;
            }

            return x.TagType == y.TagType &&
                   string.Equals(x.TagKey, y.TagKey, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(x.TagNormalized, y.TagNormalized, StringComparison.Ordinal);
        }

        /// <summary>
        /// The key is lowercased to line up with the case-insensitive key comparison in Equals. The
        /// normalized value is hashed as is, matching its ordinal comparison.
        /// </summary>
        public int GetHashCode(DocumentEntityTag obj) =>
            HashCode.Combine(
                obj.TagType,
                obj.TagKey.ToLowerInvariant(),
                obj.TagNormalized);
    }
}
