/*
 * Covers the three kinds of paid packages in turn: processing credits, extra user slots and extra
 * tenant-creation slots. Each test creates a package in its catalogue service and completes a
 * checkout for it through `_scenario.CompleteCheckoutAsync`, which produces a grant. It then
 * spends from the granted balance and checks the balance and the grant's remaining count. The
 * processing test also deactivates its package and shows that a later checkout for it throws,
 * leaving the balance unchanged.
 */
using Microsoft.Extensions.DependencyInjection;
using PririVel.Application.Billing;
using PririVel.Application.Tenancy;
using PririVel.Domain.Billing;
using PririVel.Domain.Tenancy;
using PririVel.Tests.App;
using PririVel.Tests.Database;

namespace PririVel.Tests.Jobs.Billing;

/// <summary>Credit packages put in the catalogue, bought through the provider's checkout, spent.</summary>
[Collection(DatabaseCollection.Name)]
public sealed class CreditPackageJobTests(AppFixture app)
{
    private readonly Scenario _scenario = new(app);

    /// <summary>
    /// Builds a unique key of at most 20 characters from the kind and a new GUID. For "PROC", that
    /// is "PROC-" followed by the first 15 hex digits.
    /// </summary>
    private static string Key(string kind) => $"{kind}-{Guid.NewGuid():N}"[..20];

