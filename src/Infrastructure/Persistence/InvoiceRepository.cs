/*
 * Reads and writes document_files rows through Dapper, using the unit of work's connection and
 * transaction so every query joins whatever transaction the caller has open. Writes use two SQL
 * constants: a plain insert and an upsert keyed on tenant, user and drive file. Reads list a
 * tenant's documents and hand the SQL, with its match, drive mirror and payment reference joins,
 * to ListWithIssuesAsync. The evidence search works in two steps: BuildEvidenceStatement turns the
 * criteria into SQL text plus parameters, and SearchEvidenceCandidatesAsync runs that statement
 * and maps the rows. Identifier filters compare normalized SQL expressions with the parameter
 * values exactly, so callers must pass values that are already normalized the same way.
 */
using System.Data;
using System.Text;
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Invoices;

namespace PririVel.Infrastructure.Persistence;

public sealed partial class InvoiceRepository : IInvoiceRepository, IInvoiceManagementRepository
{
    // The evidence predicate keys identifiers exactly like the correlation scan below
    // (`regexp_replace(regexp_replace(lower(...),'[^[:alnum:]]',''), '^[a-z]{2}(?=[0-9]{8,}$)','')`),
    // so an exact equality here is exactly as selective as documents already ARE correlated.
    internal const string EvidenceNifExpression =
        "regexp_replace(regexp_replace(lower(COALESCE(d.supplier_nif, '')), '[^[:alnum:]]', '', 'g'), '^[a-z]{2}(?=[0-9]{8,}$)', '')";

    /// <summary>
    /// Normalizes the ATCUD like the NIF but without stripping a country prefix: it lowercases the
    /// value and removes every non-alphanumeric character, and the 'g' flag makes the replacement
    /// apply to all matches, not just the first.
    /// </summary>
    internal const string EvidenceAtcudExpression =
        "regexp_replace(lower(COALESCE(d.atcud, '')), '[^[:alnum:]]', '', 'g')";

    /// <summary>
    /// Applies the same normalization as the ATCUD expression to the invoice number, so "FT A/17"
    /// becomes "fta17".
    /// </summary>
    internal const string EvidenceInvoiceNumberExpression =
        "regexp_replace(lower(COALESCE(d.invoice_number, '')), '[^[:alnum:]]', '', 'g')";

    /// <summary>
    /// Inserts a fully specified row with an id chosen by the caller. Source and status are text
    /// parameters cast to PostgreSQL enum types, so a value outside those enums makes the insert
    /// fail. created_utc and updated_utc come from the database clock.
    /// </summary>
    internal const string InsertInvoiceSql = """
        INSERT INTO document_files (
            id, tenant_id, user_id, drive_file_id, drive_folder_id, source,
            file_url, file_local_path, original_file_name, current_file_name,
            reprocess_count, drive_created_utc, detected_utc, status,
            status_updated_utc, created_utc, updated_utc, delivery_pdf_status, content_sha256
        )
        VALUES (
            @Id, @TenantId, @UserId, @DriveFileId, @DriveFolderId, @Source::invoice_file_source,
            @FileUrl, @FileLocalPath, @OriginalFileName, @CurrentFileName,
            @ReprocessCount, @DriveCreatedUtc, @DetectedUtc,
            @Status::invoice_file_status, @StatusUpdatedUtc, now(), now(), @DeliveryPdfStatus, @ContentSha256
        );
        """;

    /// <summary>
    /// Inserts or refreshes the row for one drive file per tenant and user. On conflict, folder,
    /// source, URL, local path and hash keep their stored values when the new value is null.
    /// current_file_name, status and error_message are always overwritten, so a null error_message
    /// clears an earlier error. Because id is not supplied, RETURNING id yields the existing id on
    /// update and the database-assigned one on insert.
    /// </summary>
    internal const string UpsertDetectedInvoiceSql = """
        INSERT INTO document_files (
          tenant_id, user_id, drive_file_id, drive_folder_id,
          source, file_url, file_local_path, original_file_name,
          current_file_name, drive_created_utc, status, status_updated_utc,
          error_message, content_sha256
        )
        VALUES (
          @TenantId, @UserId, @DriveFileId, @DriveFolderId,
          @Source, @FileUrl, @FileLocalPath, @OriginalFileName,
          @CurrentFileName, @DriveCreatedUtc,
          @Status::invoice_file_status, now(), @ErrorMessage, @ContentSha256
        )
        ON CONFLICT (tenant_id, user_id, drive_file_id) DO UPDATE SET
          drive_folder_id = COALESCE(EXCLUDED.drive_folder_id, document_files.drive_folder_id),
          source = COALESCE(EXCLUDED.source, document_files.source),
          file_url = COALESCE(EXCLUDED.file_url, document_files.file_url),
          file_local_path = COALESCE(EXCLUDED.file_local_path, document_files.file_local_path),
          current_file_name = EXCLUDED.current_file_name,
          status = EXCLUDED.status,
          status_updated_utc = now(),
          error_message = EXCLUDED.error_message,
          content_sha256 = COALESCE(EXCLUDED.content_sha256, document_files.content_sha256)
        RETURNING id;
        """;

