/*
 * Checks two access rules. PlatformAccessService grants platform access only when the user's
 * active admin role meets the required minimum, returning that role. UserAccountDeletionPolicy
 * sorts each tenant membership into a blocking, leaving or closed list, and it refuses deletion
 * when a tenant blocks or when the user is a platform administrator.
 */
using PririVel.Abstractions.Persistence;
using PririVel.Application.Platform;
using PririVel.Domain.Identity;
using PririVel.Domain.Platform;
using PririVel.Domain.Tenancy;

namespace PririVel.Tests.Identity;

public class AccessRoleTests
{
    private sealed class FixedAdmins(PlatformAdminRole? role) : IPlatformAdminRepository
    {
        /// <summary>
        /// Returns the same role, or null, whatever the user id, so each case sets the stored role
        /// directly.
        /// </summary>
        public Task<PlatformAdminRole?> GetActiveRoleAsync(string userId, CancellationToken ct) => Task.FromResult(role);
    }

    /// <summary>
    /// Administrator satisfies a Support minimum but not the reverse, and a user with no active
    /// role is denied even at Support.
    /// </summary>
    [Theory]
    [InlineData(PlatformAdminRole.Administrator, PlatformAdminRole.Administrator, true)]
    [InlineData(PlatformAdminRole.Administrator, PlatformAdminRole.Support, true)]
    [InlineData(PlatformAdminRole.Support, PlatformAdminRole.Support, true)]
    [InlineData(PlatformAdminRole.Support, PlatformAdminRole.Administrator, false)]
    [InlineData(null, PlatformAdminRole.Support, false)]
    public async Task PlatformAccessNeedsAnActiveRoleAtOrAboveTheMinimum(PlatformAdminRole? role, PlatformAdminRole minimum, bool granted)
    {
        var access = new PlatformAccessService(new FixedAdmins(role));

        // The call is started here and awaited only inside the branch, where it yields either the
        // role or PlatformAccessDeniedException.
        var call = access.RequireAsync("user-1", minimum, CancellationToken.None);

        if (granted)
            Assert.Equal(role, await call);
        else
            await Assert.ThrowsAsync<PlatformAccessDeniedException>(() => call);
    }

    /// <summary>
    /// A membership blocks only for an owner or superowner with no other owner in an Active tenant.
    /// A Closing tenant goes to the closed list. Another owner, or the admin role, puts the
    /// membership in the leaving list.
    /// </summary>
    [Theory]
    [InlineData(TenantUserRole.owner, 0, TenantClosureState.Active, "blocking")]
    [InlineData(TenantUserRole.superowner, 0, TenantClosureState.Active, "blocking")]
    [InlineData(TenantUserRole.owner, 0, TenantClosureState.Closing, "closed")]
    [InlineData(TenantUserRole.owner, 1, TenantClosureState.Active, "leaving")]
    [InlineData(TenantUserRole.admin, 0, TenantClosureState.Active, "leaving")]
    public void OnlyASoleOwnerOfAnActiveTenantBlocksAccountDeletion(
        TenantUserRole role, int otherOwners, TenantClosureState state, string list)
    {
        var preview = UserAccountDeletionPolicy.Evaluate(
            [new AccountDeletionMembership("t1", "Tenant", role, state, otherOwners)], isPlatformAdministrator: false);

        Assert.Equal(list == "blocking", !preview.CanDelete);
        // The three list sizes are compared together, so each membership must land in exactly the
        // one expected list.
        Assert.Equal(
            (list == "blocking" ? 1 : 0, list == "leaving" ? 1 : 0, list == "closed" ? 1 : 0),
            (preview.BlockingTenants.Count, preview.LeavingTenants.Count, preview.ClosedTenants.Count));
    }

    [Fact]
    public void APlatformAdministratorCanNeverDeleteTheAccount()
    {
        // There are no memberships at all, yet deletion is refused, and the exception built from
        // the preview gives PlatformAdministrator as its reason.
        var preview = UserAccountDeletionPolicy.Evaluate([], isPlatformAdministrator: true);

        Assert.False(preview.CanDelete);
        Assert.Equal(UserAccountDeletionBlock.PlatformAdministrator, new UserAccountDeletionBlockedException(preview).Reason);
    }
}
