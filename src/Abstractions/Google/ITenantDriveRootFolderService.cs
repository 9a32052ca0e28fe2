/*
 * Resolves the id of a tenant's root Drive folder, either from tenant and user ids or from a
 * TenantDriveConnection. Both overloads return a nullable id.
 */
using PririVel.Domain.Tenancy;

namespace PririVel.Abstractions.Google
{
    public interface ITenantDriveRootFolderService
    {
        Task<string?> ResolveTenantRootFolderIdAsync(
            global::Google.Apis.Drive.v3.DriveService drive,
            string tenantId,
            string userId,
            CancellationToken ct);

        /// <summary>
        /// Same lookup, starting from a connection object instead of the ids.
        /// </summary>
        Task<string?> ResolveTenantRootFolderIdAsync(
        	global::Google.Apis.Drive.v3.DriveService drive,
			TenantDriveConnection connection,
            CancellationToken ct);
    }
}
