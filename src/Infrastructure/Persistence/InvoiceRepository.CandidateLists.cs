/*
 * Runs read-only PostgreSQL queries through Dapper that list tenant documents for duplicate
 * detection, e-Fatura matching fallbacks, reconciliation conflict checks and reprocessing. Every
 * query goes through the _uow connection and transaction, so its results reflect any uncommitted
 * writes in the same transaction. Most queries keep only rows at status 'persisted' and expose a
 * DeliveryPdfUrl only when the delivery PDF is ready. Where a document's claim state matters,
 * active e-Fatura matches and active bank allocations are probed with correlated subqueries. The
 * two lookups that return full InvoiceFile objects share the join from BuildInvoiceMatchJoinSql
 * and convert each row with MapRow.
 */
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Invoices;
using Npgsql;

namespace PririVel.Infrastructure.Persistence;

public sealed partial class InvoiceRepository : IInvoiceRepository, IInvoiceManagementRepository
{
    /// <summary>
    /// Lists every persisted document of one tenant whose doc_type is 'fatura' or 'recibo',
    /// compared case-insensitively, with its two claim flags. A null doc_type becomes '' through
    /// COALESCE and so is left out. The results are not sorted or paged.
    /// </summary>
    public async Task<IReadOnlyList<InvoiceDuplicateCandidateRow>> ListDuplicateCandidatesAsync(
        string tenantId,
        CancellationToken ct = default)
    {
        // A document counts as claimed when either an active e-Fatura match or an active
        // bank allocation exists.
        // The delivery PDF URL is only exposed when delivery_pdf_status = 'ready', so a
        // pending/failed delivery_pdf_path never stands in for the source-published path.
        var sql = """
SELECT
  document_files.id                  AS Id,
  document_files.drive_file_id       AS DriveFileId,
  document_files.source::text        AS SourceRaw,
  document_files.file_url            AS FileUrl,
  CASE WHEN document_files.delivery_pdf_status = 'ready' THEN '/files/' || document_files.delivery_pdf_path END AS DeliveryPdfUrl,
  document_files.original_file_name  AS OriginalFileName,
  document_files.content_sha256      AS ContentSha256,
  document_files.total_amount        AS TotalAmount,
  document_files.issue_date::timestamp AS IssueDate,
  document_files.supplier_name       AS SupplierName,
  document_files.supplier_nif        AS SupplierNif,
  document_files.currency            AS Currency,
  document_files.invoice_number      AS InvoiceNumber,
  document_files.atcud               AS Atcud,
  document_files.extracted_json::text AS ExtractedJson,
  (efatura_match.id IS NOT NULL)     AS HasActiveEFaturaMatch,
  (bank_allocation.id IS NOT NULL)   AS HasActiveBankAllocation
FROM document_files
LEFT JOIN LATERAL (
    SELECT em.id
    FROM efatura_document_matches em
    WHERE em.document_file_id = document_files.id
      AND em.tenant_id = document_files.tenant_id
      AND em.status = 'active'
    LIMIT 1
) efatura_match ON TRUE
LEFT JOIN LATERAL (
    SELECT a.id
    FROM bank_movement_invoice_allocations a
    WHERE a.invoice_file_id = document_files.id
      AND a.tenant_id = document_files.tenant_id
      AND a.status = 'active'
    LIMIT 1
) bank_allocation ON TRUE
WHERE document_files.tenant_id = @TenantId
  AND document_files.status = 'persisted'::invoice_file_status
  AND lower(COALESCE(document_files.doc_type, '')) IN ('fatura', 'recibo');
""";

        // Each LATERAL subquery uses LIMIT 1. A document with several active matches or
        // allocations therefore still gives one row, and the IS NOT NULL expressions turn into
        // plain booleans. For example, two active allocations still give one row with
        // HasActiveBankAllocation = true.
        IEnumerable<InvoiceDuplicateCandidateRow> rows = await _uow.Connection.QueryAsync<InvoiceDuplicateCandidateRow>(
            new CommandDefinition(sql, new { TenantId = tenantId }, _uow.Transaction, cancellationToken: ct));

        // Copies the rows into a List so the caller gets an IReadOnlyList with a fixed count.
        return rows.ToList();
    }

