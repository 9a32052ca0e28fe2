/*
 * Declares the invoice-file management contract and two row types that it returns. The first
 * members act within a tenant, and mostly within a user, to list, page, read, insert, update,
 * reprocess and delete invoice files. Most later members have default bodies of two kinds. Some
 * throw NotSupportedException, so a missing override fails loudly. Others return an empty list, an
 * empty page, null, false or a completed task, so callers see "nothing found" or a no-op.
 * InvoiceDuplicateCandidateRow and InvoiceReconciliationConflictCandidate are init-only rows whose
 * required members must be set when they are created.
 */
using PririVel.Domain.Exports;
using PririVel.Domain.Invoices;

namespace PririVel.Abstractions.Persistence;

public interface IInvoiceManagementRepository
{
    Task<IReadOnlyList<InvoiceFile>> ListMonthlyAsync(string tenantId, string userId, int year, int month, CancellationToken ct);
    Task<IReadOnlyList<InvoiceFile>> ListAsync(string tenantId, string userId, CancellationToken ct);
    Task<InvoiceListPage> ListPagedAsync(InvoiceListFilter filter, CancellationToken ct);
    Task<InvoiceFile?> GetByIdAsync(Guid id, string tenantId, string userId, CancellationToken ct);
    /// <summary>
    /// The count is nullable, so callers must handle an absent value separately from zero.
    /// </summary>
    Task<int?> GetReprocessCountAsync(Guid id, string tenantId, CancellationToken ct);
    Task InsertAsync(InvoiceFile invoice, CancellationToken ct);
    Task UpdateAsync(InvoiceFile invoice, CancellationToken ct);
    Task UpdatePaymentMatchAsync(Guid id, string tenantId, string userId, Guid? invoiceLineId, string? paymentReference, CancellationToken ct);
    Task<bool> TryReprocessAsync(Guid id, string tenantId, string userId, CancellationToken ct);
    /// <summary>
    /// Takes only the id, with no tenant or user argument, unlike TryReprocessAsync above it.
    /// </summary>
    Task<bool> MarkForReprocessAsync(Guid id, CancellationToken ct);
    Task<bool> DeleteAsync(Guid id, string tenantId, string userId, CancellationToken ct);
    /// <summary>
    /// Throws unless overridden; GetType().Name in the message names the concrete repository that
    /// lacks the member.
    /// </summary>
    Task<IReadOnlyList<InvoiceFile>> ListForTenantAsync(string tenantId, CancellationToken ct)
        => throw new NotSupportedException($"{GetType().Name} does not implement ListForTenantAsync.");

    /// <summary>
    /// The default returns a newly constructed SupplierSummaryPage and ignores page, pageSize and
    /// search, so callers get an empty page rather than an exception.
    /// </summary>
    Task<SupplierSummaryPage> ListSuppliersAsync(
        string tenantId,
        int page,
        int pageSize,
        string? search,
        CancellationToken ct)
        => Task.FromResult(new SupplierSummaryPage());

    /// <summary>
    /// The default returns null, which callers cannot distinguish from an unknown supplierKey.
    /// </summary>
    Task<SupplierSummary?> GetSupplierAsync(
        string tenantId,
        string supplierKey,
        CancellationToken ct)
        => Task.FromResult<SupplierSummary?>(null);

    /// <summary>
    /// The default returns an empty list whatever ids are passed; the tenant-only variant below
    /// throws instead.
    /// </summary>
    Task<IReadOnlyList<InvoiceFile>> ListByIdsAsync(
        string tenantId,
        string userId,
        IReadOnlyCollection<Guid> ids,
        CancellationToken ct)
        => Task.FromResult<IReadOnlyList<InvoiceFile>>(Array.Empty<InvoiceFile>());

    /// <summary>
    /// Same lookup as ListByIdsAsync but without a userId filter argument; throws unless
    /// overridden.
    /// </summary>
    Task<IReadOnlyList<InvoiceFile>> ListByIdsForTenantAsync(
        string tenantId,
        IReadOnlyCollection<Guid> ids,
        CancellationToken ct)
        => throw new NotSupportedException($"{GetType().Name} does not implement ListByIdsForTenantAsync.");

    Task<IReadOnlyList<DocumentEvidenceCandidateRow>> SearchEvidenceCandidatesAsync(
        DocumentEvidenceSearchCriteria criteria,
        CancellationToken ct)
        => Task.FromResult<IReadOnlyList<DocumentEvidenceCandidateRow>>(Array.Empty<DocumentEvidenceCandidateRow>());