    /// <summary>
    /// Supplies both Connection and Transaction for every command in this class, so each query runs
    /// inside the caller's unit of work.
    /// </summary>
    private readonly IUnitOfWork _uow;

    /// <summary>
    /// Finds persisted documents that are correlation candidates by normalized NIF or ATCUD, and
    /// returns them as InvoiceFile objects that carry only header fields.
    /// </summary>
    public async Task<IReadOnlyList<InvoiceFile>> ListUnmatchedPersistedByIdentifiersAsync(
        string tenantId,
        IReadOnlyCollection<string> normalizedNifs,
        IReadOnlyCollection<string> normalizedAtcuds,
        int limit,
        CancellationToken ct)
    {
        // Blank or whitespace tenants are rejected before any SQL runs.
        if (string.IsNullOrWhiteSpace(tenantId))
            throw new ArgumentException("A tenant is required.", nameof(tenantId));

        // When both identifier lists are empty there is nothing to correlate, so the database
        // round trip is skipped and an empty list is returned.
        if (normalizedNifs.Count == 0 && normalizedAtcuds.Count == 0)
            return [];

        var sql = CorrelationCandidatesSql;
        var p = new DynamicParameters();
        p.Add("TenantId", tenantId);
        // The collections are copied into arrays so they bind as array parameters.
        p.Add("Nifs", normalizedNifs.ToArray());
        p.Add("Atcuds", normalizedAtcuds.ToArray());
        // The requested limit is forced into the range 1 to 1000, so 0 becomes 1 and 5000 becomes
        // 1000.
        p.Add("Limit", Math.Clamp(limit, 1, 1000));

        var rows = await _uow.Connection.QueryAsync<CorrelationCandidateRow>(
            new CommandDefinition(sql, p, _uow.Transaction, cancellationToken: ct));

        // Status is set to persisted here rather than read from the row, TenantId comes from the
        // argument, and a blank currency defaults to "EUR".
        return rows
            .Select(row => new InvoiceFile
            {
                Id = row.Id,
                TenantId = tenantId,
                SupplierName = row.SupplierName,
                SupplierNif = row.SupplierNif,
                InvoiceNumber = row.InvoiceNumber,
                Atcud = row.Atcud,
                IssueDate = row.IssueDate,
                TotalAmount = row.TotalAmount,
                Currency = string.IsNullOrWhiteSpace(row.Currency) ? "EUR" : row.Currency,
                Status = InvoiceFileStatus.persisted,
            })
            .ToList();
    }

    /// <summary>
    /// Runs the statement from BuildEvidenceStatement and maps each EvidenceRow into a
    /// DocumentEvidenceCandidateRow.
    /// </summary>
    public async Task<IReadOnlyList<DocumentEvidenceCandidateRow>> SearchEvidenceCandidatesAsync(
        DocumentEvidenceSearchCriteria criteria,
        CancellationToken ct)
    {
        var statement = BuildEvidenceStatement(criteria);
        // A null statement means the criteria cannot select anything, so an empty result is
        // returned without touching the database.
        if (statement is null)
            return [];

        var (sql, parameters) = statement.Value;
        var rows = await _uow.Connection.QueryAsync<EvidenceRow>(
            new CommandDefinition(sql, parameters, _uow.Transaction, cancellationToken: ct));

        // The issue date arrives as a timestamp and is reduced to its DateOnly part. A blank
        // currency falls back to "EUR", as in the correlation lookup.
        return rows
            .Select(row => new DocumentEvidenceCandidateRow(
                row.Id,
                row.DocType,
                row.IssueDate.HasValue ? DateOnly.FromDateTime(row.IssueDate.Value) : null,
                row.SupplierName,
                row.SupplierNif,
                row.InvoiceNumber,
                row.Atcud,
                row.TotalAmount,
                string.IsNullOrWhiteSpace(row.Currency) ? "EUR" : row.Currency,
                row.HeaderTextHit,
                row.DescriptionExcerpt,
                row.DescriptionRank))
            .ToList();
    }

