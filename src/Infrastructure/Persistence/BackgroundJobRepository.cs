/*
 * Stores background jobs and worker capabilities in PostgreSQL through Dapper, running every
 * statement on the shared unit of work's connection and transaction. Producers enqueue rows, and
 * workers claim one at a time under a lease, renew it, report progress, and end the run by
 * completing, rescheduling, failing or releasing it. Each call after a claim must pass the lease
 * token the claim returned, and it only takes effect while the row is still processing with that
 * token. Workers also upsert which job types and payload versions they run, and claims,
 * availability checks and the queue snapshot filter on those rows.
 */
using System.Data;
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Jobs;

namespace PririVel.Infrastructure.Persistence;

/// <summary>
/// Implements both the job repository and the worker capability repository over one unit of work,
/// so the two kinds of rows share a transaction.
/// </summary>
public sealed class BackgroundJobRepository : IBackgroundJobRepository, IJobWorkerCapabilityRepository
{
    private readonly IUnitOfWork _uow;
    public BackgroundJobRepository(IUnitOfWork uow) => _uow = uow;

    /// <summary>
    /// The optional prefix qualifies each column, as in "j.id AS Id" for the claim's UPDATE ...
    /// FROM, where job and candidate columns sit side by side; the aliases match the property names
    /// that Dapper maps onto.
    /// </summary>
    private static string Columns(string p = "") =>
        $"{p}id AS Id, {p}tenant_id AS TenantId, {p}job_type AS JobType, {p}payload_version AS PayloadVersion, {p}context_id AS ContextId,\n" +
        $"{p}status AS Status, {p}attempt_count AS AttemptCount, {p}max_attempts AS MaxAttempts, {p}next_attempt_utc AS NextAttemptUtc,\n" +
        $"{p}lease_owner AS LeaseOwner, {p}lease_token AS LeaseToken, {p}lease_expires_utc AS LeaseExpiresUtc,\n" +
        $"{p}progress_current AS ProgressCurrent, {p}progress_total AS ProgressTotal, {p}created_by_user_id AS CreatedByUserId,\n" +
        $"{p}error_code AS ErrorCode, {p}result_reference AS ResultReference, {p}created_utc AS CreatedUtc,\n" +
        $"{p}started_utc AS StartedUtc, {p}completed_utc AS CompletedUtc";

    public Task<BackgroundJob> EnqueueAsync(NewBackgroundJob job, CancellationToken ct)
    {
        // Context-aware jobs (DR restore/apply/cleanup) are single-flight per tenant context:
        // if one is already active, the same job row is returned instead of a duplicate
        // ("a context cannot have two active restore jobs"). The refresh
        // touches a column so RETURNING always yields the active row — a DO NOTHING
        // would return nothing.
        string sql = "INSERT INTO background_jobs (tenant_id, job_type, payload_version, context_id, created_by_user_id, max_attempts)\n" +
            "VALUES (@TenantId, @JobType, @PayloadVersion, @ContextId, @CreatedByUserId, @MaxAttempts)\n" +
            "ON CONFLICT (job_type, context_id) WHERE context_id IS NOT NULL\n" +
            "DO UPDATE SET updated_utc = background_jobs.updated_utc\n" +
            "RETURNING " + Columns() + ";";
        // The conflict target only covers rows with a context id, so a job with a null context
        // always inserts a new row; either way exactly one row comes back.
        return _uow.Connection.QuerySingleAsync<BackgroundJob>(new CommandDefinition(sql, job, _uow.Transaction, cancellationToken: ct));
    }

