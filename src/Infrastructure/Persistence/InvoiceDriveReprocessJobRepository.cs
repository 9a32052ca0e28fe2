/*
 * Stores reprocess jobs in a PostgreSQL table through Dapper and moves them from pending to
 * running and then to reprocessed or failed. A background worker lists pending jobs, claims each
 * one with TryBeginAsync, then records the result with CompleteAsync or FailAsync. Admin code
 * creates jobs, lists recent ones with tenant and user details, and requeues jobs back to pending.
 * Every command runs on the shared unit of work's connection and transaction, and nothing here
 * commits or rolls back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Invoices;

namespace PririVel.Infrastructure.Persistence;

/// <summary>
/// One instance serves both the worker-facing and the admin-facing interface over the same table.
/// </summary>
public sealed class InvoiceDriveReprocessJobRepository : IInvoiceDriveReprocessJobRepository, IInvoiceDriveReprocessJobAdminRepository
{
    /// <summary>
    /// Supplies the connection and transaction for every command; this class does not dispose it.
    /// </summary>
    private readonly IUnitOfWork _uow;

    public InvoiceDriveReprocessJobRepository(IUnitOfWork uow)
    {
        _uow = uow;
    }

    /// <summary>
    /// Lists pending jobs for a worker to process (e.g. the reprocess background worker).
    /// </summary>
    public async Task<IReadOnlyList<InvoiceDriveReprocessJob>> ListPendingAsync(int batchSize, CancellationToken ct)
    {
        // Jobs are skipped only when their tenant row exists with a closure_state other than
        // 'active', so a job whose tenant row is missing is still listed. Oldest jobs come first.
        // No rows are locked, so concurrent workers can receive the same jobs, and TryBeginAsync's
        // conditional update decides which worker actually runs each one.
        const string sql = """
            SELECT
              id AS Id,
              tenant_id AS TenantId,
              user_id AS UserId,
              year AS Year,
              month AS Month,
              status::text AS Status,
              found_total AS FoundTotal,
              new_candidates AS NewCandidates,
              processed_ok AS ProcessedOk,
              processed_fail AS ProcessedFail,
              skipped_terminal AS SkippedTerminal
            FROM invoice_drive_reprocess_jobs
            WHERE status = @Status::invoice_drive_reprocess_job_status
              AND NOT EXISTS (SELECT 1 FROM tenant tact WHERE tact.id = invoice_drive_reprocess_jobs.tenant_id AND tact.closure_state <> 'active')
            ORDER BY created_utc
            LIMIT @BatchSize;
            """;

        // The enum member's name, such as "pending", is sent as text and cast to the database enum
        // type in the SQL.
        var cmd = new CommandDefinition(sql, new 
        { 
            Status = InvoiceDriveReprocessJobStatus.pending.ToString(), 
            BatchSize = batchSize 
        }, _uow.Transaction, cancellationToken: ct);

        var res = await _uow.Connection.QueryAsync<InvoiceDriveReprocessJob>(cmd);
        // The result is materialized so it can be returned as a read-only list.
        return res.ToList();
    }

    public async Task<InvoiceDriveReprocessJob?> TryBeginAsync(Guid jobId, CancellationToken ct)
    {
        // Transition pending -> running if it's still pending (avoid double-start).
        const string sql = """
            UPDATE invoice_drive_reprocess_jobs
            SET status = @Running::invoice_drive_reprocess_job_status,
                started_at = now(),
                updated_utc = now()
            WHERE id = @Id
              AND status = @Pending::invoice_drive_reprocess_job_status
            RETURNING
              id AS Id,
              tenant_id AS TenantId,
              user_id AS UserId,
              year AS Year,
              month AS Month,
              status::text AS Status,
              found_total AS FoundTotal,
              new_candidates AS NewCandidates,
              processed_ok AS ProcessedOk,
              processed_fail AS ProcessedFail,
              skipped_terminal AS SkippedTerminal;
            """;

        // Both status names are passed so the update sets running only where the row still holds
        // pending.
        var cmd = new CommandDefinition(sql, new 
        { 
            Id = jobId, 
            Pending = InvoiceDriveReprocessJobStatus.pending.ToString(),
            Running = InvoiceDriveReprocessJobStatus.running.ToString()
        }, _uow.Transaction, cancellationToken: ct);

        // A null result means no row matched, because the id is unknown or the job already left
        // pending, for example after another worker claimed it.
        return await _uow.Connection.QuerySingleOrDefaultAsync<InvoiceDriveReprocessJob>(cmd);
    }

    public  Task CompleteAsync(
        Guid jobId,
        int foundTotal,
        int newCandidates,
        int processedOk,
        int processedFail,
        int skippedTerminal,
        CancellationToken ct)
    {
        // Final counters overwrite the stored ones. The WHERE clause checks only the id, so the
        // status becomes reprocessed whatever it was before, and an unknown id silently updates
        // nothing.
        const string sql = """
            UPDATE invoice_drive_reprocess_jobs
            SET status = @Status::invoice_drive_reprocess_job_status,
                found_total = @FoundTotal,
                new_candidates = @NewCandidates,
                processed_ok = @ProcessedOk,
                processed_fail = @ProcessedFail,
                skipped_terminal = @SkippedTerminal,
                finished_at = now(),
                updated_utc = now()
            WHERE id = @Id;
            """;

        var cmd = new CommandDefinition(sql,  new
        {
            Id = jobId,
            Status =InvoiceDriveReprocessJobStatus.reprocessed.ToString(),
            FoundTotal = foundTotal,
            NewCandidates = newCandidates,
            ProcessedOk = processedOk,
            ProcessedFail = processedFail,
            SkippedTerminal = skippedTerminal
        }, _uow.Transaction, cancellationToken: ct);

        // The affected-row count from ExecuteAsync is discarded when the task is returned as a
        // plain Task.
        return _uow.Connection.ExecuteAsync(cmd);
    }

    public Task FailAsync(Guid jobId, string error, CancellationToken ct)
    {
        // Counters are left unchanged and only the error text and timing are recorded. last_error
        // is cleared again only by RequeueAsync.
        const string sql = """
            UPDATE invoice_drive_reprocess_jobs
            SET status = @Status::invoice_drive_reprocess_job_status,
                last_error = @Error,
                finished_at = now(),
                updated_utc = now()
            WHERE id = @Id;
            """;

        var cmd = new CommandDefinition(sql, new
        {
            Id = jobId,
            Status = InvoiceDriveReprocessJobStatus.failed.ToString(),
            Error = error
        }, _uow.Transaction, cancellationToken: ct);

        return _uow.Connection.ExecuteAsync(cmd);
    }

    /// <summary>
    /// Lists jobs for ADMIN control plane (recent first).
    /// </summary>
    public async Task<IReadOnlyList<InvoiceDriveReprocessJobSummary>> ListAsync(int limit, CancellationToken ct)
    {
        // Left joins keep jobs whose user or tenant row is missing, with null email or name. The
        // tenant's company_name is preferred over name. "user" is quoted because it is a reserved
        // word in PostgreSQL. Newest jobs come first.
        const string sql = """
            select
              j.id as Id,
              j.tenant_id as TenantId,
              coalesce(t.company_name, t.name) as TenantName,
              j.user_id as UserId,
              au.email as UserEmail,
              j.year as Year,
              j.month as Month,
              j.status::text as Status,
              j.found_total as FoundTotal,
              j.new_candidates as NewCandidates,
              j.processed_ok as ProcessedOk,
              j.processed_fail as ProcessedFail,
              j.skipped_terminal as SkippedTerminal,
              j.started_at as StartedAt,
              j.finished_at as FinishedAt,
              j.last_error as LastError,
              j.created_utc as CreatedUtc,
              j.updated_utc as UpdatedUtc
            from invoice_drive_reprocess_jobs j
            left join "user" au on au.id = j.user_id
            left join tenant t on t.id = j.tenant_id
            order by j.created_utc desc
            limit @Limit;
            """;

        var cmd = new CommandDefinition(sql, new { Limit = limit }, _uow.Transaction, cancellationToken: ct);
        var rows = await _uow.Connection.QueryAsync<InvoiceDriveReprocessJobSummary>(cmd);
        return rows.ToList();
    }

    public Task<Guid> CreateAsync(string tenantId, string userId, int year, int month, CancellationToken ct)
    {
        // The id is produced by the database and read back through RETURNING. Counters and
        // timestamps are left to the column defaults.
        const string sql = """
            insert into invoice_drive_reprocess_jobs
              (tenant_id, user_id, year, month, status)
            values
              (@TenantId, @UserId, @Year, @Month, @Status::invoice_drive_reprocess_job_status)
            returning id;
            """;

        var cmd = new CommandDefinition(sql, new
        {
            TenantId = tenantId,
            UserId = userId,
            Year = year,
            Month = month,
            Status = InvoiceDriveReprocessJobStatus.pending.ToString(),
        }, _uow.Transaction, cancellationToken: ct);

        // ExecuteScalarAsync reads the first column of the returned row, which is the new id.
        return _uow.Connection.ExecuteScalarAsync<Guid>(cmd);
    }

    public async Task<bool> RequeueAsync(Guid id, CancellationToken ct)
    {
        // Resets the job to look freshly created: every counter goes to 0 and start, finish and
        // error are cleared. No status is checked, so even a running job is put back to pending.
        // created_utc is left unchanged, so a requeued job keeps its original place in
        // ListPendingAsync's oldest-first order.
        const string sql = """
            update invoice_drive_reprocess_jobs
            set status = @Pending::invoice_drive_reprocess_job_status,
                found_total = 0,
                new_candidates = 0,
                processed_ok = 0,
                processed_fail = 0,
                skipped_terminal = 0,
                started_at = null,
                finished_at = null,
                last_error = null,
                updated_utc = now()
            where id = @Id;
            """;

        var cmd = new CommandDefinition(sql, new
        {
            Id = id,
            Pending = InvoiceDriveReprocessJobStatus.pending.ToString(),
        }, _uow.Transaction, cancellationToken: ct);

        var rows = await _uow.Connection.ExecuteAsync(cmd);
        // Returns true when the id matched a row; an unknown id gives 0 rows and therefore false.
        return rows > 0;
    }
}
