/*
 * Reads and writes the document_files table through Dapper, mostly scoped by tenant and sometimes
 * by user, and runs every statement on the connection held by _uow with its current transaction,
 * so a caller that has opened a transaction gets all of these calls inside it. Lookups map aliased
 * columns onto InvoiceFile or summary rows, and updates return either nothing or whether a row
 * changed. The supplier summary combines documents with e-Fatura receipt and header tables in one
 * query. Several reprocess methods return a file to 'detected' with different filters and
 * different amounts of reset, and DeleteAsync begins its own transaction only when none is open.
 * The period helpers turn filter strings into sorted year and month pairs.
 */
using System.Data;
using Dapper;
using PririVel.Domain.Invoices;
using PririVel.Abstractions.Persistence;
using PririVel.Infrastructure.Locking;

namespace PririVel.Infrastructure.Persistence;

public sealed partial class InvoiceRepository : IInvoiceRepository, IInvoiceManagementRepository
{
    /// <summary>
    /// Builds one summary row for a supplier key within a tenant. In docs_agg, uploaded counts
    /// every matching document, persisted counts persisted ones whose doc_type is one of the five
    /// listed codes, pending_classification counts persisted ones with no doc_type, and
    /// doc_total_amount sums total_amount over the persisted and typed set, falling back to 0. For
    /// example, a persisted FT of 100, a persisted untyped file of 50 and a failed file give
    /// uploaded 3, persisted 1, pending 1 and total 100. Name and NIF columns take the
    /// alphabetically lowest non-empty value, so documents that disagree still yield one stable
    /// value.
    /// </summary>
    public async Task<SupplierSummary?> GetSupplierAsync(
        string tenantId,
        string supplierKey,
        CancellationToken ct)
    {
        // relevant selects the tenant's documents for the key: a null supplier_nif compares as the
        // literal 'NAO_INDICADO', and the name side is upper-cased after the regexp_replace
        // rewrite, so a key in either form matches. supplier_efatura_missing takes, separately for
        // receipt rows with tipo_registo 'R' and for headers of the two listed message types, the
        // newest timestamp (ties broken by highest id) of an entry for this supplier with no
        // document carrying the same number and supplier NIF. GREATEST keeps the later of the two
        // and ignores a NULL side, so latest_efatura_utc is NULL only when both are missing.
        const string sql = """
            WITH relevant AS (
                SELECT *
                FROM document_files
                WHERE tenant_id = @TenantId
                  AND (
                       COALESCE(supplier_nif, 'NAO_INDICADO') = @SupplierKey
                    OR UPPER(regexp_replace(COALESCE(supplier_name, 'NAO_INDICADO'), '\\s+', ' ', 'g')) = @SupplierKey
                  )
            ),
            docs_agg AS (
                SELECT
                    MIN(supplier_name) FILTER (WHERE supplier_name IS NOT NULL AND supplier_name <> '') AS supplier_name,
                    MIN(supplier_nif) FILTER (WHERE supplier_nif IS NOT NULL AND supplier_nif <> '') AS supplier_nif,
                    MIN(customer_nif) FILTER (WHERE customer_nif IS NOT NULL AND customer_nif <> '') AS customer_nif,
                    COUNT(*)::BIGINT AS uploaded,
                    COUNT(*) FILTER (
                        WHERE status = 'persisted'::invoice_file_status
                          AND doc_type IN ('FT', 'FR', 'FS', 'ND', 'NC')
                    )::BIGINT AS persisted,
                    COUNT(*) FILTER (
                        WHERE status = 'persisted'::invoice_file_status
                          AND doc_type IS NULL
                    )::BIGINT AS pending_classification,
                    COALESCE(SUM(total_amount) FILTER (
                        WHERE status = 'persisted'::invoice_file_status
                          AND doc_type IN ('FT', 'FR', 'FS', 'ND', 'NC')
                    ), 0)::NUMERIC AS doc_total_amount
                FROM relevant
            ),
            supplier_matches AS (
                SELECT matches.*
                FROM efatura_document_matches AS matches
                JOIN relevant ON relevant.id = matches.document_file_id
                WHERE matches.tenant_id = @TenantId
                  AND matches.status = 'active'
            ),
            supplier_efatura_missing AS (
                SELECT
                    (
                        SELECT recibo.msg_ts
                        FROM efatura_header_recibo AS recibo
                        WHERE tipo_registo = 'R'
                          AND recibo.tenant_id = @TenantId
                          AND (
                               COALESCE(recibo."NIFEmitente", 'NAO_INDICADO') = @SupplierKey
                            OR regexp_replace(COALESCE(recibo."NomeEmitente", 'NAO_INDICADO'), '\\s+', ' ', 'g') = @SupplierKey
                          )
                          AND NOT EXISTS (
                              SELECT 1
                              FROM document_files AS df
                              WHERE df.tenant_id = @TenantId
                                AND df.invoice_number IS NOT NULL
                                AND COALESCE(df.invoice_number, '') <> ''
                                AND recibo."NumeroDocumento" = df.invoice_number
                                AND recibo."NIFEmitente" = df.supplier_nif
                          )
                        ORDER BY msg_ts DESC, id DESC
                        LIMIT 1
                    ) AS recibo_msg_ts,
                    (
                        SELECT h."MsgTs"
                        FROM efatura_header AS h
                        WHERE h.tenant_id = @TenantId
                          AND h."MsgType" IN ('C_DOC.RECEIVE_INVOICE', 'C_DOC.RECEIVE_INTEGRATED_INVOICE')
                          AND (
                               COALESCE(h."SupplierTaxId", 'NAO_INDICADO') = @SupplierKey
                            OR regexp_replace(COALESCE(h."SupplierName", 'NAO_INDICADO'), '\\s+', ' ', 'g') = @SupplierKey
                          )
                          AND NOT EXISTS (
                              SELECT 1
                              FROM document_files AS df
                              WHERE df.tenant_id = @TenantId
                                AND df.invoice_number IS NOT NULL
                                AND df.invoice_number <> ''
                                AND h."DocumentKey" = df.invoice_number
                                AND h."SupplierTaxId" = df.supplier_nif
                          )
                        ORDER BY "MsgTs" DESC, id DESC
                        LIMIT 1
                    ) AS invoice_msg_ts
            ),
            supplier_efatura AS (
                SELECT GREATEST(recibo_msg_ts, invoice_msg_ts) AS received_utc
                FROM supplier_efatura_missing
            ),
            latest_doc AS (
                SELECT MAX(detected_utc) AS received_utc
                FROM relevant
            ),
            source_supplier AS (
                SELECT
                    MIN(supplier_name) FILTER (WHERE supplier_name IS NOT NULL AND supplier_name <> '') AS supplier_name,
                    MIN(supplier_nif) FILTER (WHERE supplier_nif IS NOT NULL AND supplier_nif <> '') AS supplier_nif,
                    MIN(customer_nif) FILTER (WHERE customer_nif IS NOT NULL AND customer_nif <> '') AS customer_nif
                FROM (
                    SELECT supplier_name, supplier_nif, customer_nif
                    FROM document_files AS source_docs
                    JOIN supplier_matches AS matches
                      ON matches.document_file_id = source_docs.id
                    WHERE matches.tenant_id = @TenantId
                      AND matches.status = 'active'
                    UNION ALL
                    SELECT "NomeEmitente" AS supplier_name, "NIFEmitente" AS supplier_nif, "NIFAdquirente" AS customer_nif
                    FROM efatura_header_recibo AS recibo
                    WHERE tipo_registo = 'R'
                      AND recibo.tenant_id = @TenantId
                      AND recibo."NumeroDocumento" IN (SELECT invoice_number FROM relevant WHERE invoice_number IS NOT NULL AND invoice_number <> '')
                      AND recibo."NIFEmitente" IN (SELECT supplier_nif FROM relevant WHERE supplier_nif IS NOT NULL)
                ) AS source
            )
            SELECT
                @SupplierKey AS supplier_key,
                (SELECT supplier_name FROM docs_agg) AS supplier_name,
                (SELECT supplier_nif FROM docs_agg) AS supplier_nif,
                (SELECT customer_nif FROM docs_agg) AS customer_nif,
                (SELECT uploaded FROM docs_agg) AS uploaded,
                (SELECT persisted FROM docs_agg) AS persisted,
                (SELECT pending_classification FROM docs_agg) AS pending_classification,
                (SELECT doc_total_amount FROM docs_agg) AS doc_total_amount,
                (SELECT supplier_name FROM source_supplier) AS efatura_supplier_name,
                (SELECT supplier_nif FROM source_supplier) AS efatura_supplier_nif,
                (SELECT customer_nif FROM source_supplier) AS efatura_customer_nif,
                (SELECT received_utc FROM latest_doc) AS latest_document_utc,
                (SELECT received_utc FROM supplier_efatura) AS latest_efatura_utc;
            """;

        // Every CTE reads @TenantId and @SupplierKey, and the key is also echoed back as
        // supplier_key. source_supplier, which feeds the efatura_ columns, unions document rows
        // that have an active e-Fatura match with receipt rows whose document number and issuer
        // NIF appear among the relevant documents, so those columns stay NULL when neither source
        // has a non-empty value.
        var command = new CommandDefinition(
            sql,
            new
            {
                TenantId = tenantId,
                SupplierKey = supplierKey
            },
            _uow.Transaction,
            commandType: CommandType.Text,
            flags: CommandFlags.Buffered,
            cancellationToken: ct);

        // The final SELECT reads only single-row CTEs (aggregates without GROUP BY, or a select of
        // scalar subqueries), so exactly one row comes back and the result is not null even for an
        // unknown key; its counts are then 0 and its names and times null.
        return await _uow.Connection.QuerySingleOrDefaultAsync<SupplierSummary>(command);
    }

