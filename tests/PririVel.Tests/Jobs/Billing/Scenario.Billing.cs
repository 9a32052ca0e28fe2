using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using PririVel.Application.Billing;
using PririVel.Application.Platform;
using PririVel.Application.Tenancy;
using PririVel.Domain.Billing;
using PririVel.Domain.Tenancy;
using PririVel.Options;

namespace PririVel.Tests.App;

/// <summary>
/// Billing pieces of the scenario: the provider's checkout.session.completed, crafted here and handed
/// to the program's own webhook service (the billing stand-in never takes a payment), and direct plans
/// published through platform administration.
/// </summary>
public sealed partial class Scenario
{
    private static readonly SemaphoreSlim DirectCatalogGate = new(1, 1);

    /// <summary>A company tenant and its owner, on the FREE direct plan.</summary>
    public async Task<(string OwnerId, string TenantId)> NewFreePlanCompanyAsync(string? nif = null)
    {
        var (ownerId, _) = await NewUserAsync();
        return (ownerId, await NewCompanyAsync(ownerId, nif));
    }

    /// <summary>
    /// A company with an owner of its own that a firm then sponsors: the firm asks for access by
    /// the company's NIF, the company's owner approves it, and approves the firm's sponsorship.
    /// </summary>
    public async Task<(string ClientOwnerId, string ClientTenantId, AccountingRelationship Relationship)> NewSponsoredOwnedClientAsync(
        string firmOwnerId, string firmTenantId)
    {
        var nif = NewCompanyNif();
        var (clientOwnerId, clientTenantId) = await NewFreePlanCompanyAsync(nif);
        var pending = await WithAsync(sp => sp.GetRequiredService<ManagedClientService>().CreateAsync(
            firmOwnerId, firmTenantId, "Cliente Com Dono Lda", nif, TenantEntityType.Company, CancellationToken.None));
        var relationship = await WithAsync(sp => sp.GetRequiredService<AccountingRelationshipApprovalService>()
            .ApproveAsync(pending.Id, clientTenantId, clientOwnerId, CancellationToken.None));
        var sponsorship = await WithAsync(sp => sp.GetRequiredService<AccountingSponsorshipService>()
            .RequestAsync(relationship.Id, firmTenantId, firmOwnerId, CancellationToken.None));
        Assert.Equal(AccountingSponsorshipStatus.Active, await WithAsync(sp => sp.GetRequiredService<AccountingSponsorshipService>()
            .ApproveAsync(sponsorship.Id, clientTenantId, clientOwnerId, CancellationToken.None)));
        return (clientOwnerId, clientTenantId, relationship);
    }

    /// <summary>
    /// The provider's checkout.session.completed for a tenant, as its JSON reaches the host: read by
    /// the program's parser and handed to its webhook service, with the subscription state that the
    /// host reads from the provider. Operation null is a plan checkout; the package operations carry a
    /// package id.
    /// </summary>
    public Task<BillingWebhookHandleResult> CompleteCheckoutAsync(string tenantId, string? requestedBy, string? planKey = null,
        string? operation = null, Guid? packageId = null, string? targetType = "tenant", string? targetUserId = null,
        string status = "active", DateTime? periodEndUtc = null, string? sessionId = null, string? subscriptionId = null)
    {
        var json = JsonSerializer.Serialize(new
        {
            id = "evt_" + Guid.NewGuid().ToString("N"),
            type = "checkout.session.completed",
            data = new
            {
                @object = new
                {
                    id = sessionId ?? "cs_" + Guid.NewGuid().ToString("N"),
                    client_reference_id = tenantId,
                    customer = "cus_" + Guid.NewGuid().ToString("N"),
                    subscription = subscriptionId ?? "sub_" + Guid.NewGuid().ToString("N"),
                    metadata = new { planKey, billingOperation = operation, packageId = packageId?.ToString(), targetType, targetUserId, requestedByUserId = requestedBy },
                },
            },
        });
        Assert.True(BillingWebhookPayloadParser.TryParseCheckoutCompleted(json, out var payload));
        return WithAsync(sp => sp.GetRequiredService<BillingWebhookOrchestrationService>().HandleCheckoutCompletedAsync(
            new BillingCheckoutCompletedInput(payload!, "evt_" + Guid.NewGuid().ToString("N"), status, periodEndUtc ?? DateTime.UtcNow.AddMonths(1)),
            CancellationToken.None));
    }

