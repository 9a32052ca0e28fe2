/*
 * Builds and runs a filtered, sorted, paged listing of one tenant's document_files rows.
 * ListPagedAsync appends SQL predicates to one WHERE string and adds the matching Dapper
 * parameters as it goes. It then sends one batch of two statements: a count over the filtered
 * table, and a page query that left-joins debit totals, matches, drive mirrors and payment
 * references. Both statements reuse the same WHERE text and parameter set, so every filter shapes
 * the total and the page alike. Results are read in statement order, count first, then rows mapped
 * with MapRow.
 */
using System.Text;
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Exports;
using PririVel.Domain.Invoices;

namespace PririVel.Infrastructure.Persistence;

public sealed partial class InvoiceRepository : IInvoiceRepository, IInvoiceManagementRepository
{
    /// <summary>
    /// A document counts as reconciled when it has a matched_invoice_line_id or any active
    /// allocation row for the same tenant and file; the filter below uses this as is or negated.
    /// </summary>
    private const string ActiveAllocationPredicate =
        "(document_files.matched_invoice_line_id IS NOT NULL OR EXISTS (SELECT 1 FROM bank_movement_invoice_allocations a WHERE a.tenant_id = document_files.tenant_id AND a.invoice_file_id = document_files.id AND a.status = 'active'))";

    private const string ActiveEFaturaMatchExists =
        "EXISTS (SELECT 1 FROM efatura_document_matches em WHERE em.tenant_id = document_files.tenant_id AND em.document_file_id = document_files.id AND em.status = 'active')";

    /// <summary>
    /// Null, empty and whitespace-only NIFs are all treated as absent: COALESCE turns null into '',
    /// btrim strips spaces, NULLIF turns '' into NULL, so '  ' ends as NULL and the test is false.
    /// </summary>
    private const string SupplierNifPresent =
        "NULLIF(btrim(COALESCE(document_files.supplier_nif, '')), '') IS NOT NULL";

    /// <summary>
    /// The stored NIF is normalized before comparison: all whitespace is removed, then a leading
    /// two-letter prefix is dropped only if at least one character follows it. For example 'AB 123'
    /// becomes 'AB123' and then '123', while 'AB' alone stays 'AB' because of the lookahead.
    /// </summary>
    private const string NoEFaturaExemptionExists =
        "EXISTS (SELECT 1 FROM efatura_supplier_exemptions ex WHERE ex.tenant_id = document_files.tenant_id AND ex.kind = 'no_efatura' AND ex.status = 'active' AND ex.supplier_nif_normalized = regexp_replace(regexp_replace(document_files.supplier_nif, '[[:space:]]', '', 'g'), '^[A-Za-z][A-Za-z](?=.)', ''))";

