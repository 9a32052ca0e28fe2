/*
 * Stores and reads OAuth authorization requests and grants in PostgreSQL through Dapper, using the
 * connection and transaction of a shared unit of work. Authorization requests move from an insert,
 * through a claim by one user, to a decision, and are deleted once expired. Grants are inserted
 * after an advisory lock and a search for an active grant with the same scope set. They are
 * checked for usability during token redemption and revoked, together with their refresh tokens
 * and codes, in one statement. Private row classes receive Dapper's column mapping and convert
 * rows into domain records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.OAuth;

namespace PririVel.Infrastructure.Persistence;

/// <summary>Dapper-backed <see cref="IOAuthGrantRepository"/> over the <c>oauth_grants</c> +
/// <c>oauth_authorization_requests</c> + refresh/code tables. Requests are pending|approved|denied;
/// grants active|revoked|expired. Row→domain rehydration lives in this adapter. <c>scopes</c> is
/// <c>text[]</c> (Npgsql maps it to/from string[]). Transaction control stays on the unit of work — the
/// statements join the caller's transaction when there is one; the adapter never begins/commits.</summary>
public sealed class OAuthGrantRepository : IOAuthGrantRepository
{
    /// <summary>
    /// Aliases snake_case columns to RequestRow property names so Dapper binds by name. The select
    /// and returning clauses share it, so FindPending, Claim and Decide all return the same shape.
    /// </summary>
    const string RequestColumns = "id as Id, client_id as ClientId, redirect_uri as RedirectUri, resource as Resource, scopes as Scopes, code_challenge as CodeChallenge,\nstate as State, status as Status, user_id as UserId, created_utc as CreatedUtc, expires_utc as ExpiresUtc, decided_utc as DecidedUtc";

    /// <summary>
    /// Every column carries the g. prefix because UsableGrantFrom joins oauth_clients and "user".
    /// Those tables also have status or id columns, and unprefixed names there would be ambiguous.
    /// </summary>
    const string GrantColumns = "g.id as Id, g.user_id as UserId, g.client_id as ClientId, g.resource as Resource, g.scopes as Scopes, g.status as Status,\ng.created_utc as CreatedUtc, g.revoked_utc as RevokedUtc, g.revoked_reason as RevokedReason, g.last_used_utc as LastUsedUtc";

    // The eligibility floor token redemption re-asserts: a usable grant is active, names an active
    // client, and its subject is a user that is not disabled.
    const string UsableGrantFrom = "from public.oauth_grants g\njoin public.oauth_clients c on c.client_id = g.client_id and c.status = 'active'\njoin public.\"user\" u on u.id = g.user_id and u.disabled_utc is null\nwhere g.id = @GrantId and g.status = 'active'";

    /// <summary>
    /// Supplies both the connection and the ambient transaction; every statement below passes
    /// _uow.Transaction so it joins whatever transaction the caller opened.
    /// </summary>
    readonly IUnitOfWork _uow;

    public OAuthGrantRepository(IUnitOfWork uow) => _uow = uow;

    /// <summary>
    /// Returns true when the user is not disabled and belongs to at least one tenant whose
    /// closure_state is null or 'active', subject to the namespace test. For "accountant", that
    /// tenant must have an accounting firm profile. For any other ns value, including null, it must
    /// have none.
    /// </summary>
    public Task<bool> IsEligibleAsync(string userId, string ns, CancellationToken ct)
    {
        // Only one of these two fixed strings is formatted into the SQL, so no caller input
        // reaches the text; for example, "accountant" yields "exists (select 1 ...)". The user id
        // stays a bound parameter.
        var roleFilter = ns == "accountant" ? "exists" : "not exists";
        const string sql = "select exists (\n    select 1\n      from public.tenant_users tu\n      join public.tenant t on t.id = tu.tenant_id\n      join public.\"user\" u on u.id = tu.user_id and u.disabled_utc is null\n     where tu.user_id = @UserId\n       and coalesce(t.closure_state, 'active') = 'active'\n       and {0} (select 1 from public.accounting_firm_profiles f where f.tenant_id = t.id));";
        return _uow.Connection.ExecuteScalarAsync<bool>(new CommandDefinition(string.Format(sql, roleFilter), new { UserId = userId }, _uow.Transaction, cancellationToken: ct));
    }

    /// <summary>
    /// Status is always written as 'pending' and code_challenge_method as 'S256', whatever the
    /// record holds; user_id and decided_utc stay null until claim or decision. Scopes are copied
    /// to an array so Npgsql can bind them as text[].
    /// </summary>
    public Task InsertRequestAsync(OAuthAuthorizationRequestRecord request, CancellationToken ct)
        => _uow.Connection.ExecuteAsync(new CommandDefinition(
            "insert into public.oauth_authorization_requests\n    (id, client_id, redirect_uri, resource, scopes, code_challenge, code_challenge_method, state, status, created_utc, expires_utc)\nvalues\n    (@Id, @ClientId, @RedirectUri, @Resource, @Scopes, @CodeChallenge, 'S256', @State, 'pending', @CreatedUtc, @ExpiresUtc);",
            new
            {
                request.Id, request.ClientId, request.RedirectUri, request.Resource,
                Scopes = request.Scopes.ToArray(), request.CodeChallenge, request.State,
                CreatedUtc = request.CreatedUtc.UtcDateTime, ExpiresUtc = request.ExpiresUtc.UtcDateTime,
            }, _uow.Transaction, cancellationToken: ct));

    /// <summary>
    /// Yields null when the id is unknown, the request is no longer pending, or expires_utc is at
    /// or before nowUtc. A pending request already claimed by some user is still returned, whoever
    /// claimed it.
    /// </summary>
    public async Task<OAuthAuthorizationRequestRecord?> FindPendingRequestAsync(Guid requestId, DateTimeOffset nowUtc, CancellationToken ct)
    {
        var row = await _uow.Connection.QuerySingleOrDefaultAsync<RequestRow>(new CommandDefinition(
            "select " + RequestColumns + " from public.oauth_authorization_requests where id = @RequestId and status = 'pending' and expires_utc > @Now;",
            new { RequestId = requestId, Now = nowUtc.UtcDateTime }, _uow.Transaction, cancellationToken: ct));
        return row?.ToRecord();
    }

    /// <summary>
    /// Null means unknown, decided, expired, or claimed by a different user; a non-null result
    /// always carries user_id equal to userId.
    /// </summary>
    public async Task<OAuthAuthorizationRequestRecord?> ClaimPendingRequestAsync(Guid requestId, string userId, DateTimeOffset nowUtc, CancellationToken ct)
    {
        var args = new { RequestId = requestId, UserId = userId, Now = nowUtc.UtcDateTime };
        // `user_id is null` in the WHERE = the atomic first claim; the race loser's UPDATE matches no
        // row, but the fallback re-read still locates OUR row when the winner was this same user (the
        // approval page's one-time GET + form POST) — only then is "already yours" true.
        var claimed = await _uow.Connection.QuerySingleOrDefaultAsync<RequestRow>(new CommandDefinition(
            "update public.oauth_authorization_requests\n   set user_id = @UserId\n where id = @RequestId and status = 'pending' and expires_utc > @Now and user_id is null\nreturning " + RequestColumns + ";",
            args, _uow.Transaction, cancellationToken: ct));
        // The update matched, so this call made the claim and the returned row already shows
        // user_id set.
        if (claimed != null) return claimed.ToRecord();
        // Uses the same args and expiry test as the update, so a request that expired between the
        // two statements is not reported as already claimed.
        var already = await _uow.Connection.QuerySingleOrDefaultAsync<RequestRow>(new CommandDefinition(
            "select " + RequestColumns + " from public.oauth_authorization_requests\n where id = @RequestId and status = 'pending' and expires_utc > @Now and user_id = @UserId;",
            args, _uow.Transaction, cancellationToken: ct));
        return already?.ToRecord();
    }

    /// <summary>
    /// The status string is stored exactly as given. Once it is anything other than 'pending', a
    /// second decide, claim or FindPending on this request returns null.
    /// </summary>
    public async Task<OAuthAuthorizationRequestRecord?> DecideRequestAsync(Guid requestId, string userId, string status, DateTimeOffset nowUtc, CancellationToken ct)
    {
        // The same decider guard as claim: a later writer cannot overwrite a request another user
        // already decided — that conflicted POST matches no row and fails closed.
        var row = await _uow.Connection.QuerySingleOrDefaultAsync<RequestRow>(new CommandDefinition(
            "update public.oauth_authorization_requests\n   set status = @Status, user_id = @UserId, decided_utc = @Now\n where id = @RequestId and status = 'pending' and expires_utc > @Now and (user_id is null or user_id = @UserId)\nreturning " + RequestColumns + ";",
            new { RequestId = requestId, UserId = userId, Status = status, Now = nowUtc.UtcDateTime }, _uow.Transaction, cancellationToken: ct));
        return row?.ToRecord();
    }

    /// <summary>
    /// Deletes by expiry alone, whatever the status. The comparison is strict, so a row expiring
    /// exactly at the cutoff survives; the return value is the deleted row count.
    /// </summary>
    public Task<int> PurgeRequestsAsync(DateTimeOffset expiredBeforeUtc, CancellationToken ct)
        => _uow.Connection.ExecuteAsync(new CommandDefinition(
            "delete from public.oauth_authorization_requests where expires_utc < @Before;",
            new { Before = expiredBeforeUtc.UtcDateTime }, _uow.Transaction, cancellationToken: ct));

    // --- grants + equivalence ---------------------------------

    public Task LockUserClientResourceAsync(string userId, string clientId, string resource, CancellationToken ct)
        => _uow.Connection.ExecuteAsync(new CommandDefinition(
            "select pg_advisory_xact_lock(hashtextextended(@Key, 0));",
            new { Key = $"oauth-grant:{userId}|{clientId}|{resource}" }, _uow.Transaction, cancellationToken: ct));

    /// <summary>
    /// Callers pass normalizedScopes; PostgreSQL array containment ignores order and duplicates, so
    /// {read,write} matches a stored {write,read,read}. When several active grants match, the
    /// oldest by created_utc wins, and limit 1 keeps QueryFirstOrDefault from failing on
    /// duplicates.
    /// </summary>
    public async Task<OAuthGrantRecord?> FindActiveEquivalentAsync(string userId, string clientId, string resource, string[] normalizedScopes, CancellationToken ct)
    {
        // Dapper passes the sorted set as text[]; both directions of containment = exact equivalence.
        var row = await _uow.Connection.QueryFirstOrDefaultAsync<GrantRow>(new CommandDefinition(
            "select " + GrantColumns + "\n  from public.oauth_grants g\n where g.user_id = @UserId and g.client_id = @ClientId and g.resource = @Resource and g.status = 'active'\n   and g.scopes @> @Scopes::text[] and g.scopes <@ @Scopes::text[]\n order by g.created_utc\n limit 1;",
            new { UserId = userId, ClientId = clientId, Resource = resource, Scopes = normalizedScopes },
            _uow.Transaction, cancellationToken: ct));
        return row?.ToRecord();
    }

    /// <summary>
    /// The row is always inserted as 'active' regardless of grant.Status; revoked_utc,
    /// revoked_reason and last_used_utc start null.
    /// </summary>
    public Task InsertGrantAsync(OAuthGrantRecord grant, CancellationToken ct)
        => _uow.Connection.ExecuteAsync(new CommandDefinition(
            "insert into public.oauth_grants (id, user_id, client_id, resource, scopes, status, created_utc)\nvalues (@Id, @UserId, @ClientId, @Resource, @Scopes, 'active', @CreatedUtc);",
            new { grant.Id, grant.UserId, grant.ClientId, grant.Resource, Scopes = grant.Scopes.ToArray(), CreatedUtc = grant.CreatedUtc.UtcDateTime },
            _uow.Transaction, cancellationToken: ct));

    /// <summary>
    /// Reads the grant in any status with no client or user checks; null only when the id does not
    /// exist.
    /// </summary>
    public async Task<OAuthGrantRecord?> GetAsync(Guid grantId, CancellationToken ct)
    {
        var row = await _uow.Connection.QuerySingleOrDefaultAsync<GrantRow>(new CommandDefinition(
            "select " + GrantColumns + " from public.oauth_grants g where g.id = @GrantId;",
            new { GrantId = grantId }, _uow.Transaction, cancellationToken: ct));
        return row?.ToRecord();
    }

    /// <summary>
    /// Returns the grant only when UsableGrantFrom's three conditions hold; otherwise null, even if
    /// the grant exists.
    /// </summary>
    public async Task<OAuthGrantRecord?> FindUsableAsync(Guid grantId, CancellationToken ct)
    {
        var row = await _uow.Connection.QuerySingleOrDefaultAsync<GrantRow>(new CommandDefinition(
            "select " + GrantColumns + " " + UsableGrantFrom + ";",
            new { GrantId = grantId }, _uow.Transaction, cancellationToken: ct));
        return row?.ToRecord();
    }

    /// <summary>
    /// Repeats the UsableGrantFrom joins inline but returns only a bool; a change to the
    /// eligibility rule must be made in both places to keep FindUsable and IsUsable agreeing.
    /// </summary>
    public Task<bool> IsUsableAsync(Guid grantId, CancellationToken ct)
        => _uow.Connection.ExecuteScalarAsync<bool>(new CommandDefinition(
            "select exists (select 1 from public.oauth_grants g\njoin public.oauth_clients c on c.client_id = g.client_id and c.status = 'active'\njoin public.\"user\" u on u.id = g.user_id and u.disabled_utc is null\nwhere g.id = @GrantId and g.status = 'active');",
            new { GrantId = grantId }, _uow.Transaction, cancellationToken: ct));

    /// <summary>
    /// Writes at most once per minInterval. With a 5-minute interval and now at 12:10, Before is
    /// 12:05: a stored 12:07 is left alone, while a stored 12:04 or null is set to 12:10. Grants
    /// that are not active are never touched.
    /// </summary>
    public Task TouchLastUsedAsync(Guid grantId, DateTimeOffset nowUtc, TimeSpan minInterval, CancellationToken ct)
        => _uow.Connection.ExecuteAsync(new CommandDefinition(
            "update public.oauth_grants\n   set last_used_utc = @Now\n where id = @GrantId and status = 'active'\n   and (last_used_utc is null or last_used_utc < @Before);",
            new { GrantId = grantId, Now = nowUtc.UtcDateTime, Before = (nowUtc - minInterval).UtcDateTime },
            _uow.Transaction, cancellationToken: ct));

    /// <summary>
    /// Ordering is newest first, with id breaking ties so the list is stable. The inner join on
    /// clients has no status filter, so grants of inactive clients still appear.
    /// </summary>
    public async Task<IReadOnlyList<OAuthGrantSummary>> ListActiveForUserAsync(string userId, CancellationToken ct)
    {
        var rows = await _uow.Connection.QueryAsync<SummaryRow>(new CommandDefinition(
            "select g.id as GrantId, g.client_id as ClientId, c.display_name as ClientDisplayName, g.resource as Resource, g.scopes as Scopes,\n       g.created_utc as CreatedUtc, g.last_used_utc as LastUsedUtc\n  from public.oauth_grants g\n  join public.oauth_clients c on c.client_id = g.client_id\n where g.user_id = @UserId and g.status = 'active'\n order by g.created_utc desc, g.id;",
            new { UserId = userId }, _uow.Transaction, cancellationToken: ct));
        // The namespace comes from the first scope only, and an empty scope array gives a null
        // namespace. The stored client display name passes through SanitizeDisplayName before it
        // reaches the summary.
        return rows.Select(r => new OAuthGrantSummary(r.GrantId, r.ClientId, OAuthText.SanitizeDisplayName(r.ClientDisplayName),
            r.Resource, r.Scopes.Length > 0 ? OAuthScopes.NamespaceOf(r.Scopes[0]) : null, r.Scopes,
            OAuthSql.Utc(r.CreatedUtc), OAuthSql.Utc(r.LastUsedUtc))).ToList();
    }

    // --- revocation (one statement: grant CTE → refresh tokens → codes) -
    const string RevokeCte = "with g as (\n    update public.oauth_grants\n       set status = 'revoked', revoked_utc = @Now, revoked_reason = @Reason\n     where {0} and status = 'active'\n    returning id\n), r as (\n    update public.oauth_refresh_tokens set revoked_utc = @Now\n     where grant_id in (select id from g) and revoked_utc is null\n    returning 1\n), c as (\n    update public.oauth_authorization_codes set consumed_utc = @Now\n     where grant_id in (select id from g) and consumed_utc is null\n    returning 1\n)\nselect count(*)::int from g;";

    /// <summary>
    /// A null ownerUserId or clientId switches off that filter; the ::text casts let PostgreSQL
    /// type the parameter when it is null. Revoking an already revoked grant returns false because
    /// only active grants match.
    /// </summary>
    public async Task<bool> RevokeAsync(Guid grantId, string ownerUserId, string clientId, string reason, DateTimeOffset nowUtc, CancellationToken ct)
    {
        // Only fixed predicate text is formatted in. Data-modifying CTEs in PostgreSQL run even
        // though the final select reads only g, so refresh tokens and codes are revoked in the
        // same statement.
        var sql = string.Format(RevokeCte, "id = @GrantId and (@OwnerUserId::text is null or user_id = @OwnerUserId) and (@ClientId::text is null or client_id = @ClientId)");
        var n = await _uow.Connection.ExecuteScalarAsync<int>(new CommandDefinition(sql,
            new { GrantId = grantId, OwnerUserId = ownerUserId, ClientId = clientId, Reason = reason, Now = nowUtc.UtcDateTime },
            _uow.Transaction, cancellationToken: ct));
        return n > 0;
    }

    /// <summary>
    /// Revokes every active grant of the user and returns how many grants changed; revoked refresh
    /// tokens and codes are not counted.
    /// </summary>
    public Task<int> RevokeAllForUserAsync(string userId, string reason, DateTimeOffset nowUtc, CancellationToken ct)
    {
        var sql = string.Format(RevokeCte, "user_id = @UserId");
        return _uow.Connection.ExecuteScalarAsync<int>(new CommandDefinition(sql,
            new { UserId = userId, Reason = reason, Now = nowUtc.UtcDateTime }, _uow.Transaction, cancellationToken: ct));
    }

    /// <summary>
    /// Returns the grant id even when the token itself is revoked, and null when no row has that
    /// hash.
    /// </summary>
    public Task<Guid?> FindGrantIdByRefreshTokenAsync(string tokenHash, CancellationToken ct)
        => _uow.Connection.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            "select grant_id from public.oauth_refresh_tokens where token_hash = @TokenHash;",
            new { TokenHash = tokenHash }, _uow.Transaction, cancellationToken: ct));

    // --- rehydration types (SQL mapping adapter-side, Utc normalised) ---

    sealed class RequestRow
    {
        public Guid Id { get; set; }
        public string ClientId { get; set; } = string.Empty;
        public string RedirectUri { get; set; } = string.Empty;
        public string Resource { get; set; } = string.Empty;
        public string[] Scopes { get; set; } = Array.Empty<string>();
        public string CodeChallenge { get; set; } = string.Empty;
        public string? State { get; set; }
        public string Status { get; set; } = string.Empty;
        public string? UserId { get; set; }
        public DateTime CreatedUtc { get; set; }
        public DateTime ExpiresUtc { get; set; }
        public DateTime? DecidedUtc { get; set; }
        /// <summary>
        /// Converts each stored timestamp with OAuthSql.Utc before building the domain record;
        /// other fields pass through unchanged.
        /// </summary>
        public OAuthAuthorizationRequestRecord ToRecord() => new(
            Id, ClientId, RedirectUri, Resource, Scopes, CodeChallenge, State, Status, UserId,
            OAuthSql.Utc(CreatedUtc), OAuthSql.Utc(ExpiresUtc), OAuthSql.Utc(DecidedUtc));
    }

    /// <summary>
    /// Filled through GrantColumns' aliases; it also receives rows from FindUsable's joined query
    /// because every selected column is g-prefixed.
    /// </summary>
    sealed class GrantRow
    {
        public Guid Id { get; set; }
        public string UserId { get; set; } = string.Empty;
        public string ClientId { get; set; } = string.Empty;
        public string Resource { get; set; } = string.Empty;
        public string[] Scopes { get; set; } = Array.Empty<string>();
        public string Status { get; set; } = string.Empty;
        public DateTime CreatedUtc { get; set; }
        public DateTime? RevokedUtc { get; set; }
        public string? RevokedReason { get; set; }
        public DateTime? LastUsedUtc { get; set; }
        public OAuthGrantRecord ToRecord() => new(
            Id, UserId, ClientId, Resource, Scopes, Status,
            OAuthSql.Utc(CreatedUtc), OAuthSql.Utc(RevokedUtc), RevokedReason, OAuthSql.Utc(LastUsedUtc));
    }

    /// <summary>
    /// Has no ToRecord; ListActiveForUserAsync builds OAuthGrantSummary from it directly.
    /// </summary>
    sealed class SummaryRow
    {
        public Guid GrantId { get; set; }
        public string ClientId { get; set; } = string.Empty;
        /// <summary>
        /// Holds the client's display name as stored; sanitizing happens only when the summary is
        /// built.
        /// </summary>
        public string ClientDisplayName { get; set; } = string.Empty;
        public string Resource { get; set; } = string.Empty;
        public string[] Scopes { get; set; } = Array.Empty<string>();
        public DateTime CreatedUtc { get; set; }
        public DateTime? LastUsedUtc { get; set; }
    }
}