    /// <summary>
    /// An accounting-product event of the provider (its data.object given), as its JSON reaches the
    /// host: read by the program's parser and handed to its webhook service.
    /// </summary>
    public Task<AccountingSubscriptionWebhookResult> AccountingEventAsync(string type, object dataObject, DateTime? createdUtc = null)
    {
        var json = JsonSerializer.Serialize(new
        {
            id = "evt_" + Guid.NewGuid().ToString("N"),
            type,
            created = new DateTimeOffset(createdUtc ?? DateTime.UtcNow).ToUnixTimeSeconds(),
            data = new { @object = dataObject },
        });
        Assert.True(AccountingSubscriptionWebhookParser.TryParse(json, out var parsed));
        return WithAsync(sp => sp.GetRequiredService<AccountingSubscriptionWebhookService>().HandleAsync(parsed!, CancellationToken.None));
    }

    /// <summary>
    /// Publishes, through platform administration, the direct plans that the program holds by
    /// default (BillingPlansOptions.CreateDefault) with the very same terms, once per run: the
    /// catalogue then comes from the database, and every tenant keeps the limits it had.
    /// </summary>
    public async Task EnsureDirectCatalogAsync(string adminId)
    {
        await DirectCatalogGate.WaitAsync();
        try
        {
            var existing = await WithAsync(sp => sp.GetRequiredService<PlatformPlanService>()
                .ListAsync(adminId, PlanAudience.EntrepreneurDirect, CancellationToken.None));
            foreach (var plan in BillingPlansOptions.CreateDefault().Plans)
            {
                if (existing.Any(p => string.Equals(p.Plan.Code, plan.Key, StringComparison.OrdinalIgnoreCase)))
                    continue;
                await PublishDirectPlanAsync(adminId, plan.Key, plan.Label, plan.Notes, plan.PriceEur, null,
                    plan.InvoiceSoft, plan.InvoiceHard, plan.ReprocessSoft, plan.ReprocessHard, plan.UserSoft,
                    plan.UserHard, plan.MaxTenants, plan.BankStatementImportsPerDay, plan.BankStatementLinesPerImport);
            }
        }
        finally
        {
            DirectCatalogGate.Release();
        }
    }

    /// <summary>Creates a direct plan and publishes its first version.</summary>
    public async Task<PlanVersionRecord> PublishDirectPlanAsync(string adminId, string code, string name, string? description,
        int priceEur, string? stripePriceId, int invoiceSoft, int invoiceHard, int reprocessSoft = 0, int reprocessHard = 0,
        int userSoft = 1, int userHard = 1, int maxTenants = 1, int importsPerDay = 1, int linesPerImport = 100)
    {
        var limits = new Dictionary<string, int?>
        {
            ["invoice_soft"] = invoiceSoft, ["invoice_hard"] = invoiceHard,
            ["reprocess_soft"] = reprocessSoft, ["reprocess_hard"] = reprocessHard,
            ["user_soft"] = userSoft, ["user_hard"] = userHard, ["max_tenants"] = maxTenants,
            ["bank_statement_imports_per_day"] = importsPerDay, ["bank_statement_lines_per_import"] = linesPerImport,
        };
        var detail = await WithAsync(sp => sp.GetRequiredService<PlatformPlanService>().CreateAsync(adminId,
            PlanAudience.EntrepreneurDirect, code, name, description, PlanVisibility.Public,
            new PlatformPlanInput(priceEur, "EUR", stripePriceId!, null!, limits, null!), CancellationToken.None));
        var published = await WithAsync(sp => sp.GetRequiredService<PlatformPlanService>()
            .PublishAsync(adminId, detail.Plan.Draft!.Id, CancellationToken.None));
        return published.Version;
    }
}
