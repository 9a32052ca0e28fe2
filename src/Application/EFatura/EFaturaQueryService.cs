/*
 * Serves the e-fatura screens by reading and writing through several injected repositories, with
 * no state of its own beyond those references. Most methods pass their arguments straight to one
 * repository and return its task unchanged. A few combine steps. The record-to-import lookup reads
 * the row first, then its import. Opening a source file reads the import, resolves its stored
 * relative path through file storage, and then opens the file. Creating an exemption reads either
 * a matched document or an import row, normalizes the supplier NIF, and then writes the exemption.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.EFatura;
using PririVel.Domain.Tenancy;

namespace PririVel.Application.EFatura;

public sealed class EFaturaQueryService
{
    private readonly IEFaturaRepository _repository;
    private readonly ILocalFileStorageService _fileStorage;
    private readonly IEFaturaDocumentMatchRepository _matches;
    private readonly IInvoiceManagementRepository _documents;
    private readonly IEFaturaReconciliationOverviewRepository _chainOverview;
    private readonly IEFaturaSupplierExemptionRepository _exemptions;
    /// <summary>
    /// Optional dependency. When it is null, the delegated provenance lookup returns a completed
    /// null task and never touches storage.
    /// </summary>
    private readonly IEFaturaImportDelegatedProvenanceRepository? _delegatedProvenance;

    public EFaturaQueryService(
        IEFaturaRepository repository,
        ILocalFileStorageService fileStorage,
        IEFaturaDocumentMatchRepository matches,
        IInvoiceManagementRepository documents,
        IEFaturaReconciliationOverviewRepository chainOverview,
        IEFaturaSupplierExemptionRepository exemptions,
        IEFaturaImportDelegatedProvenanceRepository? delegatedProvenance = null)
    {
        _repository = repository;
        _fileStorage = fileStorage;
        _matches = matches;
        _documents = documents;
        _chainOverview = chainOverview;
        _exemptions = exemptions;
        _delegatedProvenance = delegatedProvenance;
    }

    /// <summary>
    /// The filter goes to the repository unchanged, so all paging, sorting and tenant filtering
    /// rules live there.
    /// </summary>
    public Task<EFaturaRecordListPage> ListEFaturaRecordsAsync(EFaturaRecordListFilter filter, CancellationToken ct)
        => _repository.ListRecordsAsync(filter, ct);

    public Task<EFaturaReconciliationChainPage> ListReconciliationChainAsync(
        EFaturaReconciliationChainFilter filter,
        CancellationToken ct)
        => _chainOverview.ListChainAsync(filter, ct);

    public Task<EFaturaReconciliationChainSummary> GetReconciliationChainSummaryAsync(
        string tenantId,
        IReadOnlyList<string> periods,
        CancellationToken ct)
        => _chainOverview.GetChainSummaryAsync(tenantId, periods, ct);

    public Task<EFaturaImportRow?> GetEFaturaRecordAsync(string tenantId, Guid recordId, CancellationToken ct)
        => _repository.GetRecordByIdAsync(tenantId, recordId, ct);

    public async Task<EFaturaImport?> GetImportForRecordAsync(string tenantId, Guid recordId, CancellationToken ct)
    {
        // The first read finds the row only to learn its ImportId.
        var record = await _repository.GetRecordByIdAsync(tenantId, recordId, ct);
        // A missing row gives null without a second query. The import lookup is scoped to the same
        // tenant, so it can also return null.
        return record is null ? null : await _repository.GetImportByIdAsync(tenantId, record.ImportId, ct);
    }

    public Task<EFaturaImport?> GetImportAsync(string tenantId, Guid importId, CancellationToken ct)
        => _repository.GetImportByIdAsync(tenantId, importId, ct);

    /// <summary>AT row provenance for an import uploaded by a delegated accountant, or null for chain-owned imports.</summary>
    public Task<EFaturaImportDelegatedProvenance?> GetDelegatedImportProvenanceAsync(Guid importId, CancellationToken ct)
        => _delegatedProvenance is null
            ? Task.FromResult<EFaturaImportDelegatedProvenance?>(null)
            : _delegatedProvenance.GetByImportIdAsync(importId, ct);

    /// <summary>
    /// Returns null in two cases: the import is not found in the tenant, or file storage cannot
    /// resolve its relative path to an absolute one. The caller owns the returned stream and must
    /// dispose it.
    /// </summary>
    public async Task<Stream?> OpenSourceFileAsync(string tenantId, Guid importId, CancellationToken ct)
    {
        var import = await _repository.GetImportByIdAsync(tenantId, importId, ct);
        if (import is null) return null;
        if (!_fileStorage.TryResolve(import.SourceFileRelativePath, out var abs)) return null;
        // File.OpenRead runs synchronously on the calling thread, and the await only unwraps an
        // already completed task. A file deleted after the path resolves surfaces as an exception
        // from File.OpenRead, not as null.
        return await Task.FromResult<Stream>(File.OpenRead(abs));
    }

    public Task<EFaturaDocumentMatch?> GetActiveMatchAsync(string tenantId, Guid recordId, CancellationToken ct)
        => _matches.GetActiveByRowAsync(tenantId, recordId, ct);

    public Task<IReadOnlyDictionary<Guid, EFaturaDocumentMatch>> GetMatchStatusesAsync(
        string tenantId,
        IReadOnlyCollection<Guid> recordIds,
        CancellationToken ct)
        => _matches.GetActiveByRowsAsync(tenantId, recordIds, ct);

    /// <summary>Documento casado com linha e-fatura. Null se o id não existir no tenant.</summary>
    public async Task<EFaturaMatchedDocumentSummary?> GetMatchedDocumentSummaryAsync(
        string tenantId,
        Guid documentFileId,
        CancellationToken ct)
    {
        // The lookup is tenant-scoped, so a document id that belongs to another tenant yields
        // null, the same as an unknown id.
        var doc = await _documents.GetByIdForTenantAsync(documentFileId, tenantId, ct);
        if (doc is null) return null;

        // Takes a flat copy of the display fields. Id.Value unwraps the document's typed id into
        // the plain Guid the summary carries.
        return new EFaturaMatchedDocumentSummary
        {
            Id = doc.Id.Value,
            InvoiceNumber = doc.InvoiceNumber,
            SupplierName = doc.SupplierName,
            SupplierNif = doc.SupplierNif,
            TotalAmount = doc.TotalAmount,
            IssueDate = doc.IssueDate,
            Atcud = doc.Atcud,
            FileUrl = doc.FileUrl,
            DeliveryPdfUrl = doc.DeliveryPdfUrl,
        };
    }

    /// <summary>Isenção «sem e-fatura» pelo documento casado com a linha e-fatura.</summary>
    public async Task<EFaturaSupplierExemption?> CreateSupplierExemptionForDocumentAsync(
        string tenantId,
        Guid documentFileId,
        string reason,
        string? createdByUserId,
        CancellationToken ct)
    {
        var doc = await _documents.GetByIdForTenantAsync(documentFileId, tenantId, ct);
        // Returns null without writing anything when the document is missing or its SupplierNif is
        // null, empty or whitespace, because an exemption needs a NIF to key on.
        if (doc is null || string.IsNullOrWhiteSpace(doc.SupplierNif)) return null;

        // Both the raw and the normalized NIF are stored. HasActiveSupplierExemptionAsync matches
        // on the normalized form only, so both creation paths must normalize in the same way.
        var normalized = EFaturaNifNormalizer.Normalize(doc.SupplierNif);
        // The supplier name is a snapshot taken at creation, so later changes to the document do
        // not alter the exemption.
        return await _exemptions.CreateAsync(new EFaturaSupplierExemption
        {
            TenantId = tenantId,
            SupplierNif = doc.SupplierNif,
            SupplierNifNormalized = normalized,
            SupplierNameSnapshot = doc.SupplierName,
            Reason = reason,
            Kind = EFaturaSupplierExemptionKind.no_efatura,
            CreatedByUserId = createdByUserId,
        }, ct);
    }

    /// <summary>Isenção «documento ausente» pelo emitente da linha sem documento correspondente.</summary>
    public async Task<EFaturaSupplierExemption?> CreateSupplierExemptionForEFaturaRowAsync(
        string tenantId,
        Guid efaturaImportRowId,
        string reason,
        string? createdByUserId,
        CancellationToken ct)
    {
        var row = await _repository.GetRecordByIdAsync(tenantId, efaturaImportRowId, ct);
        // This path mirrors document-based creation but keys on the row's issuer. It returns null
        // for a missing row or a blank IssuerNif.
        if (row is null || string.IsNullOrWhiteSpace(row.IssuerNif)) return null;

        var normalized = EFaturaNifNormalizer.Normalize(row.IssuerNif);
        // Uses kind no_document, so it is kept apart from no_efatura exemptions created from
        // documents for the same NIF.
        return await _exemptions.CreateAsync(new EFaturaSupplierExemption
        {
            TenantId = tenantId,
            SupplierNif = row.IssuerNif,
            SupplierNifNormalized = normalized,
            SupplierNameSnapshot = row.IssuerName,
            Reason = reason,
            Kind = EFaturaSupplierExemptionKind.no_document,
            CreatedByUserId = createdByUserId,
        }, ct);
    }

    public Task<IReadOnlyList<EFaturaSupplierExemption>> ListSupplierExemptionsAsync(
        string tenantId,
        bool includeRevoked,
        EFaturaSupplierExemptionKind? kind,
        CancellationToken ct)
        => _exemptions.ListAsync(tenantId, includeRevoked, kind, ct);

    public Task<bool> RevokeSupplierExemptionAsync(
        string tenantId,
        Guid id,
        string? revokedByUserId,
        CancellationToken ct)
        => _exemptions.RevokeAsync(tenantId, id, revokedByUserId, ct);

    /// <summary>
    /// The result is true exactly when the repository returns a non-null active exemption. Callers
    /// must pass a NIF already run through EFaturaNifNormalizer.Normalize, or it will not match the
    /// stored normalized values.
    /// </summary>
    public async Task<bool> HasActiveSupplierExemptionAsync(
        string tenantId,
        string supplierNifNormalized,
        EFaturaSupplierExemptionKind kind,
        CancellationToken ct)
        => await _exemptions.GetActiveByNifAsync(tenantId, supplierNifNormalized, kind, ct) is not null;

    public Task<IReadOnlyList<EFaturaImportRow>> ListEFaturaRecordsByIdsAsync(
        string tenantId,
        IReadOnlyCollection<Guid> recordIds,
        CancellationToken ct)
        => _repository.ListRecordsByIdsAsync(tenantId, recordIds, ct);
}

/// <summary>
/// Bundles one import row with everything shown alongside it. Match, Document, DocumentExemption
/// and OpenRequest are each null when that link does not exist.
/// </summary>
public sealed record EFaturaRecordDetail(
    EFaturaImportRow Record,
    EFaturaRecordState State,
    EFaturaDocumentMatch? Match,
    EFaturaMatchedDocumentSummary? Document,
    IReadOnlyList<EFaturaRecordBankMovement> BankMovements,
    /// <summary>No-efatura exemption from the matched document's supplier.</summary>
    EFaturaSupplierExemption? DocumentExemption,
    /// <summary>Open supplier request for «falta de documento».</summary>
    EFaturaDocumentRequest? OpenRequest);

/// <summary>
/// One bank movement linked to an e-fatura row. AllocatedAmount is always set, while Date,
/// Description, Amount, MatchOrigin and MatchedUtc may be null.
/// </summary>
public sealed record EFaturaRecordBankMovement(
    string MovementId,
    DateTime? Date,
    string? Description,
    decimal? Amount,
    decimal AllocatedAmount,
    string BankOrigin,
    string? MatchOrigin,
    DateTimeOffset? MatchedUtc);
