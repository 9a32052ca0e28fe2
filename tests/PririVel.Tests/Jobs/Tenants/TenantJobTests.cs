/*
 * Drives tenant operations end to end through services resolved from the test application,
 * checking a free-plan company against its limits. Each test first makes a user and a company
 * through Scenario, then reads or changes that company through TenantService, TenantLimitPolicy
 * and TenantQuotaService, each resolved inside a WithAsync or DoAsync call. The class shares a
 * database collection with other test classes, so every company gets a freshly generated NIF. The
 * first test depends on call order: usage registered earlier decides whether the later quota
 * checks and the second company are refused.
 */
using Microsoft.Extensions.DependencyInjection;
using PririVel.Application.Tenancy;
using PririVel.Domain.Billing;
using PririVel.Domain.Tenancy;
using PririVel.Tests.App;
using PririVel.Tests.Database;

namespace PririVel.Tests.Jobs.Tenants;

/// <summary>Tenants (create, list, details, users, quotas and limits).</summary>
[Collection(DatabaseCollection.Name)]
public sealed class TenantJobTests(AppFixture app)
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own Scenario over the
    /// shared app fixture.
    /// </summary>
    private readonly Scenario _scenario = new(app);

    [Fact]
    public async Task ACompanyIsCreatedListedDetailedUpdatedAndHeldToItsFreePlanLimits()
    {
        var (ownerId, _) = await _scenario.NewUserAsync();
        var nif = Scenario.NewCompanyNif();
        var tenantId = await _scenario.NewCompanyAsync(ownerId, nif);

        var listed = await _scenario.WithAsync(sp => sp.GetRequiredService<TenantService>().ListForUserWithRoleAsync(ownerId, default));
        Assert.Equal((tenantId, nif, TenantUserRole.owner), (listed.Single().Id, listed.Single().Nif, listed.Single().Role));

        Assert.True(await _scenario.WithAsync(sp => sp.GetRequiredService<TenantService>().UpdateAsync(tenantId, ownerId, "Nova Empresa", nif,
            "Nova Empresa Lda", null, "Rua A 1", "1000-001", "Lisboa", "PT", null, null, null, default)));
        var detail = await _scenario.WithAsync(sp => sp.GetRequiredService<TenantService>().GetDetailAsync(tenantId, ownerId, default));
        Assert.Equal(("Nova Empresa", "Lisboa", ownerId), (detail!.Name, detail.City, detail.Users.Single().UserId));

        var users = await _scenario.WithAsync(sp => sp.GetRequiredService<TenantService>().GetUsersViewAsync(tenantId, ownerId, default));
        // The users view still reports Allowed at one user against a hard capacity of one, yet the
        // invite further down is refused.
        Assert.Equal((1, 1, QuotaEvaluationStatus.Allowed), (users!.CurrentCount, users.CapacityHard, users.CapacityStatus));

        // The free plan holds one workspace and one user.
        var limit = await _scenario.WithAsync(sp => sp.GetRequiredService<TenantLimitPolicy>().CanCreateTenantAsync(ownerId, tenantId, default));
        // With one company already made, a further one is over the hard limit, and CreateAsync
        // throws rather than returning a failure.
        Assert.Equal(QuotaEvaluationStatus.HardLimitExceeded, limit.Status);
        var second = await Assert.ThrowsAsync<InvalidOperationException>(() => _scenario.WithAsync(sp => sp.GetRequiredService<TenantService>()
            .CreateAsync(ownerId, tenantId, "Segunda Lda", Scenario.NewCompanyNif(), TenantEntityType.Company, default)));
        Assert.Contains("tenant-creation credits", second.Message);
        Assert.Single(await _scenario.WithAsync(sp => sp.GetRequiredService<TenantService>().ListForUserAsync(ownerId, default)));
        var invite = await _scenario.WithAsync(sp => sp.GetRequiredService<TenantService>().InviteOrAddAsync(tenantId, ownerId,
            $"x-{Guid.NewGuid():N}@example.pt", null, TenantUserRole.user, default, "https://app.example.pt"));
        // InviteOrAddAsync reports the refusal through Success instead of throwing.
        Assert.False(invite.Success);

        // Free plan: 15 documents a month; reaching the hard limit is refused.
        var quota = await _scenario.WithAsync(sp => sp.GetRequiredService<TenantQuotaService>().CheckInvoiceIngestionAsync(tenantId, 1, default));
        // Before any registration, usage is 0 against a hard limit of 15, so asking for 1 is
        // Allowed.
        Assert.Equal((QuotaEvaluationStatus.Allowed, 15, 0), (quota.Status, quota.HardLimit, quota.CurrentUsage));
        Assert.True(await _scenario.WithAsync(sp => sp.GetRequiredService<TenantQuotaService>().TryRegisterInvoiceIngestionAtomicAsync(tenantId, ownerId, 12, default)));
        await _scenario.DoAsync(sp => sp.GetRequiredService<TenantQuotaService>().RegisterInvoiceIngestionAsync(tenantId, 1, default));
        // The atomic 12, the plain 1 and the reprocess extra 1 all count toward usage: 12 + 1 + 1
        // = 14.
        await _scenario.DoAsync(sp => sp.GetRequiredService<TenantQuotaService>().RegisterExtraInvoiceFromReprocessAsync(tenantId, 1, default));
        quota = await _scenario.WithAsync(sp => sp.GetRequiredService<TenantQuotaService>().CheckInvoiceIngestionAsync(tenantId, 1, default));
        // At 14 used, one more document reaches 15, which the test expects to be
        // HardLimitExceeded.
        Assert.Equal((QuotaEvaluationStatus.HardLimitExceeded, 14), (quota.Status, quota.CurrentUsage));
        // The atomic form returns false instead of throwing when 14 + 2 = 16 would pass the limit.
        Assert.False(await _scenario.WithAsync(sp => sp.GetRequiredService<TenantQuotaService>().TryRegisterInvoiceIngestionAtomicAsync(tenantId, ownerId, 2, default)));
    }

    [Fact]
    public async Task ADuplicateNifOrAnOutsiderIsRefused()
    {
        var (ownerId, _) = await _scenario.NewUserAsync();
        var (otherId, _) = await _scenario.NewUserAsync();
        var nif = Scenario.NewCompanyNif();
        var tenantId = await _scenario.NewCompanyAsync(ownerId, nif);

        // A NIF already held by one company is refused for another user too, with this exact
        // message.
        var duplicate = await Assert.ThrowsAsync<InvalidOperationException>(() => _scenario.NewCompanyAsync(otherId, nif));
        Assert.Equal("NIF already exists.", duplicate.Message);
        // A user outside the company gets null from GetDetailAsync rather than an exception, and
        // UpdateAsync returns false for them.
        Assert.Null(await _scenario.WithAsync(sp => sp.GetRequiredService<TenantService>().GetDetailAsync(tenantId, otherId, default)));
        Assert.False(await _scenario.WithAsync(sp => sp.GetRequiredService<TenantService>().UpdateAsync(tenantId, otherId, "X", nif,
            null, null, null, null, null, null, null, null, null, default)));
    }
}
