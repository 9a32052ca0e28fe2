using PririVel.Abstractions.Jobs;
using PririVel.Abstractions.Persistence;

namespace PririVel.Application.Tenancy;

/// <summary>Marks the pending invites of every tenant whose expiry has passed as expired.</summary>
public sealed class TenantInviteExpiryTask : IJobMaintenanceTask
{
    private readonly ITenantInviteRepository _invites;

    public TenantInviteExpiryTask(ITenantInviteRepository invites)
    {
        _invites = invites;
    }

    public string Name => "tenant_invite_expiry";

    /// <summary>The sweep reports no count, so a run returns 0.</summary>
    public async Task<int> RunAsync(CancellationToken cancellationToken)
    {
        await _invites.ExpireOldInvitesAsync(cancellationToken);
        return 0;
    }
}
