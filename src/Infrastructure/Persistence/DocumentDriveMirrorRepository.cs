/*
 * Keeps the queue of jobs that copy uploaded documents into each tenant user's drive, filed under
 * a target year and month, one row per document in document_drive_mirrors. Enqueue methods create
 * or reset rows as 'pending'. ListCandidatesAsync picks rows that have a deliverable PDF,
 * TryBeginAsync claims one as 'processing', and MarkMirroredAsync or MarkFailedAsync records the
 * outcome. CountBlockedAsync reports queued rows the candidate query leaves out. Every statement
 * runs on the unit of work's connection and transaction, so its writes commit or roll back with
 * the caller's work.
 */
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Drive;

namespace PririVel.Infrastructure.Persistence;

public sealed class DocumentDriveMirrorRepository : IDocumentDriveMirrorRepository
{
    /// <summary>
    /// Supplies both the connection and the current transaction; this class never opens, commits or
    /// disposes either.
    /// </summary>
    private readonly IUnitOfWork _uow;

    public DocumentDriveMirrorRepository(IUnitOfWork uow)
    {
        _uow = uow;
    }

    /// <summary>
    /// Backfills a 'pending' row for each uploaded document that has a user and an issue date but
    /// no mirror row, oldest detected first, at most batchSize per call. The target year and month
    /// are the calendar parts of issue_date. The LEFT JOIN with m.id IS NULL keeps only documents
    /// without a row. ON CONFLICT DO NOTHING makes a row inserted concurrently between the select
    /// and the insert a skip rather than an error. A result of 0 means nothing was left to enqueue,
    /// or batchSize was 0.
    /// </summary>
    public Task<int> EnqueueMissingUploadMirrorsAsync(int batchSize, CancellationToken ct)
    {
        const string sql = """
            INSERT INTO document_drive_mirrors (
              tenant_id,
              user_id,
              document_file_id,
              target_year,
              target_month,
              status
            )
            SELECT
              d.tenant_id,
              d.user_id,
              d.id,
              EXTRACT(YEAR FROM d.issue_date)::int,
              EXTRACT(MONTH FROM d.issue_date)::int,
              'pending'
            FROM document_files d
            LEFT JOIN document_drive_mirrors m
              ON m.tenant_id = d.tenant_id
             AND m.user_id = d.user_id
             AND m.document_file_id = d.id
            WHERE m.id IS NULL
              AND d.source = 'upload'
              AND d.user_id IS NOT NULL
              AND d.issue_date IS NOT NULL
            ORDER BY d.detected_utc
            LIMIT @BatchSize
            ON CONFLICT (tenant_id, user_id, document_file_id) DO NOTHING;
            """;
        var cmd = new CommandDefinition(sql, new { BatchSize = batchSize }, _uow.Transaction, cancellationToken: ct);
        // ExecuteAsync returns the number of rows actually inserted, which excludes conflicts.
        return _uow.Connection.ExecuteAsync(cmd);
    }

