/*
 * Builds and runs the PostgreSQL queries behind a reconciliation overview that joins e-Fatura
 * registry rows, uploaded invoice documents, bank or ledger movements and supplier exemptions into
 * one chain row each. ListChainAsync picks an anchor table from the filter and derives a period
 * clause and a status clause that must agree with that anchor. It then assembles one of three
 * multi-statement scripts from shared constant fragments. Each script returns a page of rows, the
 * number of rows the full filter matches, and completeness counts under the period filter alone;
 * these are read in that order, and MapRow turns raw rows into domain rows. GetChainSummaryAsync
 * reuses the document-anchored joins to produce counts, a rate and an average amount gap, and
 * every statement is restricted to one tenant through @TenantId.
 */
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.EFatura;

namespace PririVel.Infrastructure.Persistence;

public sealed partial class EFaturaReconciliationOverviewRepository : IEFaturaReconciliationOverviewRepository
{
    /// <summary>
    /// Supplies both the connection and the current transaction to every query here, so the reads
    /// run inside whatever transaction the unit of work holds.
    /// </summary>
    private readonly IUnitOfWork _uow;

    public EFaturaReconciliationOverviewRepository(IUnitOfWork uow)
    {
        _uow = uow;
    }

    /// <summary>
    /// Flat Dapper target for one result row. Property names must match the SQL column aliases
    /// exactly. Every field except TenantId is nullable because any leg of the chain may be missing
    /// from the left joins.
    /// </summary>
    private sealed class ChainRowRaw
    {
        public Guid? EFaturaImportRowId { get; set; }

        public string? EFaturaIssuerName { get; set; }

        public string? EFaturaIssuerNif { get; set; }

        public string? EFaturaDocumentNumber { get; set; }

        public string? EFaturaAtcud { get; set; }

        /// <summary>
        /// Holds the registry issue date as 'YYYY-MM-DD' text produced by to_char; MapRow parses it
        /// into a DateOnly.
        /// </summary>
        public string? EFaturaIssueDateRaw { get; set; }

        public decimal? EFaturaTotalAmount { get; set; }

        public Guid? DocumentFileId { get; set; }

        public string? DocumentSupplierName { get; set; }

        public string? DocumentSupplierNif { get; set; }

        public string? DocumentInvoiceNumber { get; set; }

        public string? DocumentAtcud { get; set; }

        public DateTime? DocumentIssueDate { get; set; }

        public DateTime? DocumentPaymentDueDate { get; set; }

        public decimal? DocumentTotalAmount { get; set; }

        /// <summary>
        /// Receives d.status cast to text in SQL, so the database value arrives as a plain string.
        /// </summary>
        public string? DocumentStatus { get; set; }

        public Guid? AllocationId { get; set; }

        public Guid? StatementLineId { get; set; }

        public string? MovementDescription { get; set; }

        public DateTime? MovementDate { get; set; }

        public decimal? MovementAmount { get; set; }

        public decimal? AllocatedAmount { get; set; }

        /// <summary>
        /// Id of an active 'no_efatura' exemption for the document's supplier; MapRow turns its
        /// presence into IsEFaturaExempt.
        /// </summary>
        public Guid? ExemptionId { get; set; }

        public string? ExemptionReason { get; set; }

        /// <summary>
        /// Id of an active 'no_document' exemption for the registry issuer; its presence becomes
        /// IsDocumentUploadExempt.
        /// </summary>
        public Guid? DocumentExemptionId { get; set; }

        public string? DocumentExemptionReason { get; set; }

        /// <summary>
        /// Filled from a COALESCE over the tenant ids of whichever tables joined, so the anchor
        /// table's tenant id is used when other legs are missing.
        /// </summary>
        public string TenantId { get; set; } = string.Empty;
    }

