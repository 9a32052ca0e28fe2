/*
 * Decides whether a user account may be deleted. Evaluate sorts each tenant membership into a
 * blocking, leaving or closed list. The resulting preview either permits deletion or feeds
 * UserAccountDeletionBlockedException, whose message and Reason depend on the platform
 * administrator flag.
 */
using PririVel.Domain.Tenancy;

namespace PririVel.Domain.Identity;

public sealed record UserAccountDeletionPreview(
    bool CanDelete,
    bool IsPlatformAdministrator,
    IReadOnlyList<AccountDeletionTenant> BlockingTenants,
    IReadOnlyList<AccountDeletionTenant> LeavingTenants,
    IReadOnlyList<AccountDeletionTenant> ClosedTenants);

public sealed class UserAccountDeletionBlockedException(UserAccountDeletionPreview preview)
    : Exception(
        preview.IsPlatformAdministrator
            ? "A platform administrator account can not be deleted."
            : "Close the entities you own before deleting your account.")
{
    public UserAccountDeletionPreview Preview { get; } = preview;

    /// <summary>
    /// When both conditions apply, administrator status takes precedence over owned tenants.
    /// </summary>
    public UserAccountDeletionBlock Reason => Preview.IsPlatformAdministrator
        ? UserAccountDeletionBlock.PlatformAdministrator
        : UserAccountDeletionBlock.OwnsActiveTenants;
}

public static class UserAccountDeletionPolicy
{
    public static UserAccountDeletionPreview Evaluate(
        IReadOnlyList<AccountDeletionMembership> memberships,
        bool isPlatformAdministrator)
    {
        var blocking = new List<AccountDeletionTenant>();
        var leaving = new List<AccountDeletionTenant>();
        var closed = new List<AccountDeletionTenant>();

        foreach (var membership in memberships)
        {
            var tenant = new AccountDeletionTenant(
                membership.TenantId,
                membership.TenantName,
                membership.Role);

            // A membership is held back only when the user is owner or above and no other active
            // owner remains. With even one co-owner, the user simply leaves.
            if (membership.IsOwnerOrAbove && membership.OtherActiveOwnerCount <= 0)
            {
                // A sole-owned tenant that is still active blocks deletion. In any other closure
                // state it only goes to the closed list.
                if (membership.ClosureState == TenantClosureState.Active)
                    blocking.Add(tenant);
                else
                    closed.Add(tenant);

                continue;
            }

            leaving.Add(tenant);
        }

        // Administrators can never delete their accounts. For example, an administrator with zero
        // blocking tenants still gets CanDelete false.
        return new UserAccountDeletionPreview(
            !isPlatformAdministrator && blocking.Count == 0,
            isPlatformAdministrator,
            blocking,
            leaving,
            closed);
    }
}
