/*
 * Checks tenant membership through invitations: a firm member joins by invite and is promoted, a
 * revoked invite is refused, and the sole owner cannot remove themselves. A second flow has a firm
 * manage its client's users: it invites, extends and accepts an invite, requests a password reset,
 * and removes a user, while a stranger is refused both the invite and the client's user list. Each
 * step depends on the state the previous one left, and tokens are read back from the e-mail sent
 * to the invitee through Scenario.LinkTokenTo.
 */
using Microsoft.Extensions.DependencyInjection;
using PririVel.Application.Identity;
using PririVel.Application.Tenancy;
using PririVel.Domain.Tenancy;
using PririVel.Tests.App;
using PririVel.Tests.Database;

namespace PririVel.Tests.Jobs.Tenants;

/// <summary>Invitations and client user management.</summary>
[Collection(DatabaseCollection.Name)]
public sealed class InvitationJobTests(AppFixture app)
{
    /// <summary>
    /// A new Scenario per test instance, since xUnit creates the class anew for each test.
    /// </summary>
    private readonly Scenario _scenario = new(app);

    [Fact]
    public async Task AFirmMemberIsInvitedAcceptsAndHasTheRoleChanged()
    {
        var (ownerId, firmId) = await _scenario.NewVerifiedFirmAsync();
        await _scenario.SubscribeFirmAsync(ownerId, firmId);
        var memberId = await _scenario.NewMemberAsync(firmId, ownerId);

        Assert.Equal(TenantUserRole.user, await _scenario.WithAsync(sp => sp.GetRequiredService<TenantService>().GetUserRoleAsync(firmId, memberId, default)));
        // The owner is the actor; the result carries Success and a Message that the next assert
        // shows on failure.
        var changed = await _scenario.WithAsync(sp => sp.GetRequiredService<TenantService>().UpdateUserRoleAsync(firmId, ownerId, memberId, TenantUserRole.admin, default));
        Assert.True(changed.Success, changed.Message);
        var detail = await _scenario.WithAsync(sp => sp.GetRequiredService<TenantService>().GetDetailAsync(firmId, ownerId, default));
        Assert.Equal(TenantUserRole.admin, detail!.Users.Single(u => u.UserId == memberId).Role);
        // The firm's only invite so far is the member's, now accepted.
        Assert.Equal(TenantInviteStatus.accepted, detail.Invites.Single().Status);
        // A revoked invite no longer opens the firm.
        var (lateId, lateEmail) = await _scenario.NewUserAsync();
        // The late user is invited as a plain user; the base URL is the one put into the e-mailed
        // link.
        await _scenario.WithAsync(sp => sp.GetRequiredService<TenantService>().InviteOrAddAsync(firmId, ownerId, lateEmail, null, TenantUserRole.user, default, "https://app.example.pt"));
        // Single works because the member's invite is already accepted, so only the late invite is
        // pending.
        var pending = (await _scenario.WithAsync(sp => sp.GetRequiredService<TenantService>().GetUsersViewAsync(firmId, ownerId, default)))!.PendingInvites.Single();
        await _scenario.DoAsync(sp => sp.GetRequiredService<InvitationService>().RevokeInviteAsync(pending.Id));
        // The token is still taken from the e-mail, but accepting a revoked invite throws
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _scenario.DoAsync(sp => sp.GetRequiredService<InvitationService>().AcceptInviteAsync(_scenario.LinkTokenTo(lateEmail), lateId)));
        // The owner tries to remove themselves; as the firm's only owner this reports failure
        // rather than throwing.
        var lastOwner = await _scenario.WithAsync(sp => sp.GetRequiredService<TenantService>().RemoveUserAsync(firmId, ownerId, ownerId, default));
        Assert.False(lastOwner.Success);
    }

    [Fact]
    public async Task TheFirmManagesTheUsersOfItsClientAndAnInviteServesOnlyItsRecipientOnce()
    {
        // The firm owner acts on a managed client created by the scenario; the firm id and
        // relationship are not needed here.
        var (firmOwnerId, _, clientId, _) = await _scenario.NewFirmWithClientAsync();
        var (userId, email) = await _scenario.NewUserAsync();
        var (strangerId, _) = await _scenario.NewUserAsync();
        // Re-run on each call so every listing reflects the latest invites and users.
        var clientUsers = () => _scenario.WithAsync(sp => sp.GetRequiredService<ClientUserManagementService>().ListUsersAsync(firmOwnerId, clientId, default));

        var invited = await _scenario.WithAsync(sp => sp.GetRequiredService<ClientUserManagementService>()
            .InviteUserAsync(firmOwnerId, clientId, email, null, default, "https://app.example.pt"));
        Assert.True(invited.Ok, invited.Message);
        // The invite just sent is the client's only pending one.
        var invite = (await clientUsers()).PendingInvites.Single();
        // Extending the invite returns true for the managing firm's owner.
        Assert.True(await _scenario.WithAsync(sp => sp.GetRequiredService<ClientUserManagementService>().ExtendInviteAsync(firmOwnerId, clientId, invite.Id, default)));
        var token = _scenario.LinkTokenTo(email);
        var invitations = (IServiceProvider sp) => sp.GetRequiredService<InvitationService>();

        // A user other than the invite's recipient gets InviteIdentityMismatchException, and the
        // token is not used up, since the recipient accepts it afterwards.
        await Assert.ThrowsAsync<InviteIdentityMismatchException>(() => _scenario.DoAsync(sp => invitations(sp).AcceptInviteAsync(token, strangerId)));
        // The preview shows the recipient the client tenant's name before accepting.
        Assert.Equal("Cliente Gerido Lda", (await _scenario.WithAsync(sp => invitations(sp).GetInvitePreviewAsync(token, userId)))!.TenantName);
        await _scenario.DoAsync(sp => invitations(sp).AcceptInviteAsync(token, userId));
        // A second acceptance with the same token throws, so each invite can be used only once.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _scenario.DoAsync(sp => invitations(sp).AcceptInviteAsync(token, userId)));
        // The accepted recipient is now the client's only user.
        Assert.Equal(userId, (await clientUsers()).Users.Single().UserId);

        // The firm service receives PasswordResetService.RequestResetAsync as a delegate and hands
        // the reset off through it.
        await _scenario.DoAsync(sp => sp.GetRequiredService<ClientUserManagementService>().RequestPasswordResetAsync(firmOwnerId, clientId, userId,
            "https://app.example.pt", sp.GetRequiredService<PasswordResetService>().RequestResetAsync, default));
        // The reset e-mail is the last one sent to the user; the JSON node's Subject is read as a
        // string.
        Assert.Equal("Reset your password", app.LastEmailTo(email)!["Subject"]!.GetValue<string>());

        var removed = await _scenario.WithAsync(sp => sp.GetRequiredService<ClientUserManagementService>().RemoveUserAsync(firmOwnerId, clientId, userId, default));
        Assert.True(removed.Ok, removed.Message);
        // After removal the client has no users left.
        Assert.Empty((await clientUsers()).Users);
        // A stranger with no link to the managing firm gets UnauthorizedAccessException when
        // listing the client's users.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => _scenario.WithAsync(sp => sp.GetRequiredService<ClientUserManagementService>().ListUsersAsync(strangerId, clientId, default)));
    }
}
