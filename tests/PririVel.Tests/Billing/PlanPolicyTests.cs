/*
 * Checks PlanPolicyProvider and PlanCatalogSnapshot. The provider serves plan limits and price ids
 * from BillingPlansOptions configuration until a PlanCatalogCache holds a direct catalogue, and
 * from that catalogue afterwards. The snapshot lookups pick the version that governs a plan. Plan
 * and Version build catalogue records whose limits are keyed by the names the provider reads.
 */
using Microsoft.Extensions.Options;
using PririVel.Application.Billing;
using PririVel.Domain.Billing;
using PririVel.Options;

namespace PririVel.Tests.Billing;

public class PlanPolicyTests
{
    private static PlanPolicyProvider Provider(PlanCatalogCache? cache = null, params BillingPlanOption[] plans) =>
        new(Microsoft.Extensions.Options.Options.Create(new BillingPlansOptions { Plans = plans.ToList() }), cache);

    private static PlanWithVersions Plan(
        string code, PlanAudience audience, PlanStatus status, PlanVisibility visibility,
        params PlanVersionRecord[] versions)
    {
        // The plan id is taken from the first version so the plan record and its versions agree; a
        // plan without versions gets a new id.
        var id = versions.Length > 0 ? versions[0].PlanId : Guid.NewGuid();
        return new PlanWithVersions(
            new PlanRecord(id, audience, code, code.ToUpperInvariant(), "", visibility, status,
                DateTimeOffset.UtcNow, DateTimeOffset.UtcNow),
            versions, []);
    }

    /// <summary>
    /// All three limits take invoiceHard, so one number identifies the version in the assertions.
    /// The price id ends with the version number, and the following price argument is null.
    /// </summary>
    private static PlanVersionRecord Version(Guid planId, int number, PlanVersionStatus status, int invoiceHard) =>
        new(Guid.NewGuid(), planId, number, status, 10m, "EUR", "price_abcdefgh" + number, null,
            new Dictionary<string, int?>
            {
                ["invoice_soft"] = invoiceHard, ["invoice_hard"] = invoiceHard,
                ["monthly_ingestion_credits"] = invoiceHard
            },
            null, DateTimeOffset.UtcNow, null, null);

    [Fact]
    public void Configured_plans_are_normalized_and_unknown_keys_fall_back_to_free()
    {
        // The key is expected to be trimmed and lower-cased, and a negative price becomes 0. The
        // soft invoice limit of 150 is cut to the hard 100. UserHard 0 and MaxTenants 0 become 1,
        // and UserSoft 3 is cut to that 1. The later "pro" entry is dropped, leaving two plans
        // with the first label kept.
        var provider = Provider(null,
            new BillingPlanOption { Key = " Pro ", Label = "Pro", PriceEur = -5, InvoiceSoft = 150, InvoiceHard = 100, UserSoft = 3, UserHard = 0, MaxTenants = 0 },
            new BillingPlanOption { Key = "pro", Label = "Second", InvoiceHard = 999 },
            new BillingPlanOption { Key = "free", Label = "Free", InvoiceSoft = 5, InvoiceHard = 10, UserHard = 1, MaxTenants = 1 });

        var pro = provider.Get("PRO");
        Assert.Equal(("pro", "Pro", 0m, 100, 100, 1, 1, 1), (pro.Key, pro.Label, pro.PriceEur, pro.InvoiceSoft, pro.InvoiceHard, pro.UserSoft, pro.UserHard, pro.MaxTenants));
        Assert.Equal(2, provider.All.Count);
        // Unknown and blank keys both resolve to the free plan.
        Assert.Equal("free", provider.Get("unknown").Key);
        Assert.Equal("free", provider.Get(" ").Key);
    }