    [Fact]
    public async Task ProcessingCreditsAreBoughtAndSpentUpToTheirBalance()
    {
        var (ownerId, tenantId) = await _scenario.NewFreePlanCompanyAsync();
        // The key gets a leading space to show that the catalogue normalises keys.
        var packageId = await _scenario.WithAsync(sp => sp.GetRequiredService<ProcessingPackageCatalogService>().CreatePackageAsync(
            new ProcessingPackageDefinition { Key = " " + Key("PROC"), Name = "Pacote 10", Type = ProcessingPackageType.paid_public, PriceEur = 5,
                StripePriceId = "price_proc", IngestionCredits = 10, ReprocessCredits = 2, ValidityDays = 30, IsActive = true }, CancellationToken.None));
        // The stored key comes back trimmed and in lower case.
        Assert.Contains(await _scenario.WithAsync(sp => sp.GetRequiredService<ProcessingPackageCatalogService>().ListPaidPublicPackagesAsync(CancellationToken.None)),
            p => p.Id == packageId && p.Key == p.Key.Trim().ToLowerInvariant());

        // A purchase whose target type is "user" is ignored for this operation, and no credits are
        // granted.
        Assert.Equal(BillingWebhookHandleStatus.ignored, (await _scenario.CompleteCheckoutAsync(tenantId, ownerId,
            operation: BillingWebhookOperations.ProcessingPackagePurchase, packageId: packageId, targetType: "user")).Status);
        // With the default target type the same purchase is handled.
        var bought = await _scenario.CompleteCheckoutAsync(tenantId, ownerId, operation: BillingWebhookOperations.ProcessingPackagePurchase, packageId: packageId);
        Assert.True(bought.Status == BillingWebhookHandleStatus.handled, bought.Message);

        var credits = () => _scenario.WithAsync(sp => sp.GetRequiredService<ProcessingCreditsService>().GetAvailableBalanceAsync(tenantId, ownerId, CancellationToken.None));
        // The balance holds exactly the package's 10 ingestion and 2 reprocess credits.
        Assert.Equal((10, 2), ((await credits()).IngestionAvailable, (await credits()).ReprocessAvailable));
        var consume = (int quantity) => _scenario.WithAsync(sp => sp.GetRequiredService<ProcessingCreditsService>()
            .TryConsumeAsync(tenantId, ownerId, ProcessingCreditKind.ingestion, quantity, "test", "ref", CancellationToken.None));
        Assert.True((await consume(4)).Success);
        // After spending 4 of 10, only 6 remain, so asking for 7 fails.
        Assert.False((await consume(7)).Success);
        // The failed request took nothing: the balance is 10 − 4 = 6.
        Assert.Equal(6, (await credits()).IngestionAvailable);
        // The grant records the same remaining 6 and references the checkout session it came from.
        Assert.Contains(await _scenario.WithAsync(sp => sp.GetRequiredService<ProcessingPackageCatalogService>().ListRecentGrantsAsync(50, CancellationToken.None)),
            g => g.TenantId == tenantId && g.RemainingIngestionCredits == 6 && g.ExternalReference!.StartsWith("stripe-session:"));

        // A package taken off the catalogue can no longer be bought: the purchase stays unfulfilled.
        var catalogue = (IServiceProvider sp) => sp.GetRequiredService<ProcessingPackageCatalogService>();
        // The listing with `true` still finds the package; after it is deactivated below, the
        // listing with `false` does not.
        var package = (await _scenario.WithAsync(sp => catalogue(sp).ListPackagesAsync(true, CancellationToken.None))).Single(p => p.Id == packageId);
        package.IsActive = false;
        Assert.True(await _scenario.WithAsync(sp => catalogue(sp).UpdatePackageAsync(package, CancellationToken.None)));
        Assert.DoesNotContain(await _scenario.WithAsync(sp => catalogue(sp).ListPackagesAsync(false, CancellationToken.None)), p => p.Id == packageId);
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _scenario.CompleteCheckoutAsync(tenantId, ownerId, operation: BillingWebhookOperations.ProcessingPackagePurchase, packageId: packageId));
        // The rejected purchase granted nothing, so the balance stays at 6.
        Assert.Equal(6, (await credits()).IngestionAvailable);
    }

    [Fact]
    public async Task UserSlotsAreBoughtAndSpent()
    {
        var (ownerId, tenantId) = await _scenario.NewFreePlanCompanyAsync();
        // One package adds two user slots.
        var packageId = await _scenario.WithAsync(sp => sp.GetRequiredService<UserCapacityPackageCatalogService>().CreatePackageAsync(
            new UserCapacityPackageDefinition { Key = Key("users"), Name = "Mais 2", Type = UserCapacityPackageType.paid_public, PriceEur = 5,
                StripePriceId = "price_users", AdditionalUserSlots = 2, ValidityDays = 30, IsActive = true }, CancellationToken.None));
        var bought = await _scenario.CompleteCheckoutAsync(tenantId, ownerId, operation: BillingWebhookOperations.UserCapacityPackagePurchase, packageId: packageId);
        Assert.True(bought.Status == BillingWebhookHandleStatus.handled, bought.Message);

        // FREE holds one user: the owner. Two more fit with the slots.
        var capacity = await _scenario.WithAsync(sp => sp.GetRequiredService<TenantCapacityPolicy>().CanAddUsersAsync(tenantId, ownerId, 2, CancellationToken.None));
        Assert.Equal(QuotaEvaluationStatus.Allowed, capacity.Status);
        var spend = (int quantity) => _scenario.WithAsync(sp => sp.GetRequiredService<UserCapacityCreditsService>()
            .TryConsumeAsync(tenantId, ownerId, quantity, "user_capacity_overage", "invite:test", CancellationToken.None));
        // Only 2 slots were bought, so spending 3 fails without consuming any.
        Assert.False((await spend(3)).Success);
        Assert.True((await spend(2)).Success);
        // Both slots are gone, and the grant below shows none remaining.
        Assert.Equal(0, (await _scenario.WithAsync(sp => sp.GetRequiredService<UserCapacityCreditsService>().GetAvailableBalanceAsync(tenantId, ownerId, CancellationToken.None))).Available);
        Assert.Contains(await _scenario.WithAsync(sp => sp.GetRequiredService<UserCapacityPackageCatalogService>().ListRecentGrantsAsync(50, CancellationToken.None)),
            g => g.TenantId == tenantId && g.RemainingAdditionalUserSlots == 0);
    }

    [Fact]
    public async Task ATenantCreationSlotPaysForOneMoreCompany()
    {
        var (ownerId, tenantId) = await _scenario.NewFreePlanCompanyAsync();
        var packageId = await _scenario.WithAsync(sp => sp.GetRequiredService<TenantCreationPackageCatalogService>().CreatePackageAsync(
            new TenantCreationPackageDefinition { Key = Key("tenants"), Name = "Mais 1", Type = TenantCreationPackageType.paid_public, PriceEur = 5,
                StripePriceId = "price_tenants", AdditionalTenantSlots = 1, ValidityDays = 30, IsActive = true }, CancellationToken.None));
        var bought = await _scenario.CompleteCheckoutAsync(tenantId, ownerId, operation: BillingWebhookOperations.TenantCreationPackagePurchase, packageId: packageId);
        Assert.True(bought.Status == BillingWebhookHandleStatus.handled, bought.Message);
        // The package's single tenant-creation slot is available at once.
        Assert.Equal(1, (await _scenario.WithAsync(sp => sp.GetRequiredService<TenantCreationCreditsService>().GetAvailableBalanceAsync(tenantId, CancellationToken.None))).Available);

        var create = () => _scenario.WithAsync(sp => sp.GetRequiredService<TenantService>().CreateAsync(ownerId, tenantId, "Segunda Lda",
            Scenario.NewCompanyNif(), TenantEntityType.Company, CancellationToken.None));
        // Creating a second company consumes the slot.
        var second = await create();
        // The new company records when its creation credit expires.
        Assert.Contains(await _scenario.WithAsync(sp => sp.GetRequiredService<TenantService>().ListForUserAsync(ownerId, CancellationToken.None)),
            t => t.Id == second && t.CreationCreditExpiresUtc is not null);
        Assert.Equal(0, (await _scenario.WithAsync(sp => sp.GetRequiredService<TenantCreationCreditsService>().GetAvailableBalanceAsync(tenantId, CancellationToken.None))).Available);
        // With no slot left, the same creation attempt throws.
        await Assert.ThrowsAsync<InvalidOperationException>(create);
        Assert.Contains(await _scenario.WithAsync(sp => sp.GetRequiredService<TenantCreationPackageCatalogService>().ListRecentGrantsAsync(50, CancellationToken.None)),
            g => g.TenantId == tenantId && g.RemainingAdditionalTenantSlots == 0);
    }
}
