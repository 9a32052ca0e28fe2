/*
 * Stores and changes accounting sponsorship records in the accounting_sponsorships table through
 * Dapper. Every command runs on the shared unit of work's connection and transaction, so
 * repository calls join whatever transaction the caller has opened. Reads load rows into the
 * private Row shape, and Map turns each row into a domain object. Writes store the status enum as
 * its lowercase name. The update methods filter on the current status, so a row moves only from an
 * allowed state, and the Try methods report through the affected-row count whether it moved.
 */
using System.Data;

using Dapper;

using PririVel.Abstractions.Persistence;
using PririVel.Domain.Tenancy;

namespace PririVel.Infrastructure.Persistence;

public sealed class AccountingSponsorshipRepository : IAccountingSponsorshipRepository
{
    /// <summary>
    /// Supplies both the connection and the transaction; nothing here opens, commits or disposes
    /// them.
    /// </summary>
    private readonly IUnitOfWork _uow;

    public AccountingSponsorshipRepository(IUnitOfWork uow) => _uow = uow;

    /// <summary>
    /// Status is written lowercased, e.g. Requested becomes "requested", which is the form the
    /// literal status filters in the other queries compare against. Approver, scheduled, ended and
    /// decided columns are not set here.
    /// </summary>
    public Task CreateAsync(AccountingSponsorship s, CancellationToken ct) =>
        _uow.Connection.ExecuteAsync(
            new CommandDefinition(
                "insert into accounting_sponsorships (id, accounting_relationship_id, accounting_tenant_id, client_tenant_id, status, requested_by_user_id, requested_utc)\nvalues (@Id, @AccountingRelationshipId, @AccountingTenantId, @ClientTenantId, @Status, @RequestedByUserId, @RequestedUtc);",
                new
                {
                    s.Id,
                    s.AccountingRelationshipId,
                    s.AccountingTenantId,
                    s.ClientTenantId,
                    Status = s.Status.ToString().ToLowerInvariant(),
                    s.RequestedByUserId,
                    s.RequestedUtc
                },
                transaction: _uow.Transaction,
                cancellationToken: ct));

    /// <summary>
    /// Filtering on client_tenant_id as well as id means an id that belongs to another client
    /// yields null rather than that row; QuerySingleOrDefault throws if more than one row matches.
    /// </summary>
    public async Task<AccountingSponsorship?> GetByIdForClientAsync(string id, string clientId, CancellationToken ct)
    {
        Row? row = await _uow.Connection.QuerySingleOrDefaultAsync<Row>(
            new CommandDefinition(
                "select * from accounting_sponsorships where id=@id and client_tenant_id=@clientId",
                new { id, clientId },
                transaction: _uow.Transaction,
                cancellationToken: ct));
        return row != null ? Map(row) : null;
    }

    /// <summary>
    /// The join keeps only requests whose client tenant lists the user as owner, admin or
    /// superowner. A request is treated as pending only within 30 days of requested_utc, measured
    /// with the database clock now(), not the application's; results come back oldest first.
    /// </summary>
    public async Task<IReadOnlyList<AccountingSponsorship>> ListRequestedForApproverAsync(string userId, CancellationToken ct)
    {
        IEnumerable<Row> rows = await _uow.Connection.QueryAsync<Row>(
            new CommandDefinition(
                "select s.* from accounting_sponsorships s\njoin tenant_users tu on tu.tenant_id = s.client_tenant_id and tu.user_id = @userId\nwhere s.status = 'requested' and s.requested_utc > now() - interval '30 days' and tu.role in ('owner', 'admin', 'superowner')\norder by s.requested_utc;",
                new { userId },
                transaction: _uow.Transaction,
                cancellationToken: ct));
        return rows.Select(Map).ToList();
    }

    /// <summary>
    /// Requested rows are never returned. A scheduled row counts only once its scheduled_for_utc
    /// has arrived by the caller-supplied clock: scheduled for 10:00 and now 09:59 leaves it out,
    /// now 10:00 includes it.
    /// </summary>
    public async Task<IReadOnlyList<AccountingSponsorship>> ListPotentiallyEffectiveForClientAsync(
        string clientId,
        DateTimeOffset now,
        CancellationToken ct)
    {
        IEnumerable<Row> rows = await _uow.Connection.QueryAsync<Row>(
            new CommandDefinition(
                "select * from accounting_sponsorships\nwhere client_tenant_id=@clientId and (status='active' or (status='scheduled' and scheduled_for_utc <= @now))\norder by requested_utc;",
                new { clientId, now },
                transaction: _uow.Transaction,
                cancellationToken: ct));
        return rows.Select(Map).ToList();
    }