    /// <summary>
    /// Resolves the months a list filter covers. For example, ["2024-03", "2023-12", "2024-03",
    /// "bad"] becomes [(2023, 12), (2024, 3)], while a filter with no valid period, Year 2024 and
    /// no Month gives an empty list.
    /// </summary>
    private static IReadOnlyList<(int Year, int Month)> ResolvePeriods(InvoiceListFilter filter)
    {
        // A null Periods is treated as empty. Strings that fail to parse become null and are
        // dropped, the rest are sorted by year then month, and Distinct then removes repeats while
        // keeping the first occurrence of each, so the list stays in ascending order.
        var parsedPeriods = (filter.Periods ?? [])
            .Select(TryParsePeriod)
            .Where(x => x.HasValue)
            .Select(x => x!.Value)
            .OrderBy(x => x.Year)
            .ThenBy(x => x.Month)
            .Distinct()
            .ToList();

        // Parsed entries take precedence, so when a filter carries both Periods and Year and
        // Month, the latter are ignored as soon as any period string is valid.
        if (parsedPeriods.Count > 0)
        {
            return parsedPeriods;
        }

        // Both parts must be present; a Year without a Month, or a Month without a Year, yields no
        // period.
        if (filter.Year.HasValue && filter.Month.HasValue)
        {
            return [(filter.Year.Value, filter.Month.Value)];
        }

        return [];
    }

    /// <summary>
    /// Parses a "year-month" string into a pair, returning null for anything it cannot accept
    /// rather than throwing. " 2024 - 3 " gives (2024, 3), "2024-03-01" and "2024" fail the part
    /// count, "2024-13" fails the month range and "1999-05" fails the year floor.
    /// </summary>
    private static (int Year, int Month)? TryParsePeriod(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // RemoveEmptyEntries drops empty pieces, so "2024--03" still yields two parts and
        // "-2024-03" parses as (2024, 3), since the extra dash only creates an empty piece;
        // TrimEntries lets spaces around the dash pass.
        var parts = value.Trim().Split('-', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length != 2)
        {
            return null;
        }

        if (!int.TryParse(parts[0], out var year))
        {
            return null;
        }

        // Leading zeros are accepted, so "03" and "3" give the same month.
        if (!int.TryParse(parts[1], out var month))
        {
            return null;
        }

        // Years below 2000 are rejected and there is no upper bound on the year; months must lie
        // in 1 to 12.
        if (year < 2000 || month < 1 || month > 12)
        {
            return null;
        }

        return (year, month);
    }

    /// <summary>
    /// Loads one document only when it belongs to both the tenant and the given user; otherwise
    /// QuerySingleOrDefaultAsync returns null. Columns are aliased to the InvoiceFile property
    /// names so the mapping works by name, and this column list includes matched_invoice_line_id
    /// and payment_reference.
    /// </summary>
    public async Task<InvoiceFile?> GetByIdAsync(
        Guid id,
        string tenantId,
        string? userId,
        CancellationToken ct)
    {
        const string sql = """
                           SELECT id                AS Id,
                                  tenant_id         AS TenantId,
                                  user_id           AS UserId,
                                  drive_file_id     AS DriveFileId,
                                  drive_folder_id   AS DriveFolderId,
                                  source            AS Source,
                                  file_url          AS FileUrl,
                                  file_local_path   AS FileLocalPath,
                                  original_file_name AS OriginalFileName,
                                  current_file_name AS CurrentFileName,
                                  reprocess_count   AS ReprocessCount,
                                  drive_created_utc AS DriveCreatedUtc,
                                  detected_utc      AS DetectedUtc,
                                  status            AS Status,
                                  status_updated_utc AS StatusUpdatedUtc,
                                  created_utc       AS CreatedUtc,
                                  updated_utc       AS UpdatedUtc,
                                  delivery_pdf_status    AS DeliveryPdfStatus,
                                  delivery_email_status  AS DeliveryEmailStatus,
                                  doc_type          AS DocType,
                                  atcud             AS Atcud,
                                  invoice_number    AS InvoiceNumber,
                                  issue_date        AS IssueDate,
                                  payment_due_date  AS PaymentDueDate,
                                  supplier_name     AS SupplierName,
                                  supplier_nif      AS SupplierNif,
                                  customer_name     AS CustomerName,
                                  customer_nif      AS CustomerNif,
                                  net_amount        AS NetAmount,
                                  vat_amount        AS VatAmount,
                                  total_amount      AS TotalAmount,
                                  currency          AS Currency,
                                  is_invoice        AS IsInvoice,
                                  error_message     AS ErrorMessage,
                                  superseded_at_utc  AS SupersededAtUtc,
                                  supersede_reason   AS SupersedeReason,
                                  superseded_by      AS SupersededBy,
                                  resolution_type    AS ResolutionType,
                                  matched_invoice_line_id AS MatchedInvoiceLineId,
                                  payment_reference  AS PaymentReference,
                                  content_sha256    AS ContentSha256
                           FROM document_files
                           WHERE id = @Id
                             AND tenant_id = @TenantId
                             AND user_id = @UserId
                           LIMIT 1;
                           """;

        object parameters = new { Id = id, TenantId = tenantId, UserId = userId };

        var command = new CommandDefinition(
            sql, parameters, _uow.Transaction,
            commandType: CommandType.Text,
            flags: CommandFlags.Buffered,
            cancellationToken: ct);

        // LIMIT 1 ensures at most one row reaches QuerySingleOrDefaultAsync, which would throw on
        // a second row.
        return await _uow.Connection.QuerySingleOrDefaultAsync<InvoiceFile>(command);
    }

