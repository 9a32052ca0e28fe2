/*
 * Stores and reads document export batches and their items in PostgreSQL through Dapper, running
 * every command on the unit of work's connection and transaction. A request lists its sources or
 * new document ids, then CreateBatchAsync inserts the batch and its items, or joins the batch that
 * won a concurrent insert. A leased background job later moves the batch from 'preparing' to
 * 'ready' or 'failed' through TryPublishAsync or TryFailAsync. Both calls check that the job is
 * still 'processing' under the same lease token. Sweeps fail batches whose job failed and expire
 * ready batches past expires_utc, while the read methods serve status polling, per-document
 * states, summaries and paged history.
 */
using Dapper;
using System.Data;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Exports;

namespace PririVel.Infrastructure.Persistence;

public sealed class DocumentExportRepository : IDocumentExportRepository
{
    /// <summary>
    /// Every command passes _uow.Transaction, so this class neither opens nor commits anything and
    /// its writes take effect with the caller's commit.
    /// </summary>
    private readonly IUnitOfWork _uow;

    // Column aliases map to the Pascal-case properties of DocumentExportBatch.
    private const string BatchColumns =
        """
        id AS Id, tenant_id AS TenantId, requested_by_tenant_id AS RequestedByTenantId, requested_by_user_id AS RequestedByUserId,
        status AS Status, selection_mode AS SelectionMode, item_count AS ItemCount, included_count AS IncludedCount, artifact_key AS ArtifactKey,
        artifact_sha256 AS ArtifactSha256, artifact_size_bytes AS ArtifactSizeBytes, error_code AS ErrorCode,
        created_utc AS CreatedUtc, ready_utc AS ReadyUtc, expires_utc AS ExpiresUtc
        """;

    public DocumentExportRepository(IUnitOfWork uow) => _uow = uow;

    /// <summary>
    /// Ids that are missing or belong to another tenant are dropped, so the result can be shorter
    /// than the input, and an empty id set returns an empty list. Undated files sort last and id
    /// breaks ties, so the order repeats across calls.
    /// </summary>
    public async Task<IReadOnlyList<DocumentExportSource>> ListSourcesAsync(string tenantId, IReadOnlyCollection<Guid> documentFileIds, CancellationToken ct)
    {
        const string sql = """
            SELECT id AS DocumentFileId, original_file_name AS OriginalFileName, file_local_path AS FileLocalPath
            FROM document_files WHERE tenant_id = @TenantId AND id = ANY(@Ids) ORDER BY issue_date NULLS LAST, id;
            """;
        return (await _uow.Connection.QueryAsync<DocumentExportSource>(new CommandDefinition(sql,
            new { TenantId = tenantId, Ids = documentFileIds.ToArray() }, _uow.Transaction, cancellationToken: ct))).ToArray();
    }