    /// <summary>
    /// Builds the SQL for one of two tiers: Structured filters on headers only, while Lexical adds
    /// free-text matching over headers and line descriptions. Caller values are bound as
    /// parameters; the text interpolated into the SQL is built only from constant expressions and
    /// parameter names.
    /// </summary>
    internal static (string Sql, DynamicParameters Parameters)? BuildEvidenceStatement(DocumentEvidenceSearchCriteria criteria)
    {
        ArgumentNullException.ThrowIfNull(criteria);
        if (string.IsNullOrWhiteSpace(criteria.TenantId))
            throw new ArgumentException("A tenant is required.", nameof(criteria));

        var selectors = criteria.Selectors;
        // A null result means no query is run. That happens when no selector is set, or when the
        // Lexical tier is requested without search text, which its tsquery and LIKE parameters
        // need.
        if (!selectors.HasAny || (criteria.Tier == DocumentEvidenceTier.Lexical && !selectors.HasText))
            return null;

        // The limit is capped at 200 here, lower than the 1000 allowed by the correlation lookup:
        // 500 becomes 200, and a value of zero or less becomes 1.
        var limit = Math.Clamp(criteria.Limit, 1, 200);
        var parameters = new DynamicParameters();
        parameters.Add("TenantId", criteria.TenantId);
        parameters.Add("Limit", limit);

        // Selectors compose as ANDed predicates over document_files headers. Each identifier
        // is a normalized exact equality; the supplier text widens with a substring pass.
        var selectorFilter = new StringBuilder();
        if (selectors.Nif is not null)
        {
            // The normalized column is compared with @Nif exactly, so the caller must pass an
            // already normalized value. For example, "PT 123-456-789" becomes "pt123456789" and
            // then "123456789", because the two-letter prefix is removed only when eight or more
            // digits follow it.
            selectorFilter.Append(" AND " + EvidenceNifExpression + " = @Nif");
            parameters.Add("Nif", selectors.Nif);
        }

        if (selectors.Atcud is not null)
        {
            selectorFilter.Append(" AND " + EvidenceAtcudExpression + " = @Atcud");
            parameters.Add("Atcud", selectors.Atcud);
        }

        if (selectors.InvoiceNumber is not null)
        {
            selectorFilter.Append(" AND " + EvidenceInvoiceNumberExpression + " = @InvoiceNumber");
            parameters.Add("InvoiceNumber", selectors.InvoiceNumber);
        }

        if (selectors.IssueFrom is { } from)
        {
            selectorFilter.Append(" AND d.issue_date >= @IssueFrom");
            // DateOnly bounds are sent as midnight DateTime values. When issue_date holds plain
            // dates, both From and To therefore include their whole day.
            parameters.Add("IssueFrom", from.ToDateTime(TimeOnly.MinValue));
        }

        if (selectors.IssueTo is { } to)
        {
            selectorFilter.Append(" AND d.issue_date <= @IssueTo");
            parameters.Add("IssueTo", to.ToDateTime(TimeOnly.MinValue));
        }

        if (selectors.Amount is { } amount)
        {
            // The amount must match exactly, with no tolerance, so a total that differs by one
            // cent is excluded.
            selectorFilter.Append(" AND d.total_amount = @Amount");
            parameters.Add("Amount", amount);
        }

        if (selectors.SupplierText is { } supplierText)
        {
            // Name and NIF are joined with chr(1) so that one unaccented string covers both fields
            // while the separator keeps a term from matching across the boundary between them.
            selectorFilter.Append(" AND " + TextSearchExpressions.BuildSubstringPredicate(
                "public.immutable_unaccent(COALESCE(supplier_name, '') || chr(1) || COALESCE(supplier_nif, ''))",
                "SupplierLike"));
            // The term is escaped before it is wrapped in % signs, so a typed %, _ or backslash
            // matches literally; for example, "a_b" becomes "%a\_b%".
            parameters.Add("SupplierLike", "%" + EscapeLike(supplierText) + "%");
        }

        // Structured tier returns header columns only. The text columns come back as constant
        // false and typed NULLs so that both tiers produce the same EvidenceRow shape.
        if (criteria.Tier == DocumentEvidenceTier.Structured)
        {
            // Sorts the newest issue date first and puts undated documents last, with d.id as a
            // tiebreak so that equal dates come back in a stable order under LIMIT.
            var headerSql = $"""
                SELECT d.id AS Id, d.doc_type AS DocType, d.issue_date::timestamp AS IssueDate,
                       d.supplier_name AS SupplierName, d.supplier_nif AS SupplierNif, d.invoice_number AS InvoiceNumber,
                       d.atcud AS Atcud, d.total_amount AS TotalAmount, d.currency AS Currency,
                       false AS HeaderTextHit, NULL::text AS DescriptionExcerpt, NULL::float8 AS DescriptionRank
                FROM document_files d
                WHERE d.tenant_id = @TenantId
                  AND d.status = 'persisted'{selectorFilter}
                ORDER BY d.issue_date DESC NULLS LAST, d.id
                LIMIT @Limit;
                """;
            return (headerSql, parameters);
        }

        // Lexical: the header side is a substring match; the description side is ranked,
        // OR-branching Portuguese-stemmed and unaccented plain matching.
        parameters.Add("Text", selectors.Text);
        // The text is bound twice: raw for the full-text queries and LIKE-escaped for the header
        // substring match. The earlier return ensures this branch runs only when selectors.HasText
        // holds.
        parameters.Add("TextLike", "%" + EscapeLike(selectors.Text!) + "%");

        // Unlike the supplier selector, the header text here also includes the invoice number and
        // the original file name. The same predicate text serves both as the HeaderTextHit column
        // and in the WHERE clause.
        var headerTextPredicate = TextSearchExpressions.BuildSubstringPredicate(
            "public.immutable_unaccent(COALESCE(supplier_name, '') || chr(1) || COALESCE(supplier_nif, '') || chr(1) || COALESCE(invoice_number, '') || chr(1) || COALESCE(original_file_name, ''))",
            "TextLike");

        // line_hits keeps one line per document with DISTINCT ON. Each line's rank is the greater
        // of the Portuguese-stemmed rank and the unaccented simple rank, the highest-ranked line
        // wins, and ties go to the lowest line_no. A document qualifies when its header matches or
        // it has such a line. Results sort by best line rank first, then header hits, then newest
        // issue date, so header-only hits (NULL rank) come after every line hit.
        var lexicalSql = $"""
            WITH q AS (
                SELECT websearch_to_tsquery('portuguese', @Text) AS stem_q,
                       websearch_to_tsquery('simple', public.immutable_unaccent(@Text)) AS plain_q
            ),
            line_hits AS (
                SELECT DISTINCT ON (dl.invoice_file_id)
                       dl.invoice_file_id, dl.description,
                       GREATEST(ts_rank_cd(to_tsvector('portuguese', dl.description), q.stem_q),
                                ts_rank_cd(to_tsvector('simple', public.immutable_unaccent(dl.description)), q.plain_q)) AS rank
                FROM document_lines dl
                CROSS JOIN q
                WHERE dl.tenant_id = @TenantId
                  AND dl.description IS NOT NULL
                  AND (to_tsvector('portuguese', dl.description) @@ q.stem_q
                       OR to_tsvector('simple', public.immutable_unaccent(dl.description)) @@ q.plain_q)
                ORDER BY dl.invoice_file_id, rank DESC, dl.line_no
            )
            SELECT d.id AS Id, d.doc_type AS DocType, d.issue_date::timestamp AS IssueDate,
                   d.supplier_name AS SupplierName, d.supplier_nif AS SupplierNif, d.invoice_number AS InvoiceNumber,
                   d.atcud AS Atcud, d.total_amount AS TotalAmount, d.currency AS Currency,
                   ({headerTextPredicate}) AS HeaderTextHit,
                   l.description AS DescriptionExcerpt, l.rank::float8 AS DescriptionRank
            FROM document_files d
            LEFT JOIN line_hits l ON l.invoice_file_id = d.id
            WHERE d.tenant_id = @TenantId
              AND d.status = 'persisted'{selectorFilter}
              AND (({headerTextPredicate}) OR l.invoice_file_id IS NOT NULL)
            ORDER BY l.rank DESC NULLS LAST, HeaderTextHit DESC, d.issue_date DESC NULLS LAST, d.id
            LIMIT @Limit;
            """;

        return (lexicalSql, parameters);
    }

