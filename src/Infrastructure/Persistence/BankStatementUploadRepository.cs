/*
 * Stores and queries uploaded bank statement files in PostgreSQL through Dapper, treating the
 * table as a work queue with per-tenant reads around it. An upload passes a daily quota check
 * under a lock, is inserted by EnqueueAsync, shows up in ListProcessCandidatesAsync, is claimed by
 * TryBeginProcessingAsync, and then ends in MarkProcessedAsync, MarkDiscardedAsync or
 * MarkFailedAsync, or goes back to pending through ReleaseAttemptAsync. Every command runs on the
 * unit of work's shared connection and transaction, so the caller decides when the changes commit.
 * Query rows land in the private BankStatementUploadRow and are turned into domain objects by Map.
 */
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.BankMovements;

namespace PririVel.Infrastructure.Persistence;

public sealed class BankStatementUploadRepository : IBankStatementUploadRepository
{
    /// <summary>
    /// Supplies the connection and the transaction that every command in this class joins,
    /// including the advisory lock in TryReserveDailyImportSlotAsync.
    /// </summary>
    private readonly IUnitOfWork _uow;

    public BankStatementUploadRepository(IUnitOfWork uow)
    {
        _uow = uow;
    }

    /// <summary>
    /// Checks the tenant's daily quota without inserting anything. Uploads with source_type
    /// 'upload' created since UTC midnight are counted, and failed or discarded ones are not.
    /// Because the lock is taken on the unit of work's transaction, the caller should enqueue
    /// within that same transaction, so that a concurrent check for the same tenant counts the new
    /// row.
    /// </summary>
    public async Task<bool> TryReserveDailyImportSlotAsync(string tenantId, int dailyLimit, CancellationToken ct)
    {
        // The key is built from the tenant id and the current UTC date. Calls for the same tenant
        // on the same day therefore contend for one lock, while other tenants and other days use
        // different keys.
        var lockKey = Infrastructure.Locking.PgAdvisoryLock.StableKey64($"bank-statement-daily-import:{tenantId}:{DateTime.UtcNow:yyyy-MM-dd}");
        await Infrastructure.Locking.PgAdvisoryLock.AcquireXactAsync(_uow.Connection, lockKey, _uow.Transaction, ct);

        const string sql = """
SELECT COUNT(1)
FROM bank_statement_upload_files
WHERE tenant_id = @TenantId
  AND source_type = 'upload'
  AND status NOT IN ('failed', 'discarded')
  AND created_utc >= @DayStartUtc
  AND created_utc < @DayEndUtc;
""";

        // The window is a half-open UTC day, [midnight, next midnight). A row created exactly at
        // the next midnight counts toward the following day.
        var dayStartUtc = DateTime.UtcNow.Date;
        var dayEndUtc = dayStartUtc.AddDays(1);

        var count = await _uow.Connection.QuerySingleAsync<int>(new CommandDefinition(
            sql,
            new
            {
                TenantId = tenantId,
                DayStartUtc = dayStartUtc,
                DayEndUtc = dayEndUtc
            },
            transaction: _uow.Transaction,
            cancellationToken: ct));

        // With dailyLimit 5, a count of 4 returns true and a count of 5 returns false. A limit of
        // 0 or less always returns false, because the count is never negative.
        return count < dailyLimit;
    }

    /// <summary>
    /// Columns not listed in the INSERT, such as id, attempt_count and the timestamps, take their
    /// values from the table. RETURNING hands back the stored row, so the result carries those
    /// database-assigned values rather than the ones on the input object.
    /// </summary>
    public async Task<BankStatementUploadFile> EnqueueAsync(BankStatementUploadFile upload, CancellationToken ct)
    {
        const string sql = """
INSERT INTO bank_statement_upload_files
(
    tenant_id, user_id, source_type, source_id,
    original_file_name, file_url, file_local_path, mime_type, content_sha256, currency, status,
    metered_firm_tenant_id, metered_period_start_utc
)
VALUES
(
    @TenantId, @UserId, @SourceType, @SourceId,
    @OriginalFileName, @FileUrl, @FileLocalPath, @MimeType, @ContentSha256, @Currency, @Status,
    @MeteredFirmTenantId, @MeteredPeriodStartUtc
)
RETURNING
    id AS Id,
    tenant_id AS TenantId,
    user_id AS UserId,
    source_type AS SourceType,
    source_id AS SourceId,
    original_file_name AS OriginalFileName,
    file_url AS FileUrl,
    file_local_path AS FileLocalPath,
    mime_type AS MimeType,
    content_sha256 AS ContentSha256,
    currency AS Currency,
    status AS StatusRaw,
    attempt_count AS AttemptCount,
    last_attempt_utc AS LastAttemptUtc,
    processing_started_utc AS ProcessingStartedUtc,
    completed_utc AS CompletedUtc,
    import_id AS ImportId,
    error_message AS ErrorMessage,
    created_utc AS CreatedUtc,
    updated_utc AS UpdatedUtc;
""";

        var row = await _uow.Connection.QuerySingleAsync<BankStatementUploadRow>(new CommandDefinition(
            sql,
            new
            {
                upload.TenantId,
                upload.UserId,
                upload.SourceType,
                upload.SourceId,
                upload.OriginalFileName,
                upload.FileUrl,
                upload.FileLocalPath,
                upload.MimeType,
                upload.ContentSha256,
                upload.Currency,
                Status = upload.Status.ToString(),
                upload.MeteredFirmTenantId,
                upload.MeteredPeriodStartUtc
            },
            transaction: _uow.Transaction,
            cancellationToken: ct));

        return Map(row);
    }