    /// <summary>
    /// The chronological date follows the SQL ordering: movement date, then document issue date,
    /// then registry issue date.
    /// </summary>
    private static EFaturaReconciliationChainRow MapRow(ChainRowRaw r)
    {
        // TryParseExact fails on null or malformed text, which leaves the date null instead of
        // throwing. The format must stay in step with the to_char pattern in the SQL.
        DateOnly? eFaturaIssueDate = DateOnly.TryParseExact(r.EFaturaIssueDateRaw, "yyyy-MM-dd", out var d) ? d : null;
        // When the movement, document and registry dates are all null, ChronologicalDate falls
        // back to DateTime.MinValue, so it is never null. A registry date becomes midnight of its
        // day.
        return new EFaturaReconciliationChainRow
        {
            TenantId = r.TenantId,
            EFaturaImportRowId = r.EFaturaImportRowId,
            EFaturaIssuerName = r.EFaturaIssuerName,
            EFaturaIssuerNif = r.EFaturaIssuerNif,
            EFaturaDocumentNumber = r.EFaturaDocumentNumber,
            EFaturaAtcud = r.EFaturaAtcud,
            EFaturaIssueDate = eFaturaIssueDate,
            EFaturaTotalAmount = r.EFaturaTotalAmount,
            DocumentFileId = r.DocumentFileId,
            DocumentSupplierName = r.DocumentSupplierName,
            DocumentSupplierNif = r.DocumentSupplierNif,
            DocumentInvoiceNumber = r.DocumentInvoiceNumber,
            DocumentAtcud = r.DocumentAtcud,
            DocumentIssueDate = r.DocumentIssueDate,
            DocumentPaymentDueDate = r.DocumentPaymentDueDate,
            DocumentTotalAmount = r.DocumentTotalAmount,
            DocumentStatus = r.DocumentStatus,
            AllocationId = r.AllocationId,
            StatementLineId = r.StatementLineId,
            MovementDescription = r.MovementDescription,
            MovementDate = r.MovementDate,
            MovementAmount = r.MovementAmount,
            AllocatedAmount = r.AllocatedAmount,
            IsEFaturaExempt = r.ExemptionId.HasValue,
            EFaturaExemptionReason = r.ExemptionReason,
            IsDocumentUploadExempt = r.DocumentExemptionId.HasValue,
            DocumentUploadExemptionReason = r.DocumentExemptionReason,
            ChronologicalDate = r.MovementDate
                ?? r.DocumentIssueDate
                ?? eFaturaIssueDate?.ToDateTime(TimeOnly.MinValue)
                ?? DateTime.MinValue
        };
    }

    /// <summary>
    /// Returns one page of chain rows plus totals. The anchor decides which table drives the rows,
    /// so under the e-Fatura anchor, for example, a document with no matched registry row is not
    /// listed.
    /// </summary>
    public async Task<EFaturaReconciliationChainPage> ListChainAsync(EFaturaReconciliationChainFilter filter, CancellationToken ct)
    {
        // Page size is clamped to 1..200: a requested 0 becomes 1, and 500 becomes 200.
        var pageSize = Math.Clamp(filter.PageSize, 1, 200);
        // Pages are 1-based, and page 0 or below is treated as page 1. The long cast keeps the
        // product from overflowing int; page 3 with size 50 gives offset 100.
        var offset = (long)Math.Max(0, filter.Page - 1) * pageSize;
        // This is the column used by the period filter, and it is the anchor's own date: the
        // registry issue date, the document issue date or the ledger occurrence time.
        var chronologicalColumn = filter.Anchor switch
        {
            EFaturaReconciliationChainAnchor.efatura => "r.issue_date",
            EFaturaReconciliationChainAnchor.document => "d.issue_date",
            EFaturaReconciliationChainAnchor.movement => "t.occurred_at_utc",
            _ => throw new ArgumentOutOfRangeException(nameof(filter), filter.Anchor, "Unknown anchor.")
        };

        // For each anchor these are the two legs other than the anchor itself, and an exemption id
        // counts as present in place of a missing leg. Under the e-Fatura anchor a 'no_document'
        // exemption fills both the document and allocation legs. Under the document anchor the
        // allocation leg has no substitute. These expressions must match the ones hard-coded in
        // each Build...Sql call to CompletenessCountsColumns, or the status filter and the counts
        // would classify rows differently.
        var (otherLeg1IdColumn, otherLeg2IdColumn) = filter.Anchor switch
        {
            EFaturaReconciliationChainAnchor.efatura => ("COALESCE(d.id, dex.id)", "COALESCE(a.id, dex.id)"),
            EFaturaReconciliationChainAnchor.document => ("COALESCE(r.id, ex.id)", "a.id"),
            EFaturaReconciliationChainAnchor.movement => ("COALESCE(r.id, ex.id)", "COALESCE(d.id, dex.id)"),
            _ => throw new ArgumentOutOfRangeException(nameof(filter), filter.Anchor, "Unknown anchor.")
        };

        var periodWhere = BuildPeriodWhere(filter, chronologicalColumn);
        var statusWhere = BuildStatusWhere(filter, otherLeg1IdColumn, otherLeg2IdColumn);
        // Page rows and the total use both the period and status clauses. The completeness counts
        // get periodWhere alone, so their breakdown does not shrink to the statuses the user
        // selected.
        var whereFragment = periodWhere + statusWhere;

        var sql = filter.Anchor switch
        {
            EFaturaReconciliationChainAnchor.efatura => BuildEFaturaAnchoredSql(whereFragment, periodWhere),
            EFaturaReconciliationChainAnchor.document => BuildDocumentAnchoredSql(whereFragment, periodWhere),
            EFaturaReconciliationChainAnchor.movement => BuildMovementAnchoredSql(whereFragment, periodWhere),
            _ => throw new ArgumentOutOfRangeException(nameof(filter), filter.Anchor, "Unknown anchor.")
        };

        var p = new DynamicParameters();
        p.Add("TenantId", filter.TenantId);
        p.Add("Offset", offset);
        p.Add("PageSize", pageSize);
        // Periods is bound only when non-empty, which is the same condition under which
        // BuildPeriodWhere emits @Periods. It is passed as an array for the SQL ANY comparison.
        if (filter.Periods is { Count: > 0 }) p.Add("Periods", filter.Periods.ToArray());

        var cmd = new CommandDefinition(sql, p, _uow.Transaction, cancellationToken: ct);
        // The three result sets must be read in script order: page rows, then the count, then the
        // completeness counts.
        await using var multi = await _uow.Connection.QueryMultipleAsync(cmd);
        var rows = (await multi.ReadAsync<ChainRowRaw>()).ToList();
        // ReadSingleAsync expects exactly one row. COUNT(*) and the FILTER aggregates each return
        // a single row even when nothing matches, giving zeros.
        var total = await multi.ReadSingleAsync<int>();
        var counts = await multi.ReadSingleAsync<ChainCompletenessCounts>();

        return new EFaturaReconciliationChainPage
        {
            Items = rows.Select(MapRow).ToList(),
            Total = total,
            CompleteCount = counts.CompleteCount,
            PartialCount = counts.PartialCount,
            IncompleteCount = counts.IncompleteCount
        };
    }