    /// <summary>
    /// The backslash is doubled first; doing it after the other two replacements would double the
    /// backslashes they insert. For example, "5%_x\y" becomes "5\%\_x\\y".
    /// </summary>
    internal static string EscapeLike(string term) =>
        term.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");

    /// <summary>
    /// Counts each tenant's documents created in the half-open window from fromInclusive up to but
    /// not including toExclusive. Rows whose doc_type is 'extrato' in any letter case are left out,
    /// while rows with no doc_type are still counted.
    /// </summary>
    public async Task<IReadOnlyList<(string TenantId, int Documents)>> CountDocumentsByTenantAsync(
        IReadOnlyCollection<string> tenantIds,
        DateTime fromInclusive,
        DateTime toExclusive,
        CancellationToken ct)
    {
        // An empty tenant list returns early instead of querying with an empty array.
        if (tenantIds.Count == 0)
            return [];

        const string sql = """
            SELECT d.tenant_id AS TenantId, COUNT(*)::int AS Documents
            FROM document_files d
            WHERE d.tenant_id = ANY(@TenantIds)
              AND d.created_utc >= @From AND d.created_utc < @To
              AND (d.doc_type IS NULL OR lower(d.doc_type) <> 'extrato')
            GROUP BY d.tenant_id;
            """;

        // Tenants with no qualifying documents get no row from GROUP BY, so the result holds
        // entries only for tenants with a non-zero count.
        var rows = await _uow.Connection.QueryAsync<(string TenantId, int Documents)>(
            new CommandDefinition(sql, new { TenantIds = tenantIds.ToArray(), From = fromInclusive, To = toExclusive }, _uow.Transaction, cancellationToken: ct));
        return rows.ToList();
    }