    /// <summary>
    /// Besides the artifact rule above, a row needs an enabled drive connection for the same tenant
    /// and user, and its tenant must not have a closure_state other than 'active'. A tenant with no
    /// tenant row still passes, because the check is NOT EXISTS. 'processing' rows are returned
    /// too, so TryBeginAsync decides whether a stalled claim may be retaken. A ready converted PDF
    /// supplies both path and hash; otherwise the original path is used with the mirror's stored
    /// hash, falling back to the document's hash. Rows never updated come first, then the oldest.
    /// Once attempt_count reaches maxAttempts a row is no longer returned.
    /// </summary>
    public async Task<IReadOnlyList<UploadDriveMirrorWorkItem>> ListCandidatesAsync(int batchSize, int maxAttempts, CancellationToken ct)
    {
        // Pure-image uploads (no PDF artifact produced by the conversion
        // service) are excluded here so the uploader cannot silently mirror
        // the original image as if it were the fiscal document. They are
        // surfaced as blocked counts by CountBlockedAsync so a non-ready
        // legacy image never vanishes without an explanation. Queued original
        // PDFs stay mirror-eligible (delivery_pdf_status NULL).
        const string sql = """
            SELECT
              m.id AS MirrorId,
              m.document_file_id AS DocumentFileId,
              m.tenant_id AS TenantId,
              m.user_id AS UserId,
              d.drive_file_id AS ExternalFileId,
              m.target_year AS TargetYear,
              m.target_month AS TargetMonth,
              c.root_folder_id AS RootFolderId,
              c.root_folder_name AS RootFolderName,
              NULL::text AS FileUrl,
              CASE WHEN d.delivery_pdf_status = 'ready' THEN d.delivery_pdf_path ELSE d.file_local_path END AS FileLocalPath,
              COALESCE(NULLIF(d.current_file_name, ''), d.original_file_name) AS FileName,
              CASE WHEN d.delivery_pdf_status = 'ready' THEN d.delivery_pdf_sha256 ELSE COALESCE(m.content_sha256, d.content_sha256) END AS ContentSha256,
              d.issue_date AS IssueDate,
              d.doc_type AS DocType,
              d.supplier_name AS SupplierName,
              d.supplier_nif AS SupplierNif,
              d.invoice_number AS InvoiceNumber,
              d.total_amount AS TotalAmount,
              (d.delivery_pdf_status = 'ready') AS IsDeliveryPdf
            FROM document_drive_mirrors m
            JOIN document_files d
              ON d.id = m.document_file_id
             AND d.tenant_id = m.tenant_id
             AND d.user_id = m.user_id
            JOIN tenant_drive_connections c
              ON c.tenant_id = m.tenant_id
             AND c.user_id = m.user_id
             AND c.is_enabled = true
            WHERE d.source = 'upload'
              AND ((d.delivery_pdf_status = 'ready'
                AND NULLIF(btrim(d.delivery_pdf_path), '') IS NOT NULL
                AND NULLIF(btrim(d.delivery_pdf_sha256), '') IS NOT NULL)
              OR (d.delivery_pdf_status IS NULL
                AND NULLIF(btrim(d.file_local_path), '') IS NOT NULL
                AND lower(btrim(d.file_local_path)) LIKE '%.pdf'))
              AND m.status IN ('pending', 'failed', 'processing')
              AND m.attempt_count < @MaxAttempts
              AND NOT EXISTS (SELECT 1 FROM tenant tact WHERE tact.id = m.tenant_id AND tact.closure_state <> 'active')
            ORDER BY m.updated_utc NULLS FIRST, m.created_utc
            LIMIT @BatchSize;
            """;
        var cmd = new CommandDefinition(sql, new { BatchSize = batchSize, MaxAttempts = maxAttempts }, _uow.Transaction, cancellationToken: ct);
        var rows = await _uow.Connection.QueryAsync<UploadDriveMirrorWorkItem>(cmd);
        // Materialises the rows into a list before the command's reader is released.
        return rows.ToList();
    }

