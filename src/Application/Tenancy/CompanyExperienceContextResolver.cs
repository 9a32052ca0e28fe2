/*
 * Decides whether a client tenant runs in direct mode or is sponsored by an accounting tenant.
 * Sponsored mode requires all of the following: exactly one sponsorship potentially effective at
 * the current UTC time, its relationship found for this client, that relationship Active and
 * pointing at the same accounting tenant, and that tenant existing. Every other outcome returns
 * Direct with null tenant id, name and relationship id.
 */
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Tenancy;

namespace PririVel.Application.Tenancy;

public sealed class CompanyExperienceContextResolver
{
    private readonly IAccountingSponsorshipRepository _sponsorships;
    private readonly IAccountingRelationshipRepository _relationships;
    private readonly ITenantRepository _tenants;

    public CompanyExperienceContextResolver(
        IAccountingSponsorshipRepository sponsorships,
        IAccountingRelationshipRepository relationships,
        ITenantRepository tenants)
    {
        _sponsorships = sponsorships;
        _relationships = relationships;
        _tenants = tenants;
    }

    public async Task<CompanyExperienceContext> ResolveAsync(string clientTenantId, CancellationToken ct)
    {
        var potentiallyEffective = await _sponsorships.ListPotentiallyEffectiveForClientAsync(clientTenantId, DateTimeOffset.UtcNow, ct);
        // Zero sponsorships, or two or more overlapping ones, both give Direct rather than picking
        // one.
        if (potentiallyEffective.Count != 1)
        {
            return new CompanyExperienceContext(CompanyCommercialMode.Direct, null, null, null);
        }

        var sponsorship = potentiallyEffective[0];
        var relationship = await _relationships.GetByIdForClientAsync(sponsorship.AccountingRelationshipId, clientTenantId, ct);
        // A relationship whose AccountingTenantId differs from the sponsorship's would tie the
        // client to the wrong sponsor, so it is treated like a missing one.
        if (relationship == null
            || relationship.Status != AccountingRelationshipStatus.Active
            || relationship.AccountingTenantId != sponsorship.AccountingTenantId)
        {
            return new CompanyExperienceContext(CompanyCommercialMode.Direct, null, null, null);
        }

        var accountingTenant = await _tenants.GetByIdAsync(sponsorship.AccountingTenantId, ct);
        if (accountingTenant == null)
        {
            return new CompanyExperienceContext(CompanyCommercialMode.Direct, null, null, null);
        }

        // Arguments are the accounting tenant id, its name, then the relationship id.
        return new CompanyExperienceContext(
            CompanyCommercialMode.AccountingSponsored,
            accountingTenant.Id,
            accountingTenant.Name,
            relationship.Id);
    }
}
