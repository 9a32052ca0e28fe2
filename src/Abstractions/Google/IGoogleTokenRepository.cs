/*
 * Reads and upserts a tenant user's Google OAuth token on a caller-supplied connection, optionally
 * inside the caller's transaction.
 */
using System.Data;
using PririVel.Domain.Google;

namespace PririVel.Abstractions.Google
{
    public interface IGoogleTokenRepository
    {
        Task<GoogleOAuthToken?> GetAsync(IDbConnection conn, string tenantId, string userId, IDbTransaction? tx, CancellationToken ct);
        Task UpsertAsync(IDbConnection conn, GoogleOAuthToken row, IDbTransaction? tx, CancellationToken ct);
    }
}
