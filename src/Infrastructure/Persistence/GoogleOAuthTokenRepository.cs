/*
 * Keeps one Google OAuth token row per tenant and user in public.google_oauth_tokens. The methods
 * read it, insert or replace it, delete it, and check its access-token expiry. Each one runs on
 * the unit of work's connection and current transaction. The upsert keeps a stored refresh token
 * when the incoming one is null, and the expiry check compares against the database clock rather
 * than the application's.
 */
using Dapper;
using PririVel.Abstractions.Persistence;
using System.Threading;
using System.Threading.Tasks;
using PririVel.Domain.Google;

namespace PririVel.Infrastructure.Persistence
{
    public sealed class GoogleOAuthTokenRepository : IGoogleOAuthTokenRepository
    {
        private readonly IUnitOfWork _uow;
        public GoogleOAuthTokenRepository(IUnitOfWork uow)
        {
            _uow = uow;
        }

        /// <summary>
        /// Returns null when no row exists for the pair. The column aliases match the token's
        /// property names so that Dapper can map them.
        /// </summary>
        public Task<GoogleOAuthToken?> GetAsync(
            string tenantId,
            string userId,
            CancellationToken ct)
        {
            const string sql = @"
select
  tenant_id as TenantId,
  user_id as UserId,
  refresh_token as RefreshToken,
  access_token as AccessToken,
  token_type as TokenType,
  id_token as IdToken,
  access_token_expires_at_utc as AccessTokenExpiresAtUtc,
  updated_at_utc as UpdatedAtUtc
from public.google_oauth_tokens
where tenant_id = @TenantId
  and user_id = @UserId
limit 1;";

            // The ON CONFLICT target in UpsertAsync needs a unique constraint on (tenant_id,
            // user_id), so at most one row can match. QuerySingleOrDefaultAsync therefore never
            // sees duplicates.
            return _uow.Connection.QuerySingleOrDefaultAsync<GoogleOAuthToken>(
                new CommandDefinition(
                    sql,
                    new
                    {
                        TenantId = tenantId,
                        UserId = userId
                    },
                    transaction: _uow.Transaction,
                    cancellationToken: ct));
        }

        /// <summary>
        /// The token object itself is the parameter source, so its property names must match the @
        /// placeholders. Its UpdatedAtUtc is never used, because updated_at_utc is always set from
        /// now().
        /// </summary>
        public Task UpsertAsync(
            GoogleOAuthToken token,
            CancellationToken ct)
        {
            // Only refresh_token is coalesced. Every other column is overwritten even with null,
            // so a null IdToken clears the stored id_token while a null RefreshToken leaves the
            // stored one in place.
            const string sql = @"
insert into public.google_oauth_tokens
(
  tenant_id,
  user_id,
  refresh_token,
  access_token,
  token_type,
  id_token,
  access_token_expires_at_utc,
  updated_at_utc
)
values
(
  @TenantId,
  @UserId,
  @RefreshToken,
  @AccessToken,
  @TokenType,
  @IdToken,
  @AccessTokenExpiresAtUtc,
  now()
)
on conflict (tenant_id, user_id)
do update set
  refresh_token = coalesce(excluded.refresh_token, public.google_oauth_tokens.refresh_token),
  access_token = excluded.access_token,
  token_type = excluded.token_type,
  id_token = excluded.id_token,
  access_token_expires_at_utc = excluded.access_token_expires_at_utc,
  updated_at_utc = now();";

            return _uow.Connection.ExecuteAsync(
                new CommandDefinition(
                    sql,
                    token,
                    transaction: _uow.Transaction,
                    cancellationToken: ct));
        }

        /// <summary>
        /// Deleting a pair with no row affects zero rows and raises nothing, and the count is
        /// discarded.
        /// </summary>
        public Task DeleteAsync(
            string tenantId,
            string userId,
            CancellationToken ct)
        {
            const string sql = @"
delete from public.google_oauth_tokens
where tenant_id = @TenantId
  and user_id = @UserId;";

            return _uow.Connection.ExecuteAsync(
                new CommandDefinition(
                    sql,
                    new
                    {
                        TenantId = tenantId,
                        UserId = userId
                    },
                    transaction: _uow.Transaction,
                    cancellationToken: ct));
        }

        /// <summary>
        /// Returns true when the expiry is unset or at or before the database's now(). When no row
        /// matches, the scalar is null and Dapper converts it to false.
        /// </summary>
        public Task<bool> IsAccessTokenExpiredAsync(
            string tenantId,
            string userId,
            CancellationToken ct)
        {
            const string sql = @"
select
  access_token_expires_at_utc is null
  or access_token_expires_at_utc <= now()
from public.google_oauth_tokens
where tenant_id = @TenantId
  and user_id = @UserId;";

            return _uow.Connection.ExecuteScalarAsync<bool>(
                new CommandDefinition(
                    sql,
                    new
                    {
                        TenantId = tenantId,
                        UserId = userId
                    },
                    transaction: _uow.Transaction,
                    cancellationToken: ct));
        }
    }
}