    /// <summary>
    /// Returns null when no row has this id in the tenant, and 0 when the row exists but its
    /// reprocess_count is null, because of the COALESCE; the nullable result lets callers tell the
    /// two cases apart.
    /// </summary>
    public Task<int?> GetReprocessCountAsync(Guid id, string tenantId, CancellationToken ct)
    {
        const string sql = """
                           SELECT COALESCE(reprocess_count, 0)
                           FROM document_files
                           WHERE id = @Id
                             AND tenant_id = @TenantId;
                           """;

        object parameters = new { Id = id, TenantId = tenantId };

        var command = new CommandDefinition(
            sql, parameters, _uow.Transaction,
            commandType: CommandType.Text,
            flags: CommandFlags.Buffered,
            cancellationToken: ct);

        // The int? type argument is what lets a missing row come back as null instead of 0.
        return _uow.Connection.QuerySingleOrDefaultAsync<int?>(command);
    }

    /// <summary>
    /// Inserts a new document with the shared InsertInvoiceSql text and returns the execute task
    /// directly, so any database error surfaces to the awaiting caller.
    /// </summary>
    public Task InsertAsync(InvoiceFile invoice, CancellationToken ct)
    {
        const string sql = InsertInvoiceSql;

        // Source and Status are passed as strings through ToString; only fields known at upload
        // time are bound here, none of the extracted invoice data.
        object parameters = new
        {
            invoice.Id,
            invoice.TenantId,
            invoice.UserId,
            invoice.DriveFileId,
            invoice.DriveFolderId,
            Source = invoice.Source.ToString(),
            invoice.FileUrl,
            invoice.FileLocalPath,
            invoice.OriginalFileName,
            invoice.CurrentFileName,
            invoice.ReprocessCount,
            invoice.DriveCreatedUtc,
            invoice.DetectedUtc,
            Status = invoice.Status.ToString(),
            invoice.StatusUpdatedUtc,
            invoice.DeliveryPdfStatus,
            invoice.ContentSha256
        };

        var command = new CommandDefinition(
            sql, parameters, _uow.Transaction,
            commandType: CommandType.Text,
            flags: CommandFlags.Buffered,
            cancellationToken: ct);

        return _uow.Connection.ExecuteAsync(command);
    }

    /// <summary>
    /// True if any document in this tenant already carries the same SHA-256 of its bytes.
    /// </summary>
    public Task<bool> ExistsByContentHashAsync(string tenantId, string contentSha256, CancellationToken ct)
    {
        // select exists always returns exactly one boolean row, so ExecuteScalarAsync yields false
        // rather than null when nothing matches. Only rows whose content_sha256 is still set can
        // match, and the full reprocess methods in this class clear that column.
        return _uow.Connection.ExecuteScalarAsync<bool>(new CommandDefinition(
            """
            select exists (select 1 from document_files where tenant_id = @TenantId and content_sha256 = @ContentSha256);
            """,
            new
            {
                TenantId = tenantId,
                ContentSha256 = contentSha256
            },
            _uow.Transaction,
            cancellationToken: ct));
    }

    /// <summary>
    /// Requests an advisory lock through PgAdvisoryLock.AcquireXactAsync, passing the connection,
    /// the current transaction and a 64-bit key derived from
    /// "document-content:{tenantId}:{contentSha256}". Two calls for the same tenant and hash build
    /// the same key string, while the same hash in another tenant builds a different one.
    /// </summary>
    public Task LockContentHashAsync(string tenantId, string contentSha256, CancellationToken ct)
    {
        return PgAdvisoryLock.AcquireXactAsync(
            _uow.Connection,
            PgAdvisoryLock.StableKey64($"document-content:{tenantId}:{contentSha256}"),
            _uow.Transaction,
            ct);
    }

    /// <summary>
    /// Writes back the extracted invoice fields and status of an existing document. Every listed
    /// column is overwritten, so a null property on the InvoiceFile clears the stored value, while
    /// unlisted columns such as file names, delivery state and the payment match are left alone.
    /// The row is chosen by id and tenant only, and updated_utc comes from the database clock.
    /// </summary>
    public Task UpdateAsync(InvoiceFile invoice, CancellationToken ct)
    {
        const string sql = """
                           UPDATE document_files
                           SET
                               doc_type = @DocType,
                               atcud = @Atcud,
                               invoice_number = @InvoiceNumber,
                               issue_date = @IssueDate,
                               payment_due_date = @PaymentDueDate,
                               supplier_name = @SupplierName,
                               supplier_nif = @SupplierNif,
                               customer_name = @CustomerName,
                               customer_nif = @CustomerNif,
                               net_amount = @NetAmount,
                               vat_amount = @VatAmount,
                               total_amount = @TotalAmount,
                               currency = @Currency,
                               is_invoice = @IsInvoice,
                               status = @Status::invoice_file_status,
                               updated_utc = NOW()
                           WHERE id = @Id AND tenant_id = @TenantId;
                           """;

        // A null DocType becomes SQL NULL through the null-conditional call, and the
        // ::invoice_file_status cast in the SQL turns the status text into the enum type, failing
        // the statement if the text is not a valid label of that type.
        object parameters = new
        {
            invoice.Id,
            invoice.TenantId,
            DocType = invoice.DocType?.ToString(),
            invoice.Atcud,
            invoice.InvoiceNumber,
            invoice.IssueDate,
            invoice.PaymentDueDate,
            invoice.SupplierName,
            invoice.SupplierNif,
            invoice.CustomerName,
            invoice.CustomerNif,
            invoice.NetAmount,
            invoice.VatAmount,
            invoice.TotalAmount,
            invoice.Currency,
            invoice.IsInvoice,
            Status = invoice.Status.ToString()
        };

        var command = new CommandDefinition(
            sql,
            parameters,
            _uow.Transaction,
            commandType: CommandType.Text,
            cancellationToken: ct);

        // The affected row count is discarded, so an id that is not in the tenant completes
        // without any signal.
        return _uow.Connection.ExecuteAsync(command);
    }

    /// <summary>
    /// Sets or clears the link between a document and a payment line, selecting the row by id and
    /// tenant. Passing null for invoiceLineId or paymentReference writes NULL and so clears a
    /// previous match, and updated_utc is bumped in either case.
    /// </summary>
    public Task UpdatePaymentMatchAsync(
        Guid id,
        string tenantId,
        string? userId,
        Guid? invoiceLineId,
        string? paymentReference,
        CancellationToken ct)
    {
        const string sql = """
                           UPDATE document_files
                           SET
                               matched_invoice_line_id = @InvoiceLineId,
                               payment_reference = @PaymentReference,
                               updated_utc = NOW()
                           WHERE id = @Id
                             AND tenant_id = @TenantId;
                           """;

        object parameters = new
        {
            Id = id,
            TenantId = tenantId,
            UserId = userId,
            InvoiceLineId = invoiceLineId,
            PaymentReference = paymentReference
        };

        var command = new CommandDefinition(
            sql,
            parameters,
            _uow.Transaction,
            commandType: CommandType.Text,
            flags: CommandFlags.Buffered,
            cancellationToken: ct);

        // As with the other void updates, no row count is returned, so a missing document is not
        // reported.
        return _uow.Connection.ExecuteAsync(command);
    }

