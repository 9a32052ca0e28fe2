/*
 * Runs a PDF-generation work queue held in the delivery_pdf_* columns of document_files, where
 * status moves from NULL to 'pending' and then to 'ready' or 'failed'. QueueLegacyImagesAsync
 * feeds jpg/png uploads into the queue under a cap on pending rows. ClaimPendingAsync hands
 * batches to workers, and TryClaimOnDemandAsync claims a single document directly; each claim
 * stamps a start time and bumps the attempt count. Workers report back through MarkReadyAsync or
 * MarkFailedAsync, and both touch only rows still 'pending'. A claim older than staleMinutes
 * counts as abandoned and may be retaken.
 */
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Invoices;

namespace PririVel.Infrastructure.Persistence;

/// <summary>Fila <c>delivery_pdf_*</c> em <c>document_files</c>.</summary>
public sealed class DeliveryPdfRepository : IDeliveryPdfRepository
{
    /// <summary>
    /// Stored error text is cut to this many characters.
    /// </summary>
    private const int MaxErrorLength = 500;

    private readonly IUnitOfWork _uow;

    public DeliveryPdfRepository(IUnitOfWork uow)
    {
        _uow = uow;
    }

    /// <summary>
    /// Exhausted rows are failed first, then up to batchSize rows are claimed. The claim query
    /// skips rows with attempts at or above the limit. Without the first step, such rows would stay
    /// 'pending' forever.
    /// </summary>
    public async Task<IReadOnlyList<DeliveryPdfWorkItem>> ClaimPendingAsync(
        int batchSize, int maxAttempts, int staleMinutes, CancellationToken ct)
    {
        // Only rows that are unclaimed or stale are failed, so a worker running a final attempt
        // can still report. COALESCE keeps the last real error over the generic message.
        const string finalizeExhausted = @"UPDATE document_files
SET delivery_pdf_status = 'failed',
    delivery_pdf_error = COALESCE(delivery_pdf_error, 'Tentativas de geração de PDF esgotadas.'),
    delivery_pdf_started_utc = NULL
WHERE delivery_pdf_status = 'pending'
  AND delivery_pdf_attempts >= @MaxAttempts
  AND (delivery_pdf_started_utc IS NULL
       OR delivery_pdf_started_utc < now() - make_interval(mins => @StaleMinutes));";

        // SKIP LOCKED lets concurrent workers take disjoint batches without blocking, oldest
        // detected first. Tenants whose closure_state is not 'active' are excluded. AttemptCount
        // is the incremented value, so a first claim returns 1.
        const string claim = @"WITH picked AS (
    SELECT id
    FROM document_files
    WHERE delivery_pdf_status = 'pending'
      AND source = 'upload'
      AND NOT EXISTS (SELECT 1 FROM tenant tact WHERE tact.id = document_files.tenant_id AND tact.closure_state <> 'active')
      AND file_local_path IS NOT NULL
      AND user_id IS NOT NULL
      AND delivery_pdf_attempts < @MaxAttempts
      AND (delivery_pdf_started_utc IS NULL
           OR delivery_pdf_started_utc < now() - make_interval(mins => @StaleMinutes))
    ORDER BY detected_utc
    LIMIT @BatchSize
    FOR UPDATE SKIP LOCKED
)
UPDATE document_files d
SET delivery_pdf_started_utc = now(),
    delivery_pdf_attempts = d.delivery_pdf_attempts + 1
FROM picked
WHERE d.id = picked.id
RETURNING d.id AS DocumentFileId, d.tenant_id AS TenantId, d.user_id AS UserId,
          d.file_local_path AS FileLocalPath, d.delivery_pdf_attempts AS AttemptCount;";

        await _uow.Connection.ExecuteAsync(new CommandDefinition(
            finalizeExhausted, new { MaxAttempts = maxAttempts, StaleMinutes = staleMinutes },
            _uow.Transaction, cancellationToken: ct));

