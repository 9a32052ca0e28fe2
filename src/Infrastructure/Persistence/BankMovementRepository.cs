/*
 * Reads a tenant's bank movements from three stores and returns them as paged lists, period
 * summaries, export rows, single lines and invoice candidates for reconciliation. The three stores
 * are document lines of statement files, imported bank statement lines, and the financial ledger
 * of transactions, entries and accounts. Every query goes through Dapper on the unit of work's
 * connection and transaction. The list methods build a WHERE clause together with its
 * DynamicParameters, map sort choices to fixed SQL fragments, and send the count and the page in
 * one batch. The ledger methods share AppendLedgerFilterClauses and the statement-line lateral
 * join, and the ledger list reorders same-day rows per account by balance continuity after the
 * page is read. Reconciliation state comes from active rows of bank_movement_invoice_allocations.
 */
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Invoices;
using System.Data;
using System.Text;

namespace PririVel.Infrastructure.Persistence;

/// <summary>
/// Every SQL statement in this class is a SELECT or a WITH ending in a SELECT; nothing here writes.
/// </summary>
public sealed class BankMovementRepository : IBankMovementRepository
{
    /// <summary>
    /// Supplies both the connection and the ambient transaction. Every query passes
    /// _uow.Transaction, so reads made inside an open transaction see that transaction's own
    /// uncommitted writes.
    /// </summary>
    private readonly IUnitOfWork _uow;
    /// <summary>
    /// Set to true by the constructor. While it is true, ListPagedAsync and GetPeriodSummaryAsync
    /// hand off to their Isolated counterparts, which read bank_statement_lines and
    /// bank_statement_imports instead of document_lines.
    /// </summary>
    private readonly bool _readIsolatedFlow;

