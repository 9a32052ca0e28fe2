/*
 * Reads invoice lines and bank-statement debit movements for one tenant through Dapper, always
 * using the connection and transaction held by the injected unit of work, so every query runs
 * inside whatever transaction the caller has open. One query lists an invoice's lines in line
 * order. Three queries build payment-match candidates from bank statement lines, each joined to
 * its import and to at most one document line that shares its movement key or has the same amount
 * on the same effective date. The effective date is amount_date, falling back to mov_date when it
 * is null.
 */
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Invoices;

namespace PririVel.Infrastructure.Persistence;

/// <summary>
/// Stateless apart from the unit of work, so each method is a single round trip and results depend
/// only on the parameters and the current transaction.
/// </summary>
public sealed class InvoiceLineRepository : IInvoiceLineRepository
{
    /// <summary>
    /// Supplies both Connection and Transaction; this class never opens, commits or disposes them,
    /// so the caller controls their lifetime.
    /// </summary>
    private readonly IUnitOfWork _uow;

    public InvoiceLineRepository(IUnitOfWork uow)
    {
        _uow = uow;
    }

    public async Task<IReadOnlyList<InvoiceLine>> ListByInvoiceAsync(
        string tenantId,
        string userId,
        Guid invoiceFileId,
        CancellationToken ct)
    {
        // Column aliases map the snake_case columns onto InvoiceLine properties by name, so
        // renaming a property without changing its alias leaves that property at its default
        // value.
        const string sql = @"SELECT
    id AS Id,
    invoice_file_id AS InvoiceFileId,
    line_no AS LineNo,
    description AS Description,
    quantity AS Quantity,
    unit_price AS UnitPrice,
    vat_rate AS VatRate,
    line_total AS LineTotal,
    mov_date AS MovDate,
    amount_date AS AmountDate,
    origin AS Origin,
    account_balance AS AccountBalance,
    mov_type AS MovType,
    created_utc AS CreatedUtc,
    tenant_id AS TenantId,
    user_id AS UserId
FROM document_lines
WHERE tenant_id = @TenantId
  AND invoice_file_id = @InvoiceFileId
ORDER BY line_no ASC;";

        // Passing the unit-of-work transaction lets this read see rows written earlier in the same
        // transaction; ct cancels the running command.
        var rows = await _uow.Connection.QueryAsync<InvoiceLine>(
            new CommandDefinition(
                sql,
                new { TenantId = tenantId, UserId = userId, InvoiceFileId = invoiceFileId },
                _uow.Transaction,
                cancellationToken: ct));

        // Materialises the rows into a list to satisfy the read-only list contract; no matching
        // lines gives an empty list, not null.
        return rows.ToList();
    }