    /// <summary>
    /// Returns (new id, true) when this call inserted the batch, or (existing id, false) when a
    /// unique index rejected the insert and the call joins the winning batch. Items are written
    /// only in the first case.
    /// </summary>
    public async Task<(Guid BatchId, bool Created)> CreateBatchAsync(DocumentExportBatch batch, IReadOnlyList<DocumentExportItem> items, string? requestKey, CancellationToken ct)
    {
        const string insertBatch = """
            INSERT INTO document_export_batches (id, tenant_id, requested_by_tenant_id, requested_by_user_id, item_count, request_key, selection_mode)
            VALUES (@Id, @TenantId, @RequestedByTenantId, @RequestedByUserId, @ItemCount, @RequestKey, @SelectionMode)
            -- No conflict target: the request-key index AND the one-incremental-export-in-preparation index (migration 104) both mean "lost the race, join the winner".
            -- With a target, a violation of the OTHER index raised 23505 and the loser of a concurrent request got an error instead of AlreadyInProgress.
            ON CONFLICT DO NOTHING
            RETURNING id;
            """;
        // When ON CONFLICT DO NOTHING skips the row, RETURNING yields no row and the scalar is
        // null. That null is the signal for the join branch below.
        var newId = await _uow.Connection.ExecuteScalarAsync<Guid?>(new CommandDefinition(insertBatch, new
        {
            batch.Id,
            batch.TenantId,
            batch.RequestedByTenantId,
            batch.RequestedByUserId,
            batch.ItemCount,
            RequestKey = requestKey,
            batch.SelectionMode,
        }, _uow.Transaction, cancellationToken: ct));

        if (newId is null)
        {
            // Lost the race: return the batch the other request created instead of failing.
            // Under an Idempotency-Key the key lookup finds it. Without one, fall back to
            // the "an incremental export for this client is already in preparation" check.
            var existing = requestKey is null ? null : await _uow.Connection.ExecuteScalarAsync<Guid?>(new CommandDefinition(
                "SELECT id FROM document_export_batches WHERE requested_by_user_id = @User AND request_key = @Key AND tenant_id = @TenantId;",
                new { User = batch.RequestedByUserId, Key = requestKey, TenantId = batch.TenantId }, _uow.Transaction, cancellationToken: ct));
            // The fallback also runs when a request key was given but found nothing, as when the
            // conflict came from the incremental-export index under a fresh key. The arguments go
            // in firm, client order, matching FindActiveIncrementalAsync.
            existing ??= await FindActiveIncrementalAsync(batch.RequestedByTenantId, batch.TenantId, ct);
            // Neither lookup found a row for the conflict, so there is no batch to return.
            if (existing is null) throw new InvalidOperationException("Export batch insert conflicted but no existing batch was found.");
            return (existing.Value, false);
        }

        const string insertItem = """
            INSERT INTO document_export_items (id, batch_id, tenant_id, document_file_id, position, entry_name, source_relative_path)
            VALUES (@Id, @BatchId, @TenantId, @DocumentFileId, @Position, @EntryName, @SourceRelativePath);
            """;
        // Given an enumerable, Dapper runs the insert once per element, so an empty item list
        // inserts nothing. Each row takes its tenant id from the batch, not from the item.
        await _uow.Connection.ExecuteAsync(new CommandDefinition(insertItem,
            items.Select(i => new
            {
                i.Id,
                i.BatchId,
                batch.TenantId,
                i.DocumentFileId,
                i.Position,
                i.EntryName,
                i.SourceRelativePath
            }),
            _uow.Transaction, cancellationToken: ct));

        // RETURNING id gave back @Id, so batch.Id is the id that was stored.
        return (batch.Id, true);
    }

    /// <summary>
    /// Filtering by tenant returns null for a batch id that belongs to another tenant.
    /// </summary>
    public Task<DocumentExportBatch?> GetBatchAsync(Guid batchId, string tenantId, CancellationToken ct)
    {
        const string sql = $"SELECT {BatchColumns} FROM document_export_batches WHERE id = @Id AND tenant_id = @TenantId;";
        return _uow.Connection.QuerySingleOrDefaultAsync<DocumentExportBatch>(new CommandDefinition(sql, new { Id = batchId, TenantId = tenantId }, _uow.Transaction, cancellationToken: ct));
    }

    /// <summary>
    /// This filters only by batch id, with no tenant check, so callers resolve the batch under the
    /// tenant first, for example with GetBatchAsync.
    /// </summary>
    public async Task<IReadOnlyList<DocumentExportItem>> ListItemsAsync(Guid batchId, CancellationToken ct)
    {
        const string sql = """
            SELECT id AS Id, batch_id AS BatchId, document_file_id AS DocumentFileId, position AS Position, entry_name AS EntryName,
                   source_relative_path AS SourceRelativePath, status AS Status
            FROM document_export_items WHERE batch_id = @BatchId ORDER BY position;
            """;
        return (await _uow.Connection.QueryAsync<DocumentExportItem>(new CommandDefinition(sql, new { BatchId = batchId }, _uow.Transaction, cancellationToken: ct))).ToArray();
    }

    /// <summary>One row of the status GET. The column aliases match the property
    /// names, which Dapper maps by name onto this type.</summary>
    private sealed class StatusRow
    {
        public Guid ExportId { get; set; }
        public string Status { get; set; } = string.Empty;
        public int ItemCount { get; set; }
        public int IncludedCount { get; set; }
        public string? ErrorCode { get; set; }
        public DateTimeOffset CreatedUtc { get; set; }
        public DateTimeOffset? ExpiresUtc { get; set; }
        /// <summary>
        /// This holds the zip job's progress_current, and COALESCE makes it 0 while no matching job
        /// row exists.
        /// </summary>
        public int JobCompleted { get; set; }
    }