        var rows = await _uow.Connection.QueryAsync<DeliveryPdfWorkItem>(new CommandDefinition(
            claim, new { BatchSize = batchSize, MaxAttempts = maxAttempts, StaleMinutes = staleMinutes },
            _uow.Transaction, cancellationToken: ct));
        return rows.ToList();
    }

    /// <summary>
    /// Returns only documents of this tenant; unknown ids or ids from other tenants are simply
    /// absent from the list. The ids are passed as an array for ANY.
    /// </summary>
    public async Task<IReadOnlyList<DocumentPdfSource>> ListPdfSourcesAsync(
        string tenantId, IReadOnlyCollection<Guid> documentIds, CancellationToken ct)
    {
        const string sql = @"SELECT id AS DocumentFileId, tenant_id AS TenantId, user_id AS UserId, file_local_path AS FileLocalPath,
       delivery_pdf_status AS DeliveryPdfStatus, delivery_pdf_path AS DeliveryPdfPath, delivery_pdf_attempts AS DeliveryPdfAttempts
FROM document_files WHERE tenant_id = @TenantId AND id = ANY(@Ids);";
        var rows = await _uow.Connection.QueryAsync<DocumentPdfSource>(new CommandDefinition(
            sql, new { TenantId = tenantId, Ids = documentIds.ToArray() }, _uow.Transaction, cancellationToken: ct));
        return rows.ToList();
    }

    /// <summary>
    /// Claims one document right away when it has never been queued, when it failed with attempts
    /// left, or when it is pending but unclaimed or stale. Returns the new attempt count, or null
    /// when nothing matched. With maxAttempts 3, a failed row at 2 attempts becomes pending and
    /// returns 3; at 3 it returns null.
    /// </summary>
    public Task<int?> TryClaimOnDemandAsync(
        Guid documentId, string tenantId, int maxAttempts, int staleMinutes, CancellationToken ct)
    {
        const string sql = @"UPDATE document_files
SET delivery_pdf_status = 'pending',
    delivery_pdf_started_utc = now(),
    delivery_pdf_attempts = delivery_pdf_attempts + 1
WHERE id = @DocumentId AND tenant_id = @TenantId
  AND file_local_path IS NOT NULL AND user_id IS NOT NULL
  AND (   delivery_pdf_status IS NULL
       OR (delivery_pdf_status = 'failed'  AND delivery_pdf_attempts < @MaxAttempts)
       OR (delivery_pdf_status = 'pending' AND delivery_pdf_attempts < @MaxAttempts
           AND (delivery_pdf_started_utc IS NULL OR delivery_pdf_started_utc < now() - make_interval(mins => @StaleMinutes))))
RETURNING delivery_pdf_attempts;";
        return _uow.Connection.ExecuteScalarAsync<int?>(new CommandDefinition(
            sql, new { DocumentId = documentId, TenantId = tenantId, MaxAttempts = maxAttempts, StaleMinutes = staleMinutes },
            _uow.Transaction, cancellationToken: ct));
    }

    /// <summary>
    /// The capacity is n = max(min(batchSize, maxPending - pendingCount), 0). With batch 50, cap
    /// 200 and 180 pending, 20 rows are queued; with 210 pending, none are. Candidates are unqueued
    /// uploads whose trimmed path ends in .jpg, .jpeg or .png in any case. The start time stays
    /// NULL so ClaimPendingAsync can take them at once. Returns the number of rows queued.
    /// </summary>
    public async Task<int> QueueLegacyImagesAsync(int batchSize, int maxPending, CancellationToken ct)
    {
        const string sql = @"WITH room AS (
    SELECT GREATEST(LEAST(@BatchSize, @MaxPending - count(*)), 0)::int AS n
    FROM document_files
    WHERE delivery_pdf_status = 'pending'
),
picked AS (
    SELECT id
    FROM document_files
    WHERE delivery_pdf_status IS NULL
      AND source = 'upload'
      AND user_id IS NOT NULL
      AND lower(btrim(COALESCE(file_local_path, ''))) ~ '[.](jpe?g|png)$'
    ORDER BY detected_utc, id
    LIMIT (SELECT n FROM room)
    FOR UPDATE SKIP LOCKED
)
UPDATE document_files d
SET delivery_pdf_status = 'pending',
    delivery_pdf_started_utc = NULL
FROM picked
WHERE d.id = picked.id
  AND d.delivery_pdf_status IS NULL;";

        return await _uow.Connection.ExecuteAsync(new CommandDefinition(
            sql, new { BatchSize = batchSize, MaxPending = maxPending }, _uow.Transaction, cancellationToken: ct));
    }

    /// <summary>
    /// Succeeds only while the row is still 'pending' for this tenant and user. It returns false if
    /// the row was already failed, for example by ClaimPendingAsync's exhaustion step. Clears the
    /// error and start time.
    /// </summary>
    public async Task<bool> MarkReadyAsync(
        Guid documentId, string tenantId, string userId, string relativePath, string sha256, CancellationToken ct)
    {
        const string sql = @"UPDATE document_files
SET delivery_pdf_status = 'ready',
    delivery_pdf_path = @RelativePath,
    delivery_pdf_sha256 = @Sha256,
    delivery_pdf_error = NULL,
    delivery_pdf_started_utc = NULL
WHERE id = @DocumentId AND tenant_id = @TenantId AND user_id = @UserId
  AND delivery_pdf_status = 'pending';";
        var affected = await _uow.Connection.ExecuteAsync(new CommandDefinition(
            sql, new { DocumentId = documentId, TenantId = tenantId, UserId = userId, RelativePath = relativePath, Sha256 = sha256 },
            _uow.Transaction, cancellationToken: ct));
        return affected > 0;
    }

    /// <summary>
    /// The row fails for good when the error is permanent or attempts have reached maxAttempts.
    /// Otherwise it goes back to 'pending' with no start time, ready for the next claim. With
    /// maxAttempts 3, a transient error at attempt 2 requeues and one at attempt 3 fails. Rows that
    /// are no longer pending are left unchanged, and nothing reports that.
    /// </summary>
    public async Task MarkFailedAsync(
        Guid documentId, string tenantId, string userId, string error, bool permanent, int maxAttempts, CancellationToken ct)
    {
        // Truncation counts UTF-16 characters, and error must not be null.
        var trimmed = error.Length <= MaxErrorLength ? error : error[..MaxErrorLength];
        const string sql = @"UPDATE document_files
SET delivery_pdf_status = CASE WHEN @Permanent OR delivery_pdf_attempts >= @MaxAttempts
                               THEN 'failed' ELSE 'pending' END,
    delivery_pdf_error = @Error,
    delivery_pdf_started_utc = NULL
WHERE id = @DocumentId AND tenant_id = @TenantId AND user_id = @UserId
  AND delivery_pdf_status = 'pending';";
        await _uow.Connection.ExecuteAsync(new CommandDefinition(sql, new
        {
            DocumentId = documentId, TenantId = tenantId, UserId = userId,
            Error = trimmed, Permanent = permanent, MaxAttempts = maxAttempts
        }, _uow.Transaction, cancellationToken: ct));
    }
}