    /// <summary>
    /// Finds persisted documents of the tenant whose ATCUD equals the given one once spaces are
    /// removed. Documents with an active e-Fatura match are left out, and so is any id in
    /// excludeMatchedDocumentIds. A document with a null atcud never qualifies.
    /// </summary>
    public async Task<IReadOnlyList<InvoiceFile>> ListClaimedDocumentsByAtcudAsync(
        string tenantId,
        string atcud,
        IReadOnlyCollection<Guid> excludeMatchedDocumentIds,
        CancellationToken ct = default)
    {
        // The returned SQL fragment is placed right after FROM document_files, and the select list
        // reads from its alias m (MatchId, AmountDifference, MatchedMovementLineId). That alias
        // must stay in step with this query.
        var matcherJoin = BuildInvoiceMatchJoinSql("document_files");

        // The select list repeats the one in ListClaimedDocumentsBySupplierNifAsync column for
        // column. Both feed InvoiceRow and MapRow, so a column added to one query has to be added
        // to the other as well. The drive mirror join matches on tenant, user and document, and
        // its status and last error become null when no mirror row exists.
        var sql = $"""
SELECT
  document_files.id,
  document_files.tenant_id       AS TenantId,
  document_files.user_id         AS UserId,
  document_files.drive_file_id   AS DriveFileId,
  document_files.drive_folder_id AS DriveFolderId,
  document_files.source::text    AS SourceRaw,
  document_files.file_url        AS FileUrl,
  CASE WHEN document_files.delivery_pdf_status = 'ready' THEN '/files/' || document_files.delivery_pdf_path END AS DeliveryPdfUrl,
  document_files.file_local_path AS FileLocalPath,
  document_files.original_file_name AS OriginalFileName,
  document_files.current_file_name  AS CurrentFileName,
  document_files.drive_created_utc  AS DriveCreatedUtc,
  document_files.detected_utc       AS DetectedUtc,
  document_files.status::text AS Status,
  document_files.status_updated_utc AS StatusUpdatedUtc,
  document_files.error_message      AS ErrorMessage,
  document_files.content_sha256     AS ContentSha256,
  document_files.doc_type           AS DocTypeRaw,
  document_files.invoice_number     AS InvoiceNumber,
  document_files.issue_date::timestamp AS IssueDate,
  document_files.payment_due_date::timestamp AS PaymentDueDate,
  document_files.atcud              AS Atcud,
  document_files.supplier_name      AS SupplierName,
  document_files.supplier_nif       AS SupplierNif,
  document_files.customer_name      AS CustomerName,
  document_files.customer_nif       AS CustomerNif,
  document_files.net_amount         AS NetAmount,
  document_files.vat_amount         AS VatAmount,
  document_files.total_amount       AS TotalAmount,
  document_files.currency           AS Currency,
  COALESCE(document_files.reprocess_count, 0) AS ReprocessCount,
  document_files.is_invoice         AS IsInvoice,
  document_files.confidence         AS Confidence,
  document_files.matched_invoice_line_id AS MatchedInvoiceLineId,
  document_files.payment_reference  AS PaymentReference,
  m.id               AS MatchId,
  m.amount_difference AS AmountDifference,
  COALESCE(m.statement_line_id, m.document_line_id) AS MatchedMovementLineId,
    document_files.extracted_json::text AS ExtractedJson,
    document_files.issues::text         AS IssuesRaw,
    document_files.created_utc        AS CreatedUtc,
    document_files.updated_utc        AS UpdatedUtc,
    dm.status::text                   AS DriveSyncStatusRaw,
    dm.last_error                     AS DriveSyncErrorReason
FROM document_files
{matcherJoin}
LEFT JOIN document_drive_mirrors dm
  ON dm.tenant_id = document_files.tenant_id
 AND dm.user_id = document_files.user_id
 AND dm.document_file_id = document_files.id
WHERE document_files.tenant_id = @TenantId
  AND document_files.status = 'persisted'::invoice_file_status
  AND document_files.atcud IS NOT NULL
  -- ATCUD is always <8-char validation code>-<sequential number>, no internal whitespace
  -- by format; a stray space is an OCR/IA extraction artifact (mirrors
  -- EFaturaDocumentMatchScorePolicy.NormalizeAtcud) — strip whitespace on both sides so a
  -- benign formatting difference never blocks this fallback search.
  AND replace(document_files.atcud, ' ', '') = replace(@Atcud, ' ', '')
  AND NOT EXISTS (
      SELECT 1 FROM efatura_document_matches em
      WHERE em.document_file_id = document_files.id
        AND em.status = 'active'
  )
  AND NOT (document_files.id = ANY(@ExcludeIds));
""";

        // An empty exclusion collection is sent as an empty Guid array, and Npgsql passes it as a
        // PostgreSQL array. "id = ANY('{}')" is false, so NOT(...) is true and no document is
        // excluded. With ids {A, B}, rows A and B are dropped.
        var rows = await _uow.Connection.QueryAsync<InvoiceRow>(
            new CommandDefinition(sql, new
            {
                TenantId = tenantId,
                Atcud = atcud,
                ExcludeIds = excludeMatchedDocumentIds.Count == 0
                    ? Array.Empty<Guid>()
                    : excludeMatchedDocumentIds.ToArray(),
            }, _uow.Transaction, cancellationToken: ct));

        // MapRow turns each flat InvoiceRow, including the match and drive mirror columns, into
        // the domain InvoiceFile.
        return rows.Select(MapRow).ToList();
    }