    /// <summary>
    /// Besides the tenant, the requesting user must match, so another user in the same tenant gets
    /// null for the same batch id.
    /// </summary>
    public async Task<DocumentExportStatusView?> GetStatusAsync(Guid batchId, string tenantId, string requestedByUserId, CancellationToken ct)
    {
        const string sql = """
            SELECT b.id AS ExportId, b.status AS Status, b.item_count AS ItemCount, b.included_count AS IncludedCount, b.error_code AS ErrorCode,
                   b.created_utc AS CreatedUtc, b.expires_utc AS ExpiresUtc, COALESCE(j.progress_current, 0) AS JobCompleted
            FROM document_export_batches b
            LEFT JOIN background_jobs j ON j.job_type = 'create_zip_documents' AND j.context_id = b.id
            WHERE b.id = @Id AND b.tenant_id = @TenantId AND b.requested_by_user_id = @User;
            """;
        var row = await _uow.Connection.QuerySingleOrDefaultAsync<StatusRow>(new CommandDefinition(sql, new { Id = batchId, TenantId = tenantId, User = requestedByUserId }, _uow.Transaction, cancellationToken: ct));
        if (row is null) return null;
        // A ready batch reports every item as done even if the job counter lags. Otherwise
        // progress is capped at the item count: JobCompleted 12 with ItemCount 10 gives 10, and 3
        // gives 3.
        var completed = row.Status == "ready" ? row.ItemCount : Math.Min(row.JobCompleted, row.ItemCount);
        return new DocumentExportStatusView(row.ExportId, row.Status, completed, row.ItemCount, row.ErrorCode, row.CreatedUtc, row.ExpiresUtc);
    }

    /// <summary>
    /// Runs as one statement. When the owner CTE is empty because the lease moved or the job left
    /// 'processing', both updates match nothing and the result is false. PostgreSQL runs
    /// data-modifying CTEs even when the outer query never reads them, so flagged executes.
    /// included_count subtracts the unavailable count: 10 items with 2 unavailable gives 8, and an
    /// empty list leaves it equal to item_count.
    /// </summary>
    public async Task<bool> TryPublishAsync(Guid batchId, Guid jobId, Guid leaseToken, string artifactKey, string sha256, long sizeBytes, IReadOnlyCollection<Guid> unavailableItemIds, DateTimeOffset expiresUtc, CancellationToken ct)
    {
        const string sql = """
            WITH owner AS (
              SELECT 1 FROM background_jobs WHERE id = @JobId AND lease_token = @Token AND status = 'processing'),
            flagged AS (
              UPDATE document_export_items SET status = 'unavailable'
              WHERE batch_id = @BatchId AND id = ANY(@Unavailable) AND EXISTS (SELECT 1 FROM owner) RETURNING 1),
            published AS (
              UPDATE document_export_batches SET status = 'ready', artifact_key = @Key, artifact_sha256 = @Sha, artifact_size_bytes = @Size,
                included_count = item_count - @UnavailableCount, ready_utc = now(), expires_utc = @Expires, error_code = NULL
              WHERE id = @BatchId AND status = 'preparing' AND EXISTS (SELECT 1 FROM owner) RETURNING 1)
            SELECT count(*)::int FROM published;
            """;
        var count = await _uow.Connection.ExecuteScalarAsync<int>(new CommandDefinition(sql, new
        {
            BatchId = batchId,
            JobId = jobId,
            Token = leaseToken,
            Key = artifactKey,
            Sha = sha256,
            Size = sizeBytes,
            Unavailable = unavailableItemIds.ToArray(),
            UnavailableCount = unavailableItemIds.Count,
            Expires = expiresUtc
        }, _uow.Transaction, cancellationToken: ct));
        // Only a batch that moved from 'preparing' returns true. A repeated publish finds status
        // 'ready' and returns false.
        return count == 1;
    }

    /// <summary>
    /// Uses the same lease guard as TryPublishAsync. It returns false when the batch is no longer
    /// 'preparing' or the job lost its lease, so a late worker cannot overwrite a result.
    /// </summary>
    public async Task<bool> TryFailAsync(Guid batchId, Guid jobId, Guid leaseToken, string errorCode, CancellationToken ct)
    {
        const string sql = """
            UPDATE document_export_batches b SET status = 'failed', error_code = @Code
            WHERE b.id = @BatchId AND b.status = 'preparing'
              AND EXISTS (SELECT 1 FROM background_jobs WHERE id = @JobId AND lease_token = @Token AND status = 'processing');
            """;
        return await _uow.Connection.ExecuteAsync(new CommandDefinition(sql, new { BatchId = batchId, JobId = jobId, Token = leaseToken, Code = errorCode }, _uow.Transaction, cancellationToken: ct)) == 1;
    }

