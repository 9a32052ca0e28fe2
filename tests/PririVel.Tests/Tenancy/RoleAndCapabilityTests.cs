/*
 * Tests for the role and capability rules in tenancy and accounting services, run against stub
 * repositories that answer named calls with lambdas over the call's argument array. Each test uses
 * a list or dictionary to record the writes the service makes, so every refused case can also
 * check that nothing was written. Helpers build a member repository from a user-to-role map and
 * accounting relationships that differ only in id and firm.
 */
using PririVel.Abstractions.Billing;
using PririVel.Abstractions.Persistence;
using PririVel.Application.Billing;
using PririVel.Application.Tenancy;
using PririVel.Domain.Billing;
using PririVel.Domain.Metering;
using PririVel.Domain.Tenancy;
using PririVel.Tests.Billing;

namespace PririVel.Tests.Tenancy;

public class RoleAndCapabilityTests
{
    /// <summary>
    /// GetUserRoleAsync looks up the user id in its first argument and yields null for unknown
    /// users. CountByTenantAndRoleAsync always returns the given owners count, whatever tenant or
    /// role it is asked about. The two write calls append to the optional log, built from argument
    /// positions 1 and 2.
    /// </summary>
    private static ITenantUserRepository Members(Dictionary<string, string> roles, int owners = 1, List<string>? log = null) =>
        Stub<ITenantUserRepository>.Of(
            ("GetUserRoleAsync", a => Task.FromResult(roles.GetValueOrDefault((string)a[0]!))),
            ("CountByTenantAndRoleAsync", _ => Task.FromResult(owners)),
            ("UpdateRoleAsync", a => { log?.Add($"role {a[1]} {a[2]}"); return Task.FromResult(true); }),
            ("RemoveAsync", a => { log?.Add($"remove {a[1]}"); return Task.CompletedTask; }));

    /// <summary>
    /// Every dependency except the member repository is null, so these tests rely on role updates
    /// and removals touching nothing else.
    /// </summary>
    private static TenantService Tenants(ITenantUserRepository members) =>
        new(null!, null!, members, null!, null!, null!, null!);

    /// <summary>
    /// For example, a superowner may promote a user to owner but not to superowner. An admin may
    /// not demote an owner even with two owners, and an owner may demote an owner only when the
    /// count is 2, not 1.
    /// </summary>
    [Theory]
    [InlineData("user", "user", TenantUserRole.admin, 1, false)]
    [InlineData("admin", "user", TenantUserRole.owner, 1, false)]
    [InlineData("superowner", "user", TenantUserRole.owner, 1, true)]
    [InlineData("superowner", "user", TenantUserRole.superowner, 1, false)]
    [InlineData("admin", "owner", TenantUserRole.user, 2, false)]
    [InlineData("owner", "owner", TenantUserRole.admin, 1, false)]
    [InlineData("owner", "owner", TenantUserRole.admin, 2, true)]
    public async Task RoleChangesKeepOwnerAssignmentToSuperownersAndAnOwnerInPlace(
        string actor, string target, TenantUserRole newRole, int owners, bool changed)
    {
        var log = new List<string>();
        var service = Tenants(Members(new() { ["actor"] = actor, ["target"] = target }, owners, log));

        var (success, _) = await service.UpdateUserRoleAsync("t1", "actor", "target", newRole, CancellationToken.None);

        Assert.Equal(changed, success);
        // A successful change must write exactly one entry, such as "role target admin" from the
        // enum name, and a refusal must write none.
        Assert.Equal(changed ? [$"role target {newRole}"] : [], log);
    }

    /// <summary>
    /// An admin cannot remove anyone, an owner cannot remove an owner while the count is 1 but can
    /// at 2, and a superowner can remove a user.
    /// </summary>
    [Theory]
    [InlineData("admin", "user", 1, false)]
    [InlineData("owner", "owner", 1, false)]
    [InlineData("owner", "owner", 2, true)]
    [InlineData("superowner", "user", 1, true)]
    public async Task OnlyOwnersRemoveMembersAndNeverTheLastOwner(string actor, string target, int owners, bool removed)
    {
        var log = new List<string>();
        var service = Tenants(Members(new() { ["actor"] = actor, ["target"] = target }, owners, log));

        var (success, _) = await service.RemoveUserAsync("t1", "actor", "target", CancellationToken.None);

        Assert.Equal(removed, success);
        Assert.Equal(removed ? ["remove target"] : [], log);
    }

    /// <summary>
    /// The client tenant id is derived from the id, so Relationship("r1") gives ClientTenantId
    /// "client-r1" under firm "firm".
    /// </summary>
    private static AccountingRelationship Relationship(string id, string firm = "firm", AccountingCapability clientGranted = AccountingCapability.None) =>
        new() { Id = id, AccountingTenantId = firm, ClientTenantId = "client-" + id, ClientGrantedCapabilities = clientGranted };