    /// <summary>
    /// Only lists rows and takes no row locks, so several workers can receive the same candidates.
    /// The actual claim is TryBeginProcessingAsync. Rows in 'processing' are listed too, and the
    /// claim accepts them only once they are stale. Rows of tenants whose closure_state is not
    /// 'active' are skipped. A failed row waits 2^(attempt_count-1) minutes after its last attempt:
    /// 1 attempt gives 1 minute, 3 attempts give 4, and 0 is clamped to 1 minute. Rows whose
    /// updated_utc is null sort ahead of all others.
    /// </summary>
    public async Task<IReadOnlyList<BankStatementUploadFile>> ListProcessCandidatesAsync(int batchSize, int maxAttempts, CancellationToken ct)
    {
        // The poison-message guard lives here: rows that exhausted retries, or failed with a terminal
        // deterministic cause, are invisible to the claim. Otherwise a single corrupt file would sit at the
        // head of the oldest-first queue and starve every file created after it.
        const string sql = """
SELECT
    id AS Id,
    tenant_id AS TenantId,
    user_id AS UserId,
    source_type AS SourceType,
    source_id AS SourceId,
    original_file_name AS OriginalFileName,
    file_url AS FileUrl,
    file_local_path AS FileLocalPath,
    mime_type AS MimeType,
    content_sha256 AS ContentSha256,
    currency AS Currency,
    status AS StatusRaw,
    attempt_count AS AttemptCount,
    last_attempt_utc AS LastAttemptUtc,
    processing_started_utc AS ProcessingStartedUtc,
    completed_utc AS CompletedUtc,
    import_id AS ImportId,
    error_message AS ErrorMessage,
    created_utc AS CreatedUtc,
    updated_utc AS UpdatedUtc
FROM bank_statement_upload_files
WHERE status IN ('pending', 'failed', 'processing')
  AND attempt_count < @MaxAttempts
  AND NOT EXISTS (SELECT 1 FROM tenant tact WHERE tact.id = bank_statement_upload_files.tenant_id AND tact.closure_state <> 'active')
  -- A refusal by the firm's paid limit is deterministic: repeating it would only repeat the extraction work.
  AND NOT (status = 'failed' AND coalesce(error_message, '') = ANY(@TerminalCodes))
  AND (
    status <> 'failed'
    OR last_attempt_utc IS NULL
    OR last_attempt_utc <= now() - ((power(2, GREATEST(attempt_count - 1, 0))::int || ' minutes')::interval)
  )
ORDER BY updated_utc NULLS FIRST, created_utc
LIMIT @BatchSize;
""";

        // TerminalCodes is passed as an array so that PostgreSQL can compare error_message against
        // every code with = ANY. A null error_message is coalesced to an empty string first, so it
        // never matches unless an empty code is in the list.
        var rows = await _uow.Connection.QueryAsync<BankStatementUploadRow>(new CommandDefinition(
            sql,
            new
            {
                BatchSize = batchSize,
                MaxAttempts = maxAttempts,
                TerminalCodes = BankStatementMeterCodes.TerminalAtSettlement
            },
            transaction: _uow.Transaction,
            cancellationToken: ct));
        return rows.Select(Map).ToList();
    }

    /// <summary>
    /// Returns only in-flight uploads, pending or processing, newest first. Completed, failed and
    /// discarded rows are left out.
    /// </summary>
    public async Task<IReadOnlyList<BankStatementUploadFile>> ListActiveByTenantAsync(string tenantId, int limit, CancellationToken ct)
    {
        const string sql = """
SELECT
    id AS Id,
    tenant_id AS TenantId,
    user_id AS UserId,
    source_type AS SourceType,
    source_id AS SourceId,
    original_file_name AS OriginalFileName,
    file_url AS FileUrl,
    file_local_path AS FileLocalPath,
    mime_type AS MimeType,
    content_sha256 AS ContentSha256,
    currency AS Currency,
    status AS StatusRaw,
    attempt_count AS AttemptCount,
    last_attempt_utc AS LastAttemptUtc,
    processing_started_utc AS ProcessingStartedUtc,
    completed_utc AS CompletedUtc,
    import_id AS ImportId,
    error_message AS ErrorMessage,
    created_utc AS CreatedUtc,
    updated_utc AS UpdatedUtc
FROM bank_statement_upload_files
WHERE tenant_id = @TenantId
  AND status IN ('pending', 'processing')
ORDER BY created_utc DESC
LIMIT @Limit;
""";

        var rows = await _uow.Connection.QueryAsync<BankStatementUploadRow>(new CommandDefinition(
            sql,
            new { TenantId = tenantId, Limit = limit },
            transaction: _uow.Transaction,
            cancellationToken: ct));

        return rows.Select(Map).ToList();
    }