    public async Task<IReadOnlyList<PaymentMatchCandidate>> ListPaymentCandidatesAsync(
        string tenantId,
        string userId,
        Guid invoiceId,
        decimal amount,
        DateTime fromDate,
        DateTime toDate,
        CancellationToken ct)
    {
        // The lateral subquery ranks movement-key matches (0) above amount-and-date matches (1),
        // and breaks ties by the newest created_utc. The amount test ignores sign on both sides:
        // for @Amount 100.00, a bank amount of -100.005 gives |100.005 - 100.00| = 0.005 < 0.01
        // and passes. A null status fails the <> 'failed' test and drops the row, and a null
        // mov_type becomes an empty string, so it never equals 'debito'. A line with no active
        // allocation passes with a.id null. A joined active allocation passes only when it belongs
        // to @InvoiceId.
        const string sql = @"SELECT
    bsl.id AS Id,
    legacy.document_line_id AS LegacyDocumentLineId,
    bsi.id AS StatementFileId,
    bsl.line_no AS LineNo,
    bsl.mov_date::timestamp AS MovDate,
    bsl.amount_date::timestamp AS AmountDate,
    COALESCE(bsl.description, '') AS Description,
    bsl.origin AS Origin,
    bsl.mov_type AS MovType,
    NULL::numeric AS Quantity,
    NULL::numeric AS UnitPrice,
    NULL::numeric AS VatRate,
    COALESCE(bsl.amount, 0) AS Amount,
    bsl.account_balance AS AccountBalance,
    bsi.currency AS Currency,
    COALESCE(bsi.original_file_name, bsi.source_id) AS StatementName
FROM bank_statement_lines bsl
JOIN bank_statement_imports bsi
  ON bsi.id = bsl.import_id
 AND bsi.tenant_id = bsl.tenant_id
LEFT JOIN LATERAL (
    SELECT
        l.id AS document_line_id
    FROM document_lines l
    WHERE l.tenant_id = @TenantId
      AND (
            (l.movement_key IS NOT NULL AND bsl.movement_key IS NOT NULL AND l.movement_key = bsl.movement_key)
            OR (
                l.line_total = bsl.amount
                AND COALESCE(l.amount_date, l.mov_date)::date = COALESCE(bsl.amount_date, bsl.mov_date)::date
            )
          )
    ORDER BY
        CASE
            WHEN l.movement_key IS NOT NULL AND bsl.movement_key IS NOT NULL AND l.movement_key = bsl.movement_key
                THEN 0
            ELSE 1
        END,
        l.created_utc DESC
    LIMIT 1
) legacy ON TRUE
LEFT JOIN bank_movement_invoice_allocations a
  ON a.tenant_id = @TenantId
 AND (
       a.document_line_id = legacy.document_line_id
       OR a.statement_line_id = bsl.id
 )
 AND a.status = 'active'
WHERE bsl.tenant_id = @TenantId
  AND bsl.status <> 'failed'
  AND lower(COALESCE(bsl.mov_type, '')) = 'debito'
  AND ABS(ABS(COALESCE(bsl.amount, 0)) - ABS(@Amount)) < 0.01
  AND COALESCE(bsl.amount_date, bsl.mov_date)::date BETWEEN @FromDate AND @ToDate
  AND (a.id IS NULL OR a.invoice_file_id = @InvoiceId)
ORDER BY COALESCE(bsl.amount_date, bsl.mov_date) DESC;";

        // .Date strips the time, and the column is cast to date, so BETWEEN covers both end days
        // in full. For example, a toDate of 18:30 still includes lines dated that same day.
        var rows = await _uow.Connection.QueryAsync<PaymentMatchCandidate>(
            new CommandDefinition(
                sql,
                new
                {
                    TenantId = tenantId,
                    UserId = userId,
                    InvoiceId = invoiceId,
                    Amount = amount,
                    FromDate = fromDate.Date,
                    ToDate = toDate.Date
                },
                _uow.Transaction,
                cancellationToken: ct));

        // An empty result returns an empty list, which callers can treat as "no candidate in the
        // window".
        return rows.ToList();
    }

    public async Task<IReadOnlyList<PaymentMatchCandidate>> ListAllPaymentCandidatesAsync(
        string tenantId,
        string userId,
        Guid invoiceId,
        decimal amount,
        DateTime fromDate,
        DateTime toDate,
        CancellationToken ct)
    {
        // Same projection and legacy lookup as the filtered query, but with no amount tolerance
        // and no allocation join, so it returns every debit line in the date window, including
        // lines already allocated to other invoices.
        const string sql = @"SELECT
    bsl.id AS Id,
    legacy.document_line_id AS LegacyDocumentLineId,
    bsi.id AS StatementFileId,
    bsl.line_no AS LineNo,
    bsl.mov_date::timestamp AS MovDate,
    bsl.amount_date::timestamp AS AmountDate,
    COALESCE(bsl.description, '') AS Description,
    bsl.origin AS Origin,
    bsl.mov_type AS MovType,
    NULL::numeric AS Quantity,
    NULL::numeric AS UnitPrice,
    NULL::numeric AS VatRate,
    COALESCE(bsl.amount, 0) AS Amount,
    bsl.account_balance AS AccountBalance,
    bsi.currency AS Currency,
    COALESCE(bsi.original_file_name, bsi.source_id) AS StatementName
FROM bank_statement_lines bsl
JOIN bank_statement_imports bsi
  ON bsi.id = bsl.import_id
 AND bsi.tenant_id = bsl.tenant_id
LEFT JOIN LATERAL (
    SELECT
        l.id AS document_line_id
    FROM document_lines l
    WHERE l.tenant_id = @TenantId
      AND (
            (l.movement_key IS NOT NULL AND bsl.movement_key IS NOT NULL AND l.movement_key = bsl.movement_key)
            OR (
                l.line_total = bsl.amount
                AND COALESCE(l.amount_date, l.mov_date)::date = COALESCE(bsl.amount_date, bsl.mov_date)::date
            )
          )
    ORDER BY
        CASE
            WHEN l.movement_key IS NOT NULL AND bsl.movement_key IS NOT NULL AND l.movement_key = bsl.movement_key
                THEN 0
            ELSE 1
        END,
        l.created_utc DESC
    LIMIT 1
) legacy ON TRUE
WHERE bsl.tenant_id = @TenantId
  AND bsl.status <> 'failed'
  AND lower(COALESCE(bsl.mov_type, '')) = 'debito'
  AND COALESCE(bsl.amount_date, bsl.mov_date)::date BETWEEN @FromDate AND @ToDate
ORDER BY COALESCE(bsl.amount_date, bsl.mov_date) DESC;";

        // Dates are truncated as in the filtered query, so both queries use the same inclusive day
        // window.
        var rows = await _uow.Connection.QueryAsync<PaymentMatchCandidate>(
            new CommandDefinition(
                sql,
                new
                {
                    TenantId = tenantId,
                    UserId = userId,
                    InvoiceId = invoiceId,
                    Amount = amount,
                    FromDate = fromDate.Date,
                    ToDate = toDate.Date
                },
                _uow.Transaction,
                cancellationToken: ct));

        return rows.ToList();
    }

