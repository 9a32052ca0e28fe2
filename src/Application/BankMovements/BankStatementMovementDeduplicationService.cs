/*
 * Finds stored bank statement lines that could be the same movement as an incoming line, and
 * passes them to the deduplication policy for a verdict. EvaluateAsync loads the candidates with
 * Dapper on the unit of work's connection and transaction. It then hands the request and the
 * candidates to BankStatementMovementDeduplicationPolicy.Evaluate and returns that result
 * unchanged. The query narrows by tenant, by a two-day window around the effective date, by
 * account key, by amount rounded to cents and by movement type. Map turns each raw row into a
 * domain candidate.
 */
using Dapper;
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.BankMovements;

namespace PririVel.Application.BankMovements;

public sealed class BankStatementMovementDeduplicationService : IBankStatementMovementDeduplicationService
{
    private readonly IUnitOfWork _uow;

    public BankStatementMovementDeduplicationService(IUnitOfWork uow)
    {
        _uow = uow;
    }

    public async Task<BankStatementMovementDeduplicationResult> EvaluateAsync(
        BankStatementMovementDeduplicationRequest request,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);

        // The policy only sees what this query returns. When the line has no usable date or signed
        // amount, it gets an empty list.
        var candidates = await LoadCandidatesAsync(request, ct);
        var evaluation = BankStatementMovementDeduplicationPolicy.Evaluate(request, candidates);

        if (evaluation.DuplicateStatus is BankStatementDuplicateStatus.SuspectedDuplicate)
        {
            return evaluation;
        }

        if (evaluation.CanPostToLedger)
        {
            return evaluation;
        }

