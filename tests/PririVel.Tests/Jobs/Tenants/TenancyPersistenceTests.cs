/*
 * Calls the tenancy repositories and services directly, for writes that no job in these tests
 * performs. Invites are written through a unit of work built over the test database's data source;
 * they are then expired, marked accepted, or created already accepted, and memberships are read
 * back. A second test clears a managed client's granted capabilities and checks that the backfill
 * restores client-user management. Both repositories in the first test share one unit of work,
 * which is disposed when the test ends.
 */
using Microsoft.Extensions.DependencyInjection;
using PririVel.Abstractions.Persistence;
using PririVel.Application.Tenancy;
using PririVel.Domain.Tenancy;
using PririVel.Infrastructure.Persistence;
using PririVel.Tests.App;
using PririVel.Tests.Database;

namespace PririVel.Tests.Jobs.Tenants;

/// <summary>Statements of the area's repositories that no job reaches: a host's own sweeps and older forms.</summary>
[Collection(DatabaseCollection.Name)]
public sealed class TenancyPersistenceTests(AppFixture app, DatabaseFixture db)
{
    private readonly Scenario _scenario = new(app);

    [Fact]
    public async Task InvitesAreExpiredMarkedAcceptedOrWrittenAcceptedAndMembershipsRead()
    {
        var (ownerId, _) = await _scenario.NewUserAsync();
        var tenantId = await _scenario.NewCompanyAsync(ownerId);
        // await using disposes the unit of work when the test method ends.
        await using var uow = new NpgsqlUnitOfWork(db.DataSource);
        var invites = new TenantInviteRepository(uow);
        // Builds an invite with the status parsed by enum name and an expiry the given number of
        // hours from now, with a fresh token and address each time.
        var invite = (string status, int hours) => new TenantInvite
        {
            Id = Guid.NewGuid(), TenantId = tenantId, Email = $"x-{Guid.NewGuid():N}@example.pt", Token = Guid.NewGuid().ToString("N"),
            Status = Enum.Parse<TenantInviteStatus>(status), ExpiresAtUtc = DateTimeOffset.UtcNow.AddHours(hours), CreatedUtc = DateTimeOffset.UtcNow,
        };

        // An expiry of -1 hours is already in the past when the invite is created.
        var lapsed = invite("pending", -1);
        await invites.CreateAsync(lapsed, default);
        // The sweep moves this past-due pending invite to expired.
        await invites.ExpireOldInvitesAsync(default);
        Assert.Equal(TenantInviteStatus.expired, (await invites.GetByIdAsync(lapsed.Id, default))!.Status);
        // MarkAcceptedAsync still sets AcceptedUtc on an invite that has already expired.
        await invites.MarkAcceptedAsync(lapsed.Id, default);
        Assert.NotNull((await invites.GetByIdAsync(lapsed.Id, default))!.AcceptedUtc);
#pragma warning disable CS0618 // the older form of writing an accepted invite
        // An expiry one hour ahead is still in the future.
        var accepted = invite("accepted", 1);
        await invites.CreateAcceptedAsync(accepted, default);
#pragma warning restore CS0618
        Assert.Equal(TenantInviteStatus.accepted, (await invites.GetByIdAsync(accepted.Id, default))!.Status);

        var members = new TenantUserRepository(uow);
        // The company's creator belongs to it, and their single membership has the role owner.
        Assert.True(await members.UserBelongsToTenantAsync(ownerId, tenantId, default));
        Assert.Equal(TenantUserRole.owner, (await members.ListUserTenantsAsync(ownerId, default)).Single().Role);
    }

    [Fact]
    public async Task AnOwnerlessManagedClientMissingItsGrantGetsItBack()
    {
        var (_, _, _, relationship) = await _scenario.NewFirmWithClientAsync();
        // Clearing the grant to None leaves the client without the client-user management grant it
        // had.
        await _scenario.DoAsync(sp => sp.GetRequiredService<IAccountingRelationshipRepository>()
            .SetClientGrantedCapabilitiesAsync(relationship.Id, relationship.ClientTenantId, AccountingCapability.None, default));

        // The count is compared with >= 1 because the shared database may hold other such clients
        // from earlier tests.
        Assert.True(await _scenario.WithAsync(sp => sp.GetRequiredService<ManagedClientService>().BackfillOwnerlessClientUserManagementGrantsAsync(default)) >= 1);
        // The relationship's grant is back to ClientUserManagement.
        Assert.Equal(AccountingCapability.ClientUserManagement, (await _scenario.WithAsync(sp => sp.GetRequiredService<IAccountingRelationshipRepository>()
            .GetByIdAsync(relationship.Id, default)))!.ClientGrantedCapabilities);
    }
}
