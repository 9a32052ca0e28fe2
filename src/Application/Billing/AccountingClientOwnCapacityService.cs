/*
 * Gives a client company a view of its own sponsored capacity. After the role check, it resolves
 * the company's commercial context. Only when the company is accounting-sponsored, with both a
 * relationship and a provider firm, does it compute capacity through the firm-scoped service under
 * the firm's tenant id. Firm-side figures are dropped from the result, and blockers are renamed so
 * that a firm shortfall only shows as unavailable.
 */
using PririVel.Abstractions.Persistence;
using PririVel.Application.Tenancy;
using PririVel.Domain.Tenancy;

namespace PririVel.Application.Billing;

/// <summary>Account-scoped limits for a company's own sponsorship context.</summary>
public sealed record AccountingClientOwnCapacityView(
    string? PlanName, IReadOnlyList<AccountingClientOwnResourceView> Resources);

/// <summary>One safe firm-client limit without another client or firm identifier.</summary>
public sealed record AccountingClientOwnResourceView(
    string Key, int? Limit, int Used, int? Remaining, bool Available,
    string? Blocker);

/// <summary>Combines the client's own limit with its firm's sponsorship limits.</summary>
public sealed class AccountingClientOwnCapacityService
{
    private readonly ITenantRepository _tenants;
    private readonly CompanyExperienceContextResolver _context;
    private readonly AccountingClientCapacityService _capacity;

    public AccountingClientOwnCapacityService(
        ITenantRepository tenants, CompanyExperienceContextResolver context,
        AccountingClientCapacityService capacity)
    {
        _tenants = tenants; _context = context; _capacity = capacity;
    }

    public async Task<AccountingClientOwnCapacityView?> GetAsync(
        string actorUserId, string clientTenantId, DateTime utcNow, CancellationToken ct)
    {
        var role = await _tenants.GetUserRoleAsync(clientTenantId, actorUserId, ct);
        if (role is not (TenantUserRole.owner or TenantUserRole.admin or TenantUserRole.user))
            throw new UnauthorizedAccessException();
        var context = await _context.ResolveAsync(clientTenantId, ct);
        // Any other context returns null instead of throwing, so a company outside a sponsorship
        // gets no capacity view.
        if (context.Mode != CompanyCommercialMode.AccountingSponsored ||
            context.AccountingRelationshipId is null || context.ProviderTenantId is null)
            return null;
        var capacity = await _capacity.ComputeAsync(
            context.ProviderTenantId, context.AccountingRelationshipId, clientTenantId, utcNow, ct);
        // A mode other than the literal "sponsored" yields null.
        if (capacity.Mode != "sponsored") return null;
        // Remaining is taken from the client-side figure, not the combined one, so a firm shortage
        // does not lower the shown number. The client_quota blocker becomes own_quota, and any
        // other blocker or unavailable resource becomes unavailable.
        var resources = capacity.Resources.Select(resource => new AccountingClientOwnResourceView(
            resource.Key, resource.ClientLimit, resource.ClientUsed, resource.ClientRemaining,
            resource.Available,
            resource.Blocker == "client_quota" ? "own_quota"
                : resource.Blocker is not null || !resource.Available ? "unavailable" : null))
            .ToList();
        // The plan name is null when the relationship has no open plan assignment.
        return new AccountingClientOwnCapacityView(capacity.Plan?.Name, resources);
    }
}
