/*
 * Stores upload tickets in public.upload_tickets through Dapper, running every command on the unit
 * of work's connection and transaction so the caller controls commit scope. A ticket is claimed by
 * its secret hash into 'consuming' under a lease token, then completed or released back to
 * 'issued' only by the holder of that same lease; an issued ticket can also be revoked by its
 * owner. LockUserAsync serializes per-user work within one transaction, so counting pending
 * tickets and inserting a new one can run without a concurrent insert for the same user slipping
 * in between. Reads map rows through a private DTO that restores UTC offsets.
 */
using System.Diagnostics.CodeAnalysis;
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Uploads;

namespace PririVel.Infrastructure.Persistence;

/// <summary>PostgreSQL-backed upload tickets.</summary>
public sealed class UploadTicketRepository(IUnitOfWork uow) : IUploadTicketRepository
{
    /// <summary>
    /// The advisory lock is transaction-scoped, so it is held until the unit of work commits or
    /// rolls back; outside an explicit transaction it would be released as soon as this statement
    /// ends. The key hashes the 'upload_tickets:' prefix plus the user id with seed 0.
    /// </summary>
    public Task LockUserAsync(string userId, CancellationToken ct) => uow.Connection.ExecuteAsync(new CommandDefinition(
        "select pg_advisory_xact_lock(hashtextextended('upload_tickets:' || @UserId, 0));",
        new { UserId = userId }, uow.Transaction, cancellationToken: ct));

    /// <summary>
    /// Counts tickets still in play: issued or consuming and not yet expired at nowUtc, so expired
    /// rows that have not been purged are ignored.
    /// </summary>
    public Task<int> CountPendingAsync(string userId, DateTimeOffset nowUtc, CancellationToken ct) => uow.Connection.ExecuteScalarAsync<int>(new CommandDefinition(
        "select count(*)::int from public.upload_tickets where user_id = @UserId and status in ('issued', 'consuming') and expires_utc > @Now;",
        new { UserId = userId, Now = nowUtc.UtcDateTime }, uow.Transaction, cancellationToken: ct));

    /// <summary>
    /// Writes the record's fields as given, including its status; lease, fingerprint, resource and
    /// completion columns are not set here.
    /// </summary>
    public Task InsertAsync(UploadTicketRecord t, CancellationToken ct) => uow.Connection.ExecuteAsync(new CommandDefinition(
        """
        insert into public.upload_tickets (id, secret_hash, user_id, tenant_id, kind, delegated, status, max_bytes, created_utc, expires_utc)
        values (@Id, @SecretHash, @UserId, @TenantId, @Kind, @Delegated, @Status, @MaxBytes, @CreatedUtc, @ExpiresUtc);
        """,
        new
        {
            t.Id, t.SecretHash, t.UserId, t.TenantId, t.Kind, t.Delegated, t.Status, t.MaxBytes,
            CreatedUtc = t.CreatedUtc.UtcDateTime, ExpiresUtc = t.ExpiresUtc.UtcDateTime
        }, uow.Transaction, cancellationToken: ct));

    /// <summary>
    /// One UPDATE both checks and claims, so the check and the claim are a single atomic step. A
    /// ticket qualifies if unexpired and either issued or consuming with a lease ended at or before
    /// nowUtc, which lets an abandoned claim be taken over. Example: lease ends 10:05, now 10:06
    /// gives a claim; now 10:04 gives null. Null also covers unknown, expired, completed and
    /// revoked tickets.
    /// </summary>
    public Task<UploadTicketRecord?> TryClaimAsync(string secretHash, Guid leaseToken, DateTimeOffset nowUtc, DateTimeOffset leaseExpiresUtc, CancellationToken ct) => ReadAsync(new CommandDefinition(
        """
        update public.upload_tickets
           set status = 'consuming', lease_token = @Lease, lease_expires_utc = @LeaseExpires
         where secret_hash = @Hash
           and expires_utc > @Now
           and (status = 'issued' or (status = 'consuming' and lease_expires_utc <= @Now))
        returning id as Id, secret_hash as SecretHash, user_id as UserId, tenant_id as TenantId, kind as Kind, delegated as Delegated, status as Status, max_bytes as MaxBytes,
        created_utc as CreatedUtc, expires_utc as ExpiresUtc, lease_token as LeaseToken, lease_expires_utc as LeaseExpiresUtc, fingerprint as Fingerprint,
        resource_id as ResourceId, technical_status as TechnicalStatus, completed_utc as CompletedUtc;
        """,
        new { Hash = secretHash, Lease = leaseToken, LeaseExpires = leaseExpiresUtc.UtcDateTime, Now = nowUtc.UtcDateTime },
        uow.Transaction, cancellationToken: ct));

    /// <summary>
    /// No status or expiry filter, so completed, revoked and expired tickets are returned too.
    /// </summary>
    public Task<UploadTicketRecord?> FindBySecretHashAsync(string secretHash, CancellationToken ct) => ReadAsync(new CommandDefinition(
        """
        select id as Id, secret_hash as SecretHash, user_id as UserId, tenant_id as TenantId, kind as Kind, delegated as Delegated, status as Status, max_bytes as MaxBytes,
        created_utc as CreatedUtc, expires_utc as ExpiresUtc, lease_token as LeaseToken, lease_expires_utc as LeaseExpiresUtc, fingerprint as Fingerprint,
        resource_id as ResourceId, technical_status as TechnicalStatus, completed_utc as CompletedUtc from public.upload_tickets where secret_hash = @Hash;
        """, new { Hash = secretHash }, uow.Transaction, cancellationToken: ct));