    /// <summary>
    /// Returns everything except completed uploads, newest first, so recent failures and discards
    /// stay visible next to in-flight work.
    /// </summary>
    public async Task<IReadOnlyList<BankStatementUploadFile>> ListRecentByTenantAsync(string tenantId, int limit, CancellationToken ct)
    {
        const string sql = """
SELECT
    id AS Id,
    tenant_id AS TenantId,
    user_id AS UserId,
    source_type AS SourceType,
    source_id AS SourceId,
    original_file_name AS OriginalFileName,
    file_url AS FileUrl,
    file_local_path AS FileLocalPath,
    mime_type AS MimeType,
    content_sha256 AS ContentSha256,
    currency AS Currency,
    status AS StatusRaw,
    attempt_count AS AttemptCount,
    last_attempt_utc AS LastAttemptUtc,
    processing_started_utc AS ProcessingStartedUtc,
    completed_utc AS CompletedUtc,
    import_id AS ImportId,
    error_message AS ErrorMessage,
    created_utc AS CreatedUtc,
    updated_utc AS UpdatedUtc
FROM bank_statement_upload_files
WHERE tenant_id = @TenantId
  AND status IN ('pending', 'processing', 'failed', 'discarded')
ORDER BY created_utc DESC
LIMIT @Limit;
""";

        var rows = await _uow.Connection.QueryAsync<BankStatementUploadRow>(new CommandDefinition(
            sql,
            new { TenantId = tenantId, Limit = limit },
            transaction: _uow.Transaction,
            cancellationToken: ct));

        return rows.Select(Map).ToList();
    }

    public async Task<BankStatementUploadListPage> ListPagedByTenantAsync(string tenantId, int page, int pageSize, CancellationToken ct)
    {
        // A pageSize of 0 becomes 1 and 500 becomes 100. A page of 0 or less is treated as page 1.
        var size = Math.Clamp(pageSize, 1, 100);
        // Page 3 with size 20 gives offset 40. The long cast keeps a very large page number from
        // overflowing int before the multiplication.
        var offset = (long)Math.Max(0, page - 1) * size;

        // Two statements go in one round trip. The second counts all of the tenant's rows
        // regardless of status or page, so Total is independent of Offset.
        const string sql = """
SELECT
    id AS Id,
    tenant_id AS TenantId,
    user_id AS UserId,
    source_type AS SourceType,
    source_id AS SourceId,
    original_file_name AS OriginalFileName,
    file_url AS FileUrl,
    file_local_path AS FileLocalPath,
    mime_type AS MimeType,
    content_sha256 AS ContentSha256,
    currency AS Currency,
    status AS StatusRaw,
    attempt_count AS AttemptCount,
    last_attempt_utc AS LastAttemptUtc,
    processing_started_utc AS ProcessingStartedUtc,
    completed_utc AS CompletedUtc,
    import_id AS ImportId,
    error_message AS ErrorMessage,
    created_utc AS CreatedUtc,
    updated_utc AS UpdatedUtc
FROM bank_statement_upload_files
WHERE tenant_id = @TenantId
ORDER BY created_utc DESC
OFFSET @Offset LIMIT @PageSize;

SELECT COUNT(*)
FROM bank_statement_upload_files
WHERE tenant_id = @TenantId;
""";

        var cmd = new CommandDefinition(sql,
            new { TenantId = tenantId, Offset = offset, PageSize = size },
            transaction: _uow.Transaction, cancellationToken: ct);

        await using var reader = await _uow.Connection.QueryMultipleAsync(cmd);
        // The result sets must be read in the order the statements appear: rows first, then the
        // count.
        var rows = await reader.ReadAsync<BankStatementUploadRow>();
        var total = await reader.ReadSingleAsync<int>();

        return new BankStatementUploadListPage
        {
            Items = rows.Select(Map).ToList(),
            Total = total
        };
    }