    /// <summary>
    /// The rows expect UnauthorizedAccessException for a plain user actor and
    /// InvalidOperationException for an admin target or for ClientUserManagement without the
    /// client's grant. An admin granting to a user succeeds once the client has granted
    /// ClientUserManagement, and the full requested set is passed through.
    /// </summary>
    [Theory]
    [InlineData("user", "user", AccountingCapability.DocumentsRead, AccountingCapability.None, typeof(UnauthorizedAccessException))]
    [InlineData("owner", "admin", AccountingCapability.DocumentsRead, AccountingCapability.None, typeof(InvalidOperationException))]
    [InlineData("owner", "user", AccountingCapability.ClientUserManagement, AccountingCapability.None, typeof(InvalidOperationException))]
    [InlineData("admin", "user", AccountingCapability.ClientUserManagement | AccountingCapability.DocumentsRead, AccountingCapability.ClientUserManagement, null)]
    public async Task ClientUserManagementIsGrantedOnlyToPlainEmployeesWithTheClientsConsent(
        string actor, string target, AccountingCapability requested, AccountingCapability clientGranted, Type? refusal)
    {
        var granted = new List<AccountingCapability>();
        var relationships = Stub<IAccountingRelationshipRepository>.Of(
            ("GetByIdAsync", _ => Task.FromResult<AccountingRelationship?>(Relationship("r1", clientGranted: clientGranted))),
            ("GrantUserCapabilityAsync", a => { granted.Add((AccountingCapability)a[2]!); return Task.CompletedTask; }));
        var service = new AccountingRelationshipCapabilityService(
            relationships, Members(new() { ["actor"] = actor, ["target"] = target }));

        // The task is started once and awaited in one branch only, so each outcome is observed on
        // the same call.
        var call = service.GrantAsync("actor", "firm", "r1", "target", requested, CancellationToken.None);

        if (refusal is null)
        {
            await call;
            Assert.Equal([requested], granted);
        }
        else
        {
            // Assert.IsType demands the exact exception type, not a subclass.
            Assert.IsType(refusal, await Record.ExceptionAsync(() => call));
            Assert.Empty(granted);
        }
    }

    [Fact]
    public async Task ABatchAssignmentAddsDocumentAccessWithoutNarrowingAndReportsEachItem()
    {
        // Keyed by the first argument of the grant call, so a second grant for the same
        // relationship would overwrite rather than add.
        var granted = new Dictionary<string, AccountingCapability>();
        var relationships = Stub<IAccountingRelationshipRepository>.Of(
            ("ListPortfolioForActorAsync", _ => Task.FromResult<IReadOnlyList<AccountingRelationship>>(
                [Relationship("full"), Relationship("partial"), Relationship("new"), Relationship("foreign", firm: "other")])),
            ("ListCapabilitiesForUserInActiveRelationshipsAsync", _ => Task.FromResult<IReadOnlyList<(string RelationshipId, AccountingCapability Capabilities)>>(
                [("full", AccountingRelationshipCapabilityService.AssignmentCapabilities),
                 ("partial", AccountingCapability.DocumentsRead | AccountingCapability.ClientUserManagement)])),
            ("GrantUserCapabilityAsync", a => { granted[(string)a[0]!] = (AccountingCapability)a[2]!; return Task.CompletedTask; }));
        var service = new AccountingRelationshipCapabilityService(
            relationships, Members(new() { ["actor"] = "owner", ["target"] = "user" }));

        // The expected results report " partial" as "partial" and give no second entry for the
        // repeated "new", so four results come from five inputs.
        var results = await service.AssignBatchAsync("actor", "firm", "target", ["full", " partial", "new", "foreign", "new"], CancellationToken.None);

        Assert.Equal(
            [("full", AccountingBatchItemStatus.Skipped, "already_assigned"), ("partial", AccountingBatchItemStatus.Succeeded, null),
             ("new", AccountingBatchItemStatus.Succeeded, null), ("foreign", AccountingBatchItemStatus.Failed, "not_available")],
            results.Select(r => (r.ItemId, r.Status, r.ReasonCode)));
        // The existing flags are kept, not narrowed: DocumentsRead | ClientUserManagement goes in
        // and DocumentsRead | DocumentsWrite | ClientUserManagement is granted.
        Assert.Equal(AccountingCapability.DocumentsRead | AccountingCapability.DocumentsWrite | AccountingCapability.ClientUserManagement, granted["partial"]);
        // "new" has no capability row, so it receives exactly the assignment set.
        Assert.Equal(AccountingRelationshipCapabilityService.AssignmentCapabilities, granted["new"]);
    }