    // The statement line can be resolved by either direction of the dual key
    // (id, or the persisted source_id that reverses to it).
    private const string StatementLineJoinSql = @"LEFT JOIN LATERAL (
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
) l ON TRUE";

    /// <summary>
    /// No query runs here; the connection is first used by whichever method is called first.
    /// </summary>
    public BankMovementRepository(IUnitOfWork uow)
    {
        _uow = uow;
        _readIsolatedFlow = true;
    }

    /// <summary>
    /// Returns one page of statement movements together with the total count of rows that pass the
    /// same filters.
    /// </summary>
    public async Task<BankMovementListPage> ListPagedAsync(BankMovementListFilter filter, CancellationToken ct)
    {
        // Routing happens before any paging math, so the isolated path repeats its own clamping.
        if (_readIsolatedFlow)
            return await ListPagedIsolatedAsync(filter, ct);

        // Page is raised to at least 1 and PageSize is clamped to 1..100. The offset is computed
        // as long so a huge page number cannot overflow int. Example: Page 3 with PageSize 25
        // gives offset 50; PageSize 0 becomes 1 and 500 becomes 100.
        var page = Math.Max(1, filter.Page);
        var pageSize = Math.Clamp(filter.PageSize, 1, 100);
        var offset = (long)(page - 1) * pageSize;

        // Base filter: only lines whose parent file belongs to the tenant and has doc_type
        // 'extrato' in any letter case. Each later clause starts with ' AND ', so the order in
        // which they are appended does not matter.
        var where = new StringBuilder(@"WHERE f.tenant_id = @TenantId
  AND lower(f.doc_type) = 'extrato'");

        // Starts with the values both statements need. Each optional filter below adds its clause
        // text and its parameter together, so a clause never names a parameter that is missing.
        var dp = new DynamicParameters(new
        {
            filter.TenantId,
            filter.UserId,
            Offset = offset,
            PageSize = pageSize
        });

        // A line's effective date is amount_date, falling back to mov_date. Year, Month and the
        // date range all test this same expression.
        if (filter.Year.HasValue)
        {
            where.Append(" AND EXTRACT(YEAR FROM COALESCE(l.amount_date, l.mov_date)) = @Year");
            dp.Add("Year", filter.Year.Value);
        }
        if (filter.Month.HasValue)
        {
            where.Append(" AND EXTRACT(MONTH FROM COALESCE(l.amount_date, l.mov_date)) = @Month");
            dp.Add("Month", filter.Month.Value);
        }
        // DateFrom is cut to midnight, so any time part of the filter value is ignored.
        if (filter.DateFrom.HasValue)
        {
            where.Append(" AND COALESCE(l.amount_date, l.mov_date) >= @DateFrom");
            dp.Add("DateFrom", filter.DateFrom.Value.Date);
        }
        // DateTo is made to cover its whole day by comparing with '<' against the next midnight.
        // Example: a DateTo at 14:30 on day 31 becomes 00:00 of the following day, so a line at
        // 23:59 on day 31 still matches.
        if (filter.DateTo.HasValue)
        {
            where.Append(" AND COALESCE(l.amount_date, l.mov_date) < @DateToExclusive");
            dp.Add("DateToExclusive", filter.DateTo.Value.Date.AddDays(1));
        }
        // The amount bounds compare the signed line_total, so AmountFrom = 0 excludes every
        // negative line_total.
        if (filter.AmountFrom.HasValue)
        {
            where.Append(" AND l.line_total >= @AmountFrom");
            dp.Add("AmountFrom", filter.AmountFrom.Value);
        }
        if (filter.AmountTo.HasValue)
        {
            where.Append(" AND l.line_total <= @AmountTo");
            dp.Add("AmountTo", filter.AmountTo.Value);
        }
        // m.id is available only because the movement match join is placed in both the count and
        // the page statement. A null OnlyMatched adds no clause.
        if (filter.OnlyMatched.HasValue)
        {
            where.Append(filter.OnlyMatched.Value
                ? " AND m.id IS NOT NULL"
                : " AND m.id IS NULL");
        }

        // Sort column and direction come from fixed mappings, so the caller's text is never
        // spliced into the SQL; only one of the preset expressions is.
        var orderBy = NormalizeOrderBy(filter.SortBy);
        var direction = NormalizeDirection(filter.SortDirection);

        // Built once and inserted into both statements, so the count and the page see the same m
        // rows.
        var movementMatchJoin = BuildMovementMatchJoinSql();
        // Two statements run in one batch: the total first, then the page. The page selects typed
        // NULLs for the AI and classification columns so it maps onto the same
        // BankMovementListItem shape as the other list paths. Rows with equal sort values are
        // ordered by line_no.
        var sql = $@"SELECT COUNT(*)
FROM document_lines l
JOIN document_files f ON f.id = l.invoice_file_id
{movementMatchJoin}
{where};

SELECT
    l.id AS Id,
    l.invoice_file_id AS InvoiceFileId,
    true AS SupportsReconciliation,
    l.line_no AS LineNo,
    COALESCE(l.description, '') AS Description,
    l.origin AS Origin,
    l.mov_type AS MovType,
    l.mov_date::timestamp AS MovDate,
    l.amount_date::timestamp AS AmountDate,
    l.line_total AS Amount,
    l.account_balance AS AccountBalance,
    NULL::text AS AiTagsJson,
    NULL::text AS AiCategory,
    NULL::text AS AiNature,
    NULL::numeric AS AiConfidence,
    NULL::text AS ClassificationSource,
    NULL::text AS ClassificationVersion,
    f.original_file_name AS SourceFileName,
    f.file_url AS SourceFileUrl,
    m.id AS MatchId,
    m.invoice_file_id AS MatchedInvoiceFileId,
    mf.invoice_number AS MatchedInvoiceNumber,
    m.amount_difference AS AmountDifference
FROM document_lines l
JOIN document_files f ON f.id = l.invoice_file_id
{movementMatchJoin}
LEFT JOIN document_files mf ON mf.id = m.invoice_file_id
{where}
ORDER BY {orderBy} {direction} NULLS LAST, l.line_no ASC
OFFSET @Offset
LIMIT @PageSize;";

        // QueryMultipleAsync hands back result sets in statement order, so the count has to be
        // read before the items.
        await using var multi = await _uow.Connection.QueryMultipleAsync(
            new CommandDefinition(sql, dp, transaction: _uow.Transaction, cancellationToken: ct));

        // ReadSingleAsync expects exactly one row, which COUNT(*) always yields, 0 included.
        var total = await multi.ReadSingleAsync<int>();
        var items = (await multi.ReadAsync<BankMovementListItem>()).ToList();

        return new BankMovementListPage
        {
            Total = total,
            Items = items
        };
    }

    /// <summary>
    /// Summarises one calendar month of statement-file lines: revenue, expense, their difference,
    /// deductible VAT from matched invoices, and the number of reconciled pairs.
    /// </summary>
    public Task<BankMovementPeriodSummary> GetPeriodSummaryAsync(string tenantId, string userId, int year, int month, CancellationToken ct)
    {
        // The isolated task is returned without awaiting it. This method is not async, so the
        // caller awaits whichever task comes back.
        if (_readIsolatedFlow)
            return GetPeriodSummaryIsolatedAsync(tenantId, userId, year, month, ct);

        // A mov_type of 'credito' counts as revenue and 'debito' as expense, both by absolute
        // value; any other or empty type falls back to the sign. Example: type '' at -30.00 adds
        // 30.00 to expense, type 'credito' at -5.00 still adds 5.00 to revenue, and a NULL amount
        // adds 0. VAT is summed once per distinct matched invoice, while ReconciledItemsCount
        // counts distinct (line, invoice) pairs. One invoice matched to two lines therefore counts
        // twice there but adds its VAT once.
        const string sql = @"WITH period_movements AS (
    SELECT
        l.id,
        l.line_total,
        lower(coalesce(l.mov_type, '')) AS mov_type
    FROM document_lines l
    JOIN document_files f ON f.id = l.invoice_file_id
    WHERE f.tenant_id = @TenantId
      AND lower(coalesce(f.doc_type, '')) = 'extrato'
      AND EXTRACT(YEAR FROM COALESCE(l.amount_date, l.mov_date)) = @Year
      AND EXTRACT(MONTH FROM COALESCE(l.amount_date, l.mov_date)) = @Month
),
movement_totals AS (
    SELECT
        COALESCE(
            SUM(
                CASE
                    WHEN pm.line_total IS NULL THEN 0
                    WHEN pm.mov_type = 'credito' OR (pm.mov_type NOT IN ('credito', 'debito') AND pm.line_total >= 0)
                        THEN ABS(pm.line_total)
                    ELSE 0
                END
            ),
            0
        )::numeric(18,2) AS revenue_abs,
        COALESCE(
            SUM(
                CASE
                    WHEN pm.line_total IS NULL THEN 0
                    WHEN pm.mov_type = 'debito' OR (pm.mov_type NOT IN ('credito', 'debito') AND pm.line_total < 0)
                        THEN ABS(pm.line_total)
                    ELSE 0
                END
            ),
            0
        )::numeric(18,2) AS expense_abs
    FROM period_movements pm
),
reconciled_movements AS (
    SELECT DISTINCT
    a.document_line_id,
    a.invoice_file_id
FROM bank_movement_invoice_allocations a
JOIN period_movements pm ON pm.id = a.document_line_id
WHERE a.tenant_id = @TenantId
  AND a.status = 'active'
),
matched_invoices AS (
    SELECT DISTINCT rm.invoice_file_id
    FROM reconciled_movements rm
)
SELECT
    mt.revenue_abs AS RevenueAbs,
    mt.expense_abs AS ExpenseAbs,
    (mt.revenue_abs - mt.expense_abs)::numeric(18,2) AS Balance,
    COALESCE(
        (
            SELECT SUM(df.vat_amount)::numeric(18,2)
            FROM matched_invoices mi
            JOIN document_files df ON df.id = mi.invoice_file_id
            WHERE df.tenant_id = @TenantId
              AND df.vat_amount IS NOT NULL
              AND df.vat_amount > 0
        ),
        0
    )::numeric(18,2) AS DeductibleVatAbs,
    COALESCE(
        (SELECT COUNT(*)::int FROM reconciled_movements),
        0
    ) AS ReconciledItemsCount
FROM movement_totals mt;";

        var dp = new DynamicParameters(new { TenantId = tenantId, UserId = userId, Year = year, Month = month });
        // QuerySingleAsync fits because the final SELECT reads from movement_totals, an aggregate
        // without GROUP BY, which yields exactly one row even when no line falls in the month.
        return _uow.Connection.QuerySingleAsync<BankMovementPeriodSummary>(
            new CommandDefinition(sql, dp, transaction: _uow.Transaction, cancellationToken: ct));
    }

    /// <summary>
    /// Lists imported bank statement lines rather than statement-file document lines. Every row
    /// comes back with SupportsReconciliation false and all match columns NULL.
    /// </summary>
    private async Task<BankMovementListPage> ListPagedIsolatedAsync(BankMovementListFilter filter, CancellationToken ct)
    {
        var page = Math.Max(1, filter.Page);
        var pageSize = Math.Clamp(filter.PageSize, 1, 100);
        var offset = (long)(page - 1) * pageSize;

        // Rows from this source never carry a MatchId, so a request for matched rows only returns
        // an empty page without touching the database. OnlyMatched false needs no clause, because
        // every row already qualifies.
        if (filter.OnlyMatched.GetValueOrDefault())
        {
            return new BankMovementListPage
            {
                Total = 0,
                Items = new List<BankMovementListItem>()
            };
        }

        // A line counts only when it is not failed, not excluded from analytics and not in one of
        // the three duplicate statuses; a NULL duplicate_status is read as 'unique' and kept. The
        // same three conditions recur in the isolated summary and export queries, so their figures
        // line up with this list.
        var where = new StringBuilder(@"WHERE i.tenant_id = @TenantId
  AND l.status <> 'failed'
  AND COALESCE(l.excluded_from_analytics, false) = false
  AND COALESCE(l.duplicate_status::text, 'unique') NOT IN ('strong_duplicate_skipped', 'confirmed_duplicate', 'inactive_duplicate')");

        var dp = new DynamicParameters(new
        {
            filter.TenantId,
            filter.UserId,
            Offset = offset,
            PageSize = pageSize
        });

        if (filter.Year.HasValue)
        {
            where.Append(" AND EXTRACT(YEAR FROM COALESCE(l.amount_date, l.mov_date)) = @Year");
            dp.Add("Year", filter.Year.Value);
        }
        if (filter.Month.HasValue)
        {
            where.Append(" AND EXTRACT(MONTH FROM COALESCE(l.amount_date, l.mov_date)) = @Month");
            dp.Add("Month", filter.Month.Value);
        }
        if (filter.DateFrom.HasValue)
        {
            where.Append(" AND COALESCE(l.amount_date, l.mov_date) >= @DateFrom");
            dp.Add("DateFrom", filter.DateFrom.Value.Date);
        }
        if (filter.DateTo.HasValue)
        {
            where.Append(" AND COALESCE(l.amount_date, l.mov_date) < @DateToExclusive");
            dp.Add("DateToExclusive", filter.DateTo.Value.Date.AddDays(1));
        }
        // Here the amount bounds use l.amount, the column this table holds in place of line_total.
        if (filter.AmountFrom.HasValue)
        {
            where.Append(" AND l.amount >= @AmountFrom");
            dp.Add("AmountFrom", filter.AmountFrom.Value);
        }
        if (filter.AmountTo.HasValue)
        {
            where.Append(" AND l.amount <= @AmountTo");
            dp.Add("AmountTo", filter.AmountTo.Value);
        }

        // The isolated mapping sends 'amount' to l.amount; the shared direction normaliser still
        // applies.
        var orderBy = NormalizeOrderByIsolated(filter.SortBy);
        var direction = NormalizeDirection(filter.SortDirection);

        // InvoiceFileId is filled with the import id. SourceFileName falls back to the import's
        // source_id when no original file name was stored.
        var sql = $@"SELECT COUNT(*)
FROM bank_statement_lines l
JOIN bank_statement_imports i ON i.id = l.import_id AND i.tenant_id = l.tenant_id
{where};

SELECT
    l.id AS Id,
    i.id AS InvoiceFileId,
    false AS SupportsReconciliation,
    l.line_no AS LineNo,
    COALESCE(l.description, '') AS Description,
    l.origin AS Origin,
    l.mov_type AS MovType,
    l.mov_date::timestamp AS MovDate,
    l.amount_date::timestamp AS AmountDate,
    l.amount AS Amount,
    l.account_balance AS AccountBalance,
    l.ai_tags_json AS AiTagsJson,
    l.ai_category AS AiCategory,
    l.ai_nature AS AiNature,
    l.ai_confidence AS AiConfidence,
    l.classification_source AS ClassificationSource,
    l.classification_version AS ClassificationVersion,
    COALESCE(i.original_file_name, i.source_id) AS SourceFileName,
    NULL::text AS SourceFileUrl,
    NULL::uuid AS MatchId,
    NULL::uuid AS MatchedInvoiceFileId,
    NULL::text AS MatchedInvoiceNumber,
    NULL::numeric AS AmountDifference
FROM bank_statement_lines l
JOIN bank_statement_imports i ON i.id = l.import_id AND i.tenant_id = l.tenant_id
{where}
ORDER BY {orderBy} {direction} NULLS LAST, l.line_no ASC
OFFSET @Offset
LIMIT @PageSize;";

        await using var multi = await _uow.Connection.QueryMultipleAsync(
            new CommandDefinition(sql, dp, transaction: _uow.Transaction, cancellationToken: ct));

        // As in the other batch, the count is read first to keep the result sets in statement
        // order.
        var total = await multi.ReadSingleAsync<int>();
        var items = (await multi.ReadAsync<BankMovementListItem>()).ToList();

        return new BankMovementListPage
        {
            Total = total,
            Items = items
        };
    }

    /// <summary>
    /// Applies the same credit, debit and sign rules as GetPeriodSummaryAsync to l.amount, with the
    /// exclusion conditions of the isolated list. This query reads no allocations, so
    /// DeductibleVatAbs and ReconciledItemsCount come back as constant zeros.
    /// </summary>
    private async Task<BankMovementPeriodSummary> GetPeriodSummaryIsolatedAsync(string tenantId, string userId, int year, int month, CancellationToken ct)
    {
        const string sql = @"WITH period_movements AS (
    SELECT
        l.amount,
        lower(coalesce(l.mov_type, '')) AS mov_type
    FROM bank_statement_lines l
    JOIN bank_statement_imports i ON i.id = l.import_id AND i.tenant_id = l.tenant_id
    WHERE i.tenant_id = @TenantId
      AND EXTRACT(YEAR FROM COALESCE(l.amount_date, l.mov_date)) = @Year
      AND EXTRACT(MONTH FROM COALESCE(l.amount_date, l.mov_date)) = @Month
      AND l.status <> 'failed'
      AND COALESCE(l.excluded_from_analytics, false) = false
      AND COALESCE(l.duplicate_status::text, 'unique') NOT IN ('strong_duplicate_skipped', 'confirmed_duplicate', 'inactive_duplicate')
),
movement_totals AS (
    SELECT
        COALESCE(
            SUM(
                CASE
                    WHEN pm.amount IS NULL THEN 0
                    WHEN pm.mov_type = 'credito' OR (pm.mov_type NOT IN ('credito', 'debito') AND pm.amount >= 0)
                        THEN ABS(pm.amount)
                    ELSE 0
                END
            ),
            0
        )::numeric(18,2) AS revenue_abs,
        COALESCE(
            SUM(
                CASE
                    WHEN pm.amount IS NULL THEN 0
                    WHEN pm.mov_type = 'debito' OR (pm.mov_type NOT IN ('credito', 'debito') AND pm.amount < 0)
                        THEN ABS(pm.amount)
                    ELSE 0
                END
            ),
            0
        )::numeric(18,2) AS expense_abs
    FROM period_movements pm
)
SELECT
    mt.revenue_abs AS RevenueAbs,
    mt.expense_abs AS ExpenseAbs,
    (mt.revenue_abs - mt.expense_abs)::numeric(18,2) AS Balance,
    0::numeric(18,2) AS DeductibleVatAbs,
    0::int AS ReconciledItemsCount
FROM movement_totals mt;";

        var dp = new DynamicParameters(new { TenantId = tenantId, UserId = userId, Year = year, Month = month });
        return await _uow.Connection.QuerySingleAsync<BankMovementPeriodSummary>(
            new CommandDefinition(sql, dp, transaction: _uow.Transaction, cancellationToken: ct));
    }

    /// <summary>
    /// The month export is served by the ledger path with no account filter.
    /// </summary>
    public async Task<IReadOnlyList<BankMovementExportRow>> ListForPeriodExportAsync(string tenantId, string userId, int year, int month, CancellationToken ct)
    {
        return await ListForPeriodExportFromLedgerAsync(tenantId, year, month, null, ct);
    }

    /// <summary>
    /// Returns one month of statement lines in chronological order of effective date: lines without
    /// a date come last and ties go by line_no. The match columns are NULL because this query reads
    /// no allocations.
    /// </summary>
    private async Task<IReadOnlyList<BankMovementExportRow>> ListForPeriodExportIsolatedAsync(string tenantId, string userId, int year, int month, CancellationToken ct)
    {
        const string sql = @"SELECT
    l.mov_date::timestamp AS MovDate,
    l.amount_date::timestamp AS AmountDate,
    COALESCE(l.description, '') AS Description,
    l.amount AS Amount,
    l.account_balance AS AccountBalance,
    NULL::uuid AS MatchedInvoiceFileId,
    NULL::text AS MatchedInvoiceFileUrl
FROM bank_statement_lines l
JOIN bank_statement_imports i ON i.id = l.import_id AND i.tenant_id = l.tenant_id
WHERE i.tenant_id = @TenantId
  AND EXTRACT(YEAR FROM COALESCE(l.amount_date, l.mov_date)) = @Year
  AND EXTRACT(MONTH FROM COALESCE(l.amount_date, l.mov_date)) = @Month
  AND l.status <> 'failed'
  AND COALESCE(l.excluded_from_analytics, false) = false
  AND COALESCE(l.duplicate_status::text, 'unique') NOT IN ('strong_duplicate_skipped', 'confirmed_duplicate', 'inactive_duplicate')
ORDER BY COALESCE(l.amount_date, l.mov_date) ASC NULLS LAST, l.line_no ASC;";

        // QueryAsync yields an empty sequence when nothing matches, so the caller gets an empty
        // list rather than null.
        var dp = new DynamicParameters(new { TenantId = tenantId, UserId = userId, Year = year, Month = month });
        var rows = await _uow.Connection.QueryAsync<BankMovementExportRow>(
            new CommandDefinition(sql, dp, transaction: _uow.Transaction, cancellationToken: ct));

        return rows.ToList();
    }

    /// <summary>
    /// Looks the id up first as a statement-file document line and, only if that finds nothing, as
    /// an imported bank statement line. The first table that finds the id decides the result.
    /// </summary>
    public async Task<InvoiceLine?> GetByIdAsync(string tenantId, string userId, Guid movementLineId, CancellationToken ct)
    {
        const string sql = @"SELECT
    l.id AS Id,
    l.invoice_file_id AS InvoiceFileId,
    l.line_no AS LineNo,
    l.description AS Description,
    l.quantity AS Quantity,
    l.unit_price AS UnitPrice,
    l.vat_rate AS VatRate,
    l.line_total AS LineTotal,
    l.mov_date::timestamp AS MovDate,
    l.amount_date::timestamp AS AmountDate,
    l.origin AS Origin,
    l.account_balance AS AccountBalance,
    l.mov_type AS MovType,
    l.created_utc AS CreatedUtc,
    l.tenant_id AS TenantId,
    l.user_id AS UserId
FROM document_lines l
JOIN document_files f ON f.id = l.invoice_file_id
WHERE l.id = @MovementLineId
  AND f.tenant_id = @TenantId
  AND lower(f.doc_type) = 'extrato';";

        // QuerySingleOrDefaultAsync returns null when no row matches and throws if the id matches
        // more than one row.
        var importedLine = await _uow.Connection.QuerySingleOrDefaultAsync<InvoiceLine>(
            new CommandDefinition(
                sql,
                new { TenantId = tenantId, UserId = userId, MovementLineId = movementLineId },
                transaction: _uow.Transaction,
                cancellationToken: ct));

        // Because of this early return, the second table is never queried for an id the first
        // table already knows.
        if (importedLine is not null)
            return importedLine;

        // The fallback fills the invoice-only fields (InvoiceFileId, Quantity, UnitPrice, VatRate)
        // with NULL, maps amount to LineTotal and takes UserId from the import row, so both tables
        // return the same InvoiceLine shape. Failed lines are not returned.
        const string bankLineSql = @"SELECT
    l.id AS Id,
    NULL::uuid AS InvoiceFileId,
    l.line_no AS LineNo,
    l.description AS Description,
    NULL::numeric AS Quantity,
    NULL::numeric AS UnitPrice,
    NULL::numeric AS VatRate,
    l.amount AS LineTotal,
    l.mov_date::timestamp AS MovDate,
    l.amount_date::timestamp AS AmountDate,
    l.origin AS Origin,
    l.account_balance AS AccountBalance,
    l.mov_type AS MovType,
    l.created_utc AS CreatedUtc,
    l.tenant_id AS TenantId,
    i.user_id AS UserId
FROM bank_statement_lines l
JOIN bank_statement_imports i
  ON i.id = l.import_id
 AND i.tenant_id = l.tenant_id
WHERE l.id = @MovementLineId
  AND l.tenant_id = @TenantId
  AND l.status <> 'failed';";

        return await _uow.Connection.QuerySingleOrDefaultAsync<InvoiceLine>(
            new CommandDefinition(
                bankLineSql,
                new { TenantId = tenantId, UserId = userId, MovementLineId = movementLineId },
                transaction: _uow.Transaction,
                cancellationToken: ct));
    }

    /// <summary>
    /// Same two-step lookup as GetByIdAsync, scoped by tenant alone.
    /// </summary>
    public async Task<InvoiceLine?> GetByIdForTenantAsync(string tenantId, Guid movementLineId, CancellationToken ct)
    {
        const string sql = @"SELECT
    l.id AS Id,
    l.invoice_file_id AS InvoiceFileId,
    l.line_no AS LineNo,
    l.description AS Description,
    l.quantity AS Quantity,
    l.unit_price AS UnitPrice,
    l.vat_rate AS VatRate,
    l.line_total AS LineTotal,
    l.mov_date::timestamp AS MovDate,
    l.amount_date::timestamp AS AmountDate,
    l.origin AS Origin,
    l.account_balance AS AccountBalance,
    l.mov_type AS MovType,
    l.created_utc AS CreatedUtc,
    l.tenant_id AS TenantId,
    l.user_id AS UserId
FROM document_lines l
JOIN document_files f ON f.id = l.invoice_file_id
WHERE l.id = @MovementLineId
  AND f.tenant_id = @TenantId
  AND lower(f.doc_type) = 'extrato';";

        var importedLine = await _uow.Connection.QuerySingleOrDefaultAsync<InvoiceLine>(
            new CommandDefinition(
                sql,
                new { TenantId = tenantId, MovementLineId = movementLineId },
                transaction: _uow.Transaction,
                cancellationToken: ct));

        if (importedLine is not null)
            return importedLine;

        const string bankLineSql = @"SELECT
    l.id AS Id,
    NULL::uuid AS InvoiceFileId,
    l.line_no AS LineNo,
    l.description AS Description,
    NULL::numeric AS Quantity,
    NULL::numeric AS UnitPrice,
    NULL::numeric AS VatRate,
    l.amount AS LineTotal,
    l.mov_date::timestamp AS MovDate,
    l.amount_date::timestamp AS AmountDate,
    l.origin AS Origin,
    l.account_balance AS AccountBalance,
    l.mov_type AS MovType,
    l.created_utc AS CreatedUtc,
    l.tenant_id AS TenantId,
    i.user_id AS UserId
FROM bank_statement_lines l
JOIN bank_statement_imports i
  ON i.id = l.import_id
 AND i.tenant_id = l.tenant_id
WHERE l.id = @MovementLineId
  AND l.tenant_id = @TenantId
  AND l.status <> 'failed';";

        return await _uow.Connection.QuerySingleOrDefaultAsync<InvoiceLine>(
            new CommandDefinition(
                bankLineSql,
                new { TenantId = tenantId, MovementLineId = movementLineId },
                transaction: _uow.Transaction,
                cancellationToken: ct));
    }

    /// <summary>
    /// Finds invoices that could be matched to a bank movement. Candidates are tenant documents
    /// that are not statement files, with a positive total, not failed and not flagged as
    /// non-invoices. The due date, or the issue date when there is none, must lie between fromDate
    /// and toDate inclusive.
    /// </summary>
    public async Task<IReadOnlyList<InvoiceFile>> ListCandidateInvoicesAsync(
        string tenantId,
        string userId,
        DateTime fromDate,
        DateTime toDate,
        Guid? currentMovementLineId,
        CancellationToken ct)
    {
        // The NOT EXISTS drops invoices already held by an active allocation. When
        // currentMovementLineId is set, that movement's own allocations are ignored, so the
        // invoices already linked to it stay in the list; when it is null, any active allocation
        // drops the invoice. The aliases must match the property names of
        // InvoiceRepository.InvoiceRow, which this query reuses for mapping.
        const string sql = @"SELECT
    f.id,
    f.tenant_id       AS TenantId,
    f.user_id         AS UserId,
    f.drive_file_id   AS DriveFileId,
    f.drive_folder_id AS DriveFolderId,
    f.source::text    AS SourceRaw,
    f.file_url        AS FileUrl,
    CASE WHEN f.delivery_pdf_status = 'ready' THEN '/files/' || f.delivery_pdf_path END AS DeliveryPdfUrl,
    f.file_local_path AS FileLocalPath,
    f.original_file_name AS OriginalFileName,
    f.current_file_name  AS CurrentFileName,
    f.drive_created_utc  AS DriveCreatedUtc,
    f.detected_utc       AS DetectedUtc,
    f.status::invoice_file_status AS Status,
    f.status_updated_utc AS StatusUpdatedUtc,
    f.error_message      AS ErrorMessage,
    f.content_sha256     AS ContentSha256,
    f.doc_type           AS DocTypeRaw,
    f.invoice_number     AS InvoiceNumber,
    f.issue_date::timestamp AS IssueDate,
    f.payment_due_date::timestamp AS PaymentDueDate,
    f.atcud              AS Atcud,
    f.supplier_name      AS SupplierName,
    f.supplier_nif       AS SupplierNif,
    f.customer_name      AS CustomerName,
    f.customer_nif       AS CustomerNif,
    f.net_amount         AS NetAmount,
    f.vat_amount         AS VatAmount,
    f.total_amount       AS TotalAmount,
    f.currency           AS Currency,
    COALESCE(f.reprocess_count, 0) AS ReprocessCount,
    f.is_invoice         AS IsInvoice,
    f.confidence         AS Confidence,
    f.matched_invoice_line_id AS MatchedInvoiceLineId,
    f.payment_reference AS PaymentReference,
    f.extracted_json::text AS ExtractedJson,
    f.issues::text         AS IssuesRaw,
    f.created_utc        AS CreatedUtc,
    f.updated_utc        AS UpdatedUtc
FROM document_files f
WHERE f.tenant_id = @TenantId
  AND (f.doc_type IS NULL OR lower(f.doc_type) <> 'extrato')
  AND COALESCE(f.payment_due_date, f.issue_date) IS NOT NULL
  AND COALESCE(f.payment_due_date, f.issue_date) >= @FromDate
  AND COALESCE(f.payment_due_date, f.issue_date) <= @ToDate
  AND f.total_amount IS NOT NULL
  AND f.total_amount > 0
  AND (f.is_invoice IS NULL OR f.is_invoice = true)
  AND f.status::text <> 'failed'
  AND NOT EXISTS (
      SELECT 1
      FROM bank_movement_invoice_allocations a
      WHERE a.tenant_id = f.tenant_id
        AND a.invoice_file_id = f.id
        AND a.status = 'active'
        AND (@CurrentMovementLineId IS NULL OR COALESCE(a.statement_line_id, a.document_line_id) <> @CurrentMovementLineId)
  )
ORDER BY COALESCE(f.payment_due_date, f.issue_date) DESC NULLS LAST;";

        // Both bounds are cut to midnight before binding. Rows come newest due or issue date
        // first.
        var rows = await _uow.Connection.QueryAsync<InvoiceRepository.InvoiceRow>(
            new CommandDefinition(sql,
                new
                {
                    TenantId = tenantId,
                    UserId = userId,
                    FromDate = fromDate.Date,
                    ToDate = toDate.Date,
                    CurrentMovementLineId = currentMovementLineId
                },
                transaction: _uow.Transaction,
                cancellationToken: ct));

        // Rows pass through InvoiceRepository.MapRowForReuse, so a change to that row type or its
        // mapper changes what this method returns.
        return rows.Select(InvoiceRepository.MapRowForReuse).ToList();
    }

    /// <summary>
    /// Same query and mapping as ListCandidateInvoicesAsync, keyed by tenant alone.
    /// </summary>
    public async Task<IReadOnlyList<InvoiceFile>> ListCandidateInvoicesForTenantAsync(
        string tenantId,
        DateTime fromDate,
        DateTime toDate,
        Guid? currentMovementLineId,
        CancellationToken ct)
    {
        const string sql = @"SELECT
    f.id,
    f.tenant_id       AS TenantId,
    f.user_id         AS UserId,
    f.drive_file_id   AS DriveFileId,
    f.drive_folder_id AS DriveFolderId,
    f.source::text    AS SourceRaw,
    f.file_url        AS FileUrl,
    CASE WHEN f.delivery_pdf_status = 'ready' THEN '/files/' || f.delivery_pdf_path END AS DeliveryPdfUrl,
    f.file_local_path AS FileLocalPath,
    f.original_file_name AS OriginalFileName,
    f.current_file_name  AS CurrentFileName,
    f.drive_created_utc  AS DriveCreatedUtc,
    f.detected_utc       AS DetectedUtc,
    f.status::invoice_file_status AS Status,
    f.status_updated_utc AS StatusUpdatedUtc,
    f.error_message      AS ErrorMessage,
    f.content_sha256     AS ContentSha256,
    f.doc_type           AS DocTypeRaw,
    f.invoice_number     AS InvoiceNumber,
    f.issue_date::timestamp AS IssueDate,
    f.payment_due_date::timestamp AS PaymentDueDate,
    f.atcud              AS Atcud,
    f.supplier_name      AS SupplierName,
    f.supplier_nif       AS SupplierNif,
    f.customer_name      AS CustomerName,
    f.customer_nif       AS CustomerNif,
    f.net_amount         AS NetAmount,
    f.vat_amount         AS VatAmount,
    f.total_amount       AS TotalAmount,
    f.currency           AS Currency,
    COALESCE(f.reprocess_count, 0) AS ReprocessCount,
    f.is_invoice         AS IsInvoice,
    f.confidence         AS Confidence,
    f.matched_invoice_line_id AS MatchedInvoiceLineId,
    f.payment_reference AS PaymentReference,
    f.extracted_json::text AS ExtractedJson,
    f.issues::text         AS IssuesRaw,
    f.created_utc        AS CreatedUtc,
    f.updated_utc        AS UpdatedUtc
FROM document_files f
WHERE f.tenant_id = @TenantId
  AND (f.doc_type IS NULL OR lower(f.doc_type) <> 'extrato')
  AND COALESCE(f.payment_due_date, f.issue_date) IS NOT NULL
  AND COALESCE(f.payment_due_date, f.issue_date) >= @FromDate
  AND COALESCE(f.payment_due_date, f.issue_date) <= @ToDate
  AND f.total_amount IS NOT NULL
  AND f.total_amount > 0
  AND (f.is_invoice IS NULL OR f.is_invoice = true)
  AND f.status::text <> 'failed'
  AND NOT EXISTS (
      SELECT 1
      FROM bank_movement_invoice_allocations a
      WHERE a.tenant_id = f.tenant_id
        AND a.invoice_file_id = f.id
        AND a.status = 'active'
        AND (@CurrentMovementLineId IS NULL OR COALESCE(a.statement_line_id, a.document_line_id) <> @CurrentMovementLineId)
  )
ORDER BY COALESCE(f.payment_due_date, f.issue_date) DESC NULLS LAST;";

        var rows = await _uow.Connection.QueryAsync<InvoiceRepository.InvoiceRow>(
            new CommandDefinition(sql,
                new
                {
                    TenantId = tenantId,
                    FromDate = fromDate.Date,
                    ToDate = toDate.Date,
                    CurrentMovementLineId = currentMovementLineId
                },
                transaction: _uow.Transaction,
                cancellationToken: ct));

        return rows.Select(InvoiceRepository.MapRowForReuse).ToList();
    }


    /// <summary>
    /// Maps the caller's sort key, trimmed and compared case-insensitively, to a fixed column.
    /// Null, empty and unknown keys all sort by effective date. Example: ' Amount ' becomes
    /// l.line_total.
    /// </summary>
    private static string NormalizeOrderBy(string sortBy)
    {
        return (sortBy ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "amount" => "l.line_total",
            "balance" => "l.account_balance",
            "origin" => "l.origin",
            _ => "COALESCE(l.amount_date, l.mov_date)"
        };
    }

    /// <summary>
    /// Returns only 'asc' or 'desc' in lowercase; null and any other text give 'desc'. The result
    /// is interpolated into SQL and compared with "desc" by the continuity ordering, so it must
    /// stay limited to these two values.
    /// </summary>
    private static string NormalizeDirection(string sortDirection)
    {
        var normalized = (sortDirection ?? "desc").Trim().ToLowerInvariant();
        return normalized == "asc" || normalized == "desc"
            ? normalized
            : "desc";
    }

    /// <summary>
    /// Same mapping as NormalizeOrderBy, except that 'amount' points at l.amount, the
    /// statement-line column.
    /// </summary>
    private static string NormalizeOrderByIsolated(string sortBy)
    {
        return (sortBy ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "amount" => "l.amount",
            "balance" => "l.account_balance",
            "origin" => "l.origin",
            _ => "COALESCE(l.amount_date, l.mov_date)"
        };
    }


    /// <summary>
    /// Builds the lateral join that attaches at most one active allocation to each document line:
    /// the one with the largest allocated_amount, and the oldest on a tie. amount_difference is the
    /// bank line amount (or else the document line total, or else 0) minus the invoice total (or
    /// else 0). Example: a 120.00 movement against a 100.00 invoice gives 20.00. ON TRUE keeps
    /// lines with no allocation, with every m column NULL. The SQL refers to aliases f and l, so it
    /// can only follow the joins that define them.
    /// </summary>
    private string BuildMovementMatchJoinSql()
    {
        return @"    LEFT JOIN LATERAL (
        SELECT
            a.id,
            a.invoice_file_id,
            (
                COALESCE(
                    bsl.amount,
                    dl.line_total,
                    0
                ) - COALESCE(df2.total_amount, 0)
            )::numeric(18,2) AS amount_difference
        FROM bank_movement_invoice_allocations a
        LEFT JOIN document_lines dl ON dl.id = a.document_line_id
        LEFT JOIN bank_statement_lines bsl ON bsl.id = a.statement_line_id
        LEFT JOIN document_files df2 ON df2.id = a.invoice_file_id
        WHERE a.tenant_id = f.tenant_id
          AND a.document_line_id = l.id
      AND a.status = 'active'
    ORDER BY a.allocated_amount DESC, a.created_utc ASC
    LIMIT 1
) m ON TRUE";
    }

    internal const string UnreconciledOutflowsSql = @"WITH links AS (
    SELECT l.id AS line_id, t.id AS transaction_id, t.occurred_at_utc, t.direction, t.description
    FROM bank_statement_lines l
    JOIN financial_transactions t ON t.tenant_id = l.tenant_id AND t.id = l.financial_transaction_id
    WHERE l.tenant_id = @TenantId
    UNION
    SELECT l.id, t.id, t.occurred_at_utc, t.direction, t.description
    FROM bank_statement_lines l
    JOIN financial_transactions t ON t.tenant_id = l.tenant_id AND t.source_type = 'bank_statement_line' AND t.source_id = replace(lower(l.id::text), '-', '')
    WHERE l.tenant_id = @TenantId
)
SELECT l.id AS Id, k.transaction_id AS FinancialTransactionId, k.occurred_at_utc::timestamp AS MovDate, k.occurred_at_utc::timestamp AS AmountDate,
       k.direction AS Direction, COALESCE(k.description, '') AS Description, e.amount AS Amount, true AS SupportsReconciliation, COALESCE(l.line_no, 0) AS LineNo
