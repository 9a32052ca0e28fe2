/*
 * Builds a Google Drive v3 client for one user within one tenant.
 */
using PririVel.Domain.Google;

namespace PririVel.Abstractions.Google
{
    public interface IGoogleDriveAuthService
    {
        Task<global::Google.Apis.Drive.v3.DriveService> CreateAsync(string tenantId, string userId, CancellationToken ct);
    }
}