    public async Task<IReadOnlyList<BankStatementUploadFile>> ListByIdsAsync(
        string tenantId,
        IReadOnlyCollection<Guid> ids,
        CancellationToken ct)
    {
        // Guid.Empty and duplicates are dropped, and only the first 100 distinct ids are kept. An
        // input of only empty guids returns an empty list without querying.
        var distinct = ids.Where(id => id != Guid.Empty).Distinct().Take(100).ToArray();
        if (distinct.Length == 0)
            return Array.Empty<BankStatementUploadFile>();

        // The tenant filter means ids that belong to another tenant yield nothing. Results come
        // back newest first, not in input order, and ids with no matching row are absent.
        const string sql = """
SELECT
    id AS Id,
    tenant_id AS TenantId,
    user_id AS UserId,
    source_type AS SourceType,
    source_id AS SourceId,
    original_file_name AS OriginalFileName,
    file_url AS FileUrl,
    file_local_path AS FileLocalPath,
    mime_type AS MimeType,
    content_sha256 AS ContentSha256,
    currency AS Currency,
    status AS StatusRaw,
    attempt_count AS AttemptCount,
    last_attempt_utc AS LastAttemptUtc,
    processing_started_utc AS ProcessingStartedUtc,
    completed_utc AS CompletedUtc,
    import_id AS ImportId,
    error_message AS ErrorMessage,
    created_utc AS CreatedUtc,
    updated_utc AS UpdatedUtc
FROM bank_statement_upload_files
WHERE tenant_id = @TenantId
  AND id = ANY(@Ids)
ORDER BY created_utc DESC;
""";

        var rows = await _uow.Connection.QueryAsync<BankStatementUploadRow>(new CommandDefinition(
            sql,
            new { TenantId = tenantId, Ids = distinct },
            transaction: _uow.Transaction,
            cancellationToken: ct));

        return rows.Select(Map).ToList();
    }

    /// <summary>
    /// Counts by completion time, not creation time, and only uploads with source_type 'upload'.
    /// The time part of utcDate is discarded, so any moment of a day selects that whole UTC day.
    /// </summary>
    public async Task<int> CountCompletedTodayAsync(string tenantId, DateTime utcDate, CancellationToken ct)
    {
        const string sql = """
SELECT COUNT(1)
FROM bank_statement_upload_files
WHERE tenant_id = @TenantId
  AND source_type = 'upload'
  AND status = 'completed'
  AND completed_utc >= @DayStartUtc
  AND completed_utc < @DayEndUtc;
""";

        var dayStartUtc = utcDate.Date;
        var dayEndUtc = dayStartUtc.AddDays(1);

        return await _uow.Connection.ExecuteScalarAsync<int>(new CommandDefinition(
            sql,
            new
            {
                TenantId = tenantId,
                DayStartUtc = dayStartUtc,
                DayEndUtc = dayEndUtc
            },
            transaction: _uow.Transaction,
            cancellationToken: ct));
    }

    /// <summary>
    /// Finds the most recently completed upload whose import covers the given calendar month. An
    /// import with both period dates matches when its period overlaps the month. When either date
    /// is missing, it matches only if at least one of its statement lines has amount_date, or
    /// mov_date if that is null, inside the month.
    /// </summary>
    public async Task<BankStatementUploadFile?> GetLatestCompletedByTenantAndMonthAsync(
        string tenantId,
        int year,
        int month,
        CancellationToken ct)
    {
        const string sql = """
SELECT
    u.id AS Id,
    u.tenant_id AS TenantId,
    u.user_id AS UserId,
    u.source_type AS SourceType,
    u.source_id AS SourceId,
    u.original_file_name AS OriginalFileName,
    u.file_url AS FileUrl,
    u.file_local_path AS FileLocalPath,
    u.mime_type AS MimeType,
    u.currency AS Currency,
    u.status AS StatusRaw,
    u.attempt_count AS AttemptCount,
    u.last_attempt_utc AS LastAttemptUtc,
    u.processing_started_utc AS ProcessingStartedUtc,
    u.completed_utc AS CompletedUtc,
    u.import_id AS ImportId,
    u.error_message AS ErrorMessage,
    u.created_utc AS CreatedUtc,
    u.updated_utc AS UpdatedUtc
FROM bank_statement_upload_files u
JOIN bank_statement_imports i
  ON i.id = u.import_id
 AND i.tenant_id = u.tenant_id
WHERE u.tenant_id = @TenantId
  AND u.status = 'completed'
  AND (
    (
      i.statement_period_start_date IS NOT NULL
      AND i.statement_period_end_date IS NOT NULL
      AND i.statement_period_start_date <= @PeriodEndDate
      AND i.statement_period_end_date >= @PeriodStartDate
    )
    OR
    (
      (i.statement_period_start_date IS NULL OR i.statement_period_end_date IS NULL)
      AND EXISTS (
        SELECT 1
        FROM bank_statement_lines l
        WHERE l.tenant_id = u.tenant_id
          AND l.import_id = i.id
          AND COALESCE(l.amount_date, l.mov_date) BETWEEN @PeriodStartDate AND @PeriodEndDate
      )
    )
  )
ORDER BY COALESCE(u.completed_utc, u.created_utc) DESC, u.created_utc DESC
LIMIT 1;
""";

        // For month 4 the range runs from the 1st to the 30th inclusive, because
        // AddMonths(1).AddDays(-1) lands on the last day of the month. An invalid year or month
        // makes the DateTime constructor throw before any query runs.
        var periodStartDate = new DateTime(year, month, 1);
        var periodEndDate = periodStartDate.AddMonths(1).AddDays(-1);

        // Because of LIMIT 1, at most one row comes back, so QuerySingleOrDefaultAsync returns
        // null when nothing matches rather than throwing.
        var row = await _uow.Connection.QuerySingleOrDefaultAsync<BankStatementUploadRow>(new CommandDefinition(
            sql,
            new
            {
                TenantId = tenantId,
                PeriodStartDate = periodStartDate.Date,
                PeriodEndDate = periodEndDate.Date
            },
            transaction: _uow.Transaction,
            cancellationToken: ct));

        return row == null ? null : Map(row);
    }