    /// <summary>
    /// Succeeds only for the current lease holder of a consuming ticket; false if the lease was
    /// taken over or the status changed. Lease expiry is not checked, so a holder can still
    /// complete late if nobody reclaimed it.
    /// </summary>
    public async Task<bool> CompleteAsync(Guid id, Guid leaseToken, string fingerprint, string resourceId, string technicalStatus, DateTimeOffset nowUtc, CancellationToken ct) =>
        await uow.Connection.ExecuteAsync(new CommandDefinition(
            """
            update public.upload_tickets
               set status = 'completed', fingerprint = @Fingerprint, resource_id = @ResourceId, technical_status = @TechnicalStatus, completed_utc = @Now,
                   lease_token = null, lease_expires_utc = null
             where id = @Id and status = 'consuming' and lease_token = @Lease;
            """,
            new { Id = id, Lease = leaseToken, Fingerprint = fingerprint, ResourceId = resourceId, TechnicalStatus = technicalStatus, Now = nowUtc.UtcDateTime },
            uow.Transaction, cancellationToken: ct)) == 1;

    /// <summary>
    /// Puts the ticket back to 'issued' for a new claim, under the same lease-token guard as
    /// CompleteAsync.
    /// </summary>
    public async Task<bool> ReleaseAsync(Guid id, Guid leaseToken, CancellationToken ct) =>
        await uow.Connection.ExecuteAsync(new CommandDefinition(
            """
            update public.upload_tickets set status = 'issued', lease_token = null, lease_expires_utc = null
             where id = @Id and status = 'consuming' and lease_token = @Lease;
            """, new { Id = id, Lease = leaseToken }, uow.Transaction, cancellationToken: ct)) == 1;

    /// <summary>
    /// Returns null when the id exists but belongs to another user.
    /// </summary>
    public Task<UploadTicketRecord?> GetForOwnerAsync(Guid id, string userId, CancellationToken ct) => ReadAsync(new CommandDefinition(
        """
        select id as Id, secret_hash as SecretHash, user_id as UserId, tenant_id as TenantId, kind as Kind, delegated as Delegated, status as Status, max_bytes as MaxBytes,
        created_utc as CreatedUtc, expires_utc as ExpiresUtc, lease_token as LeaseToken, lease_expires_utc as LeaseExpiresUtc, fingerprint as Fingerprint,
        resource_id as ResourceId, technical_status as TechnicalStatus, completed_utc as CompletedUtc from public.upload_tickets where id = @Id and user_id = @UserId;
        """, new { Id = id, UserId = userId }, uow.Transaction, cancellationToken: ct));

    /// <summary>
    /// Only issued tickets change; consuming, completed or already revoked ones return false.
    /// </summary>
    public async Task<bool> RevokeAsync(Guid id, string userId, CancellationToken ct) =>
        await uow.Connection.ExecuteAsync(new CommandDefinition(
            """
            update public.upload_tickets set status = 'revoked'
             where id = @Id and user_id = @UserId and status = 'issued';
            """, new { Id = id, UserId = userId }, uow.Transaction, cancellationToken: ct)) == 1;

    /// <summary>
    /// Deletes by expiry alone, whatever the status, and returns the row count.
    /// </summary>
    public Task<int> PurgeAsync(DateTimeOffset expiredBeforeUtc, CancellationToken ct) => uow.Connection.ExecuteAsync(new CommandDefinition(
        "delete from public.upload_tickets where expires_utc < @Before;",
        new { Before = expiredBeforeUtc.UtcDateTime }, uow.Transaction, cancellationToken: ct));

    /// <summary>
    /// Zero rows become null, one row becomes a record.
    /// </summary>
    private async Task<UploadTicketRecord?> ReadAsync(CommandDefinition command) =>
        (await uow.Connection.QuerySingleOrDefaultAsync<TicketRow>(command))?.ToRecord();

    /// <summary>
    /// Dapper binds by property name, so these must match the column aliases in the select and
    /// returning lists.
    /// </summary>
    [SuppressMessage("Design", "CA1062:Validate arguments of public methods", Justification = "Local Dapper DTO binding target.")]
    private sealed class TicketRow
    {
        public Guid Id { get; set; }
        public string SecretHash { get; set; } = "";
        public string UserId { get; set; } = "";
        public string TenantId { get; set; } = "";
        public string Kind { get; set; } = "";
        public bool Delegated { get; set; }
        public string Status { get; set; } = "";
        public int MaxBytes { get; set; }
        public DateTime CreatedUtc { get; set; }
        public DateTime ExpiresUtc { get; set; }
        public Guid? LeaseToken { get; set; }
        public DateTime? LeaseExpiresUtc { get; set; }
        public string? Fingerprint { get; set; }
        public string? ResourceId { get; set; }
        public string? TechnicalStatus { get; set; }
        public DateTime? CompletedUtc { get; set; }

        public UploadTicketRecord ToRecord() => new(Id, SecretHash, UserId, TenantId, Kind, Delegated, Status, MaxBytes,
            Utc(CreatedUtc), Utc(ExpiresUtc), LeaseToken, LeaseExpiresUtc is { } leaseExpires ? Utc(leaseExpires) : null,
            Fingerprint, ResourceId, TechnicalStatus, CompletedUtc is { } completed ? Utc(completed) : null);

        /// <summary>
        /// Values read from the database are marked UTC before wrapping, so the offset is zero
        /// rather than the machine's local offset.
        /// </summary>
        private static DateTimeOffset Utc(DateTime value) => new(DateTime.SpecifyKind(value, DateTimeKind.Utc));
    }
}