    /// <summary>
    /// Shared select list for the e-Fatura and document anchors, whose aliases must equal the
    /// ChainRowRaw property names. Movement fields come from the bank statement line when the
    /// allocation points to one, otherwise from the allocated document line.
    /// </summary>
    private const string SelectColumns = """
        SELECT
            COALESCE(r.tenant_id, d.tenant_id) AS TenantId,
            r.id AS EFaturaImportRowId,
            r.issuer_name AS EFaturaIssuerName,
            r.issuer_nif AS EFaturaIssuerNif,
            COALESCE(r.document_number_normalized, r.document_number_raw) AS EFaturaDocumentNumber,
            r.atcud AS EFaturaAtcud,
            to_char(r.issue_date, 'YYYY-MM-DD') AS EFaturaIssueDateRaw,
            r.total_amount AS EFaturaTotalAmount,

            d.id AS DocumentFileId,
            d.supplier_name AS DocumentSupplierName,
            d.supplier_nif AS DocumentSupplierNif,
            d.invoice_number AS DocumentInvoiceNumber,
            d.atcud AS DocumentAtcud,
            d.issue_date::timestamp AS DocumentIssueDate,
            d.payment_due_date::timestamp AS DocumentPaymentDueDate,
            d.total_amount AS DocumentTotalAmount,
            d.status::text AS DocumentStatus,

            a.id AS AllocationId,
            a.statement_line_id AS StatementLineId,
            COALESCE(bsl.description, dl.description) AS MovementDescription,
            COALESCE(bsl.mov_date, dl.mov_date)::timestamp AS MovementDate,
            COALESCE(bsl.amount, dl.line_total) AS MovementAmount,
            a.allocated_amount AS AllocatedAmount,

            ex.id AS ExemptionId,
            ex.reason AS ExemptionReason,

            dex.id AS DocumentExemptionId,
            dex.reason AS DocumentExemptionReason
        """;