    /// <summary>
    /// Finds persisted documents of the tenant whose supplier NIF equals the given one after
    /// trimming and removing a two-letter prefix. Documents with an active e-Fatura match or with
    /// an id in excludeMatchedDocumentIds are left out, as in the ATCUD lookup.
    /// </summary>
    public async Task<IReadOnlyList<InvoiceFile>> ListClaimedDocumentsBySupplierNifAsync(
        string tenantId,
        string supplierNif,
        IReadOnlyCollection<Guid> excludeMatchedDocumentIds,
        CancellationToken ct = default)
    {
        // Uses the same match join as the ATCUD lookup, so alias m is available to the select list
        // below.
        var matcherJoin = BuildInvoiceMatchJoinSql("document_files");

        // The regex removes exactly two leading letters after trim. "PT123456789" and " 123456789
        // " both become "123456789", and a lone letter such as "P123" is kept. A null supplier_nif
        // makes the comparison null, so that row is dropped.
        var sql = $"""
SELECT
  document_files.id,
  document_files.tenant_id       AS TenantId,
  document_files.user_id         AS UserId,
  document_files.drive_file_id   AS DriveFileId,
  document_files.drive_folder_id AS DriveFolderId,
  document_files.source::text    AS SourceRaw,
  document_files.file_url        AS FileUrl,
  CASE WHEN document_files.delivery_pdf_status = 'ready' THEN '/files/' || document_files.delivery_pdf_path END AS DeliveryPdfUrl,
  document_files.file_local_path AS FileLocalPath,
  document_files.original_file_name AS OriginalFileName,
  document_files.current_file_name  AS CurrentFileName,
  document_files.drive_created_utc  AS DriveCreatedUtc,
  document_files.detected_utc       AS DetectedUtc,
  document_files.status::text AS Status,
  document_files.status_updated_utc AS StatusUpdatedUtc,
  document_files.error_message      AS ErrorMessage,
  document_files.content_sha256     AS ContentSha256,
  document_files.doc_type           AS DocTypeRaw,
  document_files.invoice_number     AS InvoiceNumber,
  document_files.issue_date::timestamp AS IssueDate,
  document_files.payment_due_date::timestamp AS PaymentDueDate,
  document_files.atcud              AS Atcud,
  document_files.supplier_name      AS SupplierName,
  document_files.supplier_nif       AS SupplierNif,
  document_files.customer_name      AS CustomerName,
  document_files.customer_nif       AS CustomerNif,
  document_files.net_amount         AS NetAmount,
  document_files.vat_amount         AS VatAmount,
  document_files.total_amount       AS TotalAmount,
  document_files.currency           AS Currency,
  COALESCE(document_files.reprocess_count, 0) AS ReprocessCount,
  document_files.is_invoice         AS IsInvoice,
  document_files.confidence         AS Confidence,
  document_files.matched_invoice_line_id AS MatchedInvoiceLineId,
  document_files.payment_reference  AS PaymentReference,
  m.id               AS MatchId,
  m.amount_difference AS AmountDifference,
  COALESCE(m.statement_line_id, m.document_line_id) AS MatchedMovementLineId,
    document_files.extracted_json::text AS ExtractedJson,
    document_files.issues::text         AS IssuesRaw,
    document_files.created_utc        AS CreatedUtc,
    document_files.updated_utc        AS UpdatedUtc,
    dm.status::text                   AS DriveSyncStatusRaw,
    dm.last_error                     AS DriveSyncErrorReason
FROM document_files
{matcherJoin}
LEFT JOIN document_drive_mirrors dm
  ON dm.tenant_id = document_files.tenant_id
 AND dm.user_id = document_files.user_id
 AND dm.document_file_id = document_files.id
WHERE document_files.tenant_id = @TenantId
  AND document_files.status = 'persisted'::invoice_file_status
  -- The document's supplier_nif (OCR/IA-extracted) may carry an EU VAT country prefix
  -- ("PT123456789") that the AT-reported e-Fatura issuer_nif being searched by never has
  -- ("123456789") — strip a leading two-letter alphabetic prefix on both sides so this
  -- listing does not silently exclude the correct candidate (mirrors
  -- EFaturaDocumentMatchScorePolicy.NormalizeNif and EFaturaRepository.ListUnmatchedByIssuerNifAsync).
  AND regexp_replace(trim(document_files.supplier_nif), '^[A-Za-z][A-Za-z]', '') =
      regexp_replace(trim(@SupplierNif), '^[A-Za-z][A-Za-z]', '')
  AND NOT EXISTS (
      SELECT 1 FROM efatura_document_matches em
      WHERE em.document_file_id = document_files.id
        AND em.status = 'active'
  )
  AND NOT (document_files.id = ANY(@ExcludeIds));
""";

        // Sends the exclusion ids the same way as the ATCUD lookup. An empty collection becomes an
        // empty array, which excludes nothing.
        var rows = await _uow.Connection.QueryAsync<InvoiceRow>(
            new CommandDefinition(sql, new
            {
                TenantId = tenantId,
                SupplierNif = supplierNif,
                ExcludeIds = excludeMatchedDocumentIds.Count == 0
                    ? Array.Empty<Guid>()
                    : excludeMatchedDocumentIds.ToArray(),
            }, _uow.Transaction, cancellationToken: ct));

        // Maps each row into an InvoiceFile through the shared MapRow.
        return rows.Select(MapRow).ToList();
    }

