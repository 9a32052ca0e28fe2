/*
 * Persists and consumes OAuth authorization codes and refresh tokens through Dapper, always on the
 * unit of work's connection and transaction, so each call joins the caller's transaction. Codes
 * and tokens are stored and looked up by hash. The insert methods write new rows, and the Find
 * methods read a row back whatever its state. ConsumeCodeAsync and RotateRefreshAsync make
 * single-use consumption. Each first calls LockGrantOfAsync to lock the owning grant row and then
 * runs one conditional statement, so both need an open transaction to keep that lock until commit.
 * PurgeRefreshAsync removes one grant's expired refresh tokens.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.OAuth;

namespace PririVel.Infrastructure.Persistence;

public sealed class OAuthTokenRepository : IOAuthTokenRepository
{
    /// <summary>
    /// Supplies the connection and transaction for every command here; the grant locks taken below
    /// last as long as that transaction.
    /// </summary>
    private readonly IUnitOfWork _uow;

    public OAuthTokenRepository(IUnitOfWork uow) => _uow = uow;

    // --- Issuance artifacts -------------------------------------------------

    public Task InsertCodeAsync(OAuthAuthorizationCodeRecord code, CancellationToken ct) =>
        _uow.Connection.ExecuteAsync(new CommandDefinition(
            commandText: """
                insert into public.oauth_authorization_codes (code_hash, grant_id, request_id, redirect_uri, code_challenge, created_utc, expires_utc)
                values (@CodeHash, @GrantId, @RequestId, @RedirectUri, @CodeChallenge, @CreatedUtc, @ExpiresUtc);
                """,
            parameters: new
            {
                code.CodeHash, code.GrantId, code.RequestId, code.RedirectUri, code.CodeChallenge,
                CreatedUtc = code.CreatedUtc.UtcDateTime, ExpiresUtc = code.ExpiresUtc.UtcDateTime
            },
            transaction: _uow.Transaction,
            flags: CommandFlags.Buffered,
            cancellationToken: ct));

    public async Task<OAuthConsumedCode?> ConsumeCodeAsync(string codeHash, DateTimeOffset nowUtc, CancellationToken ct)
    {
        // Locking the grant before the update makes a concurrent consumption of a code under the
        // same grant, or an update of that grant row, wait until this transaction ends.
        await LockGrantOfAsync("oauth_authorization_codes", "code_hash", codeHash, ct);

        // The client id is not stored on the code, so it is read from the authorization request
        // joined on request_id, in the same statement as the update.
        const string sql = """
            with consumed as (
                update public.oauth_authorization_codes
                   set consumed_utc = @Now
                 where code_hash = @CodeHash and consumed_utc is null and expires_utc > @Now
                returning grant_id, request_id, redirect_uri, code_challenge
            )
            select c.grant_id as GrantId, c.request_id as RequestId, r.client_id as ClientId, c.redirect_uri as RedirectUri, c.code_challenge as CodeChallenge
              from consumed c
              join public.oauth_authorization_requests r on r.id = c.request_id;
            """;
        var row = await _uow.Connection.QuerySingleOrDefaultAsync<ConsumedRow>(new CommandDefinition(
            sql, new { CodeHash = codeHash, Now = nowUtc.UtcDateTime }, transaction: _uow.Transaction,
            flags: CommandFlags.Buffered, cancellationToken: ct));
        // No row means the update matched nothing, so callers get null rather than an exception.
        return row is null ? null
            : new OAuthConsumedCode(row.GrantId, row.RequestId, row.ClientId, row.RedirectUri, row.CodeChallenge);
    }

    /// <summary>
    /// Plain lookup with no lock and no validity filter. Consumed and expired codes are returned
    /// too, so callers must judge the state from ConsumedUtc and ExpiresUtc themselves.
    /// </summary>
    public async Task<OAuthAuthorizationCodeRecord?> FindCodeAsync(string codeHash, CancellationToken ct)
    {
        const string sql = """
            select code_hash as CodeHash, grant_id as GrantId, request_id as RequestId, redirect_uri as RedirectUri, code_challenge as CodeChallenge,
                   created_utc as CreatedUtc, expires_utc as ExpiresUtc, consumed_utc as ConsumedUtc
              from public.oauth_authorization_codes where code_hash = @CodeHash;
            """;
        var row = await _uow.Connection.QuerySingleOrDefaultAsync<CodeRow>(new CommandDefinition(
            sql, new { CodeHash = codeHash }, transaction: _uow.Transaction,
            flags: CommandFlags.Buffered, cancellationToken: ct));
        // Each stored timestamp, including the nullable consumption time, goes through
        // OAuthSql.Utc before reaching the record.
        return row is null ? null
            : new OAuthAuthorizationCodeRecord(row.CodeHash, row.GrantId, row.RequestId, row.RedirectUri,
                row.CodeChallenge, OAuthSql.Utc(row.CreatedUtc), OAuthSql.Utc(row.ExpiresUtc),
                OAuthSql.Utc(row.ConsumedUtc));
    }

    /// <summary>
    /// Writes only the issuance columns. Because consumed_utc, revoked_utc and replaced_by_hash are
    /// not named, the table's defaults fill them. Timestamps are passed as UtcDateTime so the
    /// stored value does not depend on the offset the caller used.
    /// </summary>
    public Task InsertRefreshAsync(OAuthRefreshTokenRecord token, CancellationToken ct) =>
        _uow.Connection.ExecuteAsync(new CommandDefinition(
            commandText: """
                insert into public.oauth_refresh_tokens (token_hash, grant_id, family_id, created_utc, expires_utc)
                values (@TokenHash, @GrantId, @FamilyId, @CreatedUtc, @ExpiresUtc);
                """,
            parameters: new
            {
                token.TokenHash, token.GrantId, token.FamilyId,
                CreatedUtc = token.CreatedUtc.UtcDateTime, ExpiresUtc = token.ExpiresUtc.UtcDateTime
            },
            transaction: _uow.Transaction,
            flags: CommandFlags.Buffered,
            cancellationToken: ct));

    // --- Rotation -----------------------------------------------------------

    // The whole rotation is ONE statement: the consume and the successor insert succeed or
    // fail together, so a successor row is never stranded behind an unconsumed parent. The
    // inner existence check re-checks grant, client and user eligibility at the instant of
    // rotation; matching no candidate yields NULL -> no successor, null result.
    public async Task<OAuthRotatedRefreshToken?> RotateRefreshAsync(
        string tokenHash, string clientId, string successorHash, DateTimeOffset nowUtc, CancellationToken ct)
    {
        // Same grant lock as in ConsumeCodeAsync. It is taken before the rotation statement so
        // that statement's grant, client and user checks cannot race an update of the grant row.
        await LockGrantOfAsync("oauth_refresh_tokens", "token_hash", tokenHash, ct);

        // A single consume-and-successor statement is sound for the same reason as
        // authorization-code consumption: while the presented row is still
        // unconsumed, no other rotation can have its successor. The consumed_utc
        // is null predicate is the instant-of-rotation CAS.
        const string sql = """
            with live as (
                update public.oauth_refresh_tokens t
                   set consumed_utc = @Now, replaced_by_hash = @SuccessorHash
                 where t.token_hash = @TokenHash
                   and t.consumed_utc is null and t.revoked_utc is null and t.expires_utc > @Now
                   and exists (
                        select 1
                          from public.oauth_grants g
                          join public.oauth_clients c on c.client_id = g.client_id and c.status = 'active'
                          join public."user" u on u.id = g.user_id and u.disabled_utc is null
                         where g.id = t.grant_id and g.status = 'active' and g.client_id = @ClientId)
                returning t.grant_id, t.family_id, t.expires_utc
            )
            insert into public.oauth_refresh_tokens (token_hash, grant_id, family_id, created_utc, expires_utc)
            select @SuccessorHash, grant_id, family_id, @Now, expires_utc from live
            returning grant_id as GrantId, family_id as FamilyId, expires_utc as ExpiresUtc;
            """;
        // The successor inherits the parent's grant_id, family_id and expires_utc, so rotation
        // never extends the family's lifetime. A parent expiring at 12:00 yields a successor that
        // also expires at 12:00, with created_utc set to @Now.
        var row = await _uow.Connection.QuerySingleOrDefaultAsync<RotatedRow>(new CommandDefinition(
            sql, new { TokenHash = tokenHash, ClientId = clientId, SuccessorHash = successorHash, Now = nowUtc.UtcDateTime },
            transaction: _uow.Transaction, flags: CommandFlags.Buffered, cancellationToken: ct));
        // Null covers every rejection alike: an unknown, consumed, revoked or expired token; a
        // grant held by a different client; or an inactive grant, client or user.
        return row is null ? null
            : new OAuthRotatedRefreshToken(row.GrantId, row.FamilyId, OAuthSql.Utc(row.ExpiresUtc));
    }

    // --- Internals ----------------------------------------------------------

    /// <summary>
    /// Locks the presented artifact's grant row (FOR NO KEY UPDATE) so issuance decisions
    /// cannot race a revocation commit. Must run in the same transaction that checks grant status.
    /// </summary>
    private Task LockGrantOfAsync(string table, string hashColumn, string hash, CancellationToken ct) =>
        _uow.Connection.ExecuteAsync(new CommandDefinition(
            commandText: $"""
                select g.id from public.oauth_grants g where g.id = (select x.grant_id from public.{table} x where x.{hashColumn} = @Hash) for no key update of g;
                """,
            parameters: new { Hash = hash }, transaction: _uow.Transaction,
            flags: CommandFlags.Buffered, cancellationToken: ct));

    /// <summary>
    /// Returns the row in any state, including consumed or revoked ones, together with the
    /// successor hash. It takes no lock and makes no expiry check.
    /// </summary>
    public async Task<OAuthRefreshTokenRecord?> FindRefreshAsync(string tokenHash, CancellationToken ct)
    {
        const string sql = """
            select token_hash as TokenHash, grant_id as GrantId, family_id as FamilyId, created_utc as CreatedUtc, expires_utc as ExpiresUtc,
                   consumed_utc as ConsumedUtc, revoked_utc as RevokedUtc, replaced_by_hash as ReplacedByHash
              from public.oauth_refresh_tokens where token_hash = @TokenHash;
            """;
        var row = await _uow.Connection.QuerySingleOrDefaultAsync<RefreshRow>(new CommandDefinition(
            sql, new { TokenHash = tokenHash }, transaction: _uow.Transaction,
            flags: CommandFlags.Buffered, cancellationToken: ct));
        return row is null ? null
            : new OAuthRefreshTokenRecord(row.TokenHash, row.GrantId, row.FamilyId, OAuthSql.Utc(row.CreatedUtc),
                OAuthSql.Utc(row.ExpiresUtc), OAuthSql.Utc(row.ConsumedUtc), OAuthSql.Utc(row.RevokedUtc),
                row.ReplacedByHash);
    }

    /// <summary>
    /// Dapper fills these row classes by matching the SQL column aliases to property names. String
    /// properties start as empty strings. Here ClientId comes from the joined authorization
    /// request.
    /// </summary>
    private sealed class ConsumedRow
    {
        public Guid GrantId { get; set; }
        public Guid RequestId { get; set; }
        public string ClientId { get; set; } = string.Empty;
        public string RedirectUri { get; set; } = string.Empty;
        public string CodeChallenge { get; set; } = string.Empty;
    }

    /// <summary>
    /// Matches each column that FindCodeAsync selects. ConsumedUtc is nullable because
    /// ConsumeCodeAsync only consumes rows where it is null.
    /// </summary>
    private sealed class CodeRow
    {
        public string CodeHash { get; set; } = string.Empty;
        public Guid GrantId { get; set; }
        public Guid RequestId { get; set; }
        public string RedirectUri { get; set; } = string.Empty;
        public string CodeChallenge { get; set; } = string.Empty;
        public DateTime CreatedUtc { get; set; }
        public DateTime ExpiresUtc { get; set; }
        public DateTime? ConsumedUtc { get; set; }
    }

    /// <summary>
    /// Holds the three values that the successor insert in RotateRefreshAsync returns.
    /// </summary>
    private sealed class RotatedRow
    {
        public Guid GrantId { get; set; }
        public Guid FamilyId { get; set; }
        public DateTime ExpiresUtc { get; set; }
    }

    /// <summary>
    /// ConsumedUtc, RevokedUtc and ReplacedByHash are nullable because they hold no value until the
    /// token is rotated or revoked.
    /// </summary>
    private sealed class RefreshRow
    {
        public string TokenHash { get; set; } = string.Empty;
        public Guid GrantId { get; set; }
        public Guid FamilyId { get; set; }
        public DateTime CreatedUtc { get; set; }
        public DateTime ExpiresUtc { get; set; }
        public DateTime? ConsumedUtc { get; set; }
        public DateTime? RevokedUtc { get; set; }
        public string? ReplacedByHash { get; set; }
    }

    /// <summary>
    /// Deletes one grant's refresh tokens whose expiry is strictly before the cutoff, whatever
    /// their consumed or revoked state, and returns the number of rows removed. A token expiring
    /// exactly at the cutoff is kept.
    /// </summary>
    public Task<int> PurgeRefreshAsync(Guid grantId, DateTimeOffset expiredBeforeUtc, CancellationToken ct) =>
        _uow.Connection.ExecuteAsync(new CommandDefinition(
            commandText: "delete from public.oauth_refresh_tokens where grant_id = @GrantId and expires_utc < @Before;",
            parameters: new { GrantId = grantId, Before = expiredBeforeUtc.UtcDateTime },
            transaction: _uow.Transaction,
            flags: CommandFlags.Buffered,
            cancellationToken: ct));
}