        return evaluation;
    }

    private async Task<IReadOnlyList<BankStatementMovementDuplicateCandidate>> LoadCandidatesAsync(
        BankStatementMovementDeduplicationRequest request,
        CancellationToken ct)
    {
        var line = request.Line;
        // AmountDate wins over MovDate, and the time of day is dropped. When both are null, no
        // query runs and no candidates come back.
        var movementDate = (line.AmountDate ?? line.MovDate)?.Date;
        if (!movementDate.HasValue)
            return Array.Empty<BankStatementMovementDuplicateCandidate>();

        // The amount is signed by the normalized movement type before matching. If the policy
        // yields null for that pair, nothing can be compared and the list is empty.
        var normalizedSignedAmount = BankStatementMovementDeduplicationPolicy.NormalizeAmountSign(normalizedMovType: BankStatementMovementDeduplicationPolicy.NormalizeMovType(line.MovType), amount: line.Amount);
        if (!normalizedSignedAmount.HasValue)
            return Array.Empty<BankStatementMovementDuplicateCandidate>();

        // If the request has no account reference, the line origin is used as the account key,
        // which mirrors COALESCE(i.account_external_ref_hint, l.origin) in the SQL; the key is
        // trimmed and lower-cased as the SQL compares it (the policy's token form drops the ':' of
        // a "bank:..." ref, which the SQL keeps).
        var accountKey = new[] { request.FinancialAccountExternalRef, request.AccountExternalRefHint, line.Origin }
            .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim().ToLowerInvariant();

        // The window is inclusive on both ends because the SQL uses BETWEEN on dates. For example,
        // a movement on day 10 matches stored lines dated day 8 through day 12.
        var fromDate = movementDate.Value.Date.AddDays(-2);
        var toDate = movementDate.Value.Date.AddDays(2);

        // The query excludes failed lines and the line being evaluated. It orders non-excluded
        // lines first, then oldest first, so the earliest active line leads the list.
        // FinancialAccountId is always NULL here, and both external-ref columns come from the
        // import's account hint. An empty normalized movement type matches any stored type.
        var sql = @"SELECT
    l.id AS LineId,
    l.import_id AS ImportId,
    l.tenant_id AS TenantId,
    l.financial_transaction_id AS FinancialTransactionId,
    NULL::uuid AS FinancialAccountId,
    i.account_external_ref_hint AS FinancialAccountExternalRef,
    i.account_external_ref_hint AS AccountExternalRefHint,
    i.status::text AS SourceImportStatus,
    l.mov_type AS MovType,
    l.mov_date::timestamp AS MovDate,
    l.amount_date::timestamp AS AmountDate,
    l.amount AS Amount,
    l.account_balance AS AccountBalance,
    i.currency AS Currency,
    l.description AS Description,
    l.origin AS Origin,
    l.raw_json AS RawJson,
    l.movement_key AS MovementKey,
    l.strong_movement_key AS StrongMovementKey,
    l.fallback_movement_key AS FallbackMovementKey,
    l.weak_similarity_key AS WeakSimilarityKey,
    COALESCE(l.duplicate_status, 'Unique') AS DuplicateStatusRaw,
    COALESCE(l.excluded_from_analytics, false) AS ExcludedFromAnalytics,
    l.excluded_reason AS ExcludedReason,
    l.excluded_utc AS ExcludedUtc,
    l.excluded_by_user_id AS ExcludedByUserId,
    EXISTS (
        SELECT 1
        FROM bank_movement_invoice_allocations a
        WHERE a.tenant_id = l.tenant_id
          AND a.statement_line_id = l.id
          AND a.status = 'active'
    ) AS HasActiveAllocation,
    (l.financial_transaction_id IS NOT NULL) AS IsReconciled,
    l.created_utc AS CreatedUtc
FROM bank_statement_lines l
JOIN bank_statement_imports i
  ON i.id = l.import_id
 AND i.tenant_id = l.tenant_id
WHERE l.tenant_id = @TenantId
  AND l.status <> 'failed'
  AND COALESCE(l.amount_date, l.mov_date)::date BETWEEN @FromDate::date AND @ToDate::date
  AND (@CurrentLineId IS NULL OR l.id <> @CurrentLineId)
  AND (@AccountKey IS NULL OR lower(trim(COALESCE(i.account_external_ref_hint, l.origin, ''))) = @AccountKey)
  AND l.amount IS NOT NULL
  AND round(l.amount::numeric, 2) = @Amount
  AND (
        @MovType = ''
     OR lower(coalesce(l.mov_type, '')) = @MovType
  )
ORDER BY
    COALESCE(l.excluded_from_analytics, false) ASC,
    l.created_utc ASC,
    l.id ASC;";

        // The query runs on the unit of work's current transaction, if any, so it can also see
        // lines inserted earlier in that transaction. CommandFlags.Buffered materializes every row
        // before mapping.
        var rows = await _uow.Connection.QueryAsync<BankStatementMovementDuplicateCandidateRow>(
            new CommandDefinition(
                sql,
                new
                {
                    TenantId = request.TenantId.Trim(),
                    AccountKey = string.IsNullOrWhiteSpace(accountKey) ? null : accountKey,
                    FromDate = fromDate,
                    ToDate = toDate,
                    Amount = decimal.Round(normalizedSignedAmount.Value, 2, MidpointRounding.AwayFromZero),
                    CurrentLineId = line.Id == Guid.Empty ? (Guid?)null : line.Id,
                    MovType = BankStatementMovementDeduplicationPolicy.NormalizeMovType(line.MovType)
                },
                _uow.Transaction,
                cancellationToken: ct,
                flags: CommandFlags.Buffered));

        return [.. rows.Select(Map)];
    }

    private static BankStatementMovementDuplicateCandidate Map(BankStatementMovementDuplicateCandidateRow row)
    {
        // The parse ignores case. Any text that does not parse falls back to Unique, so a stored
        // value the enum does not know is treated as not a duplicate.
        var status = Enum.TryParse<BankStatementDuplicateStatus>(row.DuplicateStatusRaw, true, out var parsed)
            ? parsed
            : BankStatementDuplicateStatus.Unique;

        return new BankStatementMovementDuplicateCandidate
        {
            LineId = row.LineId,
            ImportId = row.ImportId,
            TenantId = row.TenantId,
            FinancialTransactionId = row.FinancialTransactionId,
            FinancialAccountId = row.FinancialAccountId,
            FinancialAccountExternalRef = row.FinancialAccountExternalRef,
            AccountExternalRefHint = row.AccountExternalRefHint,
            SourceImportStatus = row.SourceImportStatus,
            MovType = row.MovType,
            MovDate = row.MovDate,
            AmountDate = row.AmountDate,
            Amount = row.Amount,
            AccountBalance = row.AccountBalance,
            Currency = row.Currency,
            Description = row.Description,
            Origin = row.Origin,
            RawJson = row.RawJson,
            MovementKey = row.MovementKey,
            StrongMovementKey = row.StrongMovementKey,
            FallbackMovementKey = row.FallbackMovementKey,
            WeakSimilarityKey = row.WeakSimilarityKey,
            DuplicateStatus = status,
            ExcludedFromAnalytics = row.ExcludedFromAnalytics,
            ExcludedReason = row.ExcludedReason,
            ExcludedUtc = row.ExcludedUtc,
            ExcludedByUserId = row.ExcludedByUserId,
            IsReconciled = row.IsReconciled,
            HasActiveAllocation = row.HasActiveAllocation,
            CreatedUtc = row.CreatedUtc
        };
    }

    /// <summary>
    /// Property names must match the SQL column aliases, because Dapper binds columns to properties
    /// by name.
    /// </summary>
    private sealed class BankStatementMovementDuplicateCandidateRow
    {
        public Guid LineId { get; set; }
        public Guid ImportId { get; set; }
        public string TenantId { get; set; } = string.Empty;
        public Guid? FinancialTransactionId { get; set; }
        public Guid? FinancialAccountId { get; set; }
        public string? FinancialAccountExternalRef { get; set; }
        public string? AccountExternalRefHint { get; set; }
        public string? SourceImportStatus { get; set; }
        public string? MovType { get; set; }
        public DateTime? MovDate { get; set; }
        public DateTime? AmountDate { get; set; }
        public decimal? Amount { get; set; }
        public decimal? AccountBalance { get; set; }
        public string? Currency { get; set; }
        public string? Description { get; set; }
        public string? Origin { get; set; }
        public string? RawJson { get; set; }
        public string? MovementKey { get; set; }
        public string? StrongMovementKey { get; set; }
        public string? FallbackMovementKey { get; set; }
        public string? WeakSimilarityKey { get; set; }
        /// <summary>
        /// The SQL already coalesces a null status to 'Unique', so this default only matters for a
        /// row built outside that query.
        /// </summary>
        public string DuplicateStatusRaw { get; set; } = BankStatementDuplicateStatus.Unique.ToString();
        public bool ExcludedFromAnalytics { get; set; }
        public string? ExcludedReason { get; set; }
        public DateTimeOffset? ExcludedUtc { get; set; }
        public string? ExcludedByUserId { get; set; }
        public bool IsReconciled { get; set; }
        public bool HasActiveAllocation { get; set; }
        public DateTimeOffset? CreatedUtc { get; set; }
    }
}