    // Per-reason counts of queued mirrors that the candidate query excludes
    // for lack of a deliverable artifact, so they do not vanish without
    // explanation. Uses the same joins as ListCandidatesAsync.
    public async Task<IReadOnlyList<DriveMirrorBlockedCount>> CountBlockedAsync(int maxAttempts, CancellationToken ct)
    {
        // The WHERE clause is the exact negation of the candidate eligibility test, so each queued
        // row under the attempt cap falls into one of the two queries. A 'ready' status missing
        // its path or hash lands in 'no_deliverable_artifact'. So does a NULL status whose
        // original file is neither a PDF nor a jpg, jpeg or png. GROUP BY 1 groups on the Reason
        // column, and reasons with no rows are absent from the result. Unlike ListCandidatesAsync,
        // there is no tenant closure filter, so rows of closed tenants are counted as well.
        const string sql = """
            SELECT
              CASE
                WHEN d.delivery_pdf_status = 'pending' THEN 'awaiting_conversion'
                WHEN d.delivery_pdf_status = 'failed' THEN 'conversion_failed'
                WHEN d.delivery_pdf_status IS NULL
                     AND lower(btrim(COALESCE(d.file_local_path, ''))) ~ '[.](jpe?g|png)$' THEN 'legacy_image_not_queued'
                ELSE 'no_deliverable_artifact'
              END AS Reason,
              count(*)::int AS Count
            FROM document_drive_mirrors m
            JOIN document_files d
              ON d.id = m.document_file_id
             AND d.tenant_id = m.tenant_id
             AND d.user_id = m.user_id
            JOIN tenant_drive_connections c
              ON c.tenant_id = m.tenant_id
             AND c.user_id = m.user_id
             AND c.is_enabled = true
            WHERE d.source = 'upload'
              AND NOT ((d.delivery_pdf_status = 'ready'
                AND NULLIF(btrim(d.delivery_pdf_path), '') IS NOT NULL
                AND NULLIF(btrim(d.delivery_pdf_sha256), '') IS NOT NULL) OR (d.delivery_pdf_status IS NULL
                AND NULLIF(btrim(d.file_local_path), '') IS NOT NULL
                AND lower(btrim(d.file_local_path)) LIKE '%.pdf'))
              AND m.status IN ('pending', 'failed', 'processing')
              AND m.attempt_count < @MaxAttempts
            GROUP BY 1
            ORDER BY 1;
            """;
        var cmd = new CommandDefinition(sql, new { MaxAttempts = maxAttempts }, _uow.Transaction, cancellationToken: ct);
        var rows = await _uow.Connection.QueryAsync<DriveMirrorBlockedCount>(cmd);
        return rows.ToList();
    }

    /// <summary>
    /// Looks a mirror up by the same tenant, user and document triple that the upserts use as their
    /// conflict key; the result is null when the document was never enqueued.
    /// </summary>
    public Task<DocumentDriveMirrorState?> GetByDocumentFileIdAsync(string tenantId, string userId, Guid documentFileId, CancellationToken ct)
    {
        const string sql = """
            SELECT
              id AS Id,
              status AS Status,
              drive_file_id AS DriveFileId,
              last_error AS LastError,
              target_year AS TargetYear,
              target_month AS TargetMonth
            FROM document_drive_mirrors
            WHERE tenant_id = @TenantId
              AND user_id = @UserId
              AND document_file_id = @DocumentFileId
            LIMIT 1;
            """;
        var cmd = new CommandDefinition(sql, new { TenantId = tenantId, UserId = userId, DocumentFileId = documentFileId }, _uow.Transaction, cancellationToken: ct);
        // LIMIT 1 keeps QuerySingleOrDefaultAsync from throwing on more than one row.
        return _uow.Connection.QuerySingleOrDefaultAsync<DocumentDriveMirrorState?>(cmd);
    }

