/*
 * Drives TenantBillingRepository directly on a unit of work over the shared test database, with no
 * host or job involved. It links a Stripe customer twice and sets then clears a pending plan,
 * checking the boolean each statement returns.
 */
using Npgsql;
using PririVel.Infrastructure.Persistence;
using PririVel.Tests.Database;

namespace PririVel.Tests.Jobs.Billing;

/// <summary>The statements of TenantBillingRepository that no job reaches: the customer link and clearing a pending plan.</summary>
[Collection(DatabaseCollection.Name)]
public sealed class TenantBillingPersistenceTests(DatabaseFixture db)
{
    [Fact]
    public async Task ACustomerIsLinkedAndAPendingPlanCleared()
    {
        // A fresh tenant id keeps this test's rows apart from the other tests sharing the database
        // collection.
        var tenantId = DatabaseFixture.NewId("tenant");
        using var uow = new NpgsqlUnitOfWork(db.DataSource);
        var billing = new TenantBillingRepository(uow);
        Assert.True(await billing.UpsertStripeCustomerAsync(tenantId, "cus_1", CancellationToken.None));
        // A second upsert for the same tenant also returns true and replaces the customer id, so
        // the read back shows cus_2.
        Assert.True(await billing.UpsertStripeCustomerAsync(tenantId, "cus_2", CancellationToken.None));
        Assert.Equal("cus_2", (await billing.GetStripeInfoAsync(tenantId, CancellationToken.None))!.StripeCustomerId);

        Assert.True(await billing.SetPendingPlanAsync(tenantId, "ESSENTIAL", DateTime.UtcNow.AddDays(5), CancellationToken.None));
        Assert.True(await billing.ClearPendingPlanAsync(tenantId, CancellationToken.None));
        var state = await billing.GetSubscriptionStateAsync(tenantId, CancellationToken.None);
        Assert.Equal((null, null), (state!.PendingPlanKey, state.PendingPlanEffectiveUtc));
        // Clearing for a tenant that was never written returns false, so the result reports
        // whether a row changed.
        Assert.False(await billing.ClearPendingPlanAsync(DatabaseFixture.NewId("tenant"), CancellationToken.None));
    }
}