    /// <summary>
    /// Flags a single file of the given user for reprocessing: increments the counter, resets the status,
    /// the extracted data and the delivery PDF state, and preserves user_id, detected_utc and drive_created_utc.
    /// Files that are currently processing are left untouched.
    /// </summary>
    public async Task<bool> TryReprocessAsync(Guid id, string tenantId, string userId, CancellationToken ct)
    {
        // Returns true only when a row changed; false covers an unknown id, a file of another
        // tenant or user, and a file in 'processing'. reprocess_count treats NULL as 0, so it goes
        // from NULL to 1 or from 2 to 3. Resetting attempt_count and next_attempt_at restarts the
        // retry schedule, and clearing content_sha256 means ExistsByContentHashAsync no longer
        // matches this row on its previous hash.
        const string sql = """
            UPDATE document_files
            SET status             = 'detected'::invoice_file_status,
                status_updated_utc = now(),
                attempt_count      = 0,
                next_attempt_at    = NULL,
                processing_started_utc = NULL,
                error_message      = NULL,
                reprocess_count    = COALESCE(reprocess_count, 0) + 1,
                retried_at_utc     = now(),
                superseded_at_utc  = NULL,
                superseded_by      = NULL,
                supersede_reason   = NULL,
                resolution_type    = NULL,
                is_invoice         = false,
                doc_type           = NULL,
                atcud              = NULL,
                invoice_number     = NULL,
                issue_date         = NULL,
                payment_due_date   = NULL,
                supplier_name      = NULL,
                supplier_nif       = NULL,
                customer_name      = NULL,
                customer_nif       = NULL,
                net_amount         = NULL,
                vat_amount         = NULL,
                total_amount       = NULL,
                currency           = NULL,
                matched_invoice_line_id = NULL,
                payment_reference  = NULL,
                -- A reprocess means the source bytes or the classification may have changed, so any previously
                -- built delivery PDF no longer reflects them: reset it as well (a document that was not eligible for
                -- one at upload, with no status, keeps none). Keep the email status as-is, so any
                -- already-sent email can still be resent with the re-built attachment (no email row exists before the
                -- first email dispatch, so 'skipped' stays in effect until then).
                delivery_pdf_status = CASE WHEN delivery_pdf_status IS NOT NULL THEN 'pending' END,
                delivery_pdf_built_utc = NULL,
                delivery_ready_utc = NULL,
                delivery_pdf_attempts = 0,
                delivery_pdf_error = NULL,
                delivery_next_attempt_at = NULL,
                delivery_lease_until_utc = NULL,
                delivery_lease_owner = NULL,
                content_sha256     = NULL
            WHERE id        = @Id
              AND tenant_id = @TenantId
              AND user_id   = @UserId
              AND status    NOT IN ('processing'::invoice_file_status);
            """;

        var command = new CommandDefinition(
            sql,
            new { Id = id, TenantId = tenantId, UserId = userId },
            _uow.Transaction, commandType: CommandType.Text, flags: CommandFlags.Buffered, cancellationToken: ct);

        // ExecuteAsync reports affected rows, so a count above zero means the reset took place.
        return (await _uow.Connection.ExecuteAsync(command)) > 0;
    }

    /// <summary>
    /// Tenant-scoped retry of files that are not processing.
    /// </summary>
    public async Task<bool> TryReprocessForTenantAsync(Guid id, string tenantId, CancellationToken ct)
    {
        // Applies the same column reset as TryReprocessAsync, including the delivery PDF and hash
        // columns, but matches on id and tenant alone, so a file of any user in the tenant can be
        // reset. Files in 'processing' are still skipped and yield false.
        const string sql = """
            UPDATE document_files
            SET status             = 'detected'::invoice_file_status,
                status_updated_utc = now(),
                attempt_count      = 0,
                next_attempt_at    = NULL,
                processing_started_utc = NULL,
                error_message      = NULL,
                reprocess_count    = COALESCE(reprocess_count, 0) + 1,
                retried_at_utc     = now(),
                superseded_at_utc  = NULL,
                superseded_by      = NULL,
                supersede_reason   = NULL,
                resolution_type    = NULL,
                is_invoice         = false,
                doc_type           = NULL,
                atcud              = NULL,
                invoice_number     = NULL,
                issue_date         = NULL,
                payment_due_date   = NULL,
                supplier_name      = NULL,
                supplier_nif       = NULL,
                customer_name      = NULL,
                customer_nif       = NULL,
                net_amount         = NULL,
                vat_amount         = NULL,
                total_amount       = NULL,
                currency           = NULL,
                matched_invoice_line_id = NULL,
                payment_reference  = NULL,
                delivery_pdf_status = CASE WHEN delivery_pdf_status IS NOT NULL THEN 'pending' END,
                delivery_pdf_built_utc = NULL,
                delivery_ready_utc = NULL,
                delivery_pdf_attempts = 0,
                delivery_pdf_error = NULL,
                delivery_next_attempt_at = NULL,
                delivery_lease_until_utc = NULL,
                delivery_lease_owner = NULL,
                content_sha256     = NULL
            WHERE id        = @Id
              AND tenant_id = @TenantId
              AND status    NOT IN ('processing'::invoice_file_status);
            """;

        var command = new CommandDefinition(
            sql,
            new { Id = id, TenantId = tenantId },
            _uow.Transaction, commandType: CommandType.Text, flags: CommandFlags.Buffered, cancellationToken: ct);

        return (await _uow.Connection.ExecuteAsync(command)) > 0;
    }

    /// <summary>
    /// A narrower retry for failed files: it puts the row back to 'detected' and resets
    /// attempt_count, next_attempt_at and processing_started_utc, but keeps error_message,
    /// reprocess_count, extracted data, delivery state and content_sha256 as they were. It returns
    /// false for any status other than 'failed', so it never changes a file that is queued, running
    /// or persisted.
    /// </summary>
    public async Task<bool> TryReprocessFailedForTenantAsync(Guid id, string tenantId, CancellationToken ct)
    {
        const string sql = """
            UPDATE document_files
            SET status          = 'detected'::invoice_file_status,
                status_updated_utc = now(),
                attempt_count   = 0,
                next_attempt_at = NULL,
                processing_started_utc = NULL
            WHERE id        = @Id
              AND tenant_id = @TenantId
              AND status = 'failed'::invoice_file_status;
            """;

        var command = new CommandDefinition(
            sql,
            new { Id = id, TenantId = tenantId },
            _uow.Transaction, commandType: CommandType.Text, flags: CommandFlags.Buffered, cancellationToken: ct);

        // A count above zero means the row was 'failed' and is now 'detected'.
        return (await _uow.Connection.ExecuteAsync(command)) > 0;
    }

