/*
 * Reads the stored duplicate candidates for a tenant and answers duplicate-review queries over
 * them. LoadCandidatesAsync maps repository rows into candidates with normalized matching keys,
 * and InvoiceDuplicateGroupingPolicy.BuildGroups turns those candidates into groups. The public
 * methods derive a summary, the duplicates of one invoice, a reconciliation flag or a review hint
 * from that result. No state is kept between calls, so each public method reloads and regroups all
 * candidates from the repository.
 */
using System.Linq;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Invoices;

namespace PririVel.Application.Invoices;

/// <summary>
/// Casos de uso de leitura da revisão de duplicados persistida.
/// </summary>
public sealed class InvoiceDuplicateDetectionService
{
    private readonly IInvoiceManagementRepository _documents;

    public InvoiceDuplicateDetectionService(IInvoiceManagementRepository documents)
    {
        _documents = documents;
    }

    public async System.Threading.Tasks.Task<InvoiceDuplicateSummary> GetSummaryAsync(
        string tenantId,
        string userId,
        System.Threading.CancellationToken ct)
    {
        // Counts distinct ids, so an invoice that appears in more than one group adds only one to
        // InvoiceCount.
        var groups = await ListGroupsAsync(tenantId, userId, ct);
        return new InvoiceDuplicateSummary
        {
            GroupCount = groups.Count,
            InvoiceCount = groups.SelectMany(g => g.Candidates).Select(c => c.Id).Distinct().Count()
        };
    }

    public async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<InvoiceDuplicateGroup>> ListGroupsAsync(
        string tenantId,
        string userId,
        System.Threading.CancellationToken ct)
    {
        var candidates = await LoadCandidatesAsync(tenantId, userId, ct);
        // The grouping rules live in InvoiceDuplicateGroupingPolicy; this method only supplies
        // freshly loaded candidates.
        return InvoiceDuplicateGroupingPolicy.BuildGroups(candidates);
    }

    public async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<InvoiceDuplicateCandidate>> ListDuplicatesForInvoiceAsync(
        string tenantId,
        string userId,
        System.Guid invoiceId,
        System.Threading.CancellationToken ct)
    {
        var groups = await ListGroupsAsync(tenantId, userId, ct);
        // Example: groups {A,B}, {A,C} and {D,E} with invoiceId A keep the first two groups and
        // flatten them to A,B,A,C. Dropping A and keeping the first entry for each id gives B,C.
        // An invoice in no group gives an empty list.
        return groups
            .Where(g => g.Candidates.Any(c => c.Id == invoiceId))
            .SelectMany(g => g.Candidates)
            .Where(c => c.Id != invoiceId)
            .GroupBy(c => c.Id)
            .Select(g => g.First())
            .ToList();
    }

    public async System.Threading.Tasks.Task<bool> IsDocumentReconciledAsync(
        string tenantId,
        string userId,
        System.Guid invoiceId,
        System.Threading.CancellationToken ct)
    {
        var candidates = await LoadCandidatesAsync(tenantId, userId, ct);
        // Checks the ungrouped candidate list, so the result holds even for an invoice in no
        // group; an unknown id gives false.
        return candidates.FirstOrDefault(c => c.Id == invoiceId)?.IsReconciled ?? false;
    }

    public async System.Threading.Tasks.Task<InvoiceDuplicateReviewHint?> TryGetReviewHintAsync(
        string tenantId,
        string userId,
        System.Guid documentFileId,
        System.Threading.CancellationToken ct)
    {
        var others = await ListDuplicatesForInvoiceAsync(tenantId, userId, documentFileId, ct);
        if (others.Count == 0)
        {
            return null;
        }

        // Only the first other duplicate is reported, so the hint depends on the order returned by
        // the grouping policy and the listing.
        var other = others[0];
        return new InvoiceDuplicateReviewHint
        {
            DocumentFileId = documentFileId,
            OtherDocumentFileId = other.Id,
            Reasons = BuildReasons(other)
        };
    }

    private static System.Collections.Generic.IReadOnlyList<string> BuildReasons(InvoiceDuplicateCandidate candidate)
    {
        var reasons = new System.Collections.Generic.List<string>();
        // The reasons come only from the other candidate's own fields, not from comparing it with
        // documentFileId.
        if (!string.IsNullOrWhiteSpace(candidate.ContentSha256))
        {
            reasons.Add("same_content_hash");
        }

        if (candidate.HasActiveEFaturaMatch)
        {
            reasons.Add("active_efatura_match");
        }

        if (candidate.HasActiveBankAllocation)
        {
            reasons.Add("active_bank_allocation");
        }

        return reasons;
    }

    private async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<InvoiceDuplicateCandidate>> LoadCandidatesAsync(
        string tenantId,
        string userId,
        System.Threading.CancellationToken ct)
    {
        // Rows are listed per tenant, then mapped one to one into candidates.
        var rows = await _documents.ListDuplicateCandidatesAsync(tenantId, ct);
        return rows.Select(row =>
            {
                // Parses the stored source name case-insensitively; a null or unrecognized value
                // becomes InvoiceFileSource.Unknown.
                var source = System.Enum.TryParse<InvoiceFileSource>(row.SourceRaw ?? string.Empty, true, out var parsedSource)
                    ? parsedSource
                    : InvoiceFileSource.Unknown;

                // Null drive id and file name become empty strings, and a blank currency becomes
                // EUR. The supplier NIF, supplier name, invoice number and ATCUD keys are
                // precomputed here with InvoiceDuplicateGroupingPolicy's normalizers.
                return new InvoiceDuplicateCandidate
                {
                    Id = row.Id,
                    DriveFileId = row.DriveFileId ?? string.Empty,
                    Source = source,
                    FileUrl = row.FileUrl,
                    DeliveryPdfUrl = row.DeliveryPdfUrl,
                    OriginalFileName = row.OriginalFileName ?? string.Empty,
                    ContentSha256 = row.ContentSha256,
                    TotalAmount = row.TotalAmount,
                    IssueDate = row.IssueDate,
                    SupplierName = row.SupplierName,
                    SupplierNif = row.SupplierNif,
                    Currency = string.IsNullOrWhiteSpace(row.Currency) ? "EUR" : row.Currency,
                    InvoiceNumber = row.InvoiceNumber,
                    Atcud = row.Atcud,
                    HasActiveEFaturaMatch = row.HasActiveEFaturaMatch,
                    HasActiveBankAllocation = row.HasActiveBankAllocation,
                    ExtractedJson = row.ExtractedJson,
                    SupplierNifKey = InvoiceDuplicateGroupingPolicy.NormalizeAlphaNumericKey(row.SupplierNif),
                    SupplierNameKey = InvoiceDuplicateGroupingPolicy.NormalizeSupplierNameKey(row.SupplierName),
                    InvoiceNumberKey = InvoiceDuplicateGroupingPolicy.NormalizeAlphaNumericKey(row.InvoiceNumber),
                    AtcudKey = InvoiceDuplicateGroupingPolicy.NormalizeAlphaNumericKey(row.Atcud)
                };
            })
            .ToList();
    }
}
