using PririVel.Abstractions.Persistence;
using PririVel.Application.Tenancy;
using PririVel.Domain.Tenancy;

namespace PririVel.Application.Billing;

/// <summary>
/// Client-tenant read-only view of its own monthly sponsored-processing allowance.
/// Authorisation is the client tenant's Owner / Administrator role, so no
/// accounting-firm data is ever exposed here.
/// </summary>
public sealed class AccountingProcessingClientReadService(
    ITenantRepository tenants,
    CompanyExperienceContextResolver experienceContext,
    IAccountingProcessingReadRepository readRepository,
    IAccountingClientPlanRepository? clientPlans = null)
{
    private readonly ITenantRepository _tenants = tenants;
    private readonly CompanyExperienceContextResolver _experienceContext = experienceContext;
    private readonly IAccountingProcessingReadRepository _readRepository = readRepository;
    private readonly IAccountingClientPlanRepository? _clientPlans = clientPlans;

    /// <summary>
    /// The client tenant's own monthly allowance for its sponsored scope, or
    /// <c>null</c> when the client is not in that scope.
    /// </summary>
    public async Task<AccountingClientAllowanceReadModel?> GetOwnAllowanceAsync(
        string actorUserId, string clientTenantId, DateOnly month, CancellationToken ct)
    {
        // The role is checked on the client tenant, not the firm, so a client can only ever read
        // its own allowance.
        var role = await _tenants.GetUserRoleAsync(clientTenantId, actorUserId, ct);
        if (role is not (TenantUserRole.owner or TenantUserRole.admin))
            throw new UnauthorizedAccessException();
        var context = await _experienceContext.ResolveAsync(clientTenantId, ct);
        // Clients not in sponsored mode, or without a linked relationship, get null rather than an
        // error.
        if (context.Mode != CompanyCommercialMode.AccountingSponsored
            || context.AccountingRelationshipId is null)
        {
            return null;
        }
        // Same year-month key as the firm-side configuration, so both sides read the same
        // allowance row.
        var yearMonth = $"{month:yyyy-MM}";
        // Null here means no allowance is recorded for that month.
        return await _readRepository.GetAllowanceAsync(
            context.AccountingRelationshipId, yearMonth, ct);
    }

    /// <summary>
    /// The name of the accounting firm's plan sponsoring the client tenant's open
    /// assignment, or <c>null</c> when the client has no open plan assignment.
    /// Only ever the plan name.
    /// </summary>
    public async Task<string?> GetOwnPlanNameAsync(
        string actorUserId, string clientTenantId, CancellationToken ct)
    {
        var role = await _tenants.GetUserRoleAsync(clientTenantId, actorUserId, ct);
        if (role is not (TenantUserRole.owner or TenantUserRole.admin))
            throw new UnauthorizedAccessException();
        var context = await _experienceContext.ResolveAsync(clientTenantId, ct);
        // Without a plan repository the name is always null, even for sponsored clients.
        if (_clientPlans is null
            || context.Mode != CompanyCommercialMode.AccountingSponsored
            || context.ProviderTenantId is null
            || context.AccountingRelationshipId is null)
        {
            return null;
        }
        var assignment = await _clientPlans.GetOpenAssignmentAsync(
            context.ProviderTenantId, context.AccountingRelationshipId, ct);
        // Only the plan name leaves this method; the rest of the assignment stays hidden from the
        // client.
        return assignment?.PlanName;
    }
}
