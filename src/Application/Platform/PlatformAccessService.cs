/*
 * Checks whether a user holds an active platform admin role at or above a required minimum,
 * throwing PlatformAccessDeniedException otherwise and returning the role when allowed.
 */
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Platform;

namespace PririVel.Application.Platform;

public class PlatformAccessService
{
	private readonly IPlatformAdminRepository _admins;
	public PlatformAccessService(IPlatformAdminRepository admins)
	{
		_admins = admins;
	}


	public virtual async Task<PlatformAdminRole> RequireAsync(string userId, PlatformAdminRole minimum, CancellationToken ct)
	{
		if (string.IsNullOrWhiteSpace(userId))
		{
			throw new PlatformAccessDeniedException();
		}

		var role = await _admins.GetActiveRoleAsync(userId, ct);
		// Roles compare by enum order; no active role (null) counts as denied.
		if (role == null || role.Value < minimum)
		{
			throw new PlatformAccessDeniedException();
		}

		return role.Value;
	}

}