    /// <summary>
    /// A sweep with no lease check. It fails every preparing batch whose create_zip_documents job
    /// has status 'failed', copying the job's error code or 'job_failed', and returns the updated
    /// rows so the caller can act on each one.
    /// </summary>
    public async Task<IReadOnlyList<DocumentExportBatch>> FailBatchesOfFailedJobsAsync(CancellationToken ct)
    {
        // RETURNING mirrors BatchColumns.
        const string sql = """
            UPDATE document_export_batches b SET status = 'failed', error_code = COALESCE(j.error_code, 'job_failed')
            FROM background_jobs j
            WHERE j.job_type = 'create_zip_documents' AND j.context_id = b.id AND j.status = 'failed' AND b.status = 'preparing'
            RETURNING b.id AS Id, b.tenant_id AS TenantId, b.requested_by_tenant_id AS RequestedByTenantId, b.requested_by_user_id AS RequestedByUserId,
              b.status AS Status, b.selection_mode AS SelectionMode, b.item_count AS ItemCount, b.included_count AS IncludedCount, b.artifact_key AS ArtifactKey,
              b.artifact_sha256 AS ArtifactSha256, b.artifact_size_bytes AS ArtifactSizeBytes, b.error_code AS ErrorCode,
              b.created_utc AS CreatedUtc, b.ready_utc AS ReadyUtc, b.expires_utc AS ExpiresUtc;
            """;
        return (await _uow.Connection.QueryAsync<DocumentExportBatch>(new CommandDefinition(sql, transaction: _uow.Transaction, cancellationToken: ct))).ToArray();
    }

    /// <summary>
    /// The oldest expiry comes first and the result is capped at limit, so repeated calls work
    /// through a backlog in order.
    /// </summary>
    public async Task<IReadOnlyList<DocumentExportBatch>> ListExpiredReadyAsync(int limit, CancellationToken ct)
    {
        const string sql = $"SELECT {BatchColumns} FROM document_export_batches WHERE status = 'ready' AND expires_utc <= now() ORDER BY expires_utc LIMIT @Limit;";
        return (await _uow.Connection.QueryAsync<DocumentExportBatch>(new CommandDefinition(sql, new { Limit = limit }, _uow.Transaction, cancellationToken: ct))).ToArray();
    }

    /// <summary>
    /// Clearing artifact_key keeps CanDownload false from then on. The status guard makes a
    /// repeated call a no-op, and the stored artifact itself is not touched here.
    /// </summary>
    public Task MarkExpiredAsync(Guid batchId, CancellationToken ct)
    {
        const string sql = "UPDATE document_export_batches SET status = 'expired', artifact_key = NULL WHERE id = @Id AND status = 'ready';";
        return _uow.Connection.ExecuteAsync(new CommandDefinition(sql, new { Id = batchId }, _uow.Transaction, cancellationToken: ct));
    }

    public async Task<IReadOnlyDictionary<Guid, DocumentExportState>> ListStatesAsync(string firmTenantId, string clientTenantId, IReadOnlyCollection<Guid> documentFileIds, CancellationToken ct)
    {
        // An empty id set returns early without a query.
        if (documentFileIds.Count == 0) return new Dictionary<Guid, DocumentExportState>();
        var sql = $"""
            SELECT d.id AS Id, {DocumentExportSql.Included("d")} AS Included, {DocumentExportSql.HasStoredFile("d")} AS HasFile
            FROM document_files d WHERE d.tenant_id = @TenantId AND d.id = ANY(@Ids);
            """;
        // The firm tenant id is passed as ExportFirm, the name the DocumentExportSql fragments read
        // from the parameters.
        var rows = await _uow.Connection.QueryAsync<(Guid Id, bool Included, bool HasFile)>(new CommandDefinition(sql,
            new { TenantId = clientTenantId, Ids = documentFileIds.ToArray(), ExportFirm = firmTenantId }, _uow.Transaction, cancellationToken: ct));
        // Precedence runs as follows: an included file maps to Included even without a stored
        // file, a file that is not included but has one maps to New, and a file with neither maps
        // to Unavailable. Ids outside the client tenant are absent from the dictionary.
        return rows.ToDictionary(r => r.Id, r => r.Included ? DocumentExportState.Included : r.HasFile ? DocumentExportState.New : DocumentExportState.Unavailable);
    }