    /// <summary>
    /// Flags a single file for reprocessing without tenant/user ownership checks.
    /// </summary>
    public async Task<bool> MarkForReprocessAsync(Guid id, CancellationToken ct)
    {
        // Applies the same full reset as the tenant variants, matched on id alone. There is no
        // status condition here either, so a file currently in 'processing' is reset too, and
        // reprocess_count is still incremented.
        const string sql = """
            UPDATE document_files
            SET status             = 'detected'::invoice_file_status,
                status_updated_utc = now(),
                attempt_count      = 0,
                next_attempt_at    = NULL,
                processing_started_utc = NULL,
                error_message      = NULL,
                reprocess_count    = COALESCE(reprocess_count, 0) + 1,
                retried_at_utc     = now(),
                superseded_at_utc  = NULL,
                superseded_by      = NULL,
                supersede_reason   = NULL,
                resolution_type    = NULL,
                is_invoice         = false,
                doc_type           = NULL,
                atcud              = NULL,
                invoice_number     = NULL,
                issue_date         = NULL,
                payment_due_date   = NULL,
                supplier_name      = NULL,
                supplier_nif       = NULL,
                customer_name      = NULL,
                customer_nif       = NULL,
                net_amount         = NULL,
                vat_amount         = NULL,
                total_amount       = NULL,
                currency           = NULL,
                matched_invoice_line_id = NULL,
                payment_reference  = NULL,
                delivery_pdf_status = CASE WHEN delivery_pdf_status IS NOT NULL THEN 'pending' END,
                delivery_pdf_built_utc = NULL,
                delivery_ready_utc = NULL,
                delivery_pdf_attempts = 0,
                delivery_pdf_error = NULL,
                delivery_next_attempt_at = NULL,
                delivery_lease_until_utc = NULL,
                delivery_lease_owner = NULL,
                content_sha256     = NULL
            WHERE id = @Id;
            """;

        var command = new CommandDefinition(
            sql,
            new { Id = id },
            _uow.Transaction, commandType: CommandType.Text, flags: CommandFlags.Buffered, cancellationToken: ct);

        return (await _uow.Connection.ExecuteAsync(command)) > 0;
    }

    /// <summary>
    /// Deletes a user's document and retires what refers to it, returning true when the document
    /// row was removed and false when no row with that id, tenant and user exists. All four
    /// statements run in one transaction: the caller's when one is open, otherwise one begun and
    /// finished here.
    /// </summary>
    public async Task<bool> DeleteAsync(Guid id, string tenantId, string userId, CancellationToken ct)
    {
        // When the unit of work already has a transaction, this method neither commits nor rolls
        // back; the caller's transaction decides whether the match and allocation updates and the
        // delete persist.
        var ownsTransaction = _uow.Transaction == null;
        if (ownsTransaction)
        {
            await _uow.BeginAsync(ct);
        }

        try
        {
            // Lock the document row first (FOR UPDATE), then mark its active e-Fatura matches and bank
            // allocations as removed before deleting the document itself.
            var parameters = new
            {
                Id = id,
                TenantId = tenantId,
                UserId = userId
            };

            // FOR UPDATE holds the row lock until the transaction ends, so another transaction
            // that tries to update, delete or lock this row waits. It uses the same id, tenant and
            // user filter as the final DELETE, so a row found here is the row that gets deleted.
            var documentId = await _uow.Connection.QuerySingleOrDefaultAsync<Guid?>(
                new CommandDefinition(
                    """
                    SELECT id FROM document_files
                    WHERE id = @Id AND tenant_id = @TenantId AND user_id = @UserId
                    FOR UPDATE;
                    """,
                    parameters,
                    _uow.Transaction,
                    commandType: CommandType.Text,
                    flags: CommandFlags.Buffered,
                    cancellationToken: ct));

            // A missing or foreign row ends the call before any match or allocation is touched,
            // rolling back only a transaction this method began.
            if (documentId == null)
            {
                if (ownsTransaction)
                {
                    await _uow.RollbackAsync(ct);
                }
                return false;
            }

            // Only active matches change, to 'removed' with the removing user and time recorded;
            // these rows are updated, not deleted.
            await _uow.Connection.ExecuteAsync(
                new CommandDefinition(
                    """
                    UPDATE efatura_document_matches
                    SET status = 'removed', removed_by_user_id = @UserId, removed_utc = now()
                    WHERE tenant_id = @TenantId AND document_file_id = @Id AND status = 'active';
                    """,
                    parameters,
                    _uow.Transaction,
                    commandType: CommandType.Text,
                    flags: CommandFlags.Buffered,
                    cancellationToken: ct));

            // Active bank allocations pointing at the document are retired the same way, keyed by
            // invoice_file_id and recorded through updated_by_user_id and updated_utc.
            await _uow.Connection.ExecuteAsync(
                new CommandDefinition(
                    """
                    UPDATE bank_movement_invoice_allocations
                    SET status = 'removed', updated_by_user_id = @UserId, updated_utc = now()
                    WHERE tenant_id = @TenantId AND invoice_file_id = @Id AND status = 'active';
                    """,
                    parameters,
                    _uow.Transaction,
                    commandType: CommandType.Text,
                    flags: CommandFlags.Buffered,
                    cancellationToken: ct));

            const string sql = """
                               DELETE FROM document_files
                               WHERE id = @Id AND tenant_id = @TenantId AND user_id = @UserId;
                               """;

            // The row locked above cannot be deleted by another transaction in the meantime, so
            // this DELETE still finds it.
            var affected = await _uow.Connection.ExecuteAsync(
                new CommandDefinition(
                    sql, parameters, _uow.Transaction,
                    commandType: CommandType.Text, flags: CommandFlags.Buffered, cancellationToken: ct));

            if (ownsTransaction)
            {
                // The commit runs only after both retirements and the delete succeeded, so a
                // failure in any of them leaves none applied when this method owns the
                // transaction.
                await _uow.CommitAsync(ct);
            }

            return affected > 0;
        }
        catch
        {
            // Any exception from the statements or the commit rolls back a transaction this method
            // began and is then rethrown unchanged; a transaction owned by the caller is left for
            // the caller to roll back.
            if (ownsTransaction && _uow.Transaction != null)
            {
                await _uow.RollbackAsync(ct);
            }

            throw;
        }
    }

    /// <summary>
    /// Tenant-scoped lookup with no user filter. Its column list omits matched_invoice_line_id and
    /// payment_reference, so those two properties of the returned InvoiceFile are not loaded from
    /// the row; GetByIdAsync reads them.
    /// </summary>
    public async Task<InvoiceFile?> GetByIdForTenantAsync(Guid id, string tenantId, CancellationToken ct)
    {
        const string sql = """
                           SELECT id                AS Id,
                                  tenant_id         AS TenantId,
                                  user_id           AS UserId,
                                  drive_file_id     AS DriveFileId,
                                  drive_folder_id   AS DriveFolderId,
                                  source            AS Source,
                                  file_url          AS FileUrl,
                                  file_local_path   AS FileLocalPath,
                                  original_file_name AS OriginalFileName,
                                  current_file_name AS CurrentFileName,
                                  reprocess_count   AS ReprocessCount,
                                  drive_created_utc AS DriveCreatedUtc,
                                  detected_utc      AS DetectedUtc,
                                  status            AS Status,
                                  status_updated_utc AS StatusUpdatedUtc,
                                  created_utc       AS CreatedUtc,
                                  updated_utc       AS UpdatedUtc,
                                  delivery_pdf_status    AS DeliveryPdfStatus,
                                  delivery_email_status  AS DeliveryEmailStatus,
                                  doc_type          AS DocType,
                                  atcud             AS Atcud,
                                  invoice_number    AS InvoiceNumber,
                                  issue_date        AS IssueDate,
                                  payment_due_date  AS PaymentDueDate,
                                  supplier_name     AS SupplierName,
                                  supplier_nif      AS SupplierNif,
                                  customer_name     AS CustomerName,
                                  customer_nif      AS CustomerNif,
                                  net_amount        AS NetAmount,
                                  vat_amount        AS VatAmount,
                                  total_amount      AS TotalAmount,
                                  currency          AS Currency,
                                  is_invoice        AS IsInvoice,
                                  error_message     AS ErrorMessage,
                                  superseded_at_utc  AS SupersededAtUtc,
                                  supersede_reason   AS SupersedeReason,
                                  superseded_by      AS SupersededBy,
                                  resolution_type    AS ResolutionType,
                                  content_sha256    AS ContentSha256
                           FROM document_files
                           WHERE id = @Id AND tenant_id = @TenantId
                           LIMIT 1;
                           """;

        var command = new CommandDefinition(
            sql, new { Id = id, TenantId = tenantId }, _uow.Transaction,
            commandType: CommandType.Text, flags: CommandFlags.Buffered, cancellationToken: ct);

        return await _uow.Connection.QuerySingleOrDefaultAsync<InvoiceFile>(command);
    }