    /// <summary>
    /// Upserts the mirror row for a document. A new row starts 'pending' with zero attempts. For an
    /// existing row, the target year and month are always overwritten, and the hash is replaced
    /// only when a non-null one is passed. A row already 'mirrored' keeps its status, attempts,
    /// error and last attempt, so re-enqueueing does not queue it again. Any other row is reset to
    /// 'pending' with attempt_count 0, which gives it a fresh budget: a 'failed' row with 5
    /// attempts comes back with 0.
    /// </summary>
    public async Task<DocumentDriveMirrorState> EnqueueAsync(
        Guid documentFileId,
        string tenantId,
        string userId,
        int targetYear,
        int targetMonth,
        string? contentSha256,
        CancellationToken ct)
    {
        const string sql = """
            INSERT INTO document_drive_mirrors (
              tenant_id,
              user_id,
              document_file_id,
              content_sha256,
              target_year,
              target_month,
              status,
              attempt_count,
              last_error,
              last_attempt_utc
            )
            VALUES (
              @TenantId,
              @UserId,
              @DocumentFileId,
              @ContentSha256,
              @TargetYear,
              @TargetMonth,
              'pending',
              0,
              NULL,
              NULL
            )
            ON CONFLICT (tenant_id, user_id, document_file_id) DO UPDATE SET
              content_sha256 = COALESCE(EXCLUDED.content_sha256, document_drive_mirrors.content_sha256),
              target_year = EXCLUDED.target_year,
              target_month = EXCLUDED.target_month,
              status = CASE
                WHEN document_drive_mirrors.status = 'mirrored' THEN document_drive_mirrors.status
                ELSE 'pending'
              END,
              attempt_count = CASE
                WHEN document_drive_mirrors.status = 'mirrored' THEN document_drive_mirrors.attempt_count
                ELSE 0
              END,
              last_error = CASE
                WHEN document_drive_mirrors.status = 'mirrored' THEN document_drive_mirrors.last_error
                ELSE NULL
              END,
              last_attempt_utc = CASE
                WHEN document_drive_mirrors.status = 'mirrored' THEN document_drive_mirrors.last_attempt_utc
                ELSE NULL
              END,
              updated_utc = now()
            RETURNING
              id AS Id,
              status AS Status,
              drive_file_id AS DriveFileId,
              last_error AS LastError,
              target_year AS TargetYear,
              target_month AS TargetMonth;
            """;
        var cmd = new CommandDefinition(sql, new
        {
            TenantId = tenantId,
            UserId = userId,
            DocumentFileId = documentFileId,
            ContentSha256 = contentSha256,
            TargetYear = targetYear,
            TargetMonth = targetMonth
        }, _uow.Transaction, cancellationToken: ct);
        // An INSERT with ON CONFLICT DO UPDATE and RETURNING yields exactly one row, so
        // QuerySingleAsync fits here.
        return await _uow.Connection.QuerySingleAsync<DocumentDriveMirrorState>(cmd);
    }

    /// <summary>
    /// Claims a row in a single conditional UPDATE and returns true only if this call changed it.
    /// The row must not be 'mirrored', must be under maxAttempts, and must not be 'processing'
    /// unless its last attempt is older than staleMinutes. With staleMinutes 15, a row claimed 10
    /// minutes ago is refused, while one claimed 20 minutes ago is retaken. The attempt is counted
    /// at claim time, so a worker that dies mid-upload still uses up one attempt. StaleMinutes is
    /// concatenated with ' minutes' and cast to an interval in SQL.
    /// </summary>
    public async Task<bool> TryBeginAsync(Guid mirrorId, int maxAttempts, int staleMinutes, CancellationToken ct)
    {
        const string sql = """
            UPDATE document_drive_mirrors
            SET
              status = 'processing',
              attempt_count = attempt_count + 1,
              last_attempt_utc = now(),
              updated_utc = now(),
              last_error = NULL
            WHERE id = @MirrorId
              AND status <> 'mirrored'
              AND attempt_count < @MaxAttempts
              AND (
                status <> 'processing'
                OR last_attempt_utc IS NULL
                OR last_attempt_utc < (now() - (@StaleMinutes || ' minutes')::interval)
              );
            """;
        var cmd = new CommandDefinition(sql, new
        {
            MirrorId = mirrorId,
            MaxAttempts = maxAttempts,
            StaleMinutes = staleMinutes
        }, _uow.Transaction, cancellationToken: ct);
        var rows = await _uow.Connection.ExecuteAsync(cmd);
        // Zero affected rows means another claim holds the row or it is no longer eligible.
        return rows > 0;
    }

