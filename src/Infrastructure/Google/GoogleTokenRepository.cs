/*
 * Reads and writes rows of google_oauth_tokens, one per tenant and user, through Dapper. Both
 * methods use a connection the caller has already opened and an optional transaction, so the
 * caller controls locking and commit, and passing the same transaction keeps the read and the
 * write inside it. Column aliases map the snake_case columns onto GoogleOAuthToken properties.
 */
using System.Data;
using Dapper;
using PririVel.Abstractions.Google;
using PririVel.Domain.Google;

namespace PririVel.Infrastructure.Google;

public sealed class GoogleTokenRepository : IGoogleTokenRepository
{
    /// <summary>
    /// Returns null when no row matches. The limit 1 keeps QuerySingleOrDefault from throwing if
    /// more than one row were returned.
    /// </summary>
    public Task<GoogleOAuthToken?> GetAsync(
        IDbConnection conn,
        string tenantId,
        string userId,
        IDbTransaction? tx,
        CancellationToken ct)
    {
        return conn.QuerySingleOrDefaultAsync<GoogleOAuthToken>(
            new CommandDefinition(
                """
                select
                  tenant_id as TenantId,
                  user_id as UserId,
                  refresh_token as RefreshToken,
                  access_token as AccessToken,
                  token_type as TokenType,
                  id_token as IdToken,
                  access_token_expires_at_utc as AccessTokenExpiresAtUtc
                from google_oauth_tokens
                where user_id = @UserId and tenant_id = @TenantId
                limit 1;
                """,
                new { UserId = userId, TenantId = tenantId },
                tx,
                cancellationToken: ct));
    }

    /// <summary>
    /// The conflict target needs a unique constraint on (tenant_id, user_id). On update every token
    /// column is overwritten, nulls included, and updated_at_utc takes the database clock on both
    /// insert and update. Parameter names are bound from the row's property names.
    /// </summary>
    public Task UpsertAsync(IDbConnection conn, GoogleOAuthToken row, IDbTransaction? tx, CancellationToken ct)
    {
        return conn.ExecuteAsync(
            new CommandDefinition(
                """
                insert into google_oauth_tokens (
                  tenant_id,
                  user_id,
                  refresh_token,
                  access_token,
                  token_type,
                  id_token,
                  access_token_expires_at_utc,
                  updated_at_utc
                ) values (
                  @TenantId,
                  @UserId,
                  @RefreshToken,
                  @AccessToken,
                  @TokenType,
                  @IdToken,
                  @AccessTokenExpiresAtUtc,
                  now()
                )
                on conflict (tenant_id, user_id) do update set
                  refresh_token = excluded.refresh_token,
                  access_token = excluded.access_token,
                  token_type = excluded.token_type,
                  id_token = excluded.id_token,
                  access_token_expires_at_utc = excluded.access_token_expires_at_utc,
                  updated_at_utc = now();
                """,
                row,
                tx,
                cancellationToken: ct));
    }
}