FROM links k
JOIN bank_statement_lines l ON l.id = k.line_id AND l.tenant_id = @TenantId
-- every join carries the tenant: the tenant-leading indexes are only usable with it
JOIN financial_entries e ON e.tenant_id = @TenantId AND e.financial_transaction_id = k.transaction_id
WHERE k.direction = 'outflow'
  AND COALESCE(e.entry_kind, CASE
        WHEN lower(trim(COALESCE(e.description, ''))) = 'statement movement' THEN 'statement_movement'
        WHEN lower(trim(COALESCE(e.description, ''))) = 'statement counter-entry' THEN 'statement_counter_entry'
        ELSE 'other' END) = 'statement_movement'
  AND EXISTS (SELECT 1 FROM financial_accounts a WHERE a.id = e.financial_account_id)
  AND COALESCE(l.excluded_from_analytics, false) = false
  AND COALESCE(l.duplicate_status::text, 'unique') NOT IN ('strong_duplicate_skipped', 'confirmed_duplicate', 'inactive_duplicate')
  AND (@Period::text IS NULL OR to_char(k.occurred_at_utc AT TIME ZONE 'UTC', 'YYYY-MM') = @Period)
  AND NOT EXISTS (
      SELECT 1 FROM bank_movement_invoice_allocations alloc
      WHERE alloc.tenant_id = @TenantId AND alloc.statement_line_id = l.id AND alloc.status = 'active')