    /// <summary>
    /// A manager and a non-member (null role) get NotPermitted even with usage data available. An
    /// admin without a usage repository gets NotConfigured, and a user with one gets Ok.
    /// </summary>
    [Theory]
    [InlineData(TenantUserRole.manager, true, PortfolioUserActivityOutcome.NotPermitted)]
    [InlineData(null, true, PortfolioUserActivityOutcome.NotPermitted)]
    [InlineData(TenantUserRole.admin, false, PortfolioUserActivityOutcome.NotConfigured)]
    [InlineData(TenantUserRole.user, true, PortfolioUserActivityOutcome.Ok)]
    public async Task PortfolioUserActivityIsGatedToFirmMembersBeforeItsSourceIsChecked(
        TenantUserRole? role, bool usageConfigured, PortfolioUserActivityOutcome outcome)
    {
        // The same tenant stub serves both the portfolio service and the insights service.
        var tenants = Stub<ITenantRepository>.Of(
            ("GetUserRoleAsync", _ => Task.FromResult(role)),
            ("ListByIdsAsync", _ => Task.FromResult<IReadOnlyList<Tenant>>([])));
        var relationships = Stub<IAccountingRelationshipRepository>.Of(
            ("ListPortfolioForActorAsync", _ => Task.FromResult<IReadOnlyList<AccountingRelationship>>([])));
        // A null repository stands for an unconfigured usage source.
        var usage = usageConfigured
            ? Stub<IUserUsageRepository>.Of(("ListForTenantsAsync", _ => Task.FromResult<IReadOnlyList<UserUsageRow>>([])))
            : null;
        var insights = new AccountingPortfolioInsightsService(
            new AccountingPortfolioService(relationships, tenants), null!, null!, tenants, usage);

        var activity = await insights.GetUserActivityAsync("firm", "actor", DateTimeOffset.UtcNow.AddDays(-7), DateTimeOffset.UtcNow, 10, CancellationToken.None);

        Assert.Equal(outcome, activity.Outcome);
        // The portfolio is empty, so no users are listed in any outcome.
        Assert.Equal(0, activity.UsersListed);
    }

    [Theory]
    [InlineData(false, AccountingSponsorshipStatus.Active)]
    [InlineData(true, AccountingSponsorshipStatus.Scheduled)]
    public async Task AnApprovedSponsorshipStartsAtOnceUnlessADirectSubscriptionRunsToItsBoundary(
        bool directSubscription, AccountingSponsorshipStatus expected)
    {
        // Ten days ahead keeps the period end in the future.
        var periodEnd = DateTime.UtcNow.AddDays(10);
        // Only an active direct subscription set to cancel at its period end is modelled;
        // otherwise there is none.
        var subscription = directSubscription
            ? new TenantSubscriptionState { Status = "active", StripeSubscriptionId = "sub_1", CurrentPeriodEndUtc = periodEnd, CancelAtPeriodEnd = true }
            : null;
        (AccountingSponsorshipStatus Status, DateTimeOffset? Boundary)? approved = null;
        var sponsorships = Stub<IAccountingSponsorshipRepository>.Of(
            ("GetByIdForClientAsync", _ => Task.FromResult<AccountingSponsorship?>(new AccountingSponsorship
            {
                Id = "s1", AccountingRelationshipId = "r1", AccountingTenantId = "firm", ClientTenantId = "client",
                RequestedByUserId = "staff", Status = AccountingSponsorshipStatus.Requested,
            })),
            ("TryApproveAsync", a => { approved = ((AccountingSponsorshipStatus)a[2]!, (DateTimeOffset?)a[3]); return Task.FromResult(true); }));
        var service = new AccountingSponsorshipService(
            Stub<IUnitOfWork>.Of(("Begin", _ => null), ("Commit", _ => null)),
            Stub<ITenantRepository>.Of(("GetUserRoleAsync", _ => Task.FromResult<TenantUserRole?>(TenantUserRole.owner))),
            Stub<IAccountingRelationshipRepository>.Of(("GetByIdForClientAsync", _ => Task.FromResult<AccountingRelationship?>(Relationship("r1")))),
            sponsorships,
            new DirectSubscriptionNonRenewalService(
                Stub<ITenantBillingRepository>.Of(("GetSubscriptionStateAsync", _ => Task.FromResult(subscription!))),
                Stub<IDirectSubscriptionStateRepository>.Of(),
                Stub<IDirectSubscriptionNonRenewalGateway>.Of()));

        var status = await service.ApproveAsync("s1", "client", "client-owner", CancellationToken.None);

        Assert.Equal(expected, status);
        // periodEnd has UTC kind, so new DateTimeOffset(periodEnd) has a zero offset; without a
        // subscription the boundary must be null.
        Assert.Equal((expected, directSubscription ? new DateTimeOffset(periodEnd) : (DateTimeOffset?)null), approved);
    }
}
