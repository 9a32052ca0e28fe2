/*
 * Opens a request for a missing supporting document for an e-Fatura row, and lists the open
 * requests for a tenant. CreateAsync checks several conditions first: the row exists and was
 * accepted, it has no active document match, and its issuer has no active no-document exemption.
 * It stores a request only when none of these checks stops it.
 */
using PririVel.Abstractions.Persistence;
using PririVel.Domain.EFatura;

namespace PririVel.Application.EFatura;

public sealed class EFaturaDocumentRequestService
{
    private readonly IEFaturaRepository _rows;
    private readonly IEFaturaDocumentMatchRepository _matches;
    private readonly IEFaturaSupplierExemptionRepository _exemptions;
    private readonly IEFaturaDocumentRequestRepository _requests;

    public EFaturaDocumentRequestService(
        IEFaturaRepository rows,
        IEFaturaDocumentMatchRepository matches,
        IEFaturaSupplierExemptionRepository exemptions,
        IEFaturaDocumentRequestRepository requests)
    {
        _rows = rows;
        _matches = matches;
        _exemptions = exemptions;
        _requests = requests;
    }

    /// <summary>
    /// Creates a request, or returns null when suppressed: the row is missing,
    /// not accepted or already matched, or the supplier is exempt from
    /// providing a document.
    /// </summary>
    public async Task<EFaturaDocumentRequest?> CreateAsync(
        string tenantId, Guid rowId, string? accountingRelationshipId,
        string actorUserId, CancellationToken ct)
    {
        // The checks run in order and stop at the first that suppresses, so later lookups are
        // skipped for missing or rejected rows.
        var row = await _rows.GetRecordByIdAsync(tenantId, rowId, ct);
        if (row is null || row.ParseStatus != EFaturaRowParseStatus.accepted)
            return null;
        if (await _matches.GetActiveByRowAsync(tenantId, rowId, ct) is not null)
            return null;
        // The exemption lookup uses the normalized NIF as its key. A row with a blank issuer NIF
        // skips this check and can still get a request.
        if (!string.IsNullOrWhiteSpace(row.IssuerNif)
            && await _exemptions.GetActiveByNifAsync(
                   tenantId,
                   EFaturaNifNormalizer.Normalize(row.IssuerNif),
                   EFaturaSupplierExemptionKind.no_document,
                   ct) is not null)
            return null;

        return await _requests.CreateAsync(new EFaturaDocumentRequest
        {
            TenantId = tenantId,
            EFaturaImportRowId = rowId,
            AccountingRelationshipId = accountingRelationshipId,
            CreatedByUserId = actorUserId
        }, ct);
    }

    /// <summary>
    /// Passes the call straight to the repository with no extra filtering.
    /// </summary>
    public Task<IReadOnlyList<EFaturaDocumentRequestItem>> ListOpenAsync(
        string tenantId, CancellationToken ct)
        => _requests.ListOpenAsync(tenantId, ct);
}