    /// <summary>
    /// Returns, one page at a time, the tenant's other persisted documents with the same issue date
    /// and a total within 0.01 that are already claimed by an active e-Fatura match or bank
    /// allocation. The newest updated_utc comes first.
    /// </summary>
    public async Task<IReadOnlyList<InvoiceReconciliationConflictCandidate>> ListClaimedReconciliationConflictsAsync(
        string tenantId,
        Guid excludeDocumentFileId,
        DateTime issueDate,
        decimal totalAmount,
        DateTime? beforeUpdatedUtc,
        Guid? beforeDocumentFileId,
        int limit,
        CancellationToken ct = default)
    {
        // The amount window is inclusive. For totalAmount 100.00, totals from 99.99 to 100.01
        // qualify, and 100.02 does not. The cursor filter is keyset paging on (updated_utc, id) in
        // descending order. If the last row of a page had updated_utc T and id X, the next call
        // passes T and X and gets rows older than T, or rows at T with an id below X. A null
        // beforeUpdatedUtc returns the first page. Rows tied at T are reached only when
        // beforeDocumentFileId is also given, because a comparison with null is never true.
        var sql = """
SELECT
  document_files.id                 AS DocumentFileId,
  document_files.invoice_number      AS InvoiceNumber,
  document_files.supplier_name       AS SupplierName,
  document_files.supplier_nif        AS SupplierNif,
  document_files.atcud               AS Atcud,
  document_files.issue_date::timestamp AS IssueDate,
  document_files.total_amount        AS TotalAmount,
  document_files.currency            AS Currency,
  document_files.file_url            AS FileUrl,
  CASE WHEN document_files.delivery_pdf_status = 'ready' THEN '/files/' || document_files.delivery_pdf_path END AS DeliveryPdfUrl,
  document_files.updated_utc          AS UpdatedUtc,
  (efatura_match.id IS NOT NULL)    AS HasActiveEFaturaMatch,
  (bank_allocation.id IS NOT NULL)  AS HasActiveBankAllocation
FROM document_files
LEFT JOIN LATERAL (
    SELECT em.id
    FROM efatura_document_matches em
    WHERE em.document_file_id = document_files.id
      AND em.tenant_id = document_files.tenant_id
      AND em.status = 'active'
    LIMIT 1
) efatura_match ON TRUE
LEFT JOIN LATERAL (
    SELECT a.id
    FROM bank_movement_invoice_allocations a
    WHERE a.invoice_file_id = document_files.id
      AND a.tenant_id = document_files.tenant_id
      AND a.status = 'active'
    LIMIT 1
) bank_allocation ON TRUE
WHERE document_files.tenant_id = @TenantId
  AND document_files.id <> @ExcludeDocumentFileId
  AND document_files.status = 'persisted'::invoice_file_status
  AND document_files.issue_date = @IssueDate
  AND document_files.total_amount BETWEEN @TotalAmount - 0.01 AND @TotalAmount + 0.01
  AND (efatura_match.id IS NOT NULL OR bank_allocation.id IS NOT NULL)
  AND (
    @BeforeUpdatedUtc::timestamptz IS NULL
    OR document_files.updated_utc < @BeforeUpdatedUtc::timestamptz
    OR (
      document_files.updated_utc = @BeforeUpdatedUtc::timestamptz
      AND document_files.id < @BeforeDocumentFileId
    )
  )
ORDER BY document_files.updated_utc DESC, document_files.id DESC
LIMIT @Limit;
""";

        // The explicit ::timestamptz casts in the SQL let a null BeforeUpdatedUtc still be bound
        // with a known type. The limit goes into LIMIT unchanged, so the caller decides the page
        // size.
        var rows = await _uow.Connection.QueryAsync<InvoiceReconciliationConflictCandidate>(
            new CommandDefinition(sql, new
            {
                TenantId = tenantId,
                ExcludeDocumentFileId = excludeDocumentFileId,
                IssueDate = issueDate,
                TotalAmount = totalAmount,
                BeforeUpdatedUtc = beforeUpdatedUtc,
                BeforeDocumentFileId = beforeDocumentFileId,
                Limit = limit,
            }, _uow.Transaction, cancellationToken: ct));

        // A page is full when it holds exactly limit rows. The caller takes its last row's
        // UpdatedUtc and DocumentFileId as the next cursor.
        return rows.ToList();
    }

