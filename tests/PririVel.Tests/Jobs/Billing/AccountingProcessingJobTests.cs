/*
 * Checks one sponsored client's monthly ingestion allowance from both sides. The firm owner sets
 * the limit, the client's relationship spends against it, and the firm's and the client's read
 * services must both report the same limit and usage. Each step runs through
 * `_scenario.WithAsync`, which gives a lambda a service provider. The `configure` and `consume`
 * lambdas capture the ids and the month from the setup, so every later call works on the same
 * firm, relationship and month.
 */
using Microsoft.Extensions.DependencyInjection;
using PririVel.Application.Billing;
using PririVel.Tests.App;
using PririVel.Tests.Database;

namespace PririVel.Tests.Jobs.Billing;

/// <summary>A client's monthly allowance of the firm's processing pool, configured, spent and read by both sides.</summary>
[Collection(DatabaseCollection.Name)]
public sealed class AccountingProcessingJobTests(AppFixture app)
{
    private readonly Scenario _scenario = new(app);

    [Fact]
    public async Task AClientSpendsItsMonthlyAllowanceAndBothSidesReadIt()
    {
        var (ownerId, firmId, _, _) = await _scenario.NewFirmWithClientAsync();
        var (clientOwnerId, clientId, relationship) = await _scenario.NewSponsoredOwnedClientAsync(ownerId, firmId);
        var month = DateOnly.FromDateTime(DateTime.UtcNow);
        // The 0 gives the lambda a result, as every `WithAsync` call in these tests returns a
        // value; `month` is today's UTC date.
        var configure = (int limit) => _scenario.WithAsync(async sp =>
        {
            await sp.GetRequiredService<AccountingProcessingAdministrationService>().ConfigureMonthlyIngestionAllowanceAsync(
                ownerId, firmId, relationship.Id, month, limit, CancellationToken.None);
            return 0;
        });
        await configure(10);
        var consume = (int quantity) => _scenario.WithAsync(sp => sp.GetRequiredService<AccountingProcessingService>()
            .TryConsumeIngestionAsync(relationship.Id, firmId, quantity, "doc-" + Guid.NewGuid().ToString("N"), CancellationToken.None));
        Assert.True((await consume(4)).Success);
        // The first call spent 4 of 10, so asking for 7 more (4 + 7 = 11 > 10) is refused with
        // this reason.
        Assert.Equal("allowance_or_pool_exhausted", (await consume(7)).FailureReason);
        // An allowance is never set below what the month already used.
        await Assert.ThrowsAsync<InvalidOperationException>(() => configure(3));

        var firmView = await _scenario.WithAsync(sp => sp.GetRequiredService<AccountingProcessingReadService>()
            .GetAsync(ownerId, firmId, relationship.Id, month, CancellationToken.None));
        // The failed request of 7 added nothing: the usage is still the 4 from the first call.
        Assert.Equal((10, 4), (firmView.IngestionCreditLimit, firmView.ConsumedIngestionCredits));
        // The remaining figure is the firm's pool of 500 minus the 4 spent, not the allowance of
        // 10 minus 4.
        Assert.Equal(500 - 4, firmView.RemainingIngestionCredits);

        var clientView = await _scenario.WithAsync(sp => sp.GetRequiredService<AccountingProcessingClientReadService>()
            .GetOwnAllowanceAsync(clientOwnerId, clientId, month, CancellationToken.None));
        Assert.Equal((10, 4), (clientView!.IngestionCreditLimit, clientView.ConsumedIngestionCredits));
        // No client plan was assigned in this test, so the client sees no plan name.
        Assert.Null(await _scenario.WithAsync(sp => sp.GetRequiredService<AccountingProcessingClientReadService>()
            .GetOwnPlanNameAsync(clientOwnerId, clientId, CancellationToken.None)));
        // The client's owner may read its own allowance but not the firm's view of it.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => _scenario.WithAsync(sp => sp.GetRequiredService<AccountingProcessingReadService>()
            .GetAsync(clientOwnerId, firmId, relationship.Id, month, CancellationToken.None)));
    }
}