    /// <summary>
    /// Attaches the document's active allocations and the movement each one points at. The document
    /// line is joined only when the allocation has no statement line, so at most one source feeds
    /// each COALESCE. A document with several active allocations yields one row per allocation, and
    /// COUNT(*) counts those joined rows.
    /// </summary>
    private const string FromDocumentJoinedToMovement = """
        LEFT JOIN bank_movement_invoice_allocations a
            ON a.tenant_id = d.tenant_id AND a.invoice_file_id = d.id AND a.status = 'active'
        LEFT JOIN bank_statement_lines bsl
            ON bsl.tenant_id = a.tenant_id AND bsl.id = a.statement_line_id
        LEFT JOIN document_lines dl
            ON dl.tenant_id = a.tenant_id AND dl.id = a.document_line_id AND a.statement_line_id IS NULL
        """;

    /// <summary>
    /// Attaches an active 'no_efatura' exemption for the document's supplier. The NIF is trimmed
    /// and a leading two-letter prefix is removed before it is compared with the stored normalized
    /// value, so ' AB123 ' becomes '123'. A null NIF never matches.
    /// </summary>
    private const string FromDocumentJoinedToExemption = """
        LEFT JOIN efatura_supplier_exemptions ex
            ON ex.tenant_id = d.tenant_id
           AND ex.status = 'active'
           AND ex.kind = 'no_efatura'
           AND d.supplier_nif IS NOT NULL
           AND ex.supplier_nif_normalized = regexp_replace(trim(d.supplier_nif), '^[A-Za-z]{2}', '')
        """;

    /// <summary>
    /// Applies the same matching rule to a 'no_document' exemption, keyed on the registry issuer's
    /// NIF. When no registry row joined, r.issuer_nif is null and no exemption attaches.
    /// </summary>
    private const string FromEFaturaJoinedToDocumentExemption = """
        LEFT JOIN efatura_supplier_exemptions dex
            ON dex.tenant_id = r.tenant_id
           AND dex.status = 'active'
           AND dex.kind = 'no_document'
           AND r.issuer_nif IS NOT NULL
           AND dex.supplier_nif_normalized = regexp_replace(trim(r.issuer_nif), '^[A-Za-z]{2}', '')
        """;

    /// <summary>
    /// Drives rows from accepted registry rows and reaches the document through an active match.
    /// The count statements leave out the 'no_efatura' exemption join, because no filter for this
    /// anchor reads ex. Rows that tie on date are ordered by registry creation time, then by
    /// allocation creation time.
    /// </summary>
    private static string BuildEFaturaAnchoredSql(string rowsWhere, string periodWhere) => $"""
        {SelectColumns}
        FROM efatura_import_rows r
        LEFT JOIN efatura_document_matches m
            ON m.tenant_id = r.tenant_id AND m.efatura_import_row_id = r.id AND m.status = 'active'
        LEFT JOIN document_files d
            ON d.tenant_id = m.tenant_id AND d.id = m.document_file_id
        {FromDocumentJoinedToMovement}
        {FromDocumentJoinedToExemption}
        {FromEFaturaJoinedToDocumentExemption}
        WHERE r.tenant_id = @TenantId AND r.parse_status = 'accepted'{rowsWhere}
        ORDER BY COALESCE(bsl.mov_date, dl.mov_date, d.issue_date, r.issue_date) DESC NULLS LAST, r.created_utc DESC, a.created_utc DESC NULLS LAST
        OFFSET @Offset LIMIT @PageSize;

        SELECT COUNT(*)
        FROM efatura_import_rows r
        LEFT JOIN efatura_document_matches m
            ON m.tenant_id = r.tenant_id AND m.efatura_import_row_id = r.id AND m.status = 'active'
        LEFT JOIN document_files d
            ON d.tenant_id = m.tenant_id AND d.id = m.document_file_id
        {FromDocumentJoinedToMovement}
        {FromEFaturaJoinedToDocumentExemption}
        WHERE r.tenant_id = @TenantId AND r.parse_status = 'accepted'{rowsWhere};

        {CompletenessCountsColumns("COALESCE(d.id, dex.id)", "COALESCE(a.id, dex.id)")}
        FROM efatura_import_rows r
        LEFT JOIN efatura_document_matches m
            ON m.tenant_id = r.tenant_id AND m.efatura_import_row_id = r.id AND m.status = 'active'
        LEFT JOIN document_files d
            ON d.tenant_id = m.tenant_id AND d.id = m.document_file_id
        {FromDocumentJoinedToMovement}
        {FromEFaturaJoinedToDocumentExemption}
        WHERE r.tenant_id = @TenantId AND r.parse_status = 'accepted'{periodWhere};
        """;

