/*
 * Reads one user's active platform administrator role as a nullable value.
 */
using PririVel.Domain.Platform;

namespace PririVel.Abstractions.Persistence;

public interface IPlatformAdminRepository
{
    Task<PlatformAdminRole?> GetActiveRoleAsync(string userId, CancellationToken ct);
}