    /// <summary>
    /// The status guard makes approval one-shot: a second approval of the same id finds it no
    /// longer 'requested' and returns false, as does a missing id or a request older than 30 days.
    /// The status argument sets the new state and scheduledForUtc is written as given, so null
    /// stores null.
    /// </summary>
    public async Task<bool> TryApproveAsync(
        string id,
        string userId,
        AccountingSponsorshipStatus status,
        DateTimeOffset? scheduledForUtc,
        CancellationToken ct)
    {
        int affected = await _uow.Connection.ExecuteAsync(
            new CommandDefinition(
                "update accounting_sponsorships set status=@status, approved_by_user_id=@userId, scheduled_for_utc=@scheduledForUtc, updated_utc=now()\nwhere id=@id and status='requested' and requested_utc > now() - interval '30 days';",
                new
                {
                    id,
                    userId,
                    status = status.ToString().ToLowerInvariant(),
                    scheduledForUtc
                },
                transaction: _uow.Transaction,
                cancellationToken: ct));
        return affected == 1;
    }

    /// <summary>
    /// Same pending guard as approval, plus the client tenant must match. ended_utc takes the
    /// caller's time while updated_utc takes the database time.
    /// </summary>
    public async Task<bool> TryRejectAsync(
        string id,
        string clientTenantId,
        string decidedByUserId,
        DateTimeOffset utc,
        CancellationToken ct)
    {
        int affected = await _uow.Connection.ExecuteAsync(
            new CommandDefinition(
                "update accounting_sponsorships set status='rejected', decided_by_user_id=@decidedByUserId, ended_utc=@utc, updated_utc=now()\nwhere id=@id and client_tenant_id=@clientTenantId and status='requested' and requested_utc > now() - interval '30 days';",
                new
                {
                    id,
                    clientTenantId,
                    decidedByUserId,
                    utc
                },
                transaction: _uow.Transaction,
                cancellationToken: ct));
        return affected == 1;
    }

    /// <summary>
    /// Can match several rows, so success is any row changed rather than exactly one. There is no
    /// 30-day limit here, so requests past that window are withdrawn as well.
    /// </summary>
    public async Task<bool> TryWithdrawForRelationshipAsync(
        string relationshipId,
        string accountingTenantId,
        string decidedByUserId,
        DateTimeOffset utc,
        CancellationToken ct)
    {
        int affected = await _uow.Connection.ExecuteAsync(
            new CommandDefinition(
                "update accounting_sponsorships set status='withdrawn', decided_by_user_id=@decidedByUserId, ended_utc=@utc, updated_utc=now()\nwhere accounting_relationship_id=@relationshipId and accounting_tenant_id=@accountingTenantId and status='requested';",
                new
                {
                    relationshipId,
                    accountingTenantId,
                    decidedByUserId,
                    utc
                },
                transaction: _uow.Transaction,
                cancellationToken: ct));
        return affected > 0;
    }

    /// <summary>
    /// Moves pending requests made at or before cutoffUtc to expired; with a cutoff of now minus 30
    /// days, a request made 31 days ago expires. The affected count from ExecuteAsync is not
    /// surfaced to the caller.
    /// </summary>
    public Task ExpireStaleForClientAsync(
        string clientTenantId,
        DateTimeOffset cutoffUtc,
        DateTimeOffset utc,
        CancellationToken ct) =>
        _uow.Connection.ExecuteAsync(
            new CommandDefinition(
                "update accounting_sponsorships set status='expired', ended_utc=@utc, updated_utc=now()\nwhere client_tenant_id=@clientTenantId and status='requested' and requested_utc <= @cutoffUtc;",
                new
                {
                    clientTenantId,
                    cutoffUtc,
                    utc
                },
                transaction: _uow.Transaction,
                cancellationToken: ct));

    /// <summary>
    /// Open means scheduled or active in any case, or requested within the last 30 days by the
    /// database clock. The filter is evaluated in SQL; only clientTenantId is bound as a parameter.
    /// </summary>
    public async Task<IReadOnlyList<AccountingSponsorship>> ListOpenForClientAsync(
        string clientTenantId,
        DateTimeOffset nowUtc,
        CancellationToken ct)
    {
        IEnumerable<Row> rows = await _uow.Connection.QueryAsync<Row>(
            new CommandDefinition(
                "select * from accounting_sponsorships\nwhere client_tenant_id=@clientTenantId\n  and (status in ('scheduled','active') or (status='requested' and requested_utc > now() - interval '30 days'))\norder by requested_utc;",
                new { clientTenantId },
                transaction: _uow.Transaction,
                cancellationToken: ct));
        return rows.Select(Map).ToList();
    }