    /// <summary>
    /// Lists a tenant's documents whose issue date falls in the given calendar month, newest first.
    /// Documents without an issue date never appear here.
    /// </summary>
    public Task<IReadOnlyList<InvoiceFile>> ListMonthlyAsync(string tenantId, string userId, int year, int month, CancellationToken ct)
    {
        // The bounds run from the first of the month up to, but not including, the first of the
        // next month, and AddMonths rolls month 12 into month 1 of the next year. An out-of-range
        // month makes the DateTime constructor throw.
        var from = new DateTime(year, month, 1);
        var to = from.AddMonths(1);
        // The m columns selected below must come from the join text produced here, which is
        // spliced in between FROM and the other joins.
        var invoiceJoin = BuildInvoiceMatchJoinSql("document_files");
        // DriveFileId prefers the drive mirror's value, and PaymentReference prefers
        // invoice_payment_references over the row's own column. DeliveryPdfUrl is non-null only
        // when the delivery PDF status is 'ready'.
        var sql = """
            select
              document_files.id,
              document_files.tenant_id       AS TenantId,
              document_files.user_id         AS UserId,
              COALESCE(dm.drive_file_id, document_files.drive_file_id) AS DriveFileId,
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
            from document_files
            """ + "\n" + invoiceJoin + "\n" + """
            LEFT JOIN document_drive_mirrors dm
              ON dm.tenant_id = document_files.tenant_id
             AND dm.user_id = document_files.user_id
             AND dm.document_file_id = document_files.id
            LEFT JOIN invoice_payment_references ipr
              ON ipr.tenant_id = document_files.tenant_id
             AND ipr.invoice_file_id = document_files.id
            where document_files.tenant_id = @TenantId
              and document_files.issue_date >= @FromDate
              and document_files.issue_date < @ToDate
            order by document_files.issue_date desc;
            """;

        return ListWithIssuesAsync(sql, new { TenantId = tenantId, FromDate = from, ToDate = to }, ct);
    }

    /// <summary>
    /// Both public list methods route to ListCoreAsync, which scopes the results by tenant.
    /// </summary>
    public Task<IReadOnlyList<InvoiceFile>> ListAsync(string tenantId, string userId, CancellationToken ct)
        => ListCoreAsync(tenantId, ct);