    /// <summary>
    /// Lists the tenant's persisted documents for one supplier NIF, leaving out ids in
    /// excludeMatchedDocumentIds, smallest total first and NULL totals after every amount.
    /// </summary>
    public async Task<IReadOnlyList<InvoiceFile>> ListPersistedBySupplierNifAsync(
        string tenantId,
        string supplierNif,
        IReadOnlyCollection<Guid> excludeMatchedDocumentIds,
        CancellationToken ct)
    {
        const string sql = """
                           SELECT id                AS Id,
                                  tenant_id         AS TenantId,
                                  user_id           AS UserId,
                                  drive_file_id     AS DriveFileId,
                                  drive_folder_id   AS DriveFolderId,
                                  source            AS Source,
                                  file_url          AS FileUrl,
                                  file_local_path   AS FileLocalPath,
                                  original_file_name AS OriginalFileName,
                                  current_file_name AS CurrentFileName,
                                  reprocess_count   AS ReprocessCount,
                                  drive_created_utc AS DriveCreatedUtc,
                                  detected_utc      AS DetectedUtc,
                                  status            AS Status,
                                  status_updated_utc AS StatusUpdatedUtc,
                                  created_utc       AS CreatedUtc,
                                  updated_utc       AS UpdatedUtc,
                                  delivery_pdf_status    AS DeliveryPdfStatus,
                                  delivery_email_status  AS DeliveryEmailStatus,
                                  doc_type          AS DocType,
                                  atcud             AS Atcud,
                                  invoice_number    AS InvoiceNumber,
                                  issue_date        AS IssueDate,
                                  payment_due_date  AS PaymentDueDate,
                                  supplier_name     AS SupplierName,
                                  supplier_nif      AS SupplierNif,
                                  customer_name     AS CustomerName,
                                  customer_nif      AS CustomerNif,
                                  net_amount        AS NetAmount,
                                  vat_amount        AS VatAmount,
                                  total_amount      AS TotalAmount,
                                  currency          AS Currency,
                                  is_invoice        AS IsInvoice,
                                  error_message     AS ErrorMessage,
                                  superseded_at_utc  AS SupersededAtUtc,
                                  supersede_reason   AS SupersedeReason,
                                  superseded_by      AS SupersededBy,
                                  resolution_type    AS ResolutionType,
                                  content_sha256    AS ContentSha256
                           FROM document_files
                           WHERE tenant_id = @TenantId
                             AND supplier_nif = @SupplierNif
                             AND status = 'persisted'::invoice_file_status
                             AND (@ExcludeCount = 0 OR id NOT IN (SELECT unnest(@ExcludeIds)))
                           ORDER BY total_amount NULLS LAST;
                           """;

        // @ExcludeCount = 0 short-circuits the NOT IN, so an empty exclusion set filters nothing;
        // otherwise unnest expands the id array and each listed id is left out. For example, three
        // persisted documents with totals 40, NULL and 10, with the 10 one excluded, come back as
        // 40 and then NULL.
        var excludeIds = excludeMatchedDocumentIds.ToArray();
        // The collection is copied to an array once, so the ids and the count bound to the query
        // come from the same snapshot.
        var command = new CommandDefinition(sql, new
        {
            TenantId = tenantId,
            SupplierNif = supplierNif,
            ExcludeIds = excludeIds,
            ExcludeCount = excludeIds.Length
        }, _uow.Transaction, commandType: CommandType.Text, flags: CommandFlags.Buffered, cancellationToken: ct);

        var results = await _uow.Connection.QueryAsync<InvoiceFile>(command);
        // The Buffered flag has already read every row; ToList produces the IReadOnlyList the
        // method returns.
        return results.ToList();
    }

    /// <summary>
    /// Same filter shape as the supplier NIF lookup but keyed on atcud and ordered newest
    /// issue_date first, with undated documents last. The atcud must match the stored string
    /// exactly, including case and spacing.
    /// </summary>
    public async Task<IReadOnlyList<InvoiceFile>> ListPersistedByAtcudAsync(
        string tenantId,
        string atcud,
        IReadOnlyCollection<Guid> excludeMatchedDocumentIds,
        CancellationToken ct)
    {
        const string sql = """
                           SELECT id                AS Id,
                                  tenant_id         AS TenantId,
                                  user_id           AS UserId,
                                  drive_file_id     AS DriveFileId,
                                  drive_folder_id   AS DriveFolderId,
                                  source            AS Source,
                                  file_url          AS FileUrl,
                                  file_local_path   AS FileLocalPath,
                                  original_file_name AS OriginalFileName,
                                  current_file_name AS CurrentFileName,
                                  reprocess_count   AS ReprocessCount,
                                  drive_created_utc AS DriveCreatedUtc,
                                  detected_utc      AS DetectedUtc,
                                  status            AS Status,
                                  status_updated_utc AS StatusUpdatedUtc,
                                  created_utc       AS CreatedUtc,
                                  updated_utc       AS UpdatedUtc,
                                  delivery_pdf_status    AS DeliveryPdfStatus,
                                  delivery_email_status  AS DeliveryEmailStatus,
                                  doc_type          AS DocType,
                                  atcud             AS Atcud,
                                  invoice_number    AS InvoiceNumber,
                                  issue_date        AS IssueDate,
                                  payment_due_date  AS PaymentDueDate,
                                  supplier_name     AS SupplierName,
                                  supplier_nif      AS SupplierNif,
                                  customer_name     AS CustomerName,
                                  customer_nif      AS CustomerNif,
                                  net_amount        AS NetAmount,
                                  vat_amount        AS VatAmount,
                                  total_amount      AS TotalAmount,
                                  currency          AS Currency,
                                  is_invoice        AS IsInvoice,
                                  error_message     AS ErrorMessage,
                                  superseded_at_utc  AS SupersededAtUtc,
                                  supersede_reason   AS SupersedeReason,
                                  superseded_by      AS SupersededBy,
                                  resolution_type    AS ResolutionType,
                                  content_sha256    AS ContentSha256
                           FROM document_files
                           WHERE tenant_id = @TenantId
                             AND atcud = @Atcud
                             AND status = 'persisted'::invoice_file_status
                             AND (@ExcludeCount = 0 OR id NOT IN (SELECT unnest(@ExcludeIds)))
                           ORDER BY issue_date DESC NULLS LAST;
                           """;

        var excludeIds = excludeMatchedDocumentIds.ToArray();
        var command = new CommandDefinition(sql, new
        {
            TenantId = tenantId,
            Atcud = atcud,
            ExcludeIds = excludeIds,
            ExcludeCount = excludeIds.Length
        }, _uow.Transaction, commandType: CommandType.Text, flags: CommandFlags.Buffered, cancellationToken: ct);

        var results = await _uow.Connection.QueryAsync<InvoiceFile>(command);
        return results.ToList();
    }

