using PririVel.Domain.Tenancy;

namespace PririVel.Abstractions.Persistence;

/// <summary>
/// One connection per tenant and user pair; every lookup and write is keyed by both ids.
/// </summary>
public interface ITenantDriveConnectionRepository
{
    /// <summary>Siblings for the cross-tenant coordinator read; the repository only marks the technical role invoker=DEFINER.</summary>
    Task<IReadOnlyList<TenantDriveConnection>> ListEnabledAsync(CancellationToken ct);
    /// <summary>One-row indexed seek only. Caller supplies durable identifiers, never path, folder, scan or Drive arguments.</summary>
    Task<TenantDriveConnection> GetEnabledAsync(string tenantId, string userId, CancellationToken ct);
    /// <summary>
    /// Unlike GetEnabledAsync, this also returns disabled connections, so callers must check the
    /// enabled state before using it.
    /// </summary>
    Task<TenantDriveConnection> GetByTenantAndUserAsync(string tenantId, string userId, CancellationToken ct);
    /// <summary>
    /// Writes the whole connection row for the tenant and user pair; fields it sets are replaced,
    /// not merged.
    /// </summary>
    Task UpsertAsync(TenantDriveConnection connection, CancellationToken ct);
    /// <summary>
    /// Changes only the root folder id and name of an existing connection.
    /// </summary>
    Task UpdateRootFolderBindingAsync(
        string tenantId, string userId, string rootFolderId, string rootFolderName, CancellationToken ct);
}
