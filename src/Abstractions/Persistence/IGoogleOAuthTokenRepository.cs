/*
 * Declares storage for one Google OAuth token per tenant and user: get, upsert, delete, and an
 * access-token expiry check.
 */
using PririVel.Domain.Google;

namespace PririVel.Abstractions.Persistence;

public interface IGoogleOAuthTokenRepository
{
    Task<GoogleOAuthToken?> GetAsync(string tenantId, string userId, CancellationToken ct);
    Task UpsertAsync(GoogleOAuthToken token, CancellationToken ct);
    Task DeleteAsync(string tenantId, string userId, CancellationToken ct);
    Task<bool> IsAccessTokenExpiredAsync(string tenantId, string userId, CancellationToken ct);
}