    /// <summary>
    /// Overload that forwards with atcud null. Because the main overload assigns atcud
    /// unconditionally, calling this one clears any atcud stored on the document.
    /// </summary>
    public Task UpdateFromEFaturaMatchAsync(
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
            documentFileId,
            tenantId,
            supplierName,
            supplierNif,
            totalAmount,
            vatAmount,
            netAmount,
            issueDate,
            docType,
            atcud: null,
            ct);

    /// <summary>
    /// Copies values from an e-Fatura match onto a document. Supplier name and NIF overwrite only
    /// when a non-empty value is given: NULLIF turns '' into NULL and COALESCE then keeps the
    /// stored value. Totals, issue date, doc_type and atcud are always overwritten, so a null
    /// argument clears them; for example, supplierName "" with totalAmount null keeps the old name
    /// but sets total_amount to NULL.
    /// </summary>
    public async Task UpdateFromEFaturaMatchAsync(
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
    {
        const string sql = """
                           UPDATE document_files
                           SET
                               supplier_name = COALESCE(NULLIF(@SupplierName, ''), supplier_name),
                               supplier_nif = COALESCE(NULLIF(@SupplierNif, ''), supplier_nif),
                               total_amount = @TotalAmount,
                               vat_amount = @VatAmount,
                               net_amount = @NetAmount,
                               issue_date = @IssueDate,
                               doc_type = @DocType,
                               atcud = @Atcud,
                               updated_utc = NOW()
                           WHERE id = @Id
                             AND tenant_id = @TenantId;
                           """;

        // docType is sent as its ToString text, or NULL when absent.
        object parameters = new
        {
            Id = documentFileId,
            TenantId = tenantId,
            SupplierName = supplierName,
            SupplierNif = supplierNif,
            TotalAmount = totalAmount,
            VatAmount = vatAmount,
            NetAmount = netAmount,
            IssueDate = issueDate,
            DocType = docType?.ToString(),
            Atcud = atcud
        };

        // CommandFlags.None only turns off buffering, which has no effect on a statement that
        // returns no rows.
        var command = new CommandDefinition(
            sql,
            parameters,
            _uow.Transaction,
            commandType: CommandType.Text,
            flags: CommandFlags.None,
            cancellationToken: ct);

        await _uow.Connection.ExecuteAsync(command);
    }

    /// <summary>
    /// Pages through other documents of the tenant that share an issue date and total and were
    /// reconciled through one of the two listed match types, most recently updated first.
    /// beforeUpdatedUtc and beforeDocumentFileId form a keyset cursor taken from the last row of
    /// the previous page; both are null for the first page.
    /// </summary>
    public async Task<IReadOnlyList<InvoiceReconciliationConflictCandidate>> ListReconciledDocumentsByDateAndAmountAsync(
        string tenantId,
        Guid excludeDocumentFileId,
        DateTime issueDate,
        decimal totalAmount,
        DateTime? beforeUpdatedUtc,
        Guid? beforeDocumentFileId,
        int limit,
        CancellationToken ct)
    {
        // With a cursor of (10:00, id X), the next page holds rows updated before 10:00 plus rows
        // updated exactly at 10:00 whose id sorts below X, matching ORDER BY updated_utc DESC, id
        // DESC. If only the time is given, id < NULL is never true, so rows tied at that time are
        // skipped. Rows with NULL updated_utc are excluded because the cursor could not place
        // them.
        const string sql = """
                           SELECT
                               d.id                AS DocumentFileId,
                               d.invoice_number    AS InvoiceNumber,
                               d.match_type        AS MatchType,
                               d.updated_utc       AS UpdatedUtc
                           FROM document_files AS d
                           WHERE d.tenant_id = @TenantId
                             AND d.id <> @ExcludeDocumentId
                             AND d.issue_date = @IssueDate
                             AND d.total_amount = @TotalAmount
                             AND d.updated_utc IS NOT NULL
                             AND d.match_type IN ('E-FATURA', 'REGISTO-CAIXA')
                             AND (
                                 @BeforeUpdatedUtc IS NULL
                                 OR (d.updated_utc < @BeforeUpdatedUtc)
                                 OR (d.updated_utc = @BeforeUpdatedUtc AND d.id < @BeforeDocumentId)
                             )
                           ORDER BY d.updated_utc DESC, d.id DESC
                           LIMIT @Limit;
                           """;

        // issueDate.Date drops the time of day, so a value carrying a time compares as midnight of
        // that day against issue_date; totalAmount must match exactly, and limit caps the page
        // size.
        var command = new CommandDefinition(sql, new
        {
            TenantId = tenantId,
            ExcludeDocumentId = excludeDocumentFileId,
            IssueDate = issueDate.Date,
            TotalAmount = totalAmount,
            BeforeUpdatedUtc = beforeUpdatedUtc,
            BeforeDocumentId = beforeDocumentFileId,
            Limit = limit
        }, _uow.Transaction, commandType: CommandType.Text, flags: CommandFlags.Buffered, cancellationToken: ct);

        var rows = await _uow.Connection.QueryAsync<InvoiceReconciliationConflictCandidate>(command);
        return rows.ToList();
    }

    /// <summary>
    /// Returns the identifying fields of every persisted document of the tenant that has not been
    /// superseded, all loaded into memory at once with no paging.
    /// </summary>
    public async Task<IReadOnlyList<InvoiceDuplicateCandidateRow>> ListPersistedDuplicateCandidatesAsync(
        string tenantId,
        string? userId,
        CancellationToken ct)
    {
        const string sql = """
            SELECT
                id                AS Id,
                invoice_number    AS InvoiceNumber,
                atcud             AS Atcud,
                doc_type          AS DocType,
                supplier_nif      AS SupplierNif,
                drive_created_utc AS DriveCreatedUtc,
                issue_date        AS IssueDate,
                payment_due_date  AS PaymentDueDate,
                original_file_name AS OriginalFileName
            FROM document_files
            WHERE tenant_id = @TenantId
              AND status   = 'persisted'::invoice_file_status
              AND superseded_at_utc IS NULL;
            """;

        var command = new CommandDefinition(sql, new
        {
            TenantId = tenantId
        }, _uow.Transaction, commandType: CommandType.Text, flags: CommandFlags.Buffered, cancellationToken: ct);

        var rows = await _uow.Connection.QueryAsync<InvoiceDuplicateCandidateRow>(command);
        return rows.ToList();
    }

    /// <summary>
    /// Latest detection time, falling back to the latest Drive creation time when no detection time is known.
    /// </summary>
    public async Task<DateTime?> GetLastSeenUtcAsync(
        string tenantId,
        string? userId,
        CancellationToken ct)
    {
        // GetDriveCreatedUtcAsync is awaited only when the detection lookup returns null, because
        // ?? evaluates its right side only then.
        var detectedUtc = await GetDetectedUtcAsync(tenantId, userId, ct);
        return detectedUtc ?? await GetDriveCreatedUtcAsync(tenantId, userId, ct);
    }

    /// <summary>
    /// Records a newly seen file or refreshes an existing one with the same tenant, user, source
    /// and current file name, returning the id of the row that ends up stored. On a conflict the
    /// stored row keeps its id, so inserting a record with id A when row B already holds that file
    /// name returns B.
    /// </summary>
    public async Task<Guid> UpsertDetectedAsync(InvoiceFile record, CancellationToken ct)
    {
        // ON CONFLICT needs a unique constraint or index on exactly those four columns. Drive
        // fields and delivery_pdf_status are refreshed from the incoming values only while the
        // stored row is still 'detected', and delivery_email_status is then set to 'skipped'; a
        // row past detection keeps them. status, detected_utc, file names and local path are not
        // in the update list, and updated_utc is bumped in every case.
        const string sql = """
                           INSERT INTO document_files
                               (id, tenant_id, user_id, drive_file_id, drive_folder_id, source,
                                file_url, file_local_path, original_file_name, current_file_name,
                                reprocess_count, drive_created_utc, detected_utc, status,
                                status_updated_utc, created_utc, updated_utc, delivery_pdf_status)
                           VALUES
                               (@Id, @TenantId, @UserId, @DriveFileId, @DriveFolderId, @Source::invoice_file_source,
                                @FileUrl, @FileLocalPath, @OriginalFileName, @CurrentFileName,
                                @ReprocessCount, @DriveCreatedUtc, @DetectedUtc, @Status::invoice_file_status,
                                @StatusUpdatedUtc, now(), now(), @DeliveryPdfStatus)
                           ON CONFLICT (tenant_id, user_id, source, current_file_name)
                               DO UPDATE SET
                                   drive_file_id    = CASE WHEN document_files.status = 'detected'::invoice_file_status THEN EXCLUDED.drive_file_id
                                                           ELSE document_files.drive_file_id END,
                                   drive_folder_id  = CASE WHEN document_files.status = 'detected'::invoice_file_status THEN EXCLUDED.drive_folder_id
                                                           ELSE document_files.drive_folder_id END,
                                   file_url         = CASE WHEN document_files.status = 'detected'::invoice_file_status THEN EXCLUDED.file_url
                                                           ELSE document_files.file_url END,
                                   drive_created_utc = CASE WHEN document_files.status = 'detected'::invoice_file_status THEN EXCLUDED.drive_created_utc
                                                            ELSE document_files.drive_created_utc END,
                                   updated_utc      = now(),
                                   delivery_pdf_status = CASE WHEN document_files.status = 'detected'::invoice_file_status
                                                              THEN EXCLUDED.delivery_pdf_status
                                                              ELSE document_files.delivery_pdf_status END,
                                   delivery_email_status = CASE WHEN document_files.status = 'detected'::invoice_file_status
                                                                THEN 'skipped' ELSE document_files.delivery_email_status END
                           RETURNING id;
                           """;

        // Source and Status are sent as text and cast to their database enum types in the VALUES
        // list; the INSERT writes neither content_sha256 nor delivery_email_status.
        object parameters = new
        {
            record.Id,
            record.TenantId,
            record.UserId,
            record.DriveFileId,
            record.DriveFolderId,
            Source = record.Source.ToString(),
            record.FileUrl,
            record.FileLocalPath,
            record.OriginalFileName,
            record.CurrentFileName,
            record.ReprocessCount,
            record.DriveCreatedUtc,
            record.DetectedUtc,
            Status = record.Status.ToString(),
            record.StatusUpdatedUtc,
            record.DeliveryPdfStatus
        };

        var command = new CommandDefinition(
            sql, parameters, _uow.Transaction,
            commandType: CommandType.Text, flags: CommandFlags.Buffered, cancellationToken: ct);

        // RETURNING id yields one row on both the insert and the update path, because DO UPDATE
        // returns the row it changed.
        return await _uow.Connection.ExecuteScalarAsync<Guid>(command);
    }

    /// <summary>
    /// Sets status and error message on the user's rows in the tenant with this Drive file id,
    /// stamping status_updated_utc. Every such row is updated, a null errorMessage clears a
    /// previous message, and no status condition applies, so any transition is written as given.
    /// </summary>
    public Task UpdateStatusAsync(
        string tenantId,
        string userId,
        string driveFileId,
        InvoiceFileStatus status,
        string? errorMessage,
        CancellationToken ct)
    {
        const string sql = """
                           UPDATE document_files
                           SET status = @Status::invoice_file_status,
                               status_updated_utc = now(),
                               error_message = @ErrorMessage
                           WHERE tenant_id = @TenantId
                             AND user_id = @UserId
                             AND drive_file_id = @DriveFileId;
                           """;

        object parameters = new
        {
            TenantId = tenantId,
            UserId = userId,
            DriveFileId = driveFileId,
            Status = status.ToString(),
            ErrorMessage = errorMessage
        };

        var command = new CommandDefinition(
            sql, parameters, _uow.Transaction,
            commandType: CommandType.Text, flags: CommandFlags.Buffered, cancellationToken: ct);

        return _uow.Connection.ExecuteAsync(command);
    }

    /// <summary>
    /// Puts a file back to 'detected', clears processing_started_utc and lowers attempt_count by
    /// one. GREATEST keeps the count from going negative: 2 becomes 1, 0 stays 0, and a NULL count
    /// becomes 0 because GREATEST ignores NULL arguments. Rows already 'persisted' or 'failed' are
    /// excluded, so a finished file is not moved back.
    /// </summary>
    public Task ReleaseAttemptAsync(
        string tenantId,
        string userId,
        string driveFileId,
        string? errorMessage,
        CancellationToken ct)
    {
        const string sql = """
                           UPDATE document_files
                           SET status = 'detected'::invoice_file_status,
                               status_updated_utc = now(),
                               attempt_count = GREATEST(attempt_count - 1, 0),
                               processing_started_utc = NULL,
                               error_message = @ErrorMessage
                           WHERE tenant_id = @TenantId
                             AND user_id = @UserId
                             AND drive_file_id = @DriveFileId
                             AND status NOT IN ('persisted'::invoice_file_status, 'failed'::invoice_file_status);
                           """;

        object parameters = new
        {
            TenantId = tenantId,
            UserId = userId,
            DriveFileId = driveFileId,
            ErrorMessage = errorMessage
        };

        var command = new CommandDefinition(
            sql, parameters, _uow.Transaction,
            commandType: CommandType.Text, flags: CommandFlags.Buffered, cancellationToken: ct);

        return _uow.Connection.ExecuteAsync(command);
    }

    /// <summary>
    /// Changes only drive_folder_id on the user's rows in the tenant with this Drive file id;
    /// unlike the status updates it leaves updated_utc and status_updated_utc as they were.
    /// </summary>
    public Task UpdateDriveFolderAsync(
        string tenantId,
        string userId,
        string driveFileId,
        string driveFolderId,
        CancellationToken ct)
    {
        const string sql = """
                           UPDATE document_files
                           SET drive_folder_id = @DriveFolderId
                           WHERE tenant_id = @TenantId
                             AND user_id = @UserId
                             AND drive_file_id = @DriveFileId;
                           """;

        object parameters = new
        {
            TenantId = tenantId,
            UserId = userId,
            DriveFileId = driveFileId,
            DriveFolderId = driveFolderId
        };

        var command = new CommandDefinition(
            sql, parameters, _uow.Transaction,
            commandType: CommandType.Text, flags: CommandFlags.Buffered, cancellationToken: ct);

        return _uow.Connection.ExecuteAsync(command);
    }
}