    /// <summary>Claims the oldest available job among <paramref name="capabilities"/> — a job type
    /// and payload version this instance can actually run. A job whose (type, version) no running
    /// instance has advertised is left pending.
    /// Returns null when nothing claimable. SKIP LOCKED makes concurrent workers cooperate safely.
    /// Claiming a processing job whose lease has expired recovers it (attempt_count already advanced).
    /// A job owned by a tenant whose context is being closed away is skipped:
    /// its worker is draining, and a run must not keep the context pinned.</summary>
    public async Task<ClaimedJob?> TryClaimNextAsync(string leaseOwner, IReadOnlyCollection<JobCapability> capabilities,
        TimeSpan lease, CancellationToken ct)
    {
        // Returns before any query runs, because empty type and version arrays could never match a
        // job.
        if (capabilities.Count == 0) return null;
        // The candidate reads the previous status before the UPDATE changes it, which is how
        // RecoveredExpiredLease is known. An expired lease is reclaimed only while attempts
        // remain: with attempt_count 2 and max_attempts 3 the claim raises it to 3, and if that
        // lease also expires the row is left to FailExhaustedExpiredLeasesAsync. A new lease token
        // is issued on each claim, so the previous holder's token stops matching. started_utc
        // keeps the first start.
        string sql = "WITH candidate AS (\n" +
            "  SELECT j.id, j.status AS prev_status FROM background_jobs j\n" +
            "  WHERE EXISTS (SELECT 1 FROM unnest(@Types::text[], @Versions::int[]) AS c(t, v) WHERE c.t = j.job_type AND c.v = j.payload_version)\n" +
            "    AND NOT EXISTS (SELECT 1 FROM tenant tact WHERE tact.id = j.tenant_id AND tact.closure_state <> 'active')\n" +
            "    AND ((j.status = 'pending' AND j.next_attempt_utc <= now())\n" +
            "      OR (j.status = 'processing' AND j.lease_expires_utc < now() AND j.attempt_count < j.max_attempts))\n" +
            "  ORDER BY j.next_attempt_utc, j.created_utc\n" +
            "  FOR UPDATE OF j SKIP LOCKED LIMIT 1)\n" +
            "UPDATE background_jobs j SET status = 'processing', attempt_count = j.attempt_count + 1, lease_owner = @Owner,\n" +
            "  lease_token = gen_random_uuid(), lease_expires_utc = now() + @Lease, started_utc = COALESCE(j.started_utc, now()),\n" +
            "  progress_current = 0, progress_total = 0, error_code = NULL, updated_utc = now()\n" +
            "FROM candidate WHERE j.id = candidate.id\n" +
            "RETURNING " + Columns("j.") + ", (candidate.prev_status = 'processing') AS RecoveredExpiredLease;";
        // The two arrays are paired by position in unnest, so capabilities ("export", 1) and
        // ("export", 2) become Types [export, export] and Versions [1, 2].
        var args = new
        {
            Types = capabilities.Select(c => c.JobType).ToArray(),
            Versions = capabilities.Select(c => c.PayloadVersion).ToArray(),
            Owner = leaseOwner,
            Lease = lease
        };
        // Zero matching rows gives null here, which becomes a null claim.
        var row = await _uow.Connection.QuerySingleOrDefaultAsync<ClaimRow>(
            new CommandDefinition(sql, args, _uow.Transaction, cancellationToken: ct));
        return row == null ? null : new ClaimedJob(row, row.RecoveredExpiredLease);
    }

    /// <summary>
    /// True only when exactly one row was extended; false means the token no longer matches or the
    /// job left processing, so the worker should stop.
    /// </summary>
    public async Task<bool> HeartbeatAsync(Guid jobId, Guid leaseToken, TimeSpan lease, CancellationToken ct) =>
        await ExecuteAsync("UPDATE background_jobs SET lease_expires_utc = now() + @Lease, updated_utc = now() WHERE id = @Id AND lease_token = @Token AND status = 'processing';",
            new { Id = jobId, Token = leaseToken, Lease = lease }, ct) == 1;

    /// <summary>Progress only ever moves forward: the @Completed guard keeps an out-of-order
    /// report from moving the row backward.</summary>
    public async Task<bool> ReportProgressAsync(Guid jobId, Guid leaseToken, int completed, int total, CancellationToken ct)
    {
        // With progress_current at 5, a report of 3 updates nothing, but the ownership check below
        // still returns true. A repeat of 5 passes the guard.
        var updated = await ExecuteAsync("UPDATE background_jobs SET progress_current = @Completed, progress_total = @Total, updated_utc = now()\n" +
            "WHERE id = @Id AND lease_token = @Token AND status = 'processing' AND progress_current <= @Completed;",
            new { Id = jobId, Token = leaseToken, Completed = completed, Total = total }, ct) == 1;
        // A non-forward report is not lease loss when the row still belongs to this worker.
        return updated || await IsOwnerAsync(jobId, leaseToken, ct);
    }

    /// <summary>
    /// Clears all three lease columns so no later heartbeat or transition with the old token can
    /// match.
    /// </summary>
    public async Task<JobTransitionResult> CompleteAsync(Guid jobId, Guid leaseToken, string? resultReference, CancellationToken ct) =>
        Transition(await ExecuteAsync("UPDATE background_jobs SET status = 'completed', result_reference = @Ref, error_code = NULL, completed_utc = now(),\n" +
            "  lease_owner = NULL, lease_token = NULL, lease_expires_utc = NULL, updated_utc = now()\n" +
            "WHERE id = @Id AND lease_token = @Token AND status = 'processing';",
            new { Id = jobId, Token = leaseToken, Ref = resultReference }, ct));