    public async Task<DocumentExportSummary> GetSummaryAsync(string firmTenantId, string clientTenantId, IReadOnlyList<string>? periods, int maxDocumentsPerExport, CancellationToken ct)
    {
        // A null or empty period list means all periods. Periods compare as 'YYYY-MM' text against
        // issue_date, so a filter of "2024-03" matches any March issue date, and files with no
        // issue date never match once a filter applies.
        var periodFilter = periods is { Count: > 0 } ? " AND to_char(d.issue_date, 'YYYY-MM') = ANY(@Periods)" : string.Empty;
        var args = new { TenantId = clientTenantId, ExportFirm = firmTenantId, Periods = periods?.ToArray() };
        const string ready = """
            SELECT max(ready_utc) FROM document_export_batches
            WHERE tenant_id = @TenantId AND requested_by_tenant_id = @ExportFirm AND status IN ('ready', 'expired');
            """;
        // The three counts split the exportable files with no overlap: included, then not included
        // but with a stored file (new), then neither (unavailable).
        var sql = $"""
            SELECT count(*) FILTER (WHERE NOT x.included AND x.has_file)::int AS NewCount,
                   count(*) FILTER (WHERE x.included)::int AS IncludedCount,
                   count(*) FILTER (WHERE NOT x.included AND NOT x.has_file)::int AS UnavailableCount
            FROM (SELECT {DocumentExportSql.Included("d")} AS included, {DocumentExportSql.HasStoredFile("d")} AS has_file
                  FROM document_files d WHERE d.tenant_id = @TenantId AND {DocumentExportSql.Exportable("d")}{periodFilter}) x;
            """;
        var counts = await _uow.Connection.QuerySingleAsync<(int NewCount, int IncludedCount, int UnavailableCount)>(new CommandDefinition(sql, args, _uow.Transaction, cancellationToken: ct));
        var lastReady = await _uow.Connection.ExecuteScalarAsync<DateTime?>(new CommandDefinition(ready, args, _uow.Transaction, cancellationToken: ct));
        // Dapper reads the timestamp as a DateTime. Marking it UTC before wrapping gives a zero
        // offset, and null means the firm has no ready or expired batch for this client.
        return new DocumentExportSummary(counts.NewCount, counts.IncludedCount, counts.UnavailableCount, lastReady is { } d ? new DateTimeOffset(DateTime.SpecifyKind(d, DateTimeKind.Utc)) : null, maxDocumentsPerExport);
    }

    /// <summary>
    /// Uses the same "new" rule as NewCount in GetSummaryAsync and the same order as
    /// ListSourcesAsync, so the ids taken are the oldest-issued new files, at most limit of them.
    /// </summary>
    public async Task<IReadOnlyList<Guid>> ListNewDocumentIdsAsync(string firmTenantId, string clientTenantId, IReadOnlyList<string>? periods, int limit, CancellationToken ct)
    {
        var periodFilter = periods is { Count: > 0 } ? " AND to_char(d.issue_date, 'YYYY-MM') = ANY(@Periods)" : string.Empty;
        var sql = $"""
            SELECT d.id FROM document_files d
            WHERE d.tenant_id = @TenantId AND {DocumentExportSql.Exportable("d")} AND {DocumentExportSql.HasStoredFile("d")}
              AND NOT {DocumentExportSql.Included("d")}{periodFilter}
            ORDER BY d.issue_date NULLS LAST, d.id LIMIT @Limit;
            """;
        var rows = await _uow.Connection.QueryAsync<Guid>(new CommandDefinition(sql,
            new { TenantId = clientTenantId, ExportFirm = firmTenantId, Periods = periods?.ToArray(), Limit = limit }, _uow.Transaction, cancellationToken: ct));
        return rows.ToArray();
    }

