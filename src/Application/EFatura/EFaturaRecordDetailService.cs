/*
 * Builds a detail view of one e-Fatura record for a tenant, or returns null when the record is not
 * found. It first looks for an active document match. With a match, it loads the matched invoice,
 * summarizes it and attaches up to five of its most recent active bank-movement allocations, each
 * with its movement line. Without a match, it looks for an active no-document supplier exemption
 * by normalized issuer NIF and, failing that, for an open document request. The record state
 * follows that same precedence: Matched, DocumentExempt, RequestOpen, otherwise Pending.
 */
using PririVel.Abstractions.Persistence;
using PririVel.Domain.EFatura;
using PririVel.Domain.Invoices;

namespace PririVel.Application.EFatura;

public sealed class EFaturaRecordDetailService
{
    /// <summary>
    /// Caps how many allocations are turned into bank movements; because allocations are sorted
    /// newest first, only the most recent ones survive.
    /// </summary>
    public const int MaxBankMovements = 5;

    private readonly IEFaturaRepository _records;
    private readonly IEFaturaDocumentMatchRepository _matches;
    private readonly IEFaturaSupplierExemptionRepository _exemptions;
    private readonly IEFaturaDocumentRequestRepository _requests;
    private readonly IInvoiceManagementRepository _documents;
    private readonly IBankMovementAllocationRepository _allocations;
    private readonly IBankMovementRepository _movements;

    public EFaturaRecordDetailService(
        IEFaturaRepository records,
        IEFaturaDocumentMatchRepository matches,
        IEFaturaSupplierExemptionRepository exemptions,
        IEFaturaDocumentRequestRepository requests,
        IInvoiceManagementRepository documents,
        IBankMovementAllocationRepository allocations,
        IBankMovementRepository movements)
    {
        _records = records;
        _matches = matches;
        _exemptions = exemptions;
        _requests = requests;
        _documents = documents;
        _allocations = allocations;
        _movements = movements;
    }

    public async Task<EFaturaRecordDetail?> GetAsync(string tenantId, Guid recordId, CancellationToken ct)
    {
        var row = await _records.GetRecordByIdAsync(tenantId, recordId, ct).ConfigureAwait(false);
        if (row is null)
            return null;

        // A null match here decides which of the two lookup branches below runs.
        var match = await _matches.GetActiveByRowAsync(tenantId, recordId, ct).ConfigureAwait(false);

        EFaturaMatchedDocumentSummary? document = null;
        var movements = new List<EFaturaRecordBankMovement>();
        if (match is not null)
        {
            var invoice = await _documents.GetByIdForTenantAsync(match.DocumentFileId, tenantId, ct).ConfigureAwait(false);
            // If the matched invoice is not found for the tenant, document stays null and
            // movements stay empty. The state is still Matched, since state depends only on match.
            if (invoice is not null)
            {
                document = new EFaturaMatchedDocumentSummary
                {
                    Id = invoice.Id!.Value,
                    InvoiceNumber = invoice.InvoiceNumber,
                    SupplierName = invoice.SupplierName,
                    SupplierNif = invoice.SupplierNif,
                    TotalAmount = invoice.TotalAmount,
                    IssueDate = invoice.IssueDate,
                    Atcud = invoice.Atcud,
                    FileUrl = invoice.FileUrl,
                    DeliveryPdfUrl = invoice.DeliveryPdfUrl,
                };

                var allocations = await _allocations
                    .ListActiveByInvoiceAsync(tenantId, invoice.Id!.Value, ct)
                    .ConfigureAwait(false);
                // Take runs before the null-line skip below, so an allocation with no line id
                // still uses one of the five slots, and fewer than five movements may come back.
                foreach (var allocation in allocations.OrderByDescending(a => a.CreatedUtc).Take(MaxBankMovements))
                {
                    // A statement line id wins over a document line id; an allocation with neither
                    // is skipped.
                    var movementLineId = allocation.StatementLineId ?? allocation.DocumentLineId;
                    if (movementLineId is null)
                        continue;

                    // A missing movement line still yields an entry: its line fields become null
                    // while the allocation's amount, origin and timestamp are kept. The date
                    // prefers AmountDate and falls back to MovDate.
                    var line = await _movements.GetByIdForTenantAsync(tenantId, movementLineId.Value, ct).ConfigureAwait(false);
                    movements.Add(new EFaturaRecordBankMovement(
                        movementLineId.Value.ToString(),
                        line?.AmountDate ?? line?.MovDate,
                        line?.Description,
                        line?.LineTotal,
                        allocation.AllocatedAmount,
                        line?.Origin,
                        allocation.AllocationOrigin.ToString(),
                        allocation.CreatedUtc));
                }
            }
        }

        EFaturaSupplierExemption? exemption = null;
        EFaturaDocumentRequest? request = null;
        // Exemption and request are looked up only when there is no match, so a matched record
        // always carries neither.
        if (match is null)
        {
            // A blank issuer NIF skips the exemption lookup, which leaves request as the only
            // possible non-Pending state.
            if (!string.IsNullOrWhiteSpace(row.IssuerNif))
            {
                exemption = await _exemptions.GetActiveByNifAsync(
                        tenantId,
                        EFaturaNifNormalizer.Normalize(row.IssuerNif),
                        EFaturaSupplierExemptionKind.no_document,
                        ct)
                    .ConfigureAwait(false);
            }

            // An exemption takes priority, so an open request is not fetched once an exemption is
            // found.
            if (exemption is null)
                request = await _requests.GetOpenByRowAsync(tenantId, recordId, ct).ConfigureAwait(false);
        }

        // For example, no match, no exemption but an open request gives RequestOpen; if none of
        // the three is found, the result is Pending.
        var state = match is not null
            ? EFaturaRecordState.Matched
            : exemption is not null ? EFaturaRecordState.DocumentExempt
            : request is not null ? EFaturaRecordState.RequestOpen
            : EFaturaRecordState.Pending;

        return new EFaturaRecordDetail(row, state, match, document, movements, exemption, request);
    }
}