    /// <summary>
    /// attempt_count is kept, so a rescheduled run still counts toward max_attempts, and the claim
    /// filter ignores the row until the backoff has passed.
    /// </summary>
    public async Task<JobTransitionResult> RescheduleAsync(Guid jobId, Guid leaseToken, string? errorCode, TimeSpan backoff, CancellationToken ct) =>
        Transition(await ExecuteAsync("UPDATE background_jobs SET status = 'pending', error_code = @Code, next_attempt_utc = now() + @Backoff,\n" +
            "  lease_owner = NULL, lease_token = NULL, lease_expires_utc = NULL, updated_utc = now()\n" +
            "WHERE id = @Id AND lease_token = @Token AND status = 'processing';",
            new { Id = jobId, Token = leaseToken, Code = errorCode, Backoff = backoff }, ct));

    /// <summary>
    /// Terminal: the claim query only selects pending or processing rows, so a failed job is never
    /// picked up again.
    /// </summary>
    public async Task<JobTransitionResult> FailAsync(Guid jobId, Guid leaseToken, string errorCode, CancellationToken ct) =>
        Transition(await ExecuteAsync("UPDATE background_jobs SET status = 'failed', error_code = @Code, completed_utc = now(),\n" +
            "  lease_owner = NULL, lease_token = NULL, lease_expires_utc = NULL, updated_utc = now()\n" +
            "WHERE id = @Id AND lease_token = @Token AND status = 'processing';",
            new { Id = jobId, Token = leaseToken, Code = errorCode }, ct));

    /// <summary>
    /// Undoes the increment made by the claim, so a handed-back job does not use up an attempt: 1
    /// becomes 0, and GREATEST keeps it from going below 0. next_attempt_utc is set to now, so it
    /// can be claimed again at once.
    /// </summary>
    public async Task<JobTransitionResult> ReleaseAsync(Guid jobId, Guid leaseToken, CancellationToken ct) =>
        Transition(await ExecuteAsync("UPDATE background_jobs SET status = 'pending', attempt_count = GREATEST(attempt_count - 1, 0), next_attempt_utc = now(),\n" +
            "  lease_owner = NULL, lease_token = NULL, lease_expires_utc = NULL, progress_current = 0, progress_total = 0, updated_utc = now()\n" +
            "WHERE id = @Id AND lease_token = @Token AND status = 'processing';",
            new { Id = jobId, Token = leaseToken }, ct));

    /// <summary>
    /// Covers the expired leases the claim query skips because attempts are used up, and returns
    /// how many rows it failed.
    /// </summary>
    public Task<int> FailExhaustedExpiredLeasesAsync(CancellationToken ct) =>
        ExecuteAsync("UPDATE background_jobs SET status = 'failed', error_code = 'lease_expired_max_attempts', completed_utc = now(),\n" +
            "  lease_owner = NULL, lease_token = NULL, lease_expires_utc = NULL, updated_utc = now()\n" +
            "WHERE status = 'processing' AND lease_expires_utc < now() AND attempt_count >= max_attempts;", null, ct);

    /// <summary>
    /// Returns null when no job has that id.
    /// </summary>
    public Task<BackgroundJob?> GetAsync(Guid jobId, CancellationToken ct) =>
        _uow.Connection.QuerySingleOrDefaultAsync<BackgroundJob>(new CommandDefinition(
            "SELECT " + Columns() + " FROM background_jobs WHERE id = @Id;", new { Id = jobId }, _uow.Transaction, cancellationToken: ct));

    /// <summary>Backlog by job type and status, plus pending jobs no running worker can take — the
    /// stuck-job signal. <paramref name="capabilityFreshness"/> is how long a capability row stays
    /// valid after its owning worker's last heartbeat.</summary>
    public async Task<JobQueueSnapshot> GetQueueSnapshotAsync(TimeSpan capabilityFreshness, CancellationToken ct)
    {
        // Completed jobs are left out of the counts. The second statement counts pending rows
        // whatever their next_attempt_utc, as long as no capability row for that type and version
        // was seen within the freshness window.
        const string sql = "SELECT job_type AS JobType, status AS Status, count(*)::int AS Count FROM background_jobs\n" +
            "WHERE status IN ('pending', 'processing', 'failed') GROUP BY job_type, status;\n\n" +
            "SELECT count(*)::int FROM background_jobs j WHERE j.status = 'pending'\n" +
            "  AND NOT EXISTS (SELECT 1 FROM job_worker_capabilities c WHERE c.job_type = j.job_type\n" +
            "    AND c.payload_version = j.payload_version AND c.last_seen_utc > now() - @Freshness);";
        await using var multi = await _uow.Connection.QueryMultipleAsync(
            new CommandDefinition(sql, new { Freshness = capabilityFreshness }, _uow.Transaction, cancellationToken: ct));
        var rows = (await multi.ReadAsync<CountRow>()).ToArray();
        var unavailable = await multi.ReadSingleAsync<int>();

        // Grouping by type and status gives each job type at most one row per status, so the
        // dictionary keys never collide; a type with no jobs in a status is simply absent.
        Dictionary<string, int> Tally(string status) =>
            rows.Where(r => r.Status == status).ToDictionary(r => r.JobType, r => r.Count);
        return new JobQueueSnapshot(Tally("pending"), Tally("processing"), Tally("failed"), unavailable);
    }