    /// <summary>
    /// Drives rows from document files flagged as invoices and reaches the registry row through an
    /// active match. The count statements omit the 'no_document' exemption join, because this
    /// anchor's legs are the registry row or a 'no_efatura' exemption, plus the allocation alone.
    /// </summary>
    private static string BuildDocumentAnchoredSql(string rowsWhere, string periodWhere) => $"""
        {SelectColumns}
        FROM document_files d
        LEFT JOIN efatura_document_matches m
            ON m.tenant_id = d.tenant_id AND m.document_file_id = d.id AND m.status = 'active'
        LEFT JOIN efatura_import_rows r
            ON r.tenant_id = m.tenant_id AND r.id = m.efatura_import_row_id
        {FromDocumentJoinedToMovement}
        {FromDocumentJoinedToExemption}
        {FromEFaturaJoinedToDocumentExemption}
        WHERE d.tenant_id = @TenantId AND d.is_invoice = true{rowsWhere}
        ORDER BY COALESCE(bsl.mov_date, dl.mov_date, d.issue_date) DESC NULLS LAST, d.created_utc DESC, a.created_utc DESC NULLS LAST
        OFFSET @Offset LIMIT @PageSize;

        SELECT COUNT(*)
        FROM document_files d
        LEFT JOIN efatura_document_matches m
            ON m.tenant_id = d.tenant_id AND m.document_file_id = d.id AND m.status = 'active'
        LEFT JOIN efatura_import_rows r
            ON r.tenant_id = m.tenant_id AND r.id = m.efatura_import_row_id
        {FromDocumentJoinedToMovement}
        {FromDocumentJoinedToExemption}
        WHERE d.tenant_id = @TenantId AND d.is_invoice = true{rowsWhere};

        {CompletenessCountsColumns("COALESCE(r.id, ex.id)", "a.id")}
        FROM document_files d
        LEFT JOIN efatura_document_matches m
            ON m.tenant_id = d.tenant_id AND m.document_file_id = d.id AND m.status = 'active'
        LEFT JOIN efatura_import_rows r
            ON r.tenant_id = m.tenant_id AND r.id = m.efatura_import_row_id
        {FromDocumentJoinedToMovement}
        {FromDocumentJoinedToExemption}
        WHERE d.tenant_id = @TenantId AND d.is_invoice = true{periodWhere};
        """;

    /// <summary>
    /// Splits rows into three disjoint classes that together cover every row. Both legs present is
    /// complete, exactly one present is partial, and neither is incomplete; the &lt;&gt; between
    /// two booleans acts as an exclusive or. For example, leg1 present and leg2 missing gives true
    /// &lt;&gt; false, so the row is partial.
    /// </summary>
    private static string CompletenessCountsColumns(string otherLeg1IdColumn, string otherLeg2IdColumn) => $"""
        SELECT
            COUNT(*) FILTER (WHERE {otherLeg1IdColumn} IS NOT NULL AND {otherLeg2IdColumn} IS NOT NULL) AS CompleteCount,
            COUNT(*) FILTER (WHERE ({otherLeg1IdColumn} IS NOT NULL) <> ({otherLeg2IdColumn} IS NOT NULL)) AS PartialCount,
            COUNT(*) FILTER (WHERE {otherLeg1IdColumn} IS NULL AND {otherLeg2IdColumn} IS NULL) AS IncompleteCount
        """;

    /// <summary>
    /// Builds the optional period clause by formatting the anchor's date as 'YYYY-MM' and matching
    /// it against the Periods array. When periods are given, rows whose date column is null drop
    /// out, because the comparison yields null.
    /// </summary>
    private static string BuildPeriodWhere(EFaturaReconciliationChainFilter filter, string chronologicalColumn)
    {
        var periods = filter.Periods;
        if (periods is null || periods.Count <= 0) return string.Empty;
        return $" AND to_char({chronologicalColumn}, 'YYYY-MM') = ANY(@Periods)";
    }

    /// <summary>
    /// Dapper target for the completeness statement; its property names equal the aliases from
    /// CompletenessCountsColumns.
    /// </summary>
    private sealed class ChainCompletenessCounts
    {
        public int CompleteCount { get; set; }
        public int PartialCount { get; set; }
        public int IncompleteCount { get; set; }
    }