    /// <summary>
    /// Several open rows may exist for one relationship, so the newest by requested_utc is chosen
    /// and QueryFirstOrDefault is used instead of a single-row read.
    /// </summary>
    public async Task<AccountingSponsorship?> GetOpenForRelationshipAsync(
        string relationshipId,
        string accountingTenantId,
        CancellationToken ct)
    {
        Row? row = await _uow.Connection.QueryFirstOrDefaultAsync<Row>(
            new CommandDefinition(
                "select * from accounting_sponsorships\nwhere accounting_relationship_id=@relationshipId and accounting_tenant_id=@accountingTenantId\n  and (status in ('scheduled','active') or (status='requested' and requested_utc > now() - interval '30 days'))\norder by requested_utc desc limit 1;",
                new { relationshipId, accountingTenantId },
                transaction: _uow.Transaction,
                cancellationToken: ct));
        return row != null ? Map(row) : null;
    }

    /// <summary>
    /// Counts rows in every status, including rejected and expired ones, with sinceUtc inclusive;
    /// the ::int cast keeps Postgres from returning a bigint count so the result reads directly as
    /// int.
    /// </summary>
    public Task<int> CountForRelationshipSinceAsync(
        string relationshipId,
        DateTimeOffset sinceUtc,
        CancellationToken ct) =>
        _uow.Connection.ExecuteScalarAsync<int>(
            new CommandDefinition(
                "select count(*)::int from accounting_sponsorships where accounting_relationship_id=@relationshipId and requested_utc >= @sinceUtc;",
                new { relationshipId, sinceUtc },
                transaction: _uow.Transaction,
                cancellationToken: ct));

    /// <summary>
    /// Ends from any open state, including a requested row older than 30 days, since no age check
    /// is applied; true only when exactly one row changed.
    /// </summary>
    public async Task<bool> TryEndAsync(string id, DateTimeOffset endedUtc, CancellationToken ct)
    {
        int affected = await _uow.Connection.ExecuteAsync(
            new CommandDefinition(
                "update accounting_sponsorships set status='ended', ended_utc=@endedUtc, updated_utc=now() where id=@id and status in ('requested','scheduled','active');",
                new
                {
                    id,
                    endedUtc
                },
                transaction: _uow.Transaction,
                cancellationToken: ct));
        return affected == 1;
    }

    public Task EndOpenForRelationshipAsync(
        string accountingRelationshipId,
        DateTimeOffset endedUtc,
        CancellationToken ct) =>
        _uow.Connection.ExecuteAsync(
            new CommandDefinition(
                "update accounting_sponsorships set status='ended', ended_utc=@endedUtc, updated_utc=now() where accounting_relationship_id=@AccountingRelationshipId and status in ('requested','scheduled','active');",
                new
                {
                    AccountingRelationshipId = accountingRelationshipId,
                    endedUtc
                },
                transaction: _uow.Transaction,
                cancellationToken: ct));

    /// <summary>
    /// Enum.Parse ignores case, so the stored "active" maps back to Active; status text that names
    /// no enum member throws.
    /// </summary>
    private static AccountingSponsorship Map(Row r) =>
        new()
        {
            Id = r.id,
            AccountingRelationshipId = r.accounting_relationship_id,
            AccountingTenantId = r.accounting_tenant_id,
            ClientTenantId = r.client_tenant_id,
            Status = Enum.Parse<AccountingSponsorshipStatus>(r.status, true),
            RequestedByUserId = r.requested_by_user_id,
            ApprovedByUserId = r.approved_by_user_id,
            RequestedUtc = r.requested_utc,
            ScheduledForUtc = r.scheduled_for_utc,
            EndedUtc = r.ended_utc,
            DecidedByUserId = r.decided_by_user_id
        };

    /// <summary>
    /// Property names match the snake_case column names so Dapper can fill them from select *
    /// without mapping. Required text columns default to an empty string so they are never null,
    /// and the nullable ones stay null until a state change fills them.
    /// </summary>
    private sealed class Row
    {
        public string id { get; init; } = "";
        public string accounting_relationship_id { get; init; } = "";
        public string accounting_tenant_id { get; init; } = "";
        public string client_tenant_id { get; init; } = "";
        public string status { get; init; } = "";
        public string requested_by_user_id { get; init; } = "";
        public string? approved_by_user_id { get; init; }
        public DateTimeOffset requested_utc { get; init; }
        public DateTimeOffset? scheduled_for_utc { get; init; }
        public DateTimeOffset? ended_utc { get; init; }
        public string? decided_by_user_id { get; init; }
    }
}