    [Fact]
    public void Published_direct_catalogue_replaces_configuration_and_offers_only_active_public_plans()
    {
        var cache = new PlanCatalogCache();
        var provider = Provider(cache, new BillingPlanOption { Key = "free", Label = "Free", InvoiceHard = 1 });
        var planA = Guid.NewGuid();
        var planB = Guid.NewGuid();
        var planC = Guid.NewGuid();
        IReadOnlyList<PlanWithVersions> direct =
        [
            Plan("basic", PlanAudience.EntrepreneurDirect, PlanStatus.Active, PlanVisibility.Public,
                Version(planA, 1, PlanVersionStatus.Published, 40)),
            Plan("legacy", PlanAudience.EntrepreneurDirect, PlanStatus.Retired, PlanVisibility.Public,
                Version(planB, 1, PlanVersionStatus.Published, 20)),
            Plan("custom", PlanAudience.EntrepreneurDirect, PlanStatus.Active, PlanVisibility.Restricted,
                Version(planC, 1, PlanVersionStatus.Published, 80)),
            Plan("draft-only", PlanAudience.EntrepreneurDirect, PlanStatus.Active, PlanVisibility.Public,
                Version(Guid.NewGuid(), 1, PlanVersionStatus.Draft, 10)),
        ];

        // After the replace, the configured free plan is no longer listed because the direct
        // catalogue takes over.
        cache.Replace(PlanCatalogSnapshot.Empty, new DirectPlanSnapshot(direct), DateTimeOffset.UtcNow);

        // All keeps retired and restricted plans but not a plan whose only version is a draft;
        // Offered keeps only the active public plan.
        Assert.Equal(["basic", "legacy", "custom"], provider.All.Select(p => p.Key));
        Assert.Equal(["basic"], provider.Offered.Select(p => p.Key));
        Assert.Equal(40, provider.Get("basic").InvoiceHard);
        Assert.Equal("price_abcdefgh1", provider.GetStripePriceId("basic", annual: false));
        // No annual price was set on the version, so the annual lookup is null.
        Assert.Null(provider.GetStripePriceId("basic", annual: true));
    }

    [Fact]
    public void Governing_version_is_the_pin_only_when_it_belongs_to_the_plan_and_is_not_archived()
    {
        var firmId = Guid.NewGuid();
        var v1 = Version(firmId, 1, PlanVersionStatus.Archived, 100);
        var v2 = Version(firmId, 2, PlanVersionStatus.Published, 200);
        var v3 = Version(firmId, 3, PlanVersionStatus.Draft, 300);
        var otherId = Guid.NewGuid();
        var other = Version(otherId, 1, PlanVersionStatus.Published, 999);
        // The versions of firm-pro are passed as v2, v1, v3, out of number order.
        var snapshot = new PlanCatalogSnapshot(
        [
            Plan("firm-pro", PlanAudience.AccountingFirm, PlanStatus.Active, PlanVisibility.Public, v2, v1, v3),
            Plan("firm-other", PlanAudience.AccountingFirm, PlanStatus.Active, PlanVisibility.Public, other),
        ]);

        // A pin to a draft version of the same plan governs (300). A pin to an archived version, a
        // pin to another plan's version and no pin all fall back to the published v2 (200), and
        // the plan code matches regardless of case.
        Assert.Equal(300, snapshot.FindGoverning("firm-pro", v3.Id)!.MonthlyIngestionCredits);
        Assert.Equal(200, snapshot.FindGoverning("firm-pro", v1.Id)!.MonthlyIngestionCredits);
        Assert.Equal(200, snapshot.FindGoverning("firm-pro", other.Id)!.MonthlyIngestionCredits);
        Assert.Equal(200, snapshot.FindGoverning("FIRM-PRO", null)!.MonthlyIngestionCredits);
        // FindVersion does not return an archived version.
        Assert.Null(snapshot.FindVersion(v1.Id));
        // Only v2 carries this price id, so it is the one match.
        Assert.Equal([v2.Id], snapshot.FindByPriceId(v2.StripePriceId).Select(o => o.VersionId!.Value));
    }
}