    /// <summary>
    /// Looks up the upload that came from a given external source. The query has LIMIT 1 but no
    /// ORDER BY, so if several rows share the tenant, type and id, which one is returned is not
    /// defined.
    /// </summary>
    public async Task<BankStatementUploadFile?> GetBySourceAsync(
        string tenantId,
        string sourceType,
        string sourceId,
        CancellationToken ct)
    {
        const string sql = """
SELECT
    id AS Id,
    tenant_id AS TenantId,
    user_id AS UserId,
    source_type AS SourceType,
    source_id AS SourceId,
    original_file_name AS OriginalFileName,
    file_url AS FileUrl,
    file_local_path AS FileLocalPath,
    mime_type AS MimeType,
    currency AS Currency,
    status AS StatusRaw,
    attempt_count AS AttemptCount,
    last_attempt_utc AS LastAttemptUtc,
    processing_started_utc AS ProcessingStartedUtc,
    completed_utc AS CompletedUtc,
    import_id AS ImportId,
    error_message AS ErrorMessage,
    created_utc AS CreatedUtc,
    updated_utc AS UpdatedUtc
FROM bank_statement_upload_files
WHERE tenant_id = @TenantId
  AND source_type = @SourceType
  AND source_id = @SourceId
LIMIT 1;
""";

        var row = await _uow.Connection.QuerySingleOrDefaultAsync<BankStatementUploadRow>(new CommandDefinition(
            sql,
            new
            {
                TenantId = tenantId,
                SourceType = sourceType,
                SourceId = sourceId
            },
            transaction: _uow.Transaction,
            cancellationToken: ct));

        return row == null ? null : Map(row);
    }

    /// <summary>
    /// When several uploads point at the same import, the one with the latest completion time wins.
    /// Rows never completed fall back to their creation time, and creation time also breaks ties.
    /// </summary>
    public async Task<BankStatementUploadFile?> GetByImportIdAsync(string tenantId, Guid importId, CancellationToken ct)
    {
        const string sql = """
SELECT
    id AS Id,
    tenant_id AS TenantId,
    user_id AS UserId,
    source_type AS SourceType,
    source_id AS SourceId,
    original_file_name AS OriginalFileName,
    file_url AS FileUrl,
    file_local_path AS FileLocalPath,
    mime_type AS MimeType,
    currency AS Currency,
    status AS StatusRaw,
    attempt_count AS AttemptCount,
    last_attempt_utc AS LastAttemptUtc,
    processing_started_utc AS ProcessingStartedUtc,
    completed_utc AS CompletedUtc,
    import_id AS ImportId,
    error_message AS ErrorMessage,
    created_utc AS CreatedUtc,
    updated_utc AS UpdatedUtc
FROM bank_statement_upload_files
WHERE tenant_id = @TenantId
  AND import_id = @ImportId
ORDER BY COALESCE(completed_utc, created_utc) DESC, created_utc DESC
LIMIT 1;
""";

        var row = await _uow.Connection.QuerySingleOrDefaultAsync<BankStatementUploadRow>(new CommandDefinition(
            sql,
            new { TenantId = tenantId, ImportId = importId },
            transaction: _uow.Transaction,
            cancellationToken: ct));

        return row == null ? null : Map(row);
    }

