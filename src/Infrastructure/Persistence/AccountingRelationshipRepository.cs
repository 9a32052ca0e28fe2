/*
 * Stores and queries links between an accounting tenant and a client tenant, plus per-user
 * capability grants on those links, by running Dapper SQL on the connection and transaction of a
 * shared unit of work. Every statement passes _uow.Transaction, so it joins whatever transaction
 * the caller opened; committing and rolling back are left to the caller. Reads alias each column
 * to a Row property name, and Map turns each Row into the domain object, parsing the lowercase
 * status text back into the enum. Capabilities are stored as integer bit flags and tested in SQL
 * with a bitwise AND. Status changes are guarded updates that match a row only while it is in the
 * expected status.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Tenancy;

namespace PririVel.Infrastructure.Persistence;

/// <summary>Dapper-backed implementation of <see cref="IAccountingRelationshipRepository"/>.</summary>
public sealed class AccountingRelationshipRepository : IAccountingRelationshipRepository
{
    /// <summary>
    /// Supplies both the open connection and the current transaction for every command below; the
    /// repository keeps no other state.
    /// </summary>
    private readonly IUnitOfWork _uow;

    public AccountingRelationshipRepository(IUnitOfWork uow) => _uow = uow;

    public Task CreateAsync(AccountingRelationship relationship, CancellationToken ct)
    {
        // Status is written as the lowercase enum name (Active becomes "active"), which is the
        // form the 'active', 'pending' and 'revoked' literals in the queries below compare
        // against.
        return _uow.Connection.ExecuteAsync(new CommandDefinition(
            """
                insert into accounting_relationships (id, accounting_tenant_id, client_tenant_id, status, created_utc)
                values (@Id, @AccountingTenantId, @ClientTenantId, @Status, @CreatedUtc);
                """,
            new
            {
                relationship.Id,
                relationship.AccountingTenantId,
                relationship.ClientTenantId,
                Status = relationship.Status.ToString().ToLowerInvariant(),
                relationship.CreatedUtc,
            },
            _uow.Transaction, cancellationToken: ct));
    }

    public async Task<AccountingRelationship?> FindActiveForActorAsync(string actorUserId, string clientTenantId, AccountingCapability capability, CancellationToken ct)
    {
        // True when the requested flags include every bit of ClientUserManagement. In that case
        // the first query also requires the client's granted capabilities to cover every requested
        // bit. Otherwise that check is absent, and only the actor's standing in the accounting
        // tenant is tested.
        var ownerBypass = (capability & AccountingCapability.ClientUserManagement) == AccountingCapability.ClientUserManagement;
        // Both variants require the actor to be a member of the accounting tenant and either hold
        // an owner, admin or superowner role there or have a per-user grant whose flags include
        // every requested bit. For example, asking for DocumentsRead alone uses the second query,
        // so the client's granted capabilities are not consulted.
        var sql = ownerBypass
            ? """
                select r.id Id, r.accounting_tenant_id AccountingTenantId, r.client_tenant_id ClientTenantId,
                       r.status Status, r.created_utc CreatedUtc, r.client_granted_capabilities ClientGrantedCapabilities
                from accounting_relationships r
                join tenant_users tu on tu.tenant_id = r.accounting_tenant_id and tu.user_id = @ActorUserId
                where r.client_tenant_id = @ClientTenantId
                  and r.status = 'active'
                  and (r.client_granted_capabilities & @Capability) = @Capability
                  and (
                        tu.role in ('owner', 'admin', 'superowner')
                        or exists (
                            select 1 from accounting_relationship_user_capabilities c
                            where c.accounting_relationship_id = r.id
                              and c.user_id = @ActorUserId
                              and (c.capabilities & @Capability) = @Capability
                        )
                  )
                limit 1;
                """
            : """
                select r.id Id, r.accounting_tenant_id AccountingTenantId, r.client_tenant_id ClientTenantId,
                       r.status Status, r.created_utc CreatedUtc, r.client_granted_capabilities ClientGrantedCapabilities
                from accounting_relationships r
                join tenant_users tu on tu.tenant_id = r.accounting_tenant_id and tu.user_id = @ActorUserId
                where r.client_tenant_id = @ClientTenantId
                  and r.status = 'active'
                  and (
                        tu.role in ('owner', 'admin', 'superowner')
                        or exists (
                            select 1 from accounting_relationship_user_capabilities c
                            where c.accounting_relationship_id = r.id
                              and c.user_id = @ActorUserId
                              and (c.capabilities & @Capability) = @Capability
                        )
                  )
                limit 1;
                """;
        // QuerySingleOrDefaultAsync throws when more than one row comes back; limit 1 keeps the
        // result to at most one row even if the join matches several. The capability is sent as
        // its int value to match the integer column.
        var row = await _uow.Connection.QuerySingleOrDefaultAsync<Row>(new CommandDefinition(
            sql, new { ActorUserId = actorUserId, ClientTenantId = clientTenantId, Capability = (int)capability }, _uow.Transaction, cancellationToken: ct));
        return row is null ? null : Map(row);
    }

    /// <summary>
    /// Returns a relationship in any status, but only when it belongs to the given client tenant;
    /// an id owned by another client yields null rather than that row.
    /// </summary>
    public async Task<AccountingRelationship?> GetByIdForClientAsync(string relationshipId, string clientTenantId, CancellationToken ct)
    {
        var row = await _uow.Connection.QuerySingleOrDefaultAsync<Row>(new CommandDefinition(
            """
            select id Id, accounting_tenant_id AccountingTenantId, client_tenant_id ClientTenantId,
                   status Status, created_utc CreatedUtc, client_granted_capabilities ClientGrantedCapabilities
            from accounting_relationships
            where id = @RelationshipId
              and client_tenant_id = @ClientTenantId;
            """,
            new { RelationshipId = relationshipId, ClientTenantId = clientTenantId }, _uow.Transaction, cancellationToken: ct));
        return row is null ? null : Map(row);
    }

    /// <summary>
    /// Looks up by id alone, with no tenant scoping and no status filter.
    /// </summary>
    public async Task<AccountingRelationship?> GetByIdAsync(string relationshipId, CancellationToken ct)
    {
        var row = await _uow.Connection.QuerySingleOrDefaultAsync<Row>(new CommandDefinition(
            "select id Id, accounting_tenant_id AccountingTenantId, client_tenant_id ClientTenantId, status Status, created_utc CreatedUtc, client_granted_capabilities ClientGrantedCapabilities from accounting_relationships where id = @RelationshipId;",
            new { RelationshipId = relationshipId }, _uow.Transaction, cancellationToken: ct));
        return row is null ? null : Map(row);
    }

    /// <summary>
    /// Returns only active relationships, newest first; a client with none gets an empty list.
    /// </summary>
    public async Task<IReadOnlyList<AccountingRelationship>> ListActiveForClientAsync(string clientTenantId, CancellationToken ct)
    {
        var rows = await _uow.Connection.QueryAsync<Row>(new CommandDefinition(
            """
            select id Id, accounting_tenant_id AccountingTenantId, client_tenant_id ClientTenantId,
                   status Status, created_utc CreatedUtc, client_granted_capabilities ClientGrantedCapabilities
            from accounting_relationships
            where client_tenant_id = @ClientTenantId
              and status = 'active'
            order by created_utc desc;
            """,
            new { ClientTenantId = clientTenantId }, _uow.Transaction, cancellationToken: ct));
        return rows.Select(Map).ToList();
    }

    /// <summary>
    /// Replaces the whole flag set rather than adding bits to it. The update touches nothing unless
    /// the relationship is active and belongs to this client, and that case is silent because the
    /// affected-row count is discarded.
    /// </summary>
    public async Task SetClientGrantedCapabilitiesAsync(string relationshipId, string clientTenantId, AccountingCapability capabilities, CancellationToken ct)
    {
        await _uow.Connection.ExecuteAsync(new CommandDefinition(
            """
                update accounting_relationships
                set client_granted_capabilities = @Capabilities, updated_utc = now()
                where id = @RelationshipId
                  and client_tenant_id = @ClientTenantId
                  and status = 'active';
                """,
            new { RelationshipId = relationshipId, ClientTenantId = clientTenantId, Capabilities = (int)capabilities },
            _uow.Transaction, cancellationToken: ct));
    }

    /// <summary>
    /// Compare-and-set on status: the row changes only while it is still 'pending'. A second call
    /// for the same id, or a call for an unknown id, affects zero rows and returns false.
    /// </summary>
    public async Task<bool> TryTransitionFromPendingAsync(string relationshipId, AccountingRelationshipStatus newStatus, CancellationToken ct)
    {
        var rows = await _uow.Connection.ExecuteAsync(new CommandDefinition(
            """
                update accounting_relationships
                set status = @NewStatus, updated_utc = now()
                where id = @RelationshipId
                  and status = 'pending';
                """,
            new { RelationshipId = relationshipId, NewStatus = newStatus.ToString().ToLowerInvariant() },
            _uow.Transaction, cancellationToken: ct));
        // Exactly one row is expected because the update is keyed by id.
        return rows == 1;
    }

    /// <summary>
    /// Revocation succeeds only for an active relationship owned by this client. Revoking twice
    /// returns false the second time because the status is no longer 'active'.
    /// </summary>
    public async Task<bool> TryRevokeActiveAsync(string relationshipId, string clientTenantId, CancellationToken ct)
    {
        var rows = await _uow.Connection.ExecuteAsync(new CommandDefinition(
            """
                update accounting_relationships
                set status = 'revoked', updated_utc = now()
                where id = @RelationshipId
                  and client_tenant_id = @ClientTenantId
                  and status = 'active';
                """,
            new { RelationshipId = relationshipId, ClientTenantId = clientTenantId },
            _uow.Transaction, cancellationToken: ct));
        return rows == 1;
    }

    /// <summary>
    /// The approver is matched as a privileged member of the client tenant, not the accounting
    /// tenant. The list holds pending relationships across all such clients, oldest first.
    /// </summary>
    public async Task<IReadOnlyList<AccountingRelationship>> ListPendingForApproverAsync(string userId, CancellationToken ct)
    {
        var rows = await _uow.Connection.QueryAsync<Row>(new CommandDefinition(
            """
            select r.id Id, r.accounting_tenant_id AccountingTenantId, r.client_tenant_id ClientTenantId,
                   r.status Status, r.created_utc CreatedUtc, r.client_granted_capabilities ClientGrantedCapabilities
            from accounting_relationships r
            join tenant_users tu on tu.tenant_id = r.client_tenant_id and tu.user_id = @UserId
            where r.status = 'pending'
              and tu.role in ('owner', 'admin', 'superowner')
            order by r.created_utc;
            """,
            new { UserId = userId }, _uow.Transaction, cancellationToken: ct));
        return rows.Select(Map).ToList();
    }

    /// <summary>
    /// Owners, admins and superowners of the accounting tenant see every relationship in any
    /// status. Other members see only active relationships where their per-user grant includes
    /// every DocumentsRead bit. Non-members get an empty list because of the inner join.
    /// </summary>
    public async Task<IReadOnlyList<AccountingRelationship>> ListPortfolioForActorAsync(string accountingTenantId, string actorUserId, CancellationToken ct)
    {
        var rows = await _uow.Connection.QueryAsync<Row>(new CommandDefinition(
            """
            select r.id Id, r.accounting_tenant_id AccountingTenantId, r.client_tenant_id ClientTenantId,
                   r.status Status, r.created_utc CreatedUtc, r.client_granted_capabilities ClientGrantedCapabilities
            from accounting_relationships r
            join tenant_users tu on tu.tenant_id = r.accounting_tenant_id and tu.user_id = @ActorUserId
            where r.accounting_tenant_id = @AccountingTenantId
              and (
                    tu.role in ('owner', 'admin', 'superowner')
                    or (r.status = 'active' and exists (
                        select 1
                        from accounting_relationship_user_capabilities c
                        where c.accounting_relationship_id = r.id
                          and c.user_id = @ActorUserId
                          and (c.capabilities & @DocumentsRead) = @DocumentsRead
                    ))
              )
            order by r.created_utc desc;
            """,
            new { AccountingTenantId = accountingTenantId, ActorUserId = actorUserId, DocumentsRead = (int)AccountingCapability.DocumentsRead },
            _uow.Transaction, cancellationToken: ct));
        return rows.Select(Map).ToList();
    }

    /// <summary>
    /// Upserts one grant row per relationship and user. On conflict the stored flags are
    /// overwritten, not merged: a user holding DocumentsRead who is granted ClientUserManagement
    /// ends up with ClientUserManagement only. The relationship's status is not checked here.
    /// </summary>
    public async Task GrantUserCapabilityAsync(string relationshipId, string userId, AccountingCapability capabilities, CancellationToken ct)
    {
        await _uow.Connection.ExecuteAsync(new CommandDefinition(
            """
                insert into accounting_relationship_user_capabilities (accounting_relationship_id, user_id, capabilities, created_utc, updated_utc)
                values (@RelationshipId, @UserId, @Capabilities, now(), now())
                on conflict (accounting_relationship_id, user_id)
                do update set capabilities = excluded.capabilities, updated_utc = now();
                """,
            new { RelationshipId = relationshipId, UserId = userId, Capabilities = (int)capabilities },
            _uow.Transaction, cancellationToken: ct));
    }

    /// <summary>
    /// Deleting a grant that does not exist affects no rows and raises no error.
    /// </summary>
    public async Task RevokeUserCapabilityAsync(string relationshipId, string userId, CancellationToken ct)
    {
        await _uow.Connection.ExecuteAsync(new CommandDefinition(
            """
                delete from accounting_relationship_user_capabilities
                where accounting_relationship_id = @RelationshipId and user_id = @UserId;
                """,
            new { RelationshipId = relationshipId, UserId = userId },
            _uow.Transaction, cancellationToken: ct));
    }

    /// <summary>
    /// Lists grants regardless of the relationship's status, casting each stored int back to the
    /// flags enum.
    /// </summary>
    public async Task<IReadOnlyList<(string UserId, AccountingCapability Capabilities)>> ListUserCapabilitiesForRelationshipAsync(string relationshipId, CancellationToken ct)
    {
        var rows = await _uow.Connection.QueryAsync<(string UserId, int Capabilities)>(new CommandDefinition(
            """
                select user_id UserId, capabilities Capabilities
                from accounting_relationship_user_capabilities
                where accounting_relationship_id = @RelationshipId;
                """,
            new { RelationshipId = relationshipId }, _uow.Transaction, cancellationToken: ct));
        return rows.Select(r => (r.UserId, (AccountingCapability)r.Capabilities)).ToList();
    }

    /// <summary>
    /// Unlike the previous method, only grants on active relationships of the given accounting
    /// tenant are returned, one tuple per relationship where the user has a grant row.
    /// </summary>
    public async Task<IReadOnlyList<(string RelationshipId, AccountingCapability Capabilities)>> ListCapabilitiesForUserInActiveRelationshipsAsync(string accountingTenantId, string userId, CancellationToken ct)
    {
        var rows = await _uow.Connection.QueryAsync<(string RelationshipId, int Capabilities)>(new CommandDefinition(
            """
            select r.id RelationshipId, c.capabilities Capabilities
            from accounting_relationships r
            join accounting_relationship_user_capabilities c on c.accounting_relationship_id = r.id
            where r.accounting_tenant_id = @AccountingTenantId and r.status = 'active' and c.user_id = @UserId;
            """,
            new { AccountingTenantId = accountingTenantId, UserId = userId }, _uow.Transaction, cancellationToken: ct));
        return rows.Select(r => (r.RelationshipId, (AccountingCapability)r.Capabilities)).ToList();
    }

    /// <summary>
    /// The inner join yields one tuple per user grant on each active relationship. Active
    /// relationships with no grants do not appear at all.
    /// </summary>
    public async Task<IReadOnlyList<(string RelationshipId, string UserId, AccountingCapability Capabilities)>> ListCapabilityGrantsForAccountingTenantAsync(string accountingTenantId, CancellationToken ct)
    {
        var rows = await _uow.Connection.QueryAsync<(string RelationshipId, string UserId, int Capabilities)>(new CommandDefinition(
            """
            select r.id RelationshipId, c.user_id UserId, c.capabilities Capabilities
            from accounting_relationships r
            join accounting_relationship_user_capabilities c on c.accounting_relationship_id = r.id
            where r.accounting_tenant_id = @AccountingTenantId and r.status = 'active';
            """,
            new { AccountingTenantId = accountingTenantId }, _uow.Transaction, cancellationToken: ct));
        return rows.Select(r => (r.RelationshipId, r.UserId, (AccountingCapability)r.Capabilities)).ToList();
    }

    public async Task<IReadOnlyList<AccountingRelationship>> ListActiveOwnerlessClientsMissingUserManagementGrantAsync(CancellationToken ct)
    {
        // A const so the enum's int value can be bound directly as the query parameter.
        const int BitClientUserManagement = (int)AccountingCapability.ClientUserManagement;
        // Selects active relationships whose client-granted flags lack at least one
        // ClientUserManagement bit and whose client tenant has no tenant_users rows at all, oldest
        // first.
        var rows = await _uow.Connection.QueryAsync<Row>(new CommandDefinition(
            """
            select r.id Id, r.accounting_tenant_id AccountingTenantId, r.client_tenant_id ClientTenantId,
                   r.status Status, r.created_utc CreatedUtc, r.client_granted_capabilities ClientGrantedCapabilities
            from accounting_relationships r
            where r.status = 'active'
              and (r.client_granted_capabilities & @ClientUserManagement) <> @ClientUserManagement
              and not exists (
                  select 1 from tenant_users tu where tu.tenant_id = r.client_tenant_id
              )
            order by r.created_utc;
            """,
            new { ClientUserManagement = BitClientUserManagement }, _uow.Transaction, cancellationToken: ct));
        return rows.Select(Map).ToList();
    }

    /// <summary>
    /// Enum.Parse throws ArgumentException if the stored status text matches no enum member name;
    /// ignoreCase lets the lowercase text written by CreateAsync parse.
    /// </summary>
    private static AccountingRelationship Map(Row row) => new()
    {
        Id = row.Id,
        AccountingTenantId = row.AccountingTenantId,
        ClientTenantId = row.ClientTenantId,
        Status = Enum.Parse<AccountingRelationshipStatus>(row.Status, ignoreCase: true),
        CreatedUtc = row.CreatedUtc,
        ClientGrantedCapabilities = (AccountingCapability)row.ClientGrantedCapabilities,
    };

    /// <summary>
    /// Dapper fills these properties by matching the SQL column aliases to their names. Each select
    /// above lists all six columns, so the initializers are not what supplies the values for rows
    /// those selects return.
    /// </summary>
    private sealed class Row
    {
        public string Id { get; init; } = "";
        public string AccountingTenantId { get; init; } = "";
        public string ClientTenantId { get; init; } = "";
        public string Status { get; init; } = "active";
        public DateTimeOffset CreatedUtc { get; init; }
        /// <summary>
        /// Raw flag bits as stored; Map casts them to AccountingCapability without checking which
        /// bits are defined.
        /// </summary>
        public int ClientGrantedCapabilities { get; init; }
    }
}
