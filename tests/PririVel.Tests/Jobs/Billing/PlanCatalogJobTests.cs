using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using PririVel.Application.Billing;
using PririVel.Application.Platform;
using PririVel.Tests.App;
using PririVel.Tests.Database;

namespace PririVel.Tests.Jobs.Billing;

/// <summary>The plan catalogue published by platform administration, loaded into the cache at start and refreshed periodically.</summary>
[Collection(DatabaseCollection.Name)]
public sealed class PlanCatalogJobTests(AppFixture app)
{
    [Fact]
    public async Task APublishedPlanIsLoadedAtStartAndServedByThePlanPolicies()
    {
        var scenario = new Scenario(app);
        var admin = await scenario.NewPlatformAdministratorAsync();
        await scenario.EnsureDirectCatalogAsync(admin);
        var code = "t17-" + Guid.NewGuid().ToString("N")[..8];
        var first = await scenario.PublishDirectPlanAsync(admin, code, "Plano 17", null, 29, "price_T17" + Guid.NewGuid().ToString("N")[..10],
            invoiceSoft: 200, invoiceHard: 250);

        // A program started after the publish: its refresher loads the catalogue before it reports started.
        using var host = app.BuildHost();
        var refresher = host.Services.GetServices<IHostedService>().OfType<PlanCatalogRefreshService>().Single();
        await refresher.StartAsync(CancellationToken.None);
        try
        {
            var policies = host.Services.GetRequiredService<IPlanPolicyProvider>();
            Assert.Equal(250, policies.Get(code.ToUpperInvariant()).InvoiceHard);
            Assert.StartsWith("price_T17", policies.GetStripePriceId(code, annual: false));
            Assert.Contains(policies.Offered, p => p.Key == code);
            // An unknown key gets the free plan, which the catalogue still holds with its default terms.
            Assert.Equal(("free", 15), (policies.Get("NO-SUCH-PLAN").Key, policies.Get("NO-SUCH-PLAN").InvoiceHard));
        }
        finally
        {
            await refresher.StopAsync(CancellationToken.None);
        }

        // A second version reaches the running program on its periodic refresh.
        var plans = (IServiceProvider sp) => sp.GetRequiredService<PlatformPlanService>();
        var draft = (await scenario.WithAsync(sp => plans(sp).CreateDraftAsync(admin, first.PlanId, null, CancellationToken.None))).Plan.Draft!;
        await scenario.WithAsync(sp => plans(sp).SaveDraftAsync(admin, draft.Id, new PlatformPlanInput(29, "EUR", first.StripePriceId!, null!,
            new Dictionary<string, int?>(first.Limits) { ["invoice_hard"] = 300 }, "Mais faturas."), CancellationToken.None));
        await scenario.WithAsync(sp => plans(sp).PublishAsync(admin, draft.Id, CancellationToken.None));
        var running = app.Host.Services.GetRequiredService<IPlanPolicyProvider>();
        for (var i = 0; i < 80 && running.Get(code).InvoiceHard != 300; i++)
            await Task.Delay(500);
        Assert.Equal(300, running.Get(code).InvoiceHard);
    }
}
