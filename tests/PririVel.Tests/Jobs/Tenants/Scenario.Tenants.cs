using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using PririVel.Application.Tenancy;
using PririVel.Domain.Tenancy;

namespace PririVel.Tests.App;

public sealed partial class Scenario
{
    /// <summary>The accept token of the newest invite e-mail that reached the address.</summary>
    public string InviteTokenFor(string email) =>
        Regex.Match(app.LastEmailTo(email)!["HtmlBody"]!.GetValue<string>(), "token=([^\"&]+)").Groups[1].Value;

    /// <summary>A new user who joins the tenant through the owner's invite, accepted with the e-mailed token.</summary>
    public async Task<string> NewMemberAsync(string tenantId, string inviterId, TenantUserRole role = TenantUserRole.user)
    {
        var (userId, email) = await NewUserAsync();
        var invite = await WithAsync(sp => sp.GetRequiredService<TenantService>()
            .InviteOrAddAsync(tenantId, inviterId, email, null, role, CancellationToken.None, "https://app.example.pt"));
        Assert.True(invite.Success, invite.Message);
        await WithAsync(async sp =>
        {
            await sp.GetRequiredService<InvitationService>().AcceptInviteAsync(InviteTokenFor(email), userId, CancellationToken.None);
            return 0;
        });
        return userId;
    }
}
