/*
 * Builds a Google Drive client for one tenant and user from the OAuth token stored in Postgres,
 * refreshing the access token first when it is stale. CreateAsync reads the row without a
 * transaction, and a fresh token is returned without any locking. A refresh opens a transaction,
 * takes a transaction-scoped advisory lock keyed on the user id and rereads the row, so concurrent
 * callers run one at a time and a later caller reuses the token an earlier one stored. The
 * refreshed token is upserted and committed before the client is returned.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Drive.v3;
using Google.Apis.Services;
using PririVel.Abstractions.Google;
using PririVel.Domain.Google;
using PririVel.Infrastructure.Locking;
using Microsoft.Extensions.Configuration;
using Npgsql;

namespace PririVel.Infrastructure.Google;

public sealed class GoogleDriveAuthService : IGoogleDriveAuthService
{
    private static readonly string[] Scopes =
    [
        DriveService.Scope.DriveFile
    ];

    /// <summary>
    /// A token expiring at 10:00 counts as stale from 09:58, so a client is not handed a token that
    /// may lapse during a request.
    /// </summary>
    private static readonly TimeSpan RefreshSkew = TimeSpan.FromMinutes(2);

    private readonly IGoogleTokenRepository _repo;
    private readonly NpgsqlDataSource _dataSource;
    private readonly string _clientId;
    private readonly string _clientSecret;
    private readonly string _tokenServerUrl;
    /// <summary>
    /// Null leaves DriveService on its default base address.
    /// </summary>
    private readonly string? _driveBaseUri;

    public GoogleDriveAuthService(
        IConfiguration cfg,
        IGoogleTokenRepository repo,
        NpgsqlDataSource dataSource)
    {
        // Client id and secret are required, and a missing value fails at construction, not at
        // first use.
        _clientId = cfg["Google:ClientId"] ?? throw new InvalidOperationException("Google:ClientId missing.");
        _clientSecret = cfg["Google:ClientSecret"] ?? throw new InvalidOperationException("Google:ClientSecret missing.");
        // Google's own token endpoint and Drive address unless the settings point elsewhere.
        _tokenServerUrl = cfg["Google:TokenEndpoint"] ?? GoogleAuthConsts.OidcTokenUrl;
        _driveBaseUri = cfg["Google:Drive:BaseUri"];
        _repo = repo;
        _dataSource = dataSource;
    }

    public async Task<DriveService> CreateAsync(string tenantId, string userId, CancellationToken ct)
    {
        await using var conn = _dataSource.CreateConnection();
        await conn.OpenAsync(ct);

        // This read takes no lock.
        var row = await _repo.GetAsync(conn, tenantId, userId, tx: null, ct)
            ?? throw new InvalidOperationException($"Token not found for user_id='{userId}'.");

        if (string.IsNullOrWhiteSpace(row.RefreshToken))
            throw new InvalidOperationException($"Empty refresh_token for user_id='{userId}'.");

        if (!NeedsRefresh(row))
        {
            return CreateDriveServiceFromAccessToken(row.AccessToken);
        }

        await using var tx = await conn.BeginTransactionAsync(ct);

        // The key hashes only the user id, so the same user id under different tenants shares one
        // lock.
        var key = PgAdvisoryLock.StableKey64("google-oauth:" + userId);
        await PgAdvisoryLock.AcquireXactAsync(conn, key, tx, ct);

        // Reread under the lock because another caller may have refreshed while this one waited;
        // if so, the check below finds a fresh token and no second refresh is made.
        row = await _repo.GetAsync(conn, tenantId, userId, tx, ct)
            ?? throw new InvalidOperationException($"Token disappeared for user_id='{userId}'.");

        if (!NeedsRefresh(row))
        {
            // Committing releases the advisory lock, which is held until the transaction ends.
            await tx.CommitAsync(ct);
            return CreateDriveServiceFromAccessToken(row.AccessToken);
        }

        // The network call to the token endpoint runs while the lock is held and the transaction
        // is open.
        var refreshed = await RefreshAsync(row.RefreshToken, ct);

        // Expiry comes from the local clock: ExpiresInSeconds 3600 gives now plus one hour. A null
        // expiry is stored as null, which makes NeedsRefresh true on every later call.
        var updated = new GoogleOAuthToken
        {
            TenantId = row.TenantId,
            UserId = row.UserId,
            RefreshToken = string.IsNullOrWhiteSpace(refreshed.RefreshToken) ? row.RefreshToken : refreshed.RefreshToken,
            AccessToken = refreshed.AccessToken,
            TokenType = refreshed.TokenType,
            IdToken = refreshed.IdToken,
            AccessTokenExpiresAtUtc = refreshed.ExpiresInSeconds is null
                ? null
                : DateTimeOffset.UtcNow.AddSeconds(refreshed.ExpiresInSeconds.Value)
        };

        await _repo.UpsertAsync(conn, updated, tx, ct);
        await tx.CommitAsync(ct);

        return CreateDriveServiceFromAccessToken(updated.AccessToken);
    }

    /// <summary>
    /// Stale means no access token, no known expiry, or an expiry within RefreshSkew of now.
    /// </summary>
    private static bool NeedsRefresh(GoogleOAuthToken row)
    {
        if (string.IsNullOrWhiteSpace(row.AccessToken)) return true;
        if (row.AccessTokenExpiresAtUtc is null) return true;
        return row.AccessTokenExpiresAtUtc.Value <= DateTimeOffset.UtcNow.Add(RefreshSkew);
    }

    private async Task<global::Google.Apis.Auth.OAuth2.Responses.TokenResponse> RefreshAsync(string refreshToken, CancellationToken ct)
    {
        // The plain OAuth flow, so the token endpoint can be set; by default it is Google's own.
        var flow = new AuthorizationCodeFlow(new AuthorizationCodeFlow.Initializer(
            GoogleAuthConsts.OidcAuthorizationUrl, _tokenServerUrl)
        {
            ClientSecrets = new ClientSecrets
            {
                ClientId = _clientId,
                ClientSecret = _clientSecret
            },
            Scopes = Scopes
        });

        var token = await flow.RefreshTokenAsync("app", refreshToken, ct);

        if (string.IsNullOrWhiteSpace(token.AccessToken))
            throw new InvalidOperationException("Failed to refresh access_token.");

        // A refresh response may omit the refresh token; the one just used is kept in that case.
        token.RefreshToken ??= refreshToken;
        return token;
    }

    private DriveService CreateDriveServiceFromAccessToken(string accessToken)
    {
        // The credential holds only the access token, so the returned service cannot refresh it by
        // itself.
        var credential = GoogleCredential.FromAccessToken(accessToken);

        return new DriveService(new BaseClientService.Initializer
        {
            HttpClientInitializer = credential,
            ApplicationName = "FiscalRecords",
            BaseUri = _driveBaseUri
        });
    }
}