    /// <summary>
    /// Summarises reconciliation from the document side only. It uses the same joins and leg
    /// expressions as the document anchor and applies no status filter.
    /// </summary>
    public async Task<EFaturaReconciliationChainSummary> GetChainSummaryAsync(
        string tenantId, IReadOnlyList<string>? periods, CancellationToken ct)
    {
        // Periods filter on the document issue date, which is the document anchor's chronological
        // column. Null or empty periods apply no filter.
        var periodWhere = periods is { Count: > 0 }
            ? " AND to_char(d.issue_date, 'YYYY-MM') = ANY(@Periods)"
            : string.Empty;

        // The second statement averages the gap between each invoice total and its allocated
        // amount. It covers only documents that have both an active registry match and an active
        // allocation, and each allocation contributes one term: 100 vs 90 and 50 vs 55 average to
        // 7.5. COALESCE gives 0 when nothing qualifies.
        var sql = $"""
            {CompletenessCountsColumns("COALESCE(r.id, ex.id)", "a.id")}
            FROM document_files d
            LEFT JOIN efatura_document_matches m
                ON m.tenant_id = d.tenant_id AND m.document_file_id = d.id AND m.status = 'active'
            LEFT JOIN efatura_import_rows r
                ON r.tenant_id = m.tenant_id AND r.id = m.efatura_import_row_id
            {FromDocumentJoinedToMovement}
            {FromDocumentJoinedToExemption}
            WHERE d.tenant_id = @TenantId AND d.is_invoice = true{periodWhere};

            SELECT COALESCE(AVG(ABS(d.total_amount - a.allocated_amount)), 0) AS AvgAbsoluteDifference
            FROM document_files d
            JOIN efatura_document_matches m
                ON m.tenant_id = d.tenant_id AND m.document_file_id = d.id AND m.status = 'active'
            JOIN efatura_import_rows r
                ON r.tenant_id = m.tenant_id AND r.id = m.efatura_import_row_id
            JOIN bank_movement_invoice_allocations a
                ON a.tenant_id = d.tenant_id AND a.invoice_file_id = d.id AND a.status = 'active'
            WHERE d.tenant_id = @TenantId AND d.is_invoice = true
                AND d.total_amount IS NOT NULL AND a.allocated_amount IS NOT NULL{periodWhere};
            """;

        var p = new DynamicParameters();
        p.Add("TenantId", tenantId);
        if (periods is { Count: > 0 }) p.Add("Periods", periods.ToArray());

        var cmd = new CommandDefinition(sql, p, _uow.Transaction, cancellationToken: ct);
        await using var multi = await _uow.Connection.QueryMultipleAsync(cmd);
        var counts = await multi.ReadSingleAsync<ChainCompletenessCounts>();
        var avgAbsoluteDifference = await multi.ReadSingleAsync<decimal>();

        // Total is summed from the three disjoint counts rather than queried, so it equals the
        // number of joined document rows in the period. The percentage comes from
        // EFaturaReconciliationRatePolicy.
        var total = counts.CompleteCount + counts.PartialCount + counts.IncompleteCount;
        var ratePercent = EFaturaReconciliationRatePolicy.CalculatePercent(
            counts.CompleteCount,
            counts.PartialCount,
            counts.IncompleteCount);

        return new EFaturaReconciliationChainSummary
        {
            Total = total,
            CompleteCount = counts.CompleteCount,
            PartialCount = counts.PartialCount,
            IncompleteCount = counts.IncompleteCount,
            ReconciliationRatePercent = ratePercent,
            AvgAbsoluteDifference = avgAbsoluteDifference
        };
    }

    /// <summary>
    /// Appended right after the tenant condition, and the leading space separates the two. Only
    /// entries classified as the statement movement side are kept: entry_kind is used when set,
    /// otherwise the kind is inferred from the trimmed, lower-cased description, so counter-entries
    /// drop out. A transaction linked to a statement line is dropped when that line is excluded
    /// from analytics or is in one of the listed duplicate states. Nulls read as not excluded and
    /// 'unique', and transactions with no linked line stay.
    /// </summary>
    private const string MovementAnchorExclusionWhere = """
         AND COALESCE(
               e.entry_kind,
               CASE
                   WHEN lower(trim(COALESCE(e.description, ''))) = 'statement movement'
                       THEN 'statement_movement'
                   WHEN lower(trim(COALESCE(e.description, ''))) = 'statement counter-entry'
                       THEN 'statement_counter_entry'
                   ELSE 'other'
               END
             ) = 'statement_movement'
         AND (bsl.id IS NULL OR (
               COALESCE(bsl.excluded_from_analytics, false) = false
           AND COALESCE(bsl.duplicate_status::text, 'unique') NOT IN ('strong_duplicate_skipped', 'confirmed_duplicate', 'inactive_duplicate')
         ))
        """;