    public async Task<IReadOnlyDictionary<Guid, BankStatementUploadFile>> GetByImportIdsAsync(
        string tenantId,
        IReadOnlyCollection<Guid> importIds,
        CancellationToken ct)
    {
        // An empty collection returns an empty dictionary without querying. Duplicate ids in the
        // input are harmless, because the grouping below collapses them.
        if (importIds.Count == 0)
            return new Dictionary<Guid, BankStatementUploadFile>();

        const string sql = """
SELECT
    id AS Id,
    tenant_id AS TenantId,
    user_id AS UserId,
    source_type AS SourceType,
    source_id AS SourceId,
    original_file_name AS OriginalFileName,
    file_url AS FileUrl,
    file_local_path AS FileLocalPath,
    mime_type AS MimeType,
    content_sha256 AS ContentSha256,
    currency AS Currency,
    status AS StatusRaw,
    attempt_count AS AttemptCount,
    last_attempt_utc AS LastAttemptUtc,
    processing_started_utc AS ProcessingStartedUtc,
    completed_utc AS CompletedUtc,
    import_id AS ImportId,
    error_message AS ErrorMessage,
    created_utc AS CreatedUtc,
    updated_utc AS UpdatedUtc
FROM bank_statement_upload_files
WHERE tenant_id = @TenantId
  AND import_id = ANY(@ImportIds);
""";

        var rows = await _uow.Connection.QueryAsync<BankStatementUploadRow>(new CommandDefinition(
            sql,
            new { TenantId = tenantId, ImportIds = importIds.ToArray() },
            transaction: _uow.Transaction,
            cancellationToken: ct));

        // Picks one upload per import id, ordered by latest completion (or creation if not
        // completed), then creation, then last update. The HasValue filter satisfies the nullable
        // key. The SQL's = ANY already excludes null import ids.
        return rows
            .Select(Map)
            .Where(x => x.ImportId.HasValue)
            .GroupBy(x => x.ImportId!.Value)
            .Select(group => group.OrderByDescending(x => x.CompletedUtc ?? x.CreatedUtc).ThenByDescending(x => x.CreatedUtc).ThenByDescending(x => x.UpdatedUtc).First())
            .ToDictionary(x => x.ImportId!.Value);
    }

    /// <summary>
    /// Only 'failed' is excluded, so pending, processing, completed and discarded uploads with the
    /// same hash all count as existing copies. The newest by completion time, or else creation
    /// time, is returned.
    /// </summary>
    public async Task<BankStatementUploadFile?> GetLatestNonFailedByTenantAndContentSha256Async(
        string tenantId,
        string contentSha256,
        CancellationToken ct)
    {
        const string sql = """
SELECT
    id AS Id,
    tenant_id AS TenantId,
    user_id AS UserId,
    source_type AS SourceType,
    source_id AS SourceId,
    original_file_name AS OriginalFileName,
    file_url AS FileUrl,
    file_local_path AS FileLocalPath,
    mime_type AS MimeType,
    content_sha256 AS ContentSha256,
    currency AS Currency,
    status AS StatusRaw,
    attempt_count AS AttemptCount,
    last_attempt_utc AS LastAttemptUtc,
    processing_started_utc AS ProcessingStartedUtc,
    completed_utc AS CompletedUtc,
    import_id AS ImportId,
    error_message AS ErrorMessage,
    created_utc AS CreatedUtc,
    updated_utc AS UpdatedUtc
FROM bank_statement_upload_files
WHERE tenant_id = @TenantId
  AND content_sha256 = @ContentSha256
  AND status <> 'failed'
ORDER BY COALESCE(completed_utc, created_utc) DESC, created_utc DESC
LIMIT 1;
""";

        var row = await _uow.Connection.QuerySingleOrDefaultAsync<BankStatementUploadRow>(new CommandDefinition(
            sql,
            new
            {
                TenantId = tenantId,
                ContentSha256 = contentSha256
            },
            transaction: _uow.Transaction,
            cancellationToken: ct));

        return row == null ? null : Map(row);
    }

    /// <summary>
    /// A null excludeUploadId disables the exclusion. Passing an upload's own id lets a caller look
    /// for an earlier completed copy without matching that upload itself.
    /// </summary>
    public async Task<BankStatementUploadFile?> GetCompletedByTenantAndContentSha256Async(
        string tenantId,
        string contentSha256,
        Guid? excludeUploadId,
        CancellationToken ct)
    {
        const string sql = """
SELECT
    id AS Id,
    tenant_id AS TenantId,
    user_id AS UserId,
    source_type AS SourceType,
    source_id AS SourceId,
    original_file_name AS OriginalFileName,
    file_url AS FileUrl,
    file_local_path AS FileLocalPath,
    mime_type AS MimeType,
    content_sha256 AS ContentSha256,
    currency AS Currency,
    status AS StatusRaw,
    attempt_count AS AttemptCount,
    last_attempt_utc AS LastAttemptUtc,
    processing_started_utc AS ProcessingStartedUtc,
    completed_utc AS CompletedUtc,
    import_id AS ImportId,
    error_message AS ErrorMessage,
    created_utc AS CreatedUtc,
    updated_utc AS UpdatedUtc
FROM bank_statement_upload_files
WHERE tenant_id = @TenantId
  AND status = 'completed'
  AND content_sha256 = @ContentSha256
  AND (@ExcludeUploadId IS NULL OR id <> @ExcludeUploadId)
ORDER BY COALESCE(completed_utc, created_utc) DESC, created_utc DESC
LIMIT 1;
""";

        var row = await _uow.Connection.QuerySingleOrDefaultAsync<BankStatementUploadRow>(new CommandDefinition(
            sql,
            new
            {
                TenantId = tenantId,
                ContentSha256 = contentSha256,
                ExcludeUploadId = excludeUploadId
            },
            transaction: _uow.Transaction,
            cancellationToken: ct));

        return row == null ? null : Map(row);
    }