    /// <summary>
    /// Picks a batch of documents, across all tenants, that still need processing. Each row carries
    /// the tenant NIF and the file location needed to fetch the file again. An optional source
    /// narrows the batch to one source.
    /// </summary>
    public async Task<IReadOnlyList<InvoiceReprocessable>> ListReprocessableAsync(
        int batchSize,
        InvoiceFileSource? source = null,
        CancellationToken ct = default)
    {
        // Only document_files rows whose status is not terminal are eligible. A row at
        // 'persisted' or 'failed' is excluded, and attempts are capped, so a terminal failure
        // is not retried forever.
        var sql = """
SELECT DISTINCT ON (f.tenant_id, f.user_id, f.drive_file_id)
  f.tenant_id       AS TenantId,
  f.user_id         AS UserId,
  f.drive_file_id   AS DriveFileId,
  t.nif             AS TenantNif,
  f.source::text    AS Source,
  f.file_url        AS FileUrl,
  f.file_local_path AS FileLocalPath,
  f.original_file_name AS OriginalFileName
FROM document_files f
JOIN tenant t ON t.id = f.tenant_id
JOIN "user" u ON u.id = f.user_id
LEFT JOIN tenant_drive_connections c
  ON c.tenant_id = f.tenant_id
 AND c.user_id = f.user_id
WHERE
  f.status NOT IN ('persisted', 'failed')
  AND f.attempt_count < 3
  AND t.closure_state = 'active'
  AND (
    (f.source = 'drive' AND c.is_enabled = true)
    OR (f.source <> 'drive')
  )
  AND (@Source IS NULL OR f.source::text = @Source)
ORDER BY
  f.tenant_id,
  f.user_id,
  f.drive_file_id,
  f.status_updated_utc NULLS FIRST,
  f.last_attempt_utc NULLS FIRST
LIMIT @BatchSize;
""";

        // DISTINCT ON keeps one row per tenant, user and drive file id. The ORDER BY decides which
        // one: the row with the earliest status_updated_utc wins, with nulls first and
        // last_attempt_utc as the tiebreak. Only active tenants qualify. The INNER JOIN on the
        // quoted "user" table also requires the user row to exist. Drive-sourced rows need an
        // enabled drive connection. With the LEFT JOIN, a missing connection makes is_enabled null
        // and drops the row. Rows from other sources pass whatever their connection state. A null
        // source becomes a null parameter and turns off the source filter. Otherwise the enum's
        // ToString text must equal the stored source label.
        IEnumerable<InvoiceReprocessable> rows = await _uow.Connection.QueryAsync<InvoiceReprocessable>(
            new CommandDefinition(sql, new
            {
                BatchSize = batchSize,
                Source = source?.ToString(),
            }, _uow.Transaction, cancellationToken: ct));

        // LIMIT applies after DISTINCT ON, so batchSize caps the number of distinct files returned
        // rather than the number of raw rows.
        return rows.ToList();
    }
}