    /// <summary>Query row for the queue snapshot — Dapper maps the aliased columns
    /// onto these public getter/setter properties.</summary>
    private sealed class CountRow
    {
        /// <summary>
        /// Default empty strings keep the properties non-null before Dapper sets them.
        /// </summary>
        public string JobType { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public int Count { get; set; }
    }

    /// <summary>
    /// Each listed capability gets a row for this instance, or has last_seen_utc refreshed; the
    /// DELETE then removes rows from any instance not seen for a day. With an empty list only the
    /// DELETE does anything.
    /// </summary>
    public Task UpsertAsync(string instanceId, IReadOnlyCollection<JobCapability> capabilities, CancellationToken ct) =>
        ExecuteAsync("INSERT INTO job_worker_capabilities (instance_id, job_type, payload_version, last_seen_utc)\n" +
            "SELECT @Instance, c.t, c.v, now() FROM unnest(@Types::text[], @Versions::int[]) AS c(t, v)\n" +
            "ON CONFLICT (instance_id, job_type, payload_version) DO UPDATE SET last_seen_utc = now();\n" +
            "DELETE FROM job_worker_capabilities WHERE last_seen_utc < now() - interval '1 day';",
            new
            {
                Instance = instanceId,
                Types = capabilities.Select(c => c.JobType).ToArray(),
                Versions = capabilities.Select(c => c.PayloadVersion).ToArray()
            }, ct);

    /// <summary>
    /// After removal, this instance's types count as unavailable to IsAvailableAsync and the
    /// snapshot unless another instance still advertises them.
    /// </summary>
    public Task RemoveAsync(string instanceId, CancellationToken ct) =>
        ExecuteAsync("DELETE FROM job_worker_capabilities WHERE instance_id = @Instance;", new { Instance = instanceId }, ct);

    /// <summary>
    /// A row seen exactly one freshness window ago is already stale, because the comparison is
    /// strict.
    /// </summary>
    public Task<bool> IsAvailableAsync(string jobType, int payloadVersion, TimeSpan freshness, CancellationToken ct) =>
        _uow.Connection.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT EXISTS (SELECT 1 FROM job_worker_capabilities WHERE job_type = @Type AND payload_version = @Version AND last_seen_utc > now() - @Freshness);",
            new { Type = jobType, Version = payloadVersion, Freshness = freshness }, _uow.Transaction, cancellationToken: ct));

    /// <summary>
    /// One affected row means the token still matched; any other count is reported as a lost lease.
    /// </summary>
    private static JobTransitionResult Transition(int rows) => rows == 1 ? JobTransitionResult.Applied : JobTransitionResult.LeaseLost;

    /// <summary>
    /// Passing the unit of work's transaction makes each statement commit or roll back with the
    /// caller's work.
    /// </summary>
    private Task<int> ExecuteAsync(string sql, object? args, CancellationToken ct) =>
        _uow.Connection.ExecuteAsync(new CommandDefinition(sql, args, _uow.Transaction, cancellationToken: ct));

    /// <summary>
    /// Used after a guarded update changed nothing, to tell an ignored report apart from a lease
    /// that was lost.
    /// </summary>
    private Task<bool> IsOwnerAsync(Guid jobId, Guid token, CancellationToken ct) =>
        _uow.Connection.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT EXISTS (SELECT 1 FROM background_jobs WHERE id = @Id AND lease_token = @Token AND status = 'processing');",
            new { Id = jobId, Token = token }, _uow.Transaction, cancellationToken: ct));

    /// <summary>Row shape for the claim join (job columns + inline metadata flag).</summary>
    private sealed class ClaimRow : BackgroundJob
    {
        /// <summary>
        /// Filled from the extra RETURNING column of the claim; the class inherits BackgroundJob,
        /// so the row itself is handed to ClaimedJob.
        /// </summary>
        public bool RecoveredExpiredLease { get; set; }
    }
}
