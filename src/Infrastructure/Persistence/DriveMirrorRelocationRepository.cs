/*
 * Finds Drive mirror rows whose stored year/month differs from their document's issue date and
 * records each move, with only one sweep running across hosts at a time. TryAcquireSweepAsync
 * takes the sweep lock on its own connection and transaction, separate from the unit of work.
 * ListMisfiledAsync and MarkRelocatedAsync run on the unit of work's connection and transaction.
 * The lock lasts until the handle it returns is disposed.
 */
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Drive;
using PririVel.Infrastructure.Locking;
using Npgsql;

namespace PririVel.Infrastructure.Persistence;

/// <summary>
/// Finds Drive mirrors whose year/month folder no longer matches the document's issue date and
/// records their relocation. Sweeps are serialized by an advisory lock held on a dedicated connection.
/// </summary>
public sealed class DriveMirrorRelocationRepository : IDriveMirrorRelocationRepository
{
    // Fleet-wide: at most one sweep at a time (advisory xact lock is fail-fast try; a busy host skips the tick).
    private static readonly long SweepLockKey =
        PgAdvisoryLock.StableKey64("drive-mirror-relocation-sweep");
    private readonly IUnitOfWork _uow;
    private readonly NpgsqlDataSource _dataSource;

    public DriveMirrorRelocationRepository(IUnitOfWork uow, NpgsqlDataSource dataSource)
    {
        _uow = uow;
        _dataSource = dataSource;
    }

    /// <summary>
    /// Returns null when another session holds the lock; otherwise returns a handle that keeps the
    /// connection and transaction open, since an xact lock is released when its transaction ends.
    /// </summary>
    public async Task<IAsyncDisposable?> TryAcquireSweepAsync(CancellationToken ct)
    {
        var conn = await _dataSource.OpenConnectionAsync(ct);
        try
        {
            var tx = await conn.BeginTransactionAsync(ct);
            // ExecuteScalarAsync reads the boolean result of the try-lock.
            var got = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                "select pg_try_advisory_xact_lock(@k);", new { k = SweepLockKey }, tx, cancellationToken: ct));
            if (!got)
            {
                // The transaction is disposed before the connection, and both are released so a
                // skipped tick holds no connection.
                await tx.DisposeAsync();
                await conn.DisposeAsync();
                return null;
            }
            return new SweepLock(conn, tx);
        }
        catch
        {
            // If opening the transaction or the lock query throws, the connection is disposed
            // before the error is rethrown.
            await conn.DisposeAsync();
            throw;
        }
    }


    /// <summary>
    /// Lists mirrors whose target year or month differs from the issue date. For example, a mirror
    /// filed under 2024/03 for a document issued 2024-04-15 is listed, because 3 ≠ 4. Rows whose
    /// IDs are in excludedMirrorIds are left out, and an empty collection excludes none.
    /// </summary>
    public async Task<IReadOnlyList<DriveMirrorRelocationCandidate>> ListMisfiledAsync(
        int batchSize, IReadOnlyCollection<Guid> excludedMirrorIds, CancellationToken ct)
    {
        // Ordering by mirrored_at_utc with nulls first, then by id, gives a deterministic batch
        // order up to @BatchSize.
        var rows = await _uow.Connection.QueryAsync<DriveMirrorRelocationCandidate>(
            new CommandDefinition(
                """
                SELECT
                  m.id AS MirrorId,
                  m.document_file_id AS DocumentFileId,
                  m.tenant_id AS TenantId,
                  m.user_id AS UserId,
                  m.drive_file_id AS DriveFileId,
                  m.target_year AS CurrentYear,
                  m.target_month AS CurrentMonth,
                  d.issue_date AS IssueDate
                FROM document_drive_mirrors m
                JOIN document_files d
                  ON d.id = m.document_file_id
                 AND d.tenant_id = m.tenant_id
                 AND d.user_id = m.user_id
                WHERE m.status = 'mirrored'
                  AND m.drive_file_id IS NOT NULL
                  AND m.drive_file_id <> ''
                  AND d.source = 'upload'
                  AND d.status = 'persisted'
                  AND d.issue_date IS NOT NULL
                  AND (m.target_year <> EXTRACT(YEAR FROM d.issue_date)::int
                       OR m.target_month <> EXTRACT(MONTH FROM d.issue_date)::int)
                  AND EXISTS (SELECT 1 FROM tenant_drive_connections c
                               WHERE c.tenant_id = m.tenant_id AND c.user_id = m.user_id AND c.is_enabled = true)
                  AND NOT (m.id = ANY(@Excluded))
                  AND NOT EXISTS (SELECT 1 FROM tenant t WHERE t.id = m.tenant_id AND t.closure_state <> 'active')
                ORDER BY m.mirrored_at_utc NULLS FIRST, m.id
                LIMIT @BatchSize;
                """,
                new { BatchSize = batchSize, Excluded = excludedMirrorIds.ToArray() },
                _uow.Transaction,
                cancellationToken: ct));
        return rows.ToList();
    }

    /// <summary>
    /// Acts as a compare-and-set: the row changes only if it is still 'mirrored' and still at
    /// fromYear/fromMonth.
    /// </summary>
    public async Task<bool> MarkRelocatedAsync(
        Guid mirrorId, int fromYear, int fromMonth, int toYear, int toMonth, string folderId, CancellationToken ct)
    {
        // Concurrency claim: two overlapping sweeps must not both believe they did the one move.
        var rows = await _uow.Connection.ExecuteAsync(
            new CommandDefinition(
                """
                UPDATE document_drive_mirrors
                   SET target_year = @ToYear,
                       target_month = @ToMonth,
                       target_folder_id = @FolderId,
                       updated_utc = now()
                 WHERE id = @MirrorId
                   AND status = 'mirrored'
                   AND target_year = @FromYear
                   AND target_month = @FromMonth;
                """,
                new { MirrorId = mirrorId, FromYear = fromYear, FromMonth = fromMonth,
                      ToYear = toYear, ToMonth = toMonth, FolderId = folderId },
                _uow.Transaction,
                cancellationToken: ct));
        // Returns false when zero rows matched, for example after another sweep already moved the
        // mirror.
        return rows == 1;
    }
    private sealed class SweepLock : IAsyncDisposable
    {
        private readonly NpgsqlConnection _conn;
        private readonly NpgsqlTransaction _tx;
        public SweepLock(NpgsqlConnection conn, NpgsqlTransaction tx) { _conn = conn; _tx = tx; }
        /// <summary>
        /// Ending the uncommitted transaction releases the advisory lock, and the connection is
        /// then disposed.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await _tx.DisposeAsync();
            await _conn.DisposeAsync();
        }
    }


}