    /// <summary>
    /// Matches only incremental ('new_documents') batches still in 'preparing'. LIMIT 1 returns one
    /// such id or null, and CreateBatchAsync uses it to find the winner of a race.
    /// </summary>
    public Task<Guid?> FindActiveIncrementalAsync(string firmTenantId, string clientTenantId, CancellationToken ct)
    {
        const string sql = """
            SELECT id FROM document_export_batches
            WHERE tenant_id = @TenantId AND requested_by_tenant_id = @Firm AND selection_mode = 'new_documents' AND status = 'preparing'
            LIMIT 1;
            """;
        return _uow.Connection.ExecuteScalarAsync<Guid?>(new CommandDefinition(sql, new { TenantId = clientTenantId, Firm = firmTenantId }, _uow.Transaction, cancellationToken: ct));
    }

    /// <summary>One history row as Dapper maps the aliased DB columns, kept flat so
    /// `CanDownload` (status/artifact/expiry/requester all satisfied) is computed in SQL.</summary>
    private sealed class HistoryRow
    {
        public Guid ExportId { get; set; }
        public string Status { get; set; } = string.Empty;
        public string SelectionMode { get; set; } = string.Empty;
        public int ItemCount { get; set; }
        public int IncludedCount { get; set; }
        public string? RequestedByName { get; set; }
        public bool RequestedByMe { get; set; }
        public DateTimeOffset CreatedUtc { get; set; }
        public DateTimeOffset? ExpiresUtc { get; set; }
        public string? ErrorCode { get; set; }
        public bool CanDownload { get; set; }
    }

    /// <summary>
    /// Page is raised to at least 1 and page size is clamped to 1 through 50. The returned page
    /// echoes these clamped values.
    /// </summary>
    public async Task<DocumentExportHistoryPage> ListHistoryAsync(string firmTenantId, string clientTenantId, string actorUserId, int page, int pageSize, CancellationToken ct)
    {
        page = Math.Max(1, page);
        pageSize = Math.Clamp(pageSize, 1, 50);
        // The offset is computed in long: page 3 with size 20 gives offset 40.
        var args = new { TenantId = clientTenantId, Firm = firmTenantId, Actor = actorUserId, Offset = (long)(page - 1) * pageSize, PageSize = pageSize };
        const string countSql = "SELECT count(*)::int FROM document_export_batches WHERE tenant_id = @TenantId AND requested_by_tenant_id = @Firm;";
        // The total is counted separately and covers all batches this firm made for the client,
        // across every page.
        var total = await _uow.Connection.ExecuteScalarAsync<int>(new CommandDefinition(countSql, args, _uow.Transaction, cancellationToken: ct));
        // Dapper maps columns onto HistoryRow's properties by name, so the
        // table columns must be aliased to match each property name exactly.
        // Status/SelectionMode stay as string
        // (DocumentExportHistoryItem.Status/SelectionMode are strings).
        const string sql = """
            SELECT b.id AS ExportId, b.status AS Status, b.selection_mode AS SelectionMode, b.item_count AS ItemCount, b.included_count AS IncludedCount,
                   COALESCE(NULLIF(btrim(u.name), ''), u.email) AS RequestedByName, b.requested_by_user_id = @Actor AS RequestedByMe,
                   b.created_utc AS CreatedUtc, b.expires_utc AS ExpiresUtc, b.error_code AS ErrorCode,
                   (b.status = 'ready' AND b.artifact_key IS NOT NULL AND b.expires_utc > now() AND b.requested_by_user_id = @Actor) AS CanDownload
            FROM document_export_batches b
            LEFT JOIN "user" u ON u.id = b.requested_by_user_id
            WHERE b.tenant_id = @TenantId AND b.requested_by_tenant_id = @Firm
            ORDER BY b.created_utc DESC, b.id OFFSET @Offset LIMIT @PageSize;
            """;
        var rows = await _uow.Connection.QueryAsync<HistoryRow>(new CommandDefinition(sql, args, _uow.Transaction, cancellationToken: ct));
        // RequestedByName is the trimmed user name, falling back to email when the name is blank.
        // CanDownload is true only for the actor's own ready batch that still has an artifact and
        // has not expired.
        var items = rows.Select(r => new DocumentExportHistoryItem(r.ExportId, r.Status, r.SelectionMode, r.ItemCount, r.IncludedCount, r.RequestedByName!, r.RequestedByMe, r.CreatedUtc, r.ExpiresUtc, r.ErrorCode, r.CanDownload)).ToArray();
        return new DocumentExportHistoryPage(items, total, page, pageSize);
    }
}