    /// <summary>
    /// Returns the number of rows changed. That is 0 when the id does not exist for this tenant,
    /// and the caller can check for it.
    /// </summary>
    public async Task<int> UpdateContentSha256Async(string tenantId, Guid uploadId, string contentSha256, CancellationToken ct)
    {
        const string sql = """
UPDATE bank_statement_upload_files
SET
    content_sha256 = @ContentSha256,
    updated_utc = now()
WHERE tenant_id = @TenantId
  AND id = @UploadId;
""";

        return await _uow.Connection.ExecuteAsync(new CommandDefinition(
            sql,
            new
            {
                TenantId = tenantId,
                UploadId = uploadId,
                ContentSha256 = contentSha256
            },
            transaction: _uow.Transaction,
            cancellationToken: ct));
    }

    /// <summary>
    /// Claims an upload atomically. The eligibility test and the state change are one UPDATE, so
    /// when two workers race for the same row, the second finds it already in 'processing' with a
    /// fresh start time and changes nothing. Completed and discarded rows, rows at the attempt
    /// limit, and failed rows with a terminal code can never be claimed. No tenant filter is
    /// applied, and the failed-row backoff of the candidate list is not rechecked here.
    /// </summary>
    public async Task<bool> TryBeginProcessingAsync(Guid uploadId, int maxAttempts, int staleMinutes, CancellationToken ct)
    {
        const string sql = """
UPDATE bank_statement_upload_files
SET
    status = 'processing',
    attempt_count = attempt_count + 1,
    last_attempt_utc = now(),
    processing_started_utc = now(),
    error_message = NULL,
    updated_utc = now()
WHERE id = @UploadId
  AND status NOT IN ('completed', 'discarded')
  AND attempt_count < @MaxAttempts
  AND NOT (status = 'failed' AND coalesce(error_message, '') = ANY(@TerminalCodes))
  AND (
    status <> 'processing'
    OR processing_started_utc IS NULL
    OR processing_started_utc < (now() - (@StaleMinutes || ' minutes')::interval)
  );
""";

        // StaleMinutes is concatenated into an interval. With 15, a row that started processing 20
        // minutes ago can be reclaimed, but one that started 10 minutes ago cannot. Reclaiming it
        // spends another attempt.
        var affected = await _uow.Connection.ExecuteAsync(new CommandDefinition(
            sql,
            new
            {
                UploadId = uploadId,
                MaxAttempts = maxAttempts,
                StaleMinutes = staleMinutes,
                TerminalCodes = BankStatementMeterCodes.TerminalAtSettlement
            },
            transaction: _uow.Transaction,
            cancellationToken: ct));

        // True means this caller now owns the attempt. False means another worker holds it or the
        // row is no longer eligible.
        return affected > 0;
    }

    /// <summary>
    /// Overwrites import_id with whatever is passed, including null, and clears any earlier error.
    /// </summary>
    public Task MarkProcessedAsync(string tenantId, Guid uploadId, Guid? importId, CancellationToken ct)
    {
        const string sql = """
UPDATE bank_statement_upload_files
SET
    status = 'completed',
    import_id = @ImportId,
    completed_utc = now(),
    error_message = NULL,
    updated_utc = now()
WHERE tenant_id = @TenantId
  AND id = @UploadId;
""";

        return _uow.Connection.ExecuteAsync(new CommandDefinition(
            sql,
            new
            {
                TenantId = tenantId,
                UploadId = uploadId,
                ImportId = importId
            },
            transaction: _uow.Transaction,
            cancellationToken: ct));
    }

    /// <summary>
    /// Unlike MarkProcessedAsync, a null importId keeps the existing import_id. completed_utc is
    /// set here as well, so ordering by completion time also covers discarded rows.
    /// </summary>
    public Task MarkDiscardedAsync(string tenantId, Guid uploadId, Guid? importId, CancellationToken ct)
    {
        const string sql = """
UPDATE bank_statement_upload_files
SET
    status = 'discarded',
    import_id = COALESCE(@ImportId, import_id),
    completed_utc = now(),
    error_message = NULL,
    updated_utc = now()
WHERE tenant_id = @TenantId
  AND id = @UploadId;
""";

        return _uow.Connection.ExecuteAsync(new CommandDefinition(
            sql,
            new
            {
                TenantId = tenantId,
                UploadId = uploadId,
                ImportId = importId
            },
            transaction: _uow.Transaction,
            cancellationToken: ct));
    }