    Task<IReadOnlyList<InvoiceFile>> ListUnmatchedPersistedByIdentifiersAsync(
        string tenantId,
        IReadOnlyCollection<string> normalizedNifs,
        IReadOnlyCollection<string> normalizedAtcuds,
        int limit,
        CancellationToken ct)
        => Task.FromResult<IReadOnlyList<InvoiceFile>>(Array.Empty<InvoiceFile>());

    /// <summary>
    /// The window is half-open: fromInclusive 2024-03-01 and toExclusive 2024-04-01 cover March
    /// exactly, and the next month's window starts at that same toExclusive without counting a
    /// document twice. Throws unless overridden.
    /// </summary>
    Task<IReadOnlyList<(string TenantId, int Documents)>> CountDocumentsByTenantAsync(
        IReadOnlyCollection<string> tenantIds,
        DateTime fromInclusive,
        DateTime toExclusive,
        CancellationToken ct)
        => throw new NotSupportedException($"{GetType().Name} does not implement CountDocumentsByTenantAsync.");

    /// <summary>
    /// By default this reports false and LockContentHashAsync below completes without doing
    /// anything, so without overrides a check-then-insert sequence always sees no match and takes
    /// no lock.
    /// </summary>
    Task<bool> ExistsByContentHashAsync(
        string tenantId,
        string contentSha256,
        CancellationToken ct)
        => Task.FromResult(false);

    Task LockContentHashAsync(
        string tenantId,
        string contentSha256,
        CancellationToken ct)
        => Task.CompletedTask;

    /// <summary>
    /// Tenant-scoped counterpart of TryReprocessAsync without a userId; throws unless overridden.
    /// </summary>
    Task<bool> TryReprocessForTenantAsync(
        Guid id,
        string tenantId,
        CancellationToken ct)
        => throw new NotSupportedException($"{GetType().Name} does not implement TryReprocessForTenantAsync.");

    /// <summary>Reprocesso guiado apenas para ficheiros falhados, dentro do tenant ativo.</summary>
    Task<bool> TryReprocessFailedForTenantAsync(
        Guid id,
        string tenantId,
        CancellationToken ct)
        => throw new NotSupportedException($"{GetType().Name} does not implement TryReprocessFailedForTenantAsync.");

    /// <summary>
    /// The default returns an empty list; excludeMatchedDocumentIds lists documents the caller
    /// wants left out.
    /// </summary>
    Task<IReadOnlyList<InvoiceFile>> ListPersistedBySupplierNifAsync(
        string tenantId,
        string supplierNif,
        IReadOnlyCollection<Guid> excludeMatchedDocumentIds,
        CancellationToken ct)
        => Task.FromResult<IReadOnlyList<InvoiceFile>>(Array.Empty<InvoiceFile>());

    Task<IReadOnlyList<InvoiceFile>> ListPersistedByAtcudAsync(
        string tenantId,
        string atcud,
        IReadOnlyCollection<Guid> excludeMatchedDocumentIds,
        CancellationToken ct)
        => Task.FromResult<IReadOnlyList<InvoiceFile>>(Array.Empty<InvoiceFile>());

    /// <summary>
    /// The default returns null, so without an override every tenant-scoped lookup looks like a
    /// missing document.
    /// </summary>
    Task<InvoiceFile?> GetByIdForTenantAsync(Guid id, string tenantId, CancellationToken ct)
        => Task.FromResult<InvoiceFile?>(null);
    // Tenant-scoped match API for internal use (Inbox reconciliation)
    Task UpdateFromEFaturaMatchAsync(
        Guid documentFileId,
        string tenantId,
        string? supplierName,
        string? supplierNif,
        decimal? totalAmount,
        decimal? vatAmount,
        decimal? netAmount,
        DateTime? issueDate,
        InvoiceDocType? docType,
        CancellationToken ct)
        => UpdateFromEFaturaMatchAsync(
            documentFileId, tenantId, supplierName, supplierNif, totalAmount, vatAmount,
            netAmount, issueDate, docType, null, ct);

    /// <summary>
    /// The ten-argument overload above forwards here with atcud set to null, so overriding only
    /// this version serves both; the default body completes without writing anything.
    /// </summary>
    Task UpdateFromEFaturaMatchAsync(
        Guid documentFileId,
        string tenantId,
        string? supplierName,
        string? supplierNif,
        decimal? totalAmount,
        decimal? vatAmount,
        decimal? netAmount,
        DateTime? issueDate,
        InvoiceDocType? docType,
        string? atcud,
        CancellationToken ct)
        => Task.CompletedTask;