    /// <summary>
    /// Finds the most recently updated mirrored row with the same content hash in the same tenant,
    /// user, year and month, and returns its drive file and folder, or null when none exists. Rows
    /// without a drive_file_id are ignored even if marked 'mirrored'.
    /// </summary>
    public Task<DriveMirrorLink?> FindMirroredByHashAsync(string tenantId, string userId, string contentSha256, int year, int month, CancellationToken ct)
    {
        const string sql = """
            SELECT
              drive_file_id AS DriveFileId,
              target_folder_id AS TargetFolderId
            FROM document_drive_mirrors
            WHERE tenant_id = @TenantId
              AND user_id = @UserId
              AND target_year = @Year
              AND target_month = @Month
              AND content_sha256 = @ContentSha256
              AND status = 'mirrored'
              AND drive_file_id IS NOT NULL
            ORDER BY updated_utc DESC
            LIMIT 1;
            """;
        var cmd = new CommandDefinition(sql, new
        {
            TenantId = tenantId,
            UserId = userId,
            Year = year,
            Month = month,
            ContentSha256 = contentSha256
        }, _uow.Transaction, cancellationToken: ct);
        return _uow.Connection.QuerySingleOrDefaultAsync<DriveMirrorLink?>(cmd);
    }

    /// <summary>
    /// Overwrites the stored hash unconditionally and leaves the status alone, unlike EnqueueAsync,
    /// which keeps the existing hash when given null.
    /// </summary>
    public Task UpdateContentHashAsync(Guid mirrorId, string contentSha256, CancellationToken ct)
    {
        const string sql = """
            UPDATE document_drive_mirrors
            SET
              content_sha256 = @ContentSha256,
              updated_utc = now()
            WHERE id = @MirrorId;
            """;
        var cmd = new CommandDefinition(sql, new { MirrorId = mirrorId, ContentSha256 = contentSha256 }, _uow.Transaction, cancellationToken: ct);
        return _uow.Connection.ExecuteAsync(cmd);
    }

    /// <summary>
    /// Records success. Once 'mirrored', both EnqueueAsync and TryBeginAsync leave the row's status
    /// unchanged. attempt_count is not touched, so it still shows how many claims the upload took.
    /// </summary>
    public Task MarkMirroredAsync(Guid mirrorId, string driveFileId, string targetFolderId, string contentSha256, CancellationToken ct)
    {
        const string sql = """
            UPDATE document_drive_mirrors
            SET
              status = 'mirrored',
              drive_file_id = @DriveFileId,
              target_folder_id = @TargetFolderId,
              content_sha256 = @ContentSha256,
              mirrored_at_utc = now(),
              updated_utc = now(),
              last_error = NULL
            WHERE id = @MirrorId;
            """;
        var cmd = new CommandDefinition(sql, new
        {
            MirrorId = mirrorId,
            DriveFileId = driveFileId,
            TargetFolderId = targetFolderId,
            ContentSha256 = contentSha256
        }, _uow.Transaction, cancellationToken: ct);
        return _uow.Connection.ExecuteAsync(cmd);
    }

    /// <summary>
    /// Marks the attempt failed but keeps attempt_count and last_attempt_utc. ListCandidatesAsync
    /// keeps returning the row until the count reaches maxAttempts, and TryBeginAsync can reclaim a
    /// 'failed' row at once, without the stale wait that applies to 'processing' rows.
    /// </summary>
    public Task MarkFailedAsync(Guid mirrorId, string errorMessage, CancellationToken ct)
    {
        const string sql = """
            UPDATE document_drive_mirrors
            SET
              status = 'failed',
              last_error = @ErrorMessage,
              updated_utc = now()
            WHERE id = @MirrorId;
            """;
        var cmd = new CommandDefinition(sql, new { MirrorId = mirrorId, ErrorMessage = errorMessage }, _uow.Transaction, cancellationToken: ct);
        return _uow.Connection.ExecuteAsync(cmd);
    }
}