    public Task<IReadOnlyList<InvoiceFile>> ListForTenantAsync(string tenantId, CancellationToken ct)
        => ListCoreAsync(tenantId, ct);

    /// <summary>
    /// Lists all of a tenant's documents with the same columns as the monthly view. Sorting falls
    /// back to detected_utc when issue_date is null, so undated documents are interleaved by
    /// detection time instead of grouped at one end.
    /// </summary>
    private Task<IReadOnlyList<InvoiceFile>> ListCoreAsync(string tenantId, CancellationToken ct)
    {
        var invoiceJoin = BuildInvoiceMatchJoinSql("document_files");
        var sql = """
            SELECT
              document_files.id,
              document_files.tenant_id       AS TenantId,
              document_files.user_id         AS UserId,
              COALESCE(dm.drive_file_id, document_files.drive_file_id) AS DriveFileId,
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
            """ + "\n" + invoiceJoin + "\n" + """
            LEFT JOIN document_drive_mirrors dm
              ON dm.tenant_id = document_files.tenant_id
             AND dm.user_id = document_files.user_id
             AND dm.document_file_id = document_files.id
            LEFT JOIN invoice_payment_references ipr
              ON ipr.tenant_id = document_files.tenant_id
             AND ipr.invoice_file_id = document_files.id
            WHERE document_files.tenant_id = @TenantId
            ORDER BY COALESCE(document_files.issue_date, document_files.detected_utc) DESC;
            """;

        return ListWithIssuesAsync(sql, new { TenantId = tenantId }, ct);
    }

    /// <summary>
    /// Both public by-id methods share ListByIdsCoreAsync.
    /// </summary>
    public Task<IReadOnlyList<InvoiceFile>> ListByIdsAsync(
        string tenantId,
        string userId,
        IReadOnlyCollection<Guid> ids,
        CancellationToken ct)
        => ListByIdsCoreAsync(tenantId, ids, ct);

    public Task<IReadOnlyList<InvoiceFile>> ListByIdsForTenantAsync(
        string tenantId,
        IReadOnlyCollection<Guid> ids,
        CancellationToken ct)
        => ListByIdsCoreAsync(tenantId, ids, ct);

    /// <summary>
    /// Loads a lighter set of columns for specific documents. Results are restricted to the tenant,
    /// so ids that belong to another tenant produce no row.
    /// </summary>
    private Task<IReadOnlyList<InvoiceFile>> ListByIdsCoreAsync(
        string tenantId,
        IReadOnlyCollection<Guid> ids,
        CancellationToken ct)
    {
        // Empty GUIDs are dropped and duplicates removed, then at most 100 ids are kept and the
        // rest are ignored; for example, 150 distinct ids are cut to the first 100 in input order.
        var requestedIds = ids
            .Where(static id => id != Guid.Empty)
            .Distinct()
            .Take(100)
            .ToArray();
        // When no ids are left, a completed empty task is returned without running a query.
        if (requestedIds.Length == 0)
            return Task.FromResult<IReadOnlyList<InvoiceFile>>([]);

        // Rows come back newest-created first, not in the order the ids were requested.
        const string sql = """
            SELECT
              document_files.id,
              document_files.tenant_id AS TenantId,
              document_files.user_id AS UserId,
              document_files.source::text AS SourceRaw,
              document_files.original_file_name AS OriginalFileName,
              document_files.current_file_name AS CurrentFileName,
              document_files.status::text AS Status,
              document_files.status_updated_utc AS StatusUpdatedUtc,
              document_files.error_message AS ErrorMessage,
              document_files.doc_type AS DocTypeRaw,
              document_files.invoice_number AS InvoiceNumber,
              document_files.issue_date::timestamp AS IssueDate,
              document_files.payment_due_date::timestamp AS PaymentDueDate,
              document_files.supplier_name AS SupplierName,
              document_files.total_amount AS TotalAmount,
              document_files.currency AS Currency,
              COALESCE(document_files.reprocess_count, 0) AS ReprocessCount,
              document_files.created_utc AS CreatedUtc,
              document_files.updated_utc AS UpdatedUtc
            FROM document_files
            WHERE document_files.tenant_id = @TenantId
              AND document_files.id = ANY(@Ids)
            ORDER BY document_files.created_utc DESC;
            """;

        return ListWithIssuesAsync(sql, new
        {
            TenantId = tenantId,
            Ids = requestedIds,
        }, ct);
    }
}