    /// <summary>
    /// Finds the statement line behind a transaction sourced from one, either through the line's
    /// back-reference to the transaction or by reading source_id as a uuid. The CASE casts only
    /// text that is 32 hex digits once lower-cased and stripped of hyphens, so a non-uuid source_id
    /// yields null instead of a cast error. ON TRUE keeps the transaction when no line is found.
    /// </summary>
    private const string FromLedgerJoinedToStatementLine = """
        LEFT JOIN LATERAL (
            SELECT l0.* FROM bank_statement_lines l0
            WHERE t.source_type = 'bank_statement_line'
              AND l0.tenant_id = t.tenant_id
              AND (
                   l0.financial_transaction_id = t.id
                OR l0.id = CASE
                       WHEN REPLACE(lower(COALESCE(t.source_id, '')), '-', '') ~ '^[0-9a-f]{32}$'
                       THEN REPLACE(lower(t.source_id), '-', '')::uuid
                   END
              )
        ) bsl ON TRUE
        """;

    /// <summary>
    /// Turns the selected statuses into an OR of predicates that use the same conditions as
    /// CompletenessCountsColumns. A null or empty selection means no status filter.
    /// </summary>
    private static string BuildStatusWhere(EFaturaReconciliationChainFilter filter, string otherLeg1IdColumn, string otherLeg2IdColumn)
    {
        var statuses = filter.Statuses;
        if (statuses is null || statuses.Count <= 0) return string.Empty;

        // Duplicates are collapsed first, so selecting Complete twice yields one predicate. Three
        // distinct values cover every status, which needs no clause.
        var distinct = statuses.Distinct().ToList();
        if (distinct.Count == 3) return string.Empty;

        // Select is lazy, so an unknown status throws only when string.Join enumerates it below.
        var predicates = distinct.Select(status => status switch
        {
            EFaturaReconciliationChainStatus.Complete => $"({otherLeg1IdColumn} IS NOT NULL AND {otherLeg2IdColumn} IS NOT NULL)",
            EFaturaReconciliationChainStatus.Partial => $"(({otherLeg1IdColumn} IS NOT NULL) <> ({otherLeg2IdColumn} IS NOT NULL))",
            EFaturaReconciliationChainStatus.Incomplete => $"({otherLeg1IdColumn} IS NULL AND {otherLeg2IdColumn} IS NULL)",
            _ => throw new ArgumentOutOfRangeException(nameof(filter), status, "Unknown chain status.")
        });
        // The parentheses stop the OR from binding against the preceding AND conditions; Complete
        // plus Partial gives ' AND ((...) OR (...))'.
        return " AND (" + string.Join(" OR ", predicates) + ")";
    }