ORDER BY k.occurred_at_utc DESC, l.id
LIMIT @Limit;";

    private static readonly string MatchingTransactionIdsByTextSearchSql = $@"SELECT id FROM financial_transactions
WHERE tenant_id = @TenantId AND {TextSearchExpressions.BuildSubstringPredicate("public.immutable_unaccent(COALESCE(description, '') || chr(1) || COALESCE(classification_category, ''))", "SearchLike")}
UNION
SELECT ft.id
FROM financial_transactions ft
JOIN bank_statement_lines bsl
    ON bsl.tenant_id = ft.tenant_id
   AND ft.source_type = 'bank_statement_line'
   AND (
        REPLACE(lower(COALESCE(ft.source_id, '')), '-', '') = REPLACE(lower(bsl.id::text), '-', '')
     OR bsl.financial_transaction_id = ft.id
   )
WHERE ft.tenant_id = @TenantId
  AND {TextSearchExpressions.BuildSubstringPredicate("public.immutable_unaccent(COALESCE(ai_tags_json, ''))", "SearchLike")}";

    /// <summary>
    /// Periods from filter.Periods take priority: unparsable entries are dropped, duplicates
    /// removed and the rest sorted by year, then month. Only when none survive are Year and Month
    /// used, and only when both are set; Year alone yields no period. Example: ["2030-4", "x",
    /// "2030-04"] gives the single period (2030, 4).
    /// </summary>
    private static IReadOnlyList<(int Year, int Month)> ResolvePeriods(BankMovementListFilter filter)
    {
        var periods = (filter.Periods ?? new List<string>())
            .Select(TryParsePeriod)
            .Where(x => x.HasValue)
            .Select(x => x!.Value)
            .Distinct()
            .OrderBy(x => x.Year)
            .ThenBy(x => x.Month)
            .ToList();

        if (periods.Count > 0)
            return periods;

        if (filter.Year.HasValue && filter.Month.HasValue)
            return new[] { (filter.Year.Value, filter.Month.Value) };

        return Array.Empty<(int Year, int Month)>();
    }

    /// <summary>
    /// Distinct, non-empty ids from FinancialAccountIds take priority. The single
    /// FinancialAccountId is a fallback and is also ignored when it equals Guid.Empty. An empty
    /// result means no account filter.
    /// </summary>
    private static IReadOnlyList<Guid> ResolveFinancialAccountIds(BankMovementListFilter filter)
    {
        var ids = (filter.FinancialAccountIds ?? new List<Guid>())
            .Where(value => value != Guid.Empty)
            .Distinct()
            .ToList();

        if (ids.Count > 0)
            return ids;

        if (filter.FinancialAccountId.HasValue && filter.FinancialAccountId.Value != Guid.Empty)
            return new[] { filter.FinancialAccountId.Value };

        return Array.Empty<Guid>();
    }

    /// <summary>
    /// Accepts 'year-month' with optional spaces around either part. Empty pieces are dropped by
    /// the split, so '2030--04' also parses, while '2030-04-01' has three parts and is rejected.
    /// Years below 2000 and months outside 1..12 give null; the year has no upper bound.
    /// </summary>
    private static (int Year, int Month)? TryParsePeriod(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        var parts = value.Trim().Split('-', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length != 2)
            return null;

        if (!int.TryParse(parts[0], out var year))
            return null;

        if (!int.TryParse(parts[1], out var month))
            return null;

        if (year < 2000 || month is < 1 or > 12)
            return null;

        return (year, month);
    }

    /// <summary>
    /// Appends the filters shared by the ledger list, summary and export. The clauses use aliases
    /// t, e, a and m, so every caller's query must join financial_transactions as t,
    /// financial_entries as e, financial_accounts as a and a lateral match as m. Year and Month
    /// reach the SQL only through the resolved periods.
    /// </summary>
    private static void AppendLedgerFilterClauses(
        BankMovementListFilter filter,
        StringBuilder where,
        DynamicParameters parameters)
    {
        var financialAccountIds = ResolveFinancialAccountIds(filter);
        if (financialAccountIds.Count > 0)
        {
            where.Append(" AND a.id = ANY(@FinancialAccountIds)");
            parameters.Add("FinancialAccountIds", financialAccountIds.ToArray());
        }

        // Periods are compared as 'YYYY-MM' text of occurred_at_utc read in UTC. The D4/D2 formats
        // below produce exactly that shape: (2030, 4) becomes '2030-04'.
        var periods = ResolvePeriods(filter);
        if (periods.Count > 0)
        {
            where.Append(" AND to_char(t.occurred_at_utc AT TIME ZONE 'UTC', 'YYYY-MM') = ANY(@Periods)");
            parameters.Add("Periods", periods.Select(period => $"{period.Year:D4}-{period.Month:D2}").ToArray());
        }

        // Same midnight truncation and next-day exclusive upper bound as the other list paths,
        // applied here to t.occurred_at_utc.
        if (filter.DateFrom.HasValue)
        {
            where.Append(" AND t.occurred_at_utc >= @DateFrom");
            parameters.Add("DateFrom", filter.DateFrom.Value.Date);
        }
        if (filter.DateTo.HasValue)
        {
            where.Append(" AND t.occurred_at_utc < @DateToExclusive");
            parameters.Add("DateToExclusive", filter.DateTo.Value.Date.AddDays(1));
        }
        // The amount bounds compare the signed entry amount.
        if (filter.AmountFrom.HasValue)
        {
            where.Append(" AND e.amount >= @AmountFrom");
            parameters.Add("AmountFrom", filter.AmountFrom.Value);
        }
        if (filter.AmountTo.HasValue)
        {
            where.Append(" AND e.amount <= @AmountTo");
            parameters.Add("AmountTo", filter.AmountTo.Value);
        }
        if (filter.OnlyMatched.HasValue)
        {
            where.Append(filter.OnlyMatched.Value
                ? " AND m.id IS NOT NULL"
                : " AND m.id IS NULL");
        }
        // Adds a single parameter, SearchLike: the trimmed search wrapped in % on both sides. The
        // subquery is the static search SQL, which expects exactly that parameter name.
        if (!string.IsNullOrWhiteSpace(filter.Search))
        {
            var searchTrimmed = filter.Search.Trim();
            where.Append($" AND t.id IN ({MatchingTransactionIdsByTextSearchSql})");
            parameters.Add("SearchLike", $"%{searchTrimmed}%");
        }
    }

    /// <summary>
    /// Lists ledger transactions whose entry is a statement movement, each joined to its statement
    /// line when one exists. Transactions without a line are kept, while a linked line that is
    /// excluded from analytics or marked as a duplicate removes the row.
    /// </summary>
    public async Task<BankMovementListPage> ListPagedFromLedgerAsync(BankMovementListFilter filter, CancellationToken ct)
    {
        var page = Math.Max(1, filter.Page);
        var pageSize = Math.Clamp(filter.PageSize, 1, 100);
        var offset = (long)(page - 1) * pageSize;

        // entry_kind decides the kind; when it is NULL, the kind is inferred from the trimmed,
        // lowercased description. The l.id IS NULL branch keeps ledger rows that have no linked
        // statement line.
        var where = new StringBuilder(@"WHERE t.tenant_id = @TenantId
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
  AND (l.id IS NULL OR (
        COALESCE(l.excluded_from_analytics, false) = false
    AND COALESCE(l.duplicate_status::text, 'unique') NOT IN ('strong_duplicate_skipped', 'confirmed_duplicate', 'inactive_duplicate')
  ))");

        var dp = new DynamicParameters(new
        {
            filter.TenantId,
            Offset = offset,
            PageSize = pageSize
        });

        // Must run before the SQL is assembled, because it appends to the same where builder and
        // parameter set that the string interpolates.
        AppendLedgerFilterClauses(filter, where, dp);

        var direction = NormalizeDirection(filter.SortDirection);
        // The direction is normalised first because the order-by text embeds it.
        var orderBy = BuildOrderByClauseLedger(filter.SortBy, direction);

        // Aggregates every active allocation of the statement line. id, invoice and invoice number
        // come from the earliest allocation, and amount_difference is the absolute entry amount
        // minus the total allocated. Example: an entry of -150.00 with allocations of 100.00 and
        // 30.00 gives 20.00. With no allocation the aggregate still yields one row, with a NULL id
        // and a difference equal to the absolute amount, which is what lets OnlyMatched test m.id.
        // When l is NULL, no allocation can match.
        const string movementMatchJoin = @"LEFT JOIN LATERAL (
    SELECT
        (array_agg(alloc.id ORDER BY alloc.created_utc ASC))[1] AS id,
        (array_agg(alloc.invoice_file_id ORDER BY alloc.created_utc ASC))[1] AS invoice_file_id,
        (array_agg(df.invoice_number ORDER BY alloc.created_utc ASC))[1] AS invoice_number,
        (ABS(e.amount) - COALESCE(SUM(alloc.allocated_amount), 0))::numeric(18,2) AS amount_difference
    FROM bank_movement_invoice_allocations alloc
    JOIN document_files df ON df.id = alloc.invoice_file_id
    WHERE alloc.tenant_id = t.tenant_id
      AND alloc.statement_line_id = l.id
      AND alloc.status = 'active'
) m ON TRUE";

        // COUNT(DISTINCT t.id) counts each transaction once, even when the joins produce several
        // rows for it. Id is the statement line id when one is linked and the transaction id
        // otherwise; SupportsReconciliation is true only for linked rows. The upload lateral picks
        // the import's most recently completed upload file, then the most recently created.
        var sql = $@"SELECT COUNT(DISTINCT t.id)
FROM financial_transactions t
JOIN financial_entries e ON e.financial_transaction_id = t.id
JOIN financial_accounts a ON a.id = e.financial_account_id
{StatementLineJoinSql}
{movementMatchJoin}
{where};

SELECT
    COALESCE(l.id, t.id)                AS Id,
    t.id                                AS FinancialTransactionId,
    t.occurred_at_utc::timestamp        AS MovDate,
    t.occurred_at_utc::timestamp        AS AmountDate,
    t.direction                         AS Direction,
    t.nature                            AS Nature,
    COALESCE(t.description, '')         AS Description,
    t.classification_category           AS AiCategory,
    t.classification_source             AS ClassificationSource,
    t.classification_version            AS ClassificationVersion,
    t.classification_confidence         AS AiConfidence,
    e.amount                            AS Amount,
    a.id                                AS FinancialAccountId,
    a.name                              AS FinancialAccountName,
    a.account_type                      AS FinancialAccountType,
    -- campos do extrato bruto via join reverso (opcional)
    l.origin                            AS Origin,
    l.mov_type                          AS MovType,
    l.account_balance                   AS AccountBalance,
    l.ai_tags_json                      AS AiTagsJson,
    l.ai_nature                         AS AiNature,
    COALESCE(i.original_file_name, i.source_id) AS SourceFileName,
    u.file_url                          AS SourceFileUrl,
    (l.id IS NOT NULL)                  AS SupportsReconciliation,
    i.id                                AS InvoiceFileId,
    m.id                                AS MatchId,
    m.invoice_file_id                   AS MatchedInvoiceFileId,
    m.invoice_number                    AS MatchedInvoiceNumber,
    m.amount_difference                 AS AmountDifference
FROM financial_transactions t
JOIN financial_entries e ON e.financial_transaction_id = t.id
JOIN financial_accounts a ON a.id = e.financial_account_id
{StatementLineJoinSql}
LEFT JOIN bank_statement_imports i ON i.id = l.import_id
LEFT JOIN LATERAL (
    SELECT upload.file_url
    FROM bank_statement_upload_files upload
    WHERE upload.tenant_id = i.tenant_id
      AND upload.import_id = i.id
    ORDER BY upload.completed_utc DESC NULLS LAST, upload.created_utc DESC NULLS LAST
    LIMIT 1
) u ON TRUE
{movementMatchJoin}
{where}
ORDER BY {orderBy}
OFFSET @Offset
LIMIT @PageSize;";

        await using var multi = await _uow.Connection.QueryMultipleAsync(
            new CommandDefinition(sql, dp, transaction: _uow.Transaction, cancellationToken: ct));

        var total = await multi.ReadSingleAsync<int>();
        var items = (await multi.ReadAsync<BankMovementListItem>()).ToList();
        // Reordering runs after OFFSET/LIMIT, so it only rearranges rows within this page and
        // never moves a row to another page.
        items = ApplyDateContinuityOrdering(items, filter.SortBy, direction);

        return new BankMovementListPage
        {
            Total = total,
            Items = items
        };
    }

    /// <summary>
    /// Builds the summary for any ledger filter: inflow and outflow totals, deductible VAT, the
    /// reconciled movement count, and invoice indicators for the selected periods.
    /// </summary>
    public async Task<BankMovementPeriodSummary> GetSummaryFromLedgerAsync(
        BankMovementListFilter filter,
        CancellationToken ct)
    {
        var where = new StringBuilder(@"WHERE t.tenant_id = @TenantId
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
  AND (l.id IS NULL OR (
        COALESCE(l.excluded_from_analytics, false) = false
    AND COALESCE(l.duplicate_status::text, 'unique') NOT IN ('strong_duplicate_skipped', 'confirmed_duplicate', 'inactive_duplicate')
  ))");

        var dp = new DynamicParameters(new { filter.TenantId, filter.UserId });
        AppendLedgerFilterClauses(filter, where, dp);

        // DocumentPeriods repeats the resolved periods for the document-side figures. With no
        // period it is an empty array, and cardinality(...) > 0 then leaves digitized_invoices
        // empty, so its counts and totals are 0.
        var rangePeriods = ResolvePeriods(filter).Select(p => $"{p.Year:D4}-{p.Month:D2}").ToArray();
        dp.Add("DocumentPeriods", rangePeriods);

        // The summary never selects from m, but the OnlyMatched clause added to where refers to
        // it, so the join has to be present.
        const string movementMatchJoin = @"LEFT JOIN LATERAL (
    SELECT
        (array_agg(alloc.id ORDER BY alloc.created_utc ASC))[1] AS id,
        (array_agg(alloc.invoice_file_id ORDER BY alloc.created_utc ASC))[1] AS invoice_file_id,
        (array_agg(df.invoice_number ORDER BY alloc.created_utc ASC))[1] AS invoice_number,
        (ABS(e.amount) - COALESCE(SUM(alloc.allocated_amount), 0))::numeric(18,2) AS amount_difference
    FROM bank_movement_invoice_allocations alloc
    JOIN document_files df ON df.id = alloc.invoice_file_id
    WHERE alloc.tenant_id = t.tenant_id
      AND alloc.statement_line_id = l.id
      AND alloc.status = 'active'
) m ON TRUE";

        // filtered_movements groups by transaction and line and takes MAX(ABS(amount)), so a
        // transaction with several passing entries counts once, at its largest absolute amount.
        // Only 'inflow' adds to revenue and only 'outflow' to expense; other directions add to
        // neither. {{2}} in the regex is the {2} quantifier, doubled because this is an
        // interpolated string. The exemption test strips a leading two-letter prefix, so
        // 'AB123456789' compares as '123456789'.
        var sql = $@"WITH filtered_movements AS (
    SELECT
        t.id,
        t.direction,
        MAX(ABS(e.amount))::numeric(18,2) AS amount,
        l.id AS statement_line_id
    FROM financial_transactions t
    JOIN financial_entries e ON e.financial_transaction_id = t.id
    JOIN financial_accounts a ON a.id = e.financial_account_id
    {StatementLineJoinSql}
    {movementMatchJoin}
    {where}
    GROUP BY t.id, t.direction, l.id
),
movement_totals AS (
    SELECT
        COALESCE(
            SUM(
                CASE
                    WHEN fm.amount IS NULL THEN 0
                    WHEN fm.direction = 'inflow' THEN fm.amount
                    ELSE 0
                END
            ),
            0
        )::numeric(18,2) AS revenue_abs,
        COALESCE(
            SUM(
                CASE
                    WHEN fm.amount IS NULL THEN 0
                    WHEN fm.direction = 'outflow' THEN fm.amount
                    ELSE 0
                END
            ),
            0
        )::numeric(18,2) AS expense_abs
    FROM filtered_movements fm
),
reconciled_movements AS (
    SELECT DISTINCT
        fm.statement_line_id,
        alloc.invoice_file_id
    FROM filtered_movements fm
    JOIN bank_movement_invoice_allocations alloc
        ON alloc.tenant_id = @TenantId
       AND alloc.statement_line_id = fm.statement_line_id
       AND alloc.status = 'active'
    WHERE fm.statement_line_id IS NOT NULL
),
matched_invoices AS (
    SELECT DISTINCT invoice_file_id
    FROM reconciled_movements
),
active_bank_reconciled_invoices AS (
    SELECT DISTINCT alloc.invoice_file_id
    FROM bank_movement_invoice_allocations alloc
    WHERE alloc.tenant_id = @TenantId
      AND alloc.status = 'active'
),
reconciled_or_partially_reconciled_invoices AS (
    -- Keep this set identical to the document-anchored reconciliation overview's
    -- non-incomplete condition: an invoice has an active bank leg, an e-Fatura leg,
    -- or an approved no-e-Fatura exemption. It must not depend on the bank movement
    -- filter because this KPI's denominator is defined by document issue date.
    SELECT invoice_file_id
    FROM active_bank_reconciled_invoices

    UNION

    SELECT document_match.document_file_id
    FROM efatura_document_matches document_match
    WHERE document_match.tenant_id = @TenantId
      AND document_match.status = 'active'

    UNION

    SELECT df.id
    FROM document_files df
    JOIN efatura_supplier_exemptions exemption
        ON exemption.tenant_id = df.tenant_id
       AND exemption.status = 'active'
       AND exemption.kind = 'no_efatura'
       AND df.supplier_nif IS NOT NULL
       AND exemption.supplier_nif_normalized = regexp_replace(trim(df.supplier_nif), '^[A-Za-z]{{2}}', '')
    WHERE df.tenant_id = @TenantId
),
digitized_invoices AS (
    SELECT df.id, df.total_amount
    FROM document_files df
    WHERE df.tenant_id = @TenantId
      -- Keep this population aligned with the canonical /invoices experience: only
      -- completed fiscal documents, never legacy statement uploads.
      AND df.status::text = 'persisted'
      AND lower(COALESCE(df.doc_type, '')) <> 'extrato'
      -- No period selected -> no digitized-invoice denominator, not ""every document ever
      -- uploaded""; this card is defined as a period-scoped comparison.
      AND cardinality(@DocumentPeriods) > 0
      AND to_char(df.issue_date, 'YYYY-MM') = ANY(@DocumentPeriods)
)
SELECT
    mt.revenue_abs AS RevenueAbs,
    mt.expense_abs AS ExpenseAbs,
    (mt.revenue_abs - mt.expense_abs)::numeric(18,2) AS Balance,
    COALESCE(
        (
            SELECT SUM(df.vat_amount)::numeric(18,2)
            FROM matched_invoices mi
            JOIN document_files df ON df.id = mi.invoice_file_id
            WHERE df.tenant_id = @TenantId
              AND df.vat_amount IS NOT NULL
              AND df.vat_amount > 0
        ),
        0
    )::numeric(18,2) AS DeductibleVatAbs,
    COALESCE(
        (SELECT COUNT(*)::int FROM reconciled_movements),
        0
    ) AS ReconciledItemsCount,
    COALESCE((SELECT COUNT(*)::int FROM digitized_invoices), 0) AS DigitizedInvoicesCount,
    COALESCE(
        (
            SELECT SUM(di.total_amount)::numeric(18,2)
            FROM digitized_invoices di
            WHERE EXISTS (SELECT 1 FROM matched_invoices mi WHERE mi.invoice_file_id = di.id)
        ),
        0
    ) AS ReconciledDigitizedInvoicesTotalAmount,
    COALESCE(
        (
            SELECT COUNT(*)::int
            FROM digitized_invoices di
            WHERE EXISTS (
                SELECT 1
                FROM reconciled_or_partially_reconciled_invoices ri
                WHERE ri.invoice_file_id = di.id
            )
        ),
        0
    ) AS ReconciledInvoicesCount