    public async Task<InvoiceListPage> ListPagedAsync(InvoiceListFilter filter, CancellationToken ct)
    {
        // Page below 1 becomes 1 and page size is clamped to 1..100, so 0 gives 1 and 500 gives
        // 100. Offset is computed in long. Page 3 with size 25 gives offset 50.
        var page = Math.Max(1, filter.Page);
        var pageSize = Math.Clamp(filter.PageSize, 1, 100);
        var offset = (long)(page - 1) * pageSize;

        // Every query starts with the tenant filter, so each later fragment can simply begin with
        // " AND ".
        var where = new StringBuilder("WHERE document_files.tenant_id = @TenantId");
        var parameters = new DynamicParameters();
        parameters.Add("TenantId", filter.TenantId);

        // When any (year, month) pairs resolve, they replace the Year/Month filters. Each pair is
        // formatted with the year padded to four digits and the month to two (month 3 becomes
        // "03") to equal to_char's 'YYYY-MM' output.
        var periods = ResolvePeriods(filter);
        if (periods.Count > 0)
        {
            where.Append(" AND to_char(document_files.issue_date, 'YYYY-MM') = ANY(@Periods)");
            parameters.Add("Periods", periods.Select(period => $"{period.Item1:D4}-{period.Item2:D2}").ToArray());
        }
        else
        {
            // Year and Month apply independently, so Month alone matches that month in every year;
            // rows without an issue_date are left out.
            if (filter.Year.HasValue)
            {
                where.Append(" AND document_files.issue_date IS NOT NULL AND EXTRACT(year FROM document_files.issue_date) = @Year");
                parameters.Add("Year", filter.Year.Value);
            }

            if (filter.Month.HasValue)
            {
                where.Append(" AND document_files.issue_date IS NOT NULL AND EXTRACT(month FROM document_files.issue_date) = @Month");
                parameters.Add("Month", filter.Month.Value);
            }
        }

        // Only the column side is lowercased; the filter values go in as their ToString() text.
        if (filter.DocTypes is { Count: > 0 })
        {
            where.Append(" AND lower(document_files.doc_type) = ANY(@DocTypes)");
            parameters.Add("DocTypes", filter.DocTypes.Select(x => x.ToString()).ToArray());
        }

        // The explicit NULL check keeps rows with no doc_type, since `<> ALL` on NULL yields NULL
        // and would drop them.
        if (filter.ExcludeDocTypes is { Count: > 0 })
        {
            where.Append(" AND (document_files.doc_type IS NULL OR lower(document_files.doc_type) <> ALL(@ExcludeDocTypes))");
            parameters.Add("ExcludeDocTypes", filter.ExcludeDocTypes.Select(x => x.ToString()).ToArray());
        }

        if (filter.Statuses is { Count: > 0 })
        {
            where.Append(" AND lower(document_files.status::text) = ANY(@Statuses)");
            parameters.Add("Statuses", filter.Statuses.Select(x => x.ToString()).ToArray());
        }

        // No NULL check here, so a row whose status is NULL evaluates to NULL and is left out.
        if (filter.ExcludeStatuses is { Count: > 0 })
        {
            where.Append(" AND lower(document_files.status::text) <> ALL(@ExcludeStatuses)");
            parameters.Add("ExcludeStatuses", filter.ExcludeStatuses.Select(x => x.ToString()).ToArray());
        }

        if (filter.AmountFrom.HasValue)
        {
            where.Append(" AND document_files.total_amount >= @AmountFrom");
            parameters.Add("AmountFrom", filter.AmountFrom.Value);
        }

        if (filter.AmountTo.HasValue)
        {
            where.Append(" AND document_files.total_amount <= @AmountTo");
            parameters.Add("AmountTo", filter.AmountTo.Value);
        }

        if (filter.IssueFrom.HasValue)
        {
            where.Append(" AND document_files.issue_date >= @IssueFrom");
            parameters.Add("IssueFrom", filter.IssueFrom.Value.Date);
        }

        // The inclusive end day becomes an exclusive bound at the next midnight, so issue dates
        // carrying a time on that day still match.
        if (filter.IssueTo.HasValue)
        {
            where.Append(" AND document_files.issue_date < @IssueToExclusive");
            parameters.Add("IssueToExclusive", filter.IssueTo.Value.Date.AddDays(1));
        }

        // The four fields are joined with chr(1) between them so a search term normally cannot
        // match across two fields. The helper receives the expression and the parameter name
        // SearchLike, bound below to the trimmed term wrapped in % for substring matching.
        if (!string.IsNullOrWhiteSpace(filter.Search))
        {
            where.Append($" AND {TextSearchExpressions.BuildSubstringPredicate("public.immutable_unaccent(COALESCE(supplier_name, '') || chr(1) || COALESCE(supplier_nif, '') || chr(1) || COALESCE(invoice_number, '') || chr(1) || COALESCE(original_file_name, ''))", "SearchLike")}");
            parameters.Add("SearchLike", "%" + filter.Search.Trim() + "%");
        }

        // Reconciled uses the allocation predicate; any other value uses its negation.
        if (filter.BankReconciliation is { } bankReconciliation)
        {
            where.Append(bankReconciliation == DocumentBankReconciliationFilter.Reconciled
                ? " AND " + ActiveAllocationPredicate
                : " AND NOT " + ActiveAllocationPredicate);
        }

        // Matched needs an active match. Exempt needs a NIF, no active match and an active
        // no_efatura exemption. Any other value needs a NIF, no match and no exemption. Documents
        // without a NIF therefore only appear under Matched.
        if (filter.EFatura is { } eFatura)
        {
            where.Append(eFatura switch
            {
                DocumentEFaturaFilter.Matched => " AND " + ActiveEFaturaMatchExists,
                DocumentEFaturaFilter.Exempt => " AND " + SupplierNifPresent + " AND NOT " + ActiveEFaturaMatchExists + " AND " + NoEFaturaExemptionExists,
                _ => " AND " + SupplierNifPresent + " AND NOT " + ActiveEFaturaMatchExists + " AND NOT " + NoEFaturaExemptionExists,
            });
        }

        // The export filter applies only when both the filter and the firm tenant id are given,
        // and ExportFirm is bound only in that case. The non-included branch also requires a
        // stored file.
        if (filter.Export is { } export && !string.IsNullOrWhiteSpace(filter.ExportFirmTenantId))
        {
            var included = DocumentExportSql.Included("document_files");
            where.Append(export == DocumentExportFilter.Included
                ? " AND " + included
                : " AND " + DocumentExportSql.HasStoredFile("document_files") + " AND NOT " + included);
            parameters.Add("ExportFirm", filter.ExportFirmTenantId);
        }

        // The supplier key is derived in SQL. If the lowercased NIF keeps any alphanumerics after
        // stripping the rest, the key is 'nif:' plus those, so 'AB-12 3' gives 'nif:ab123'.
        // Otherwise it is 'name:' plus the lowercased name with non-alphanumeric runs turned into
        // single spaces and trimmed, so 'Foo & Bar Ltd.' gives 'name:foo bar ltd'. The caller's
        // key is only trimmed, so it must already be in this form.
        if (!string.IsNullOrWhiteSpace(filter.SupplierKey))
        {
            where.Append(" AND (CASE WHEN NULLIF(regexp_replace(lower(COALESCE(document_files.supplier_nif, '')), '[^[:alnum:]]', '', 'g'), '') IS NOT NULL THEN 'nif:' || regexp_replace(lower(document_files.supplier_nif), '[^[:alnum:]]', '', 'g') ELSE 'name:' || trim(regexp_replace(lower(COALESCE(document_files.supplier_name, '')), '[^[:alnum:]]+', ' ', 'g')) END) = @SupplierKey");
            parameters.Add("SupplierKey", filter.SupplierKey.Trim());
        }

        parameters.Add("Offset", offset);
        parameters.Add("PageSize", pageSize);

        // Column and direction are interpolated into the SQL text, so they pass through the
        // normalizers rather than being bound as parameters.
        var orderColumn = NormalizeOrderColumn(filter.SortBy);
        var orderDirection = NormalizeOrderDirection(filter.SortDirection);
        // NULLS LAST keeps rows with a null sort value at the end in both directions.
        var orderBy = $"ORDER BY {orderColumn} {orderDirection} NULLS LAST";
        var matchJoin = BuildInvoiceMatchJoinSql("document_files");

        // The count runs on document_files alone, without the joins, and shares the WHERE clause
        // with the page query. The debits subquery sums 'debito' lines per invoice file for the
        // tenant.
        var sql = $"""
            SELECT COUNT(*) FROM document_files {where};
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
                debits.total_debits AS TotalDebits,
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
            LEFT JOIN (
                SELECT
                    invoice_file_id,
                    SUM(line_total) AS total_debits
                FROM document_lines
                WHERE tenant_id = @TenantId
                  AND mov_type = 'debito'
                GROUP BY invoice_file_id
            ) AS debits
                ON debits.invoice_file_id = document_files.id
            {matchJoin}
            LEFT JOIN document_drive_mirrors dm
              ON dm.tenant_id = document_files.tenant_id
             AND dm.user_id = document_files.user_id
             AND dm.document_file_id = document_files.id
            LEFT JOIN invoice_payment_references ipr
              ON ipr.tenant_id = document_files.tenant_id
             AND ipr.invoice_file_id = document_files.id
            {where}
            {orderBy}
            OFFSET @Offset
            LIMIT @PageSize;
            """;

        // The command joins the unit of work's current transaction and honours the cancellation
        // token.
        var command = new CommandDefinition(sql, parameters, _uow.Transaction, cancellationToken: ct);
        using var grid = await _uow.Connection.QueryMultipleAsync(command);

        // Reads must follow statement order: the single count first, then the page rows.
        var total = await grid.ReadSingleAsync<int>();
        var rows = (await grid.ReadAsync<InvoiceRow>()).ToList();
        var items = rows.Select(MapRow).ToList();

        return new InvoiceListPage
        {
            Total = total,
            Items = items,
        };
    }
}