    /// <summary>
    /// Drives rows from ledger transactions and their entries, then joins the statement line,
    /// allocation, document, match and registry row in that order, so every leg past the movement
    /// hangs off the allocation. The $$ raw string keeps single braces literal, so interpolation
    /// uses double braces. Rows that tie on occurrence time are ordered by transaction creation
    /// time.
    /// </summary>
    private static string BuildMovementAnchoredSql(string rowsWhere, string periodWhere) => $$"""
        SELECT
            COALESCE(r.tenant_id, d.tenant_id, t.tenant_id) AS TenantId,
            r.id AS EFaturaImportRowId,
            r.issuer_name AS EFaturaIssuerName,
            r.issuer_nif AS EFaturaIssuerNif,
            COALESCE(r.document_number_normalized, r.document_number_raw) AS EFaturaDocumentNumber,
            r.atcud AS EFaturaAtcud,
            to_char(r.issue_date, 'YYYY-MM-DD') AS EFaturaIssueDateRaw,
            r.total_amount AS EFaturaTotalAmount,

            d.id AS DocumentFileId,
            d.supplier_name AS DocumentSupplierName,
            d.supplier_nif AS DocumentSupplierNif,
            d.invoice_number AS DocumentInvoiceNumber,
            d.atcud AS DocumentAtcud,
            d.issue_date::timestamp AS DocumentIssueDate,
            d.payment_due_date::timestamp AS DocumentPaymentDueDate,
            d.total_amount AS DocumentTotalAmount,
            d.status::text AS DocumentStatus,

            a.id AS AllocationId,
            -- StatementLineId is bsl.id (the ledger's own linked line), NOT a.statement_line_id (the
            -- allocation's copy of it) — deliberately different from SelectColumns' shared expression
            -- above. Callers (the web reconciliation-overview screen) need this id to identify the row
            -- and call /bank-movements/{id}/candidates|match|... even when there is no allocation yet
            -- (a.statement_line_id is null in that case, but bsl.id is always present once posted).
            bsl.id AS StatementLineId,
            COALESCE(t.description, '') AS MovementDescription,
            t.occurred_at_utc::timestamp AS MovementDate,
            e.amount AS MovementAmount,
            a.allocated_amount AS AllocatedAmount,

            ex.id AS ExemptionId,
            ex.reason AS ExemptionReason,

            dex.id AS DocumentExemptionId,
            dex.reason AS DocumentExemptionReason
        FROM financial_transactions t
        JOIN financial_entries e ON e.financial_transaction_id = t.id
        {{FromLedgerJoinedToStatementLine}}
        LEFT JOIN bank_movement_invoice_allocations a
            ON a.tenant_id = bsl.tenant_id AND a.statement_line_id = bsl.id AND a.status = 'active'
        LEFT JOIN document_files d
            ON d.tenant_id = a.tenant_id AND d.id = a.invoice_file_id
        LEFT JOIN efatura_document_matches m
            ON m.tenant_id = d.tenant_id AND m.document_file_id = d.id AND m.status = 'active'
        LEFT JOIN efatura_import_rows r
            ON r.tenant_id = m.tenant_id AND r.id = m.efatura_import_row_id
        {{FromDocumentJoinedToExemption}}
        {{FromEFaturaJoinedToDocumentExemption}}
        WHERE t.tenant_id = @TenantId{{MovementAnchorExclusionWhere}}{{rowsWhere}}
        ORDER BY t.occurred_at_utc DESC NULLS LAST, t.created_utc DESC
        OFFSET @Offset LIMIT @PageSize;

        SELECT COUNT(*)
        FROM financial_transactions t
        JOIN financial_entries e ON e.financial_transaction_id = t.id
        {{FromLedgerJoinedToStatementLine}}
        LEFT JOIN bank_movement_invoice_allocations a
            ON a.tenant_id = bsl.tenant_id AND a.statement_line_id = bsl.id AND a.status = 'active'
        LEFT JOIN document_files d
            ON d.tenant_id = a.tenant_id AND d.id = a.invoice_file_id
        LEFT JOIN efatura_document_matches m
            ON m.tenant_id = d.tenant_id AND m.document_file_id = d.id AND m.status = 'active'
        LEFT JOIN efatura_import_rows r
            ON r.tenant_id = m.tenant_id AND r.id = m.efatura_import_row_id
        {{FromDocumentJoinedToExemption}}
        {{FromEFaturaJoinedToDocumentExemption}}
        WHERE t.tenant_id = @TenantId{{MovementAnchorExclusionWhere}}{{rowsWhere}};

        {{CompletenessCountsColumns("COALESCE(r.id, ex.id)", "COALESCE(d.id, dex.id)")}}
        FROM financial_transactions t
        JOIN financial_entries e ON e.financial_transaction_id = t.id
        {{FromLedgerJoinedToStatementLine}}
        LEFT JOIN bank_movement_invoice_allocations a
            ON a.tenant_id = bsl.tenant_id AND a.statement_line_id = bsl.id AND a.status = 'active'
        LEFT JOIN document_files d
            ON d.tenant_id = a.tenant_id AND d.id = a.invoice_file_id
        LEFT JOIN efatura_document_matches m
            ON m.tenant_id = d.tenant_id AND m.document_file_id = d.id AND m.status = 'active'
        LEFT JOIN efatura_import_rows r
            ON r.tenant_id = m.tenant_id AND r.id = m.efatura_import_row_id
        {{FromDocumentJoinedToExemption}}
        {{FromEFaturaJoinedToDocumentExemption}}
        WHERE t.tenant_id = @TenantId{{MovementAnchorExclusionWhere}}{{periodWhere}};
        """;
}