FROM movement_totals mt;";

        // One row is guaranteed because the final SELECT reads from the aggregate movement_totals.
        // ReconciledDigitizedInvoicesTotalAmount depends on the movement filter through
        // matched_invoices, while ReconciledInvoicesCount does not; both are limited to the
        // digitized invoices of the selected periods.
        return await _uow.Connection.QuerySingleAsync<BankMovementPeriodSummary>(
            new CommandDefinition(sql, dp, transaction: _uow.Transaction, cancellationToken: ct));
    }

    /// <summary>
    /// Summarises a single month through the general summary: Year and Month set together resolve
    /// to one period, and no account, amount, date or search filter applies.
    /// </summary>
    public Task<BankMovementPeriodSummary> GetPeriodSummaryFromLedgerAsync(
        string tenantId,
        int year,
        int month,
        CancellationToken ct)
    {
        return GetSummaryFromLedgerAsync(
            new BankMovementListFilter { TenantId = tenantId, Year = year, Month = month },
            ct);
    }

    /// <summary>
    /// Returns every ledger movement that passes the filter, unpaged, one row per transaction and
    /// entry. The file URLs of all active allocations are deduplicated, sorted and joined with
    /// newlines. The preferred URL uses the delivery PDF path when that PDF is ready and the plain
    /// file URL otherwise. Rows run oldest first, with ties broken by transaction id.
    /// </summary>
    public async Task<IReadOnlyList<BankMovementExportRow>> ListForExportFromLedgerAsync(
        BankMovementListFilter filter,
        CancellationToken ct)
    {
        var where = new StringBuilder(@"WHERE t.tenant_id = @TenantId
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
  AND (l.id IS NULL OR (
        COALESCE(l.excluded_from_analytics, false) = false
    AND COALESCE(l.duplicate_status::text, 'unique') NOT IN ('strong_duplicate_skipped', 'confirmed_duplicate', 'inactive_duplicate')
  ))");

        // The lateral match below is aliased m, so the OnlyMatched clause added by the shared
        // helper resolves against it; with no allocation its id is NULL.
        var dp = new DynamicParameters(new { filter.TenantId });
        AppendLedgerFilterClauses(filter, where, dp);

        var sql = $@"SELECT
    t.occurred_at_utc::timestamp    AS MovDate,
    t.occurred_at_utc::timestamp    AS AmountDate,
    COALESCE(t.description, '')     AS Description,
    e.amount                        AS Amount,
    l.account_balance               AS AccountBalance,
    m.invoice_file_id               AS MatchedInvoiceFileId,
    m.invoice_file_url              AS MatchedInvoiceFileUrl,
    m.invoice_preferred_file_url    AS MatchedInvoicePreferredFileUrl,
    t.direction                     AS Direction,
    t.nature                        AS Nature,
    t.classification_category       AS ClassificationCategory,
    a.name                          AS AccountName,
    a.account_type                  AS AccountType
FROM financial_transactions t
JOIN financial_entries e ON e.financial_transaction_id = t.id
JOIN financial_accounts a ON a.id = e.financial_account_id
{StatementLineJoinSql}
LEFT JOIN LATERAL (
    SELECT
        (array_agg(alloc.id ORDER BY alloc.created_utc ASC))[1] AS id,
        (array_agg(alloc.invoice_file_id ORDER BY alloc.created_utc ASC))[1] AS invoice_file_id,
        string_agg(DISTINCT df.file_url, E'\n' ORDER BY df.file_url) AS invoice_file_url,
        string_agg(DISTINCT CASE WHEN df.delivery_pdf_status = 'ready' THEN '/files/' || df.delivery_pdf_path ELSE df.file_url END, E'\n' ORDER BY CASE WHEN df.delivery_pdf_status = 'ready' THEN '/files/' || df.delivery_pdf_path ELSE df.file_url END) AS invoice_preferred_file_url
    FROM bank_movement_invoice_allocations alloc
    JOIN document_files df ON df.id = alloc.invoice_file_id
    WHERE alloc.tenant_id = t.tenant_id
      AND alloc.statement_line_id = l.id
      AND alloc.status = 'active'
) m ON TRUE
{where}
ORDER BY
    t.occurred_at_utc ASC NULLS LAST,
    t.id ASC,
    m.invoice_file_url ASC NULLS LAST;";

        var rows = await _uow.Connection.QueryAsync<BankMovementExportRow>(
            new CommandDefinition(sql, dp, transaction: _uow.Transaction, cancellationToken: ct));
        // An empty result gives an empty list rather than null.
        return rows.ToList();
    }

    /// <summary>
    /// A null or Guid.Empty financialAccountId exports every account, because the shared resolver
    /// ignores an empty id.
    /// </summary>
    public async Task<IReadOnlyList<BankMovementExportRow>> ListForPeriodExportFromLedgerAsync(
        string tenantId,
        int year,
        int month,
        Guid? financialAccountId,
        CancellationToken ct)
    {
        var filter = new BankMovementListFilter
        {
            TenantId = tenantId,
            Year = year,
            Month = month,
            FinancialAccountId = financialAccountId
        };
        return await ListForExportFromLedgerAsync(filter, ct);
    }

    /// <summary>
    /// Every key ends with t.id ASC, so rows with equal sort values keep a fixed order and OFFSET
    /// paging neither repeats nor skips them. The amount, origin and date sorts use account_balance
    /// descending as a secondary key. direction is interpolated as given, so it must come from
    /// NormalizeDirection.
    /// </summary>
    private static string BuildOrderByClauseLedger(string sortBy, string direction)
    {
        return (sortBy ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "amount" => $"e.amount {direction} NULLS LAST, l.account_balance DESC NULLS LAST, t.occurred_at_utc {direction} NULLS LAST, t.id ASC",
            "origin" => $"l.origin {direction} NULLS LAST, l.account_balance DESC NULLS LAST, t.occurred_at_utc {direction} NULLS LAST, t.id ASC",
            "balance" => $"l.account_balance {direction} NULLS LAST, t.occurred_at_utc {direction} NULLS LAST, t.id ASC",
            _ => "t.occurred_at_utc " + direction + " NULLS LAST, l.account_balance DESC NULLS LAST, t.id ASC"
        };
    }

    /// <summary>
    /// Applies only to the date sort (an empty key or 'date') and to pages of two or more rows; any
    /// other case returns the list untouched. Runs of consecutive rows on the same calendar day are
    /// split by account in first-seen order, and each group is reordered by balance continuity. A
    /// day with a single row passes through unchanged.
    /// </summary>
    private static List<BankMovementListItem> ApplyDateContinuityOrdering(
        List<BankMovementListItem> items,
        string sortBy,
        string direction)
    {
        var normalizedSortBy = (sortBy ?? string.Empty).Trim().ToLowerInvariant();
        if ((normalizedSortBy.Length != 0 && normalizedSortBy != "date") || items.Count < 2)
            return items;

        var reordered = new List<BankMovementListItem>(items.Count);
        var index = 0;

        while (index < items.Count)
        {
            // AmountDate takes precedence over MovDate. A row with neither gets a null day, and
            // consecutive null-day rows form one run because null equals null in this lifted
            // comparison.
            var day = (items[index].AmountDate ?? items[index].MovDate)?.Date;
            var end = index + 1;

            while (end < items.Count && (items[end].AmountDate ?? items[end].MovDate)?.Date == day)
                end++;

            if (end - index < 2)
            {
                reordered.Add(items[index]);
                index = end;
                continue;
            }

            var bucket = items.GetRange(index, end - index);
            var accountKeys = new List<string>();
            var buckets = new Dictionary<string, List<BankMovementListItem>>(StringComparer.Ordinal);

            foreach (var item in bucket)
            {
                // All rows without an account share one key; the "N" format writes the id without
                // hyphens. accountKeys records first-seen order, and the output follows that
                // order.
                var accountKey = item.FinancialAccountId?.ToString("N") ?? "__no_account__";
                if (!buckets.TryGetValue(accountKey, out var accountBucket))
                {
                    accountBucket = new List<BankMovementListItem>();
                    buckets[accountKey] = accountBucket;
                    accountKeys.Add(accountKey);
                }

                accountBucket.Add(item);
            }

            foreach (var accountKey in accountKeys)
            {
                var ordered = OrderBucketByBalanceContinuity(buckets[accountKey], direction);
                reordered.AddRange(ordered);
            }

            index = end;
        }

        return reordered;
    }

    /// <summary>
    /// Rebuilds the order of a same-day, same-account group from balances. Each row's starting
    /// balance is its ending balance minus its amount, and row A precedes row B when A's ending
    /// balance equals B's starting balance within 0.02. The walk yields oldest first, and the
    /// result is reversed for 'desc'.
    /// </summary>
    private static IReadOnlyList<BankMovementListItem> OrderBucketByBalanceContinuity(
        List<BankMovementListItem> bucket,
        string direction)
    {
        // The tolerance is inclusive: 100.00 matches 100.02 but not 100.03.
        static bool Match(decimal left, decimal right) => Math.Abs(left - right) <= 0.02m;

        if (bucket.Count < 2)
            return bucket;

        // If any row lacks a balance or an amount, the whole group keeps its query order.
        foreach (var item in bucket)
        {
            if (item.AccountBalance is null || item.Amount is null)
                return bucket;
        }

        var count = bucket.Count;
        var startingBalances = new decimal[count];
        var endingBalances = new decimal[count];

        for (var index = 0; index < count; index++)
        {
            // Both balances are rounded to cents, midpoints away from zero. Example: a balance of
            // 1000.00 with an amount of -50.00 gives a starting balance of 1050.00.
            endingBalances[index] = decimal.Round(bucket[index].AccountBalance!.Value, 2, MidpointRounding.AwayFromZero);
            startingBalances[index] = decimal.Round(endingBalances[index] - bucket[index].Amount!.Value, 2, MidpointRounding.AwayFromZero);
        }

        var predecessors = new int[count];
        var successors = new List<int>[count];
        for (var index = 0; index < count; index++)
            successors[index] = new List<int>();

        var edgeCount = 0;
        // Every ordered pair is tested, so a group of n rows takes n×n comparisons. A row can gain
        // several successors or predecessors when balances repeat.
        for (var left = 0; left < count; left++)
        {
            for (var right = 0; right < count; right++)
            {
                if (left == right || !Match(endingBalances[left], startingBalances[right]))
                    continue;

                successors[left].Add(right);
                predecessors[right]++;
                edgeCount++;
            }
        }

        // With no edge at all, or, below, when every row has a predecessor as in a pure cycle, the
        // query order is kept.
        if (edgeCount == 0)
            return bucket;

        var starts = Enumerable.Range(0, count)
            .Where(index => predecessors[index] == 0)
            .ToList();

        if (starts.Count == 0)
            return bucket;

        var visited = new bool[count];
        var orderedIndices = new List<int>(count);

        // Each chain starts at a row with no predecessor, taken in index order, and follows the
        // lowest-index unvisited successor until none is left. Trace: X has balance 1000 and
        // amount -50, so it starts at 1050; Y has balance 1050 and amount 200, so it starts at
        // 850. Y's end of 1050 meets X's start, giving the edge Y→X, starts = [Y] and the order Y,
        // X; 'desc' gives X, Y.
        foreach (var start in starts)
        {
            if (visited[start])
                continue;

            var current = start;
            while (true)
            {
                if (visited[current])
                    break;

                visited[current] = true;
                orderedIndices.Add(current);

                // -1 signals that no unvisited successor remains, which ends the chain.
                var next = successors[current]
                    .Where(candidate => !visited[candidate])
                    .OrderBy(candidate => candidate)
                    .DefaultIfEmpty(-1)
                    .First();

                if (next < 0)
                    break;

                current = next;
            }
        }

        // Rows no chain reached, such as rows that only sit inside a cycle, are appended in their
        // original order.
        for (var index = 0; index < count; index++)
        {
            if (!visited[index])
                orderedIndices.Add(index);
        }

        if (direction == "desc")
            orderedIndices.Reverse();

        return orderedIndices.Select(index => bucket[index]).ToList();
    }

    /// <summary>
    /// Returns outflow movements that still lack an active allocation, optionally limited to one
    /// month.
    /// </summary>
    public async Task<IReadOnlyList<BankMovementListItem>> ListUnreconciledOutflowsFromLedgerAsync(
        string tenantId,
        int? year,
        int? month,
        int limit,
        CancellationToken ct)
    {
        // A blank tenant fails with ArgumentException before any query runs.
        if (string.IsNullOrWhiteSpace(tenantId))
            throw new ArgumentException("A tenant is required.", nameof(tenantId));

        // A period is sent only when both year and month are given; otherwise @Period is NULL and
        // the SQL skips the month test. Example: year 2030 and month 4 give '2030-04'.
        var period = year is not null && month is not null
            ? $"{year:D4}-{month:D2}"
            : null;

        var sql = UnreconciledOutflowsSql;

        // The limit is clamped to 1..500, so 0 becomes 1 and 1000 becomes 500.
        var rows = await _uow.Connection.QueryAsync<BankMovementListItem>(
            new CommandDefinition(
                sql,
                new { TenantId = tenantId, Period = period, Limit = Math.Clamp(limit, 1, 500) },
                transaction: _uow.Transaction,
                cancellationToken: ct));

        return rows.ToList();
    }
}