    /// <summary>
    /// beforeUpdatedUtc and beforeDocumentFileId carry the keyset cursor from a previous page,
    /// matching UpdatedUtc and DocumentFileId on the candidate row. excludeDocumentFileId leaves
    /// out the document being checked, and limit caps the page. The default returns an empty list.
    /// </summary>
    Task<IReadOnlyList<InvoiceReconciliationConflictCandidate>> ListReconciledDocumentsByDateAndAmountAsync(
        string tenantId,
        Guid excludeDocumentFileId,
        DateTime issueDate,
        decimal totalAmount,
        DateTime? beforeUpdatedUtc,
        Guid? beforeDocumentFileId,
        int limit,
        CancellationToken ct)
        => Task.FromResult<IReadOnlyList<InvoiceReconciliationConflictCandidate>>(Array.Empty<InvoiceReconciliationConflictCandidate>());

    /// <summary>
    /// Documentos persisted do tenant com chave alfanumérica suficiente
    /// (NIF ou ATCUD) para deduplicação por chave-val, em ordem de inserção.
    /// </summary>
    Task<IReadOnlyList<InvoiceDuplicateCandidateRow>> ListPersistedDuplicateCandidatesAsync(
        string tenantId,
        string userId,
        CancellationToken ct)
        => Task.FromResult<IReadOnlyList<InvoiceDuplicateCandidateRow>>(Array.Empty<InvoiceDuplicateCandidateRow>());

    /// <summary>
    /// The tenant's persisted invoices and receipts with every field the duplicate review groups
    /// by (content hash, total, supplier, currency) and their e-Fatura and bank claims.
    /// </summary>
    Task<IReadOnlyList<InvoiceDuplicateCandidateRow>> ListDuplicateCandidatesAsync(string tenantId, CancellationToken ct);
}

/// <summary>
/// Linha de candidato a duplicado.
/// </summary>
public sealed class InvoiceDuplicateCandidateRow
{
    /// <summary>
    /// Id is required, so an initializer that omits it does not compile. Every other field up to
    /// ExtractedJson may stay null when the document lacks that value.
    /// </summary>
    public required Guid Id { get; init; }
    public string? DriveFileId { get; init; }
    public string? SourceRaw { get; init; }
    public string? FileUrl { get; init; }
    public string? DeliveryPdfUrl { get; init; }
    public string? OriginalFileName { get; init; }
    public string? ContentSha256 { get; init; }
    /// <summary>
    /// Nullable, so rows without an extracted total must be handled separately from a zero total.
    /// </summary>
    public decimal? TotalAmount { get; init; }
    public DateTime? IssueDate { get; init; }
    public string? SupplierName { get; init; }
    public string? SupplierNif { get; init; }
    public string? Currency { get; init; }
    public string? InvoiceNumber { get; init; }
    public string? Atcud { get; init; }
    /// <summary>ExtractedJson JSONB cru; usado pelo matcher para indexar
    /// properties disponíveis no documento (número, forma de pagamento, IBAN, NIF
    /// adquirente, ATCUD).</summary>
    public string? ExtractedJson { get; init; }
    /// <summary>True se o documento tem um EFaturaDocumentMatch ativo na firma.</summary>
    public required bool HasActiveEFaturaMatch { get; init; }
    /// <summary>True se o documento tem uma BankAllocation ativa na firma.</summary>
    public required bool HasActiveBankAllocation { get; init; }
}

/// <summary>
/// Candidate row from persisted document reconciliation conflicts (same supplier + amount + date).
/// </summary>
public sealed class InvoiceReconciliationConflictCandidate
{
    /// <summary>
    /// Only DocumentFileId, UpdatedUtc and the two flags are required; the descriptive fields may
    /// be null.
    /// </summary>
    public required Guid DocumentFileId { get; init; }
    public string? InvoiceNumber { get; init; }
    public string? SupplierName { get; init; }
    public string? SupplierNif { get; init; }
    public string? Atcud { get; init; }
    public DateTime? IssueDate { get; init; }
    public decimal? TotalAmount { get; init; }
    public string? Currency { get; init; }
    public string? FileUrl { get; init; }
    public string? DeliveryPdfUrl { get; init; }
    /// <summary>Document row updated timestamp — used as keyset cursor for pagination.</summary>
    public required DateTime UpdatedUtc { get; init; }
    /// <summary>
    /// Both flags are required booleans, so each candidate row always states whether the document
    /// already has an active e-Fatura match and an active bank allocation.
    /// </summary>
    public required bool HasActiveEFaturaMatch { get; init; }
    public required bool HasActiveBankAllocation { get; init; }
}
