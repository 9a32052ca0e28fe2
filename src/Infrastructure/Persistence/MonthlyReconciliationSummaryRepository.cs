/*
 * Reads a tenant's monthly reconciliation data and runs a queue of summary jobs stored in one
 * table, using the connection and transaction of a shared unit of work. LoadAsync sends four
 * queries in one round trip and reads them back in order: bank statement movements in the month,
 * their active invoice allocations, invoice documents issued that month with no active allocation,
 * and the tenant's name and tax number. It then attaches allocations to movements by transaction
 * id. The job methods form a lifecycle: CreateOrGetActiveAsync inserts or reuses a job,
 * TryClaimNextAsync leases one to a worker, and the Save/Mark methods move it to generated,
 * completed, drive_pending or failed.
 */
using System.Data;
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Reconciliation;

namespace PririVel.Infrastructure.Persistence;

public sealed class MonthlyReconciliationSummaryRepository : IMonthlyReconciliationSummaryRepository
{
    /// <summary>
    /// Supplies both the connection and the transaction for every command here; this class never
    /// opens, commits or rolls back anything itself.
    /// </summary>
    private readonly IUnitOfWork _uow;
    public MonthlyReconciliationSummaryRepository(IUnitOfWork uow) { _uow = uow; }

    /// <summary>
    /// Builds the summary from the four result sets; the returned object is assembled entirely in
    /// memory after all reads finish.
    /// </summary>
    public async Task<MonthlyReconciliationSummary> LoadAsync(MonthlyReconciliationSummaryRequest request, CancellationToken ct)
    {
        // The first two queries filter on the UTC instants StartUtc/EndUtc, while the document
        // query uses the date-only StartDate/EndDate against issue_date.
        var parameters = Parameters(request);
        // The first two queries share the same joins and filters. A transaction links to a
        // statement line either when its source_id equals the line id compared lowercase without
        // hyphens, or when the line points back at the transaction. An entry with no entry_kind
        // still counts as a statement movement if its trimmed, lowercased description is
        // 'statement movement'. Movements whose line is excluded from analytics or has one of the
        // three duplicate statuses are dropped; movements with no line are kept. An empty
        // AccountIds array means every account. Exemptions match the supplier NIF after stripping
        // a leading two-letter prefix, so "PT123" compares as "123".
        var sql = """
SELECT t.id AS FinancialTransactionId, l.id AS StatementLineId, t.occurred_at_utc AS OccurredAtUtc,
       t.direction AS Direction, e.amount AS Amount, a.currency AS Currency, a.name AS AccountName,
       COALESCE(i.original_file_name, i.source_id) AS SourceFileName
FROM financial_transactions t
JOIN financial_entries e ON e.financial_transaction_id = t.id
JOIN financial_accounts a ON a.id = e.financial_account_id AND a.tenant_id = t.tenant_id
LEFT JOIN bank_statement_lines l ON l.tenant_id = t.tenant_id AND t.source_type = 'bank_statement_line'
  AND (REPLACE(lower(COALESCE(t.source_id, '')), '-', '') = REPLACE(lower(l.id::text), '-', '') OR l.financial_transaction_id = t.id)
LEFT JOIN bank_statement_imports i ON i.id = l.import_id
WHERE t.tenant_id = @TenantId
  AND COALESCE(e.entry_kind, CASE WHEN lower(trim(COALESCE(e.description, ''))) = 'statement movement' THEN 'statement_movement' ELSE 'other' END) = 'statement_movement'
  AND t.occurred_at_utc >= @StartUtc AND t.occurred_at_utc < @EndUtc
  AND (cardinality(@AccountIds) = 0 OR a.id = ANY(@AccountIds))
  AND (l.id IS NULL OR (COALESCE(l.excluded_from_analytics, false) = false AND COALESCE(l.duplicate_status::text, 'unique') NOT IN ('strong_duplicate_skipped', 'confirmed_duplicate', 'inactive_duplicate')))
ORDER BY t.occurred_at_utc, t.id;

SELECT t.id AS FinancialTransactionId, alloc.invoice_file_id AS DocumentFileId, alloc.allocated_amount AS AllocatedAmount,
       df.original_file_name AS OriginalFileName, df.invoice_number AS InvoiceNumber, df.atcud AS Atcud,
       df.total_amount AS DocumentTotal,
       (em.id IS NOT NULL) AS HasActiveEFaturaMatch, (ex.id IS NOT NULL) AS HasValidEFaturaExemption
FROM financial_transactions t
JOIN financial_entries e ON e.financial_transaction_id = t.id
JOIN financial_accounts a ON a.id = e.financial_account_id AND a.tenant_id = t.tenant_id
LEFT JOIN bank_statement_lines l ON l.tenant_id = t.tenant_id AND t.source_type = 'bank_statement_line'
  AND (REPLACE(lower(COALESCE(t.source_id, '')), '-', '') = REPLACE(lower(l.id::text), '-', '') OR l.financial_transaction_id = t.id)
LEFT JOIN bank_statement_imports i ON i.id = l.import_id
JOIN bank_movement_invoice_allocations alloc ON alloc.tenant_id = t.tenant_id AND alloc.statement_line_id = l.id AND alloc.status = 'active'
JOIN document_files df ON df.id = alloc.invoice_file_id AND df.tenant_id = alloc.tenant_id
LEFT JOIN efatura_document_matches em ON em.tenant_id = df.tenant_id AND em.document_file_id = df.id AND em.status = 'active'
LEFT JOIN efatura_supplier_exemptions ex ON ex.tenant_id = df.tenant_id AND ex.status = 'active' AND ex.kind = 'no_efatura'
  AND df.supplier_nif IS NOT NULL AND ex.supplier_nif_normalized = regexp_replace(trim(df.supplier_nif), '^[A-Za-z]{2}', '')
WHERE t.tenant_id = @TenantId
  AND COALESCE(e.entry_kind, CASE WHEN lower(trim(COALESCE(e.description, ''))) = 'statement movement' THEN 'statement_movement' ELSE 'other' END) = 'statement_movement'
  AND t.occurred_at_utc >= @StartUtc AND t.occurred_at_utc < @EndUtc
  AND (cardinality(@AccountIds) = 0 OR a.id = ANY(@AccountIds))
  AND (l.id IS NULL OR (COALESCE(l.excluded_from_analytics, false) = false AND COALESCE(l.duplicate_status::text, 'unique') NOT IN ('strong_duplicate_skipped', 'confirmed_duplicate', 'inactive_duplicate')))
ORDER BY t.id, alloc.created_utc, alloc.id;

SELECT df.id AS DocumentFileId, df.issue_date::timestamp AS IssueDate, df.original_file_name AS OriginalFileName,
       df.invoice_number AS InvoiceNumber, df.atcud AS Atcud, df.total_amount AS TotalAmount, df.currency AS Currency,
       (em.id IS NOT NULL) AS HasActiveEFaturaMatch, (ex.id IS NOT NULL) AS HasValidEFaturaExemption
FROM document_files df
LEFT JOIN efatura_document_matches em ON em.tenant_id = df.tenant_id AND em.document_file_id = df.id AND em.status = 'active'
LEFT JOIN efatura_supplier_exemptions ex ON ex.tenant_id = df.tenant_id AND ex.status = 'active' AND ex.kind = 'no_efatura'
  AND df.supplier_nif IS NOT NULL AND ex.supplier_nif_normalized = regexp_replace(trim(df.supplier_nif), '^[A-Za-z]{2}', '')
WHERE df.tenant_id = @TenantId AND df.issue_date >= @StartDate AND df.issue_date < @EndDate
  AND NOT EXISTS (SELECT 1 FROM bank_movement_invoice_allocations alloc WHERE alloc.tenant_id = df.tenant_id AND alloc.invoice_file_id = df.id AND alloc.status = 'active')
ORDER BY df.issue_date, df.id;

SELECT name AS TenantName, nif AS TenantNif FROM tenant WHERE id = @TenantId;
""";
        // The grid must be read in the same order as the SELECTs appear in the SQL; reading out of
        // order or skipping a set breaks the mapping.
        await using var grid = await _uow.Connection.QueryMultipleAsync(new CommandDefinition(sql, parameters, transaction: _uow.Transaction, cancellationToken: ct));
        var movements = (await grid.ReadAsync<MovementRaw>()).ToArray();
        var allRawAllocations = (await grid.ReadAsync<AllocationRaw>()).ToArray();
        // GroupBy keeps each group's rows in SQL order (created_utc, then id), so allocations stay
        // in creation order per transaction.
        var allocations = allRawAllocations.GroupBy(x => x.FinancialTransactionId).ToDictionary(g => g.Key, g => (IReadOnlyList<MonthlyReconciliationAllocation>)g.Select(ToAllocation).ToArray());
        var documents = (await grid.ReadAsync<DocumentRaw>()).Select(ToDocument).ToArray();
        // ReadSingleAsync throws unless exactly one tenant row comes back, so an unknown tenant id
        // makes the whole load fail.
        var tenant = await grid.ReadSingleAsync<TenantRaw>();
        // Only names of accounts that have movements in the window appear, with blanks removed and
        // sorted ordinally; a null name is dropped here even though its movement is labelled with
        // the fallback name below.
        var accounts = movements.Select(x => x.AccountName).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal).ToArray();
        return new MonthlyReconciliationSummary
        {
            TenantName = tenant.TenantName ?? request.TenantId,
            TenantNif = tenant.TenantNif,
            Year = request.Year,
            Month = request.Month,
            CutoffUtc = DateTimeOffset.UtcNow,
            Accounts = accounts,
            DocumentsWithoutMovement = documents,
            Movements = movements.Select(x => new MonthlyReconciliationMovement
            {
                FinancialTransactionId = x.FinancialTransactionId,
                StatementLineId = x.StatementLineId,
                OccurredAtUtc = x.OccurredAtUtc,
                Direction = x.Direction ?? "unknown",
                Amount = x.Amount,
                Currency = x.Currency ?? "EUR",
                AccountName = x.AccountName ?? "Conta sem nome",
                SourceFileName = x.SourceFileName,
                Allocations = allocations.GetValueOrDefault(x.FinancialTransactionId, [])
            }).ToArray()
        };
    }


    /// <summary>
    /// Upsert keyed on tenant, user, period and scope hash. The ON CONFLICT WHERE clause targets a
    /// partial unique index over the active statuses, so a completed or failed job does not block a
    /// new one. On conflict the existing row only has updated_utc bumped and is returned unchanged,
    /// including its stored account ids.
    /// </summary>
    public async Task<MonthlyReconciliationJob> CreateOrGetActiveAsync(MonthlyReconciliationSummaryRequest request, string accountScopeHash, CancellationToken ct)
    {
        // Deduplicating and sorting makes the same set of ids serialize identically whatever order
        // the request lists them in.
        var accountIdsJson = System.Text.Json.JsonSerializer.Serialize(request.FinancialAccountIds.Distinct().OrderBy(x => x).ToArray());
        const string sql = """
INSERT INTO monthly_reconciliation_summary_jobs (tenant_id, requested_by_user_id, period, account_scope_hash, account_ids, status)
VALUES (@TenantId, @UserId, @Period, @ScopeHash, CAST(@AccountIdsJson AS jsonb), 'pending')
ON CONFLICT (tenant_id, requested_by_user_id, period, account_scope_hash) WHERE status IN ('pending','processing','generated','drive_pending')
DO UPDATE SET updated_utc = now()
RETURNING id AS Id, tenant_id AS TenantId, requested_by_user_id AS RequestedByUserId, period AS Period,
    account_scope_hash AS AccountScopeHash, account_ids::text AS AccountIdsJson, status AS Status, attempt_count AS AttemptCount, created_utc AS CreatedUtc,
    started_utc AS StartedUtc, completed_utc AS CompletedUtc;
""";
        // Period is the year padded to four digits and the month to two, joined by a hyphen, so
        // month 3 becomes "03".
        var row = await _uow.Connection.QuerySingleAsync<MonthlyReconciliationJob>(new CommandDefinition(sql, new { request.TenantId, UserId = request.RequestedByUserId, Period = $"{request.Year:D4}-{request.Month:D2}", ScopeHash = accountScopeHash, AccountIdsJson = accountIdsJson }, transaction: _uow.Transaction, cancellationToken: ct));
        // FinancialAccountIds is rebuilt from the request, while AccountIdsJson comes from the
        // stored row, which on conflict is the earlier job's value.
        return new MonthlyReconciliationJob { Id = row.Id, TenantId = row.TenantId, RequestedByUserId = row.RequestedByUserId, Period = row.Period, AccountScopeHash = row.AccountScopeHash, FinancialAccountIds = request.FinancialAccountIds.Distinct().OrderBy(x => x).ToArray(), Status = row.Status, AttemptCount = row.AttemptCount, AccountIdsJson = row.AccountIdsJson, CreatedUtc = row.CreatedUtc, StartedUtc = row.StartedUtc, CompletedUtc = row.CompletedUtc };
    }

    /// <summary>
    /// Filtering on tenant and requesting user as well as id returns null for another user's job,
    /// the same as for a missing one.
    /// </summary>
    public async Task<MonthlyReconciliationJob?> GetForRequesterAsync(Guid jobId, string tenantId, string userId, CancellationToken ct)
    {
        const string sql = """
SELECT id AS Id, tenant_id AS TenantId, requested_by_user_id AS RequestedByUserId, period AS Period, account_scope_hash AS AccountScopeHash, account_ids::text AS AccountIdsJson,
  status AS Status, attempt_count AS AttemptCount, deterministic_content AS DeterministicContent, final_content AS FinalContent,
  content_sha256 AS ContentSha256, drive_file_id AS DriveFileId, drive_folder_id AS DriveFolderId, drive_file_name AS DriveFileName,
  last_error_code AS LastErrorCode, created_utc AS CreatedUtc, started_utc AS StartedUtc, completed_utc AS CompletedUtc
FROM monthly_reconciliation_summary_jobs WHERE id = @JobId AND tenant_id = @TenantId AND requested_by_user_id = @UserId;
""";
        return await _uow.Connection.QuerySingleOrDefaultAsync<MonthlyReconciliationJob>(new CommandDefinition(sql, new { JobId = jobId, TenantId = tenantId, UserId = userId }, transaction: _uow.Transaction, cancellationToken: ct));
    }

    /// <summary>
    /// Returns null when no job is claimable. Jobs are taken oldest first, and jobs whose tenant
    /// has a closure_state other than 'active' are skipped. Every claim, reclaims included,
    /// increments attempt_count, while started_utc keeps the first claim's time. A drive_pending
    /// job is claimable at once and is moved back to 'processing'.
    /// </summary>
    public Task<MonthlyReconciliationJob?> TryClaimNextAsync(string workerId, TimeSpan lease, CancellationToken ct)
    {
        // SKIP LOCKED lets concurrent workers each take a different job without waiting; FOR
        // UPDATE inside the CTE keeps the row locked until this UPDATE commits, so two workers
        // cannot claim the same id. A 'processing' or 'generated' job is reclaimable only once its
        // lease has passed, which covers a worker that stopped mid-run.
        const string sql = """
WITH candidate AS (
  SELECT id FROM monthly_reconciliation_summary_jobs
  WHERE (status IN ('pending','drive_pending') OR (status IN ('processing','generated') AND lease_expires_utc < now()))
    AND NOT EXISTS (SELECT 1 FROM tenant tact WHERE tact.id = monthly_reconciliation_summary_jobs.tenant_id AND tact.closure_state <> 'active')
  ORDER BY created_utc FOR UPDATE SKIP LOCKED LIMIT 1)
UPDATE monthly_reconciliation_summary_jobs j SET status = 'processing', attempt_count = attempt_count + 1,
  worker_id = @WorkerId, started_utc = COALESCE(started_utc, now()), lease_expires_utc = now() + @Lease, updated_utc = now()
FROM candidate WHERE j.id = candidate.id
RETURNING j.id AS Id, j.tenant_id AS TenantId, j.requested_by_user_id AS RequestedByUserId, j.period AS Period,
  j.account_scope_hash AS AccountScopeHash, j.account_ids::text AS AccountIdsJson, j.status AS Status, j.attempt_count AS AttemptCount, j.deterministic_content AS DeterministicContent,
  j.final_content AS FinalContent, j.content_sha256 AS ContentSha256, j.drive_file_id AS DriveFileId, j.drive_folder_id AS DriveFolderId,
  j.drive_file_name AS DriveFileName, j.created_utc AS CreatedUtc, j.started_utc AS StartedUtc, j.completed_utc AS CompletedUtc;
""";
        return _uow.Connection.QuerySingleOrDefaultAsync<MonthlyReconciliationJob>(new CommandDefinition(sql, new { WorkerId = workerId, Lease = lease }, transaction: _uow.Transaction, cancellationToken: ct));
    }

    /// <summary>
    /// Leaves lease_expires_utc set, so a 'generated' job stays leased until it expires and only
    /// then becomes claimable again.
    /// </summary>
    public Task SaveGeneratedAsync(Guid jobId, string deterministicContent, string finalContent, string sha256, CancellationToken ct) =>
        UpdateAsync("UPDATE monthly_reconciliation_summary_jobs SET deterministic_content=@A, final_content=@B, content_sha256=@C, status='generated', updated_utc=now() WHERE id=@Id;", jobId, deterministicContent, finalContent, sha256, ct);
    /// <summary>
    /// Clears the lease and stamps completed_utc; 'completed' is outside both the claimable and the
    /// active statuses.
    /// </summary>
    public Task MarkDriveCompletedAsync(Guid jobId, string folderId, string fileId, string fileName, CancellationToken ct) =>
        UpdateAsync("UPDATE monthly_reconciliation_summary_jobs SET status='completed', drive_folder_id=@A, drive_file_id=@B, drive_file_name=@C, completed_utc=now(), lease_expires_utc=NULL, updated_utc=now() WHERE id=@Id;", jobId, folderId, fileId, fileName, ct);
    /// <summary>
    /// Clearing the lease together with the 'drive_pending' status makes the job claimable on the
    /// very next poll; completed_utc stays unset.
    /// </summary>
    public Task MarkDrivePendingAsync(Guid jobId, string safeErrorCode, CancellationToken ct) =>
        UpdateAsync("UPDATE monthly_reconciliation_summary_jobs SET status='drive_pending', last_error_code=@A, lease_expires_utc=NULL, updated_utc=now() WHERE id=@Id;", jobId, safeErrorCode, null, null, ct);
    /// <summary>
    /// 'failed' is neither claimable nor active, so a later CreateOrGetActiveAsync for the same
    /// scope inserts a fresh job.
    /// </summary>
    public Task MarkFailedAsync(Guid jobId, string safeErrorCode, CancellationToken ct) =>
        UpdateAsync("UPDATE monthly_reconciliation_summary_jobs SET status='failed', last_error_code=@A, lease_expires_utc=NULL, completed_utc=now(), updated_utc=now() WHERE id=@Id;", jobId, safeErrorCode, null, null, ct);
    /// <summary>
    /// Shared by the status updates; unused slots are passed as null. The affected row count is
    /// ignored, so an unknown id is a silent no-op.
    /// </summary>
    private Task UpdateAsync(string sql, Guid id, string? a, string? b, string? c, CancellationToken ct) =>
        _uow.Connection.ExecuteAsync(new CommandDefinition(sql, new { Id = id, A = a, B = b, C = c }, transaction: _uow.Transaction, cancellationToken: ct));

    /// <summary>
    /// The window runs from midnight UTC on the first of the month to the first of the next month,
    /// exclusive; for month 12, AddMonths(1) rolls over to month 1 of the following year. A month
    /// outside 1 to 12 makes the DateTimeOffset constructor throw.
    /// </summary>
    private static DynamicParameters Parameters(MonthlyReconciliationSummaryRequest r)
    {
        var start = new DateTimeOffset(r.Year, r.Month, 1, 0, 0, 0, TimeSpan.Zero);
        var parameters = new DynamicParameters();
        parameters.Add("TenantId", r.TenantId);
        parameters.Add("StartUtc", start);
        parameters.Add("EndUtc", start.AddMonths(1));
        parameters.Add("StartDate", start.Date);
        parameters.Add("EndDate", start.AddMonths(1).Date);
        // Deduplicated but not sorted, since the SQL only tests membership; an empty array turns
        // the account filter off.
        parameters.Add("AccountIds", r.FinancialAccountIds.Distinct().ToArray());
        return parameters;
    }
    private static MonthlyReconciliationAllocation ToAllocation(AllocationRaw x) => new()
    {
        DocumentFileId = x.DocumentFileId,
        AllocatedAmount = x.AllocatedAmount,
        OriginalFileName = x.OriginalFileName,
        InvoiceNumber = x.InvoiceNumber,
        Atcud = x.Atcud,
        DocumentTotal = x.DocumentTotal,
        HasActiveEFaturaMatch = x.HasActiveEFaturaMatch,
        HasValidEFaturaExemption = x.HasValidEFaturaExemption
    };
    /// <summary>
    /// Documents here have no active allocation; one with an e-Fatura match or a valid exemption is
    /// only lacking a movement, otherwise it is flagged as lacking e-Fatura.
    /// </summary>
    private static MonthlyReconciliationDocument ToDocument(DocumentRaw x) => new()
    {
        DocumentFileId = x.DocumentFileId,
        IssueDate = x.IssueDate,
        OriginalFileName = x.OriginalFileName,
        InvoiceNumber = x.InvoiceNumber,
        Atcud = x.Atcud,
        TotalAmount = x.TotalAmount,
        Currency = x.Currency,
        HasActiveEFaturaMatch = x.HasActiveEFaturaMatch,
        HasValidEFaturaExemption = x.HasValidEFaturaExemption,
        Status = x.HasActiveEFaturaMatch || x.HasValidEFaturaExemption ? MonthlyReconciliationStatus.DocumentWithoutMovementInPeriod : MonthlyReconciliationStatus.DocumentWithoutEFatura
    };

    /// <summary>
    /// Dapper maps these properties by the SQL column aliases, so renaming either side breaks the
    /// mapping; nullable members follow the LEFT JOIN and COALESCE-free columns.
    /// </summary>
    private sealed class MovementRaw
    {
        public Guid FinancialTransactionId { get; set; }
        /// <summary>
        /// Null when the transaction has no matching statement line.
        /// </summary>
        public Guid? StatementLineId { get; set; }
        public DateTime OccurredAtUtc { get; set; }
        public string? Direction { get; set; }
        public decimal Amount { get; set; }
        public string? Currency { get; set; }
        public string? AccountName { get; set; }
        public string? SourceFileName { get; set; }
    }
    /// <summary>
    /// One row per active allocation; several rows can share a FinancialTransactionId.
    /// </summary>
    private sealed class AllocationRaw
    {
        public Guid FinancialTransactionId { get; set; }
        public Guid DocumentFileId { get; set; }
        public decimal AllocatedAmount { get; set; }
        public string? OriginalFileName { get; set; }
        public string? InvoiceNumber { get; set; }
        public string? Atcud { get; set; }
        public decimal? DocumentTotal { get; set; }
        public bool HasActiveEFaturaMatch { get; set; }
        public bool HasValidEFaturaExemption { get; set; }
    }
    private sealed class DocumentRaw
    {
        public Guid DocumentFileId { get; set; }
        /// <summary>
        /// A DateTime because the query casts the date column to timestamp.
        /// </summary>
        public DateTime IssueDate { get; set; }
        public string? OriginalFileName { get; set; }
        public string? InvoiceNumber { get; set; }
        public string? Atcud { get; set; }
        public decimal? TotalAmount { get; set; }
        public string? Currency { get; set; }
        public bool HasActiveEFaturaMatch { get; set; }
        public bool HasValidEFaturaExemption { get; set; }
    }
    /// <summary>
    /// Both values may be null; the name falls back to the tenant id when the summary is built.
    /// </summary>
    private sealed class TenantRaw
    {
        public string? TenantName { get; set; }
        public string? TenantNif { get; set; }
    }
}
