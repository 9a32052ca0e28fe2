/*
 * Reads single invoice documents and per-supplier totals from the document_files table with
 * Dapper, on the connection and transaction held by the shared unit of work _uow. The two by-id
 * reads project columns under PascalCase aliases into InvoiceRow, add the match join from
 * BuildInvoiceMatchJoinSql and the drive mirror join, and pass the row to MapRow. They differ only
 * in where PaymentReference comes from. The supplier summary groups a tenant's documents under a
 * normalized supplier key and returns the aggregate for one key. Every query filters on tenant id
 * and runs inside whatever transaction the unit of work holds.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Invoices;

namespace PririVel.Infrastructure.Persistence;

public sealed partial class InvoiceRepository : IInvoiceRepository, IInvoiceManagementRepository
{
    // ── Persistence-only view (DB column names exposed via PascalCase alias) ─

    internal sealed partial class InvoiceRow
    {
        /// <summary>
        /// Dapper fills each property by matching it to a column alias in the SELECT lists below,
        /// so renaming a property means renaming its alias in every query. The nullable types match
        /// nullable columns.
        /// </summary>
        public DateTime? DetectedUtc { get; set; }
        /// <summary>
        /// The queries select status as text (status::text), so the stored value must convert to a
        /// member of this enum.
        /// </summary>
        public InvoiceFileStatus Status { get; set; }
        public DateTimeOffset? StatusUpdatedUtc { get; set; }
        public string? ErrorMessage { get; set; }
        public string? ContentSha256 { get; set; }
        public string? DocTypeRaw { get; set; }
        public string? InvoiceNumber { get; set; }
        public DateTime? IssueDate { get; set; }
        public DateTime? PaymentDueDate { get; set; }
        public string? Atcud { get; set; }
        public string? SupplierName { get; set; }
        public string? SupplierNif { get; set; }
        public string? CustomerName { get; set; }
        public string? CustomerNif { get; set; }
        public decimal? NetAmount { get; set; }
        public decimal? VatAmount { get; set; }
        public decimal? TotalAmount { get; set; }
        public decimal? TotalDebits { get; set; }
        /// <summary>
        /// This is a non-nullable int, which is why both by-id queries wrap the column in
        /// COALESCE(reprocess_count, 0).
        /// </summary>
        public int ReprocessCount { get; set; }
        public bool? IsInvoice { get; set; }
        public decimal? Confidence { get; set; }
        public Guid? MatchedInvoiceLineId { get; set; }
        public string? PaymentReference { get; set; }
        public Guid? MatchId { get; set; }
        public decimal? AmountDifference { get; set; }
        public Guid? MatchedMovementLineId { get; set; }
        public DateTimeOffset? CreatedUtc { get; set; }
        public DateTimeOffset? UpdatedUtc { get; set; }
        public string? ExtractedJson { get; set; }
        public string? IssuesRaw { get; set; }
        public string? DriveSyncStatusRaw { get; set; }
        public string? DriveSyncErrorReason { get; set; }

        /// <summary>
        /// These initial values stay in place whenever a query leaves the column out of its select
        /// list.
        /// </summary>
        public string TenantId { get; set; } = string.Empty;
        public string UserId { get; set; } = string.Empty;
        public string DriveFileId { get; set; } = string.Empty;
        public string OriginalFileName { get; set; } = string.Empty;
        public string CurrentFileName { get; set; } = string.Empty;
        /// <summary>
        /// A row defaults to "EUR" unless the query supplies a currency.
        /// </summary>
        public string Currency { get; set; } = "EUR";
    }

    public async Task<InvoiceFile?> GetByIdAsync(Guid id, string tenantId, CancellationToken ct)
    {
        // The SELECT below reads m.id, m.amount_difference and m.statement_line_id, so the
        // fragment built for the document_files alias must define a table aliased m.
        var join = BuildInvoiceMatchJoinSql("document_files");
        // Several columns are derived in SQL. DeliveryPdfUrl is '/files/' plus the path only when
        // delivery_pdf_status is 'ready', and NULL otherwise because the CASE has no ELSE.
        // PaymentReference prefers the invoice_payment_references row over the document's own
        // column. MatchedMovementLineId prefers the statement line over the document line. The
        // blank lines around the concatenated join keep the fragment on its own lines.
        var sql = """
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
              COALESCE(ipr.payment_reference, document_files.payment_reference) AS PaymentReference,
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

            """ + join + """

            LEFT JOIN document_drive_mirrors dm
              ON dm.tenant_id = document_files.tenant_id
             AND dm.user_id = document_files.user_id
             AND dm.document_file_id = document_files.id
            LEFT JOIN invoice_payment_references ipr
              ON ipr.tenant_id = document_files.tenant_id
             AND ipr.invoice_file_id = document_files.id
            WHERE document_files.id = @Id
              AND document_files.tenant_id = @TenantId;
            """;
        // QuerySingleOrDefaultAsync throws if more than one row comes back. The match, mirror and
        // payment-reference joins must therefore yield at most one row per document.
        var row = await _uow.Connection.QuerySingleOrDefaultAsync<InvoiceRow>(
            new CommandDefinition(sql, new { Id = id, TenantId = tenantId }, transaction: _uow.Transaction, cancellationToken: ct));
        // Returns null both when the id does not exist and when it belongs to another tenant,
        // because tenant_id is part of the WHERE clause.
        return row is null ? null : MapRow(row);
    }

    /// <summary>
    /// Same projection and joins as GetByIdAsync, except that invoice_payment_references is not
    /// joined. PaymentReference then comes only from document_files.payment_reference.
    /// </summary>
    public async Task<InvoiceFile?> GetByIdWithoutPaymentReferenceJoinAsync(Guid id, string tenantId, CancellationToken ct)
    {
        var join = BuildInvoiceMatchJoinSql("document_files");
        var sql = """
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

            """ + join + """

            LEFT JOIN document_drive_mirrors dm
              ON dm.tenant_id = document_files.tenant_id
             AND dm.user_id = document_files.user_id
             AND dm.document_file_id = document_files.id
            WHERE document_files.id = @Id
              AND document_files.tenant_id = @TenantId;
            """;
        // The same single-row rule applies here, now only to the match and drive mirror joins.
        var row = await _uow.Connection.QuerySingleOrDefaultAsync<InvoiceRow>(
            new CommandDefinition(sql, new { Id = id, TenantId = tenantId }, transaction: _uow.Transaction, cancellationToken: ct));
        return row is null ? null : MapRow(row);
    }

    /// <summary>
    /// Returns null when no qualifying document of the tenant produces the given key.
    /// </summary>
    public async Task<SupplierSummary?> GetSupplierSummaryAsync(string tenantId, string supplierKey, CancellationToken ct)
    {
        // The key uses the NIF when the NIF still has any letters or digits after lower-casing and
        // removing every non-alphanumeric character; otherwise it uses the name. For example, NIF
        // " PT 123-456 " becomes "nif:pt123456". With a blank NIF, name "ACME, Lda." becomes "acme
        // lda " after runs of non-alphanumerics turn into one space, then "name:acme lda" after
        // trim. Only documents with status persisted or file_available, a doc_type other than
        // 'extrato' (case-insensitive) and a non-blank supplier name count. Name and Nif are taken
        // from the most recently issued document, with undated documents last, and Nif skips blank
        // values. TotalAmount is 0 when every total is NULL.
        const string sql = """
            WITH supplier_documents AS (
                SELECT
                    CASE
                        WHEN NULLIF(regexp_replace(lower(COALESCE(supplier_nif, '')), '[^[:alnum:]]', '', 'g'), '') IS NOT NULL
                            THEN 'nif:' || regexp_replace(lower(supplier_nif), '[^[:alnum:]]', '', 'g')
                        ELSE 'name:' || trim(regexp_replace(lower(COALESCE(supplier_name, '')), '[^[:alnum:]]+', ' ', 'g'))
                    END AS supplier_key,
                    supplier_name, supplier_nif, total_amount, issue_date
                FROM document_files
                WHERE tenant_id = @TenantId
                  AND status::text IN ('persisted', 'file_available')
                  AND lower(COALESCE(doc_type, '')) <> 'extrato'
                  AND NULLIF(trim(COALESCE(supplier_name, '')), '') IS NOT NULL
            )
            SELECT
                supplier_key AS Key,
                (array_agg(supplier_name ORDER BY issue_date DESC NULLS LAST))[1] AS Name,
                (array_agg(NULLIF(trim(supplier_nif), '') ORDER BY issue_date DESC NULLS LAST) FILTER (WHERE NULLIF(trim(supplier_nif), '') IS NOT NULL))[1] AS Nif,
                COUNT(*)::int AS DocumentCount,
                COALESCE(SUM(total_amount), 0)::numeric AS TotalAmount,
                MAX(issue_date)::timestamp AS LastDocumentDate
            FROM supplier_documents
            WHERE supplier_key = @SupplierKey
            GROUP BY supplier_key;
            """;

        // The supplier key is only trimmed, not lower-cased or re-normalized, so callers must pass
        // it in the exact form the CTE builds, such as "nif:pt123456". It must also be non-null,
        // since Trim is called on it.
        return await _uow.Connection.QuerySingleOrDefaultAsync<SupplierSummary>(
            new CommandDefinition(
                sql,
                new { TenantId = tenantId, SupplierKey = supplierKey.Trim() },
                transaction: _uow.Transaction,
                cancellationToken: ct));
    }
}