    public Task<PaymentMatchCandidate?> GetPaymentCandidateAsync(
        string tenantId,
        string userId,
        Guid lineId,
        CancellationToken ct)
    {
        // @LineId may be either a bank statement line id or a document line id resolved through
        // the lateral lookup. Sorting by the CASE first puts a direct bank-line hit ahead of any
        // line reached through its document line, and then puts the most recent effective date
        // first. The debit and status filters still apply, so an id that points to a credit or
        // failed line yields nothing.
        const string sql = @"SELECT
    bsl.id AS Id,
    legacy.document_line_id AS LegacyDocumentLineId,
    bsi.id AS StatementFileId,
    bsl.line_no AS LineNo,
    bsl.mov_date::timestamp AS MovDate,
    bsl.amount_date::timestamp AS AmountDate,
    COALESCE(bsl.description, '') AS Description,
    bsl.origin AS Origin,
    bsl.mov_type AS MovType,
    NULL::numeric AS Quantity,
    NULL::numeric AS UnitPrice,
    NULL::numeric AS VatRate,
    COALESCE(bsl.amount, 0) AS Amount,
    bsl.account_balance AS AccountBalance,
    bsi.currency AS Currency,
    COALESCE(bsi.original_file_name, bsi.source_id) AS StatementName
FROM bank_statement_lines bsl
JOIN bank_statement_imports bsi
  ON bsi.id = bsl.import_id
 AND bsi.tenant_id = bsl.tenant_id
LEFT JOIN LATERAL (
    SELECT
        l.id AS document_line_id
    FROM document_lines l
    WHERE l.tenant_id = @TenantId
      AND (
            (l.movement_key IS NOT NULL AND bsl.movement_key IS NOT NULL AND l.movement_key = bsl.movement_key)
            OR (
                l.line_total = bsl.amount
                AND COALESCE(l.amount_date, l.mov_date)::date = COALESCE(bsl.amount_date, bsl.mov_date)::date
            )
          )
    ORDER BY
        CASE
            WHEN l.movement_key IS NOT NULL AND bsl.movement_key IS NOT NULL AND l.movement_key = bsl.movement_key
                THEN 0
            ELSE 1
        END,
        l.created_utc DESC
    LIMIT 1
) legacy ON TRUE
WHERE bsl.tenant_id = @TenantId
  AND bsl.status <> 'failed'
  AND lower(COALESCE(bsl.mov_type, '')) = 'debito'
  AND (
        bsl.id = @LineId
        OR legacy.document_line_id = @LineId
  )
ORDER BY
    CASE
        WHEN bsl.id = @LineId THEN 0
        ELSE 1
    END,
    COALESCE(bsl.amount_date, bsl.mov_date) DESC;";

        // Returns the Dapper task without awaiting it. Only the first row of the ordering is kept,
        // and a result of null means no debit bank line matched the id.
        return _uow.Connection.QueryFirstOrDefaultAsync<PaymentMatchCandidate>(
            new CommandDefinition(
                sql,
                new { TenantId = tenantId, UserId = userId, LineId = lineId },
                _uow.Transaction,
                cancellationToken: ct));
    }
}
