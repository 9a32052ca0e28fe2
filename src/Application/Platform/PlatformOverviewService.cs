/*
 * Returns the platform overview for Support and above, delegating to the firm read repository.
 */
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Platform;

namespace PririVel.Application.Platform;

public class PlatformOverviewService
{
	private readonly PlatformAccessService _access;
	private readonly IPlatformFirmReadRepository _firms;
	public PlatformOverviewService(PlatformAccessService access, IPlatformFirmReadRepository firms)
	{
		_access = access;
		_firms = firms;
	}


	public virtual async Task<PlatformOverview> GetAsync(string actorUserId, CancellationToken ct)
	{
		await _access.RequireAsync(actorUserId, PlatformAdminRole.Support, ct);
		// Unlike the firm and user reads, this read appends no audit event.
		return await _firms.GetOverviewAsync(ct);
	}

}