    /// <summary>
    /// Leaves attempt_count and last_attempt_utc as the claim set them, so the backoff in
    /// ListProcessCandidatesAsync is measured from the start of the failed attempt. If errorMessage
    /// equals one of the terminal codes, the row is never listed or claimed again.
    /// </summary>
    public Task MarkFailedAsync(string tenantId, Guid uploadId, string errorMessage, CancellationToken ct)
    {
        const string sql = """
UPDATE bank_statement_upload_files
SET
    status = 'failed',
    error_message = @ErrorMessage,
    updated_utc = now()
WHERE tenant_id = @TenantId
  AND id = @UploadId;
""";

        return _uow.Connection.ExecuteAsync(new CommandDefinition(
            sql,
            new
            {
                TenantId = tenantId,
                UploadId = uploadId,
                ErrorMessage = errorMessage
            },
            transaction: _uow.Transaction,
            cancellationToken: ct));
    }

    /// <summary>
    /// Because it returns to 'pending' rather than 'failed', the row skips the backoff and can be
    /// listed on the next poll. If the row has already moved past 'processing', this does nothing.
    /// </summary>
    public Task ReleaseAttemptAsync(string tenantId, Guid uploadId, CancellationToken ct)
    {
        // Only applies to a row in status 'processing': gives back the attempt its claim consumed.
        const string sql = """
UPDATE bank_statement_upload_files
SET
    status = 'pending',
    attempt_count = GREATEST(attempt_count - 1, 0),
    processing_started_utc = NULL,
    error_message = NULL,
    updated_utc = now()
WHERE tenant_id = @TenantId
  AND id = @UploadId
  AND status = 'processing';
""";

        return _uow.Connection.ExecuteAsync(new CommandDefinition(
            sql,
            new { TenantId = tenantId, UploadId = uploadId },
            transaction: _uow.Transaction,
            cancellationToken: ct));
    }

    private static BankStatementUploadFile Map(BankStatementUploadRow row)
    {
        // Matching ignores case, so "Completed" parses to completed. A null or unrecognised value
        // falls back to pending instead of throwing.
        var status = Enum.TryParse<BankStatementUploadStatus>(row.StatusRaw, true, out var parsed)
            ? parsed
            : BankStatementUploadStatus.pending;

        return new BankStatementUploadFile
        {
            Id = row.Id,
            TenantId = row.TenantId,
            UserId = row.UserId,
            SourceType = row.SourceType,
            SourceId = row.SourceId,
            OriginalFileName = row.OriginalFileName,
            FileUrl = row.FileUrl,
            FileLocalPath = row.FileLocalPath,
            MimeType = row.MimeType,
            ContentSha256 = row.ContentSha256,
            Currency = row.Currency,
            Status = status,
            AttemptCount = row.AttemptCount,
            LastAttemptUtc = row.LastAttemptUtc,
            ProcessingStartedUtc = row.ProcessingStartedUtc,
            CompletedUtc = row.CompletedUtc,
            ImportId = row.ImportId,
            ErrorMessage = row.ErrorMessage,
            CreatedUtc = row.CreatedUtc,
            UpdatedUtc = row.UpdatedUtc
        };
    }

    /// <summary>
    /// Dapper fills this by the column aliases in the queries, so each alias must match a property
    /// name here. Initializers hold for any column a query does not select.
    /// </summary>
    private sealed class BankStatementUploadRow
    {
        public Guid Id { get; init; }
        public string TenantId { get; init; } = string.Empty;
        public string UserId { get; init; } = string.Empty;
        public string SourceType { get; init; } = string.Empty;
        public string SourceId { get; init; } = string.Empty;
        public string OriginalFileName { get; init; }
        public string FileUrl { get; init; }
        public string FileLocalPath { get; init; }
        public string MimeType { get; init; }
        /// <summary>
        /// Left without an initializer, so it stays null in queries that do not select
        /// content_sha256.
        /// </summary>
        public string ContentSha256 { get; init; }
        public string Currency { get; init; } = "EUR";
        /// <summary>
        /// The fallback is stored as the enum name, which Map parses back to pending.
        /// </summary>
        public string StatusRaw { get; init; } = BankStatementUploadStatus.pending.ToString();
        public int AttemptCount { get; init; }
        public DateTimeOffset? LastAttemptUtc { get; init; }
        public DateTimeOffset? ProcessingStartedUtc { get; init; }
        public DateTimeOffset? CompletedUtc { get; init; }
        public Guid? ImportId { get; init; }
        public string? ErrorMessage { get; init; }
        public DateTimeOffset? CreatedUtc { get; init; }
        public DateTimeOffset? UpdatedUtc { get; init; }
    }
}
