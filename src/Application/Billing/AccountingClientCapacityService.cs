/*
 * Builds the effective capacity of one firm client relationship. GetAsync checks the actor's role
 * and finds the active relationship in the actor's portfolio, then passes it to ComputeAsync.
 * ComputeAsync is internal and does no authorization of its own, so callers must check access
 * first. It gathers the open client plan assignment, the firm's effective limits and metering
 * period, and bank usage for the whole firm and for this client. Each resource is reduced to a
 * client-side remaining, a firm-side remaining and their minimum, with a blocker naming the side
 * that ran out. Documents use a monthly allowance and the firm's credit pool, while the other
 * three resources go through Combine.
 */
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Billing;
using PririVel.Domain.Tenancy;

namespace PririVel.Application.Billing;

/// <summary>
/// Effective capacity of one firm client: how it is financed, its client plan and each resource.
/// </summary>
public sealed record AccountingClientCapacityView(
    string Mode, AccountingClientPlan? Plan, IReadOnlyList<AccountingClientResourceView> Resources);

/// <summary>
/// One resource of a firm client. A null limit or remaining means unbounded on that side; Remaining
/// is what can still be used once the firm side is taken into account.
/// </summary>
public sealed record AccountingClientResourceView(
    string Key, int? ClientLimit, int ClientUsed, int? ClientRemaining, int? Remaining,
    string? Blocker, bool Available);

/// <summary>Firm-scoped effective capacity for one attached client relationship.</summary>
public sealed partial class AccountingClientCapacityService
{
    private readonly ITenantRepository _tenants;
    private readonly IAccountingRelationshipRepository _relationships;
    private readonly IAccountingProcessingReadRepository _processing;
    private readonly IAccountingClientPlanRepository _plans;
    private readonly IAccountingFirmRepository _firms;
    private readonly ITenantUserRepository _tenantUsers;
    private readonly IBankStatementMeterRepository _bankMeter;
    private readonly AccountingFirmEntitlementService _entitlement;
    private readonly IAccountingSubscriptionRepository _subscriptions;

    public AccountingClientCapacityService(
        ITenantRepository tenants, IAccountingRelationshipRepository relationships,
        IAccountingProcessingReadRepository processing, IAccountingClientPlanRepository plans,
        IAccountingFirmRepository firms, ITenantUserRepository tenantUsers,
        IBankStatementMeterRepository bankMeter, AccountingFirmEntitlementService entitlement,
        IAccountingSubscriptionRepository subscriptions)
    {
        _tenants = tenants; _relationships = relationships; _processing = processing;
        _plans = plans; _firms = firms; _tenantUsers = tenantUsers;
        _bankMeter = bankMeter; _entitlement = entitlement; _subscriptions = subscriptions;
    }

    public async Task<AccountingClientCapacityView> GetAsync(
        string actorUserId, string accountingTenantId, string relationshipId,
        DateTime utcNow, CancellationToken ct)
    {
        // Only the owner, admin and user roles pass; any other value throws before any
        // relationship data is read.
        var role = await _tenants.GetUserRoleAsync(accountingTenantId, actorUserId, ct);
        if (role is not (TenantUserRole.owner or TenantUserRole.admin or TenantUserRole.user))
            throw new UnauthorizedAccessException();

        // The relationship must be in the actor's own portfolio and active. SingleOrDefault also
        // throws if more than one active entry shares the id.
        var relationship = (await _relationships.ListPortfolioForActorAsync(accountingTenantId, actorUserId, ct))
            .SingleOrDefault(item => item.Id == relationshipId
                && item.Status == AccountingRelationshipStatus.Active)
            ?? throw new InvalidOperationException("Active accounting relationship not found.");

        return await ComputeAsync(accountingTenantId, relationshipId, relationship.ClientTenantId, utcNow, ct);
    }

    /// <summary>
    /// Documents, client users and the two bank-statement resources of one client, its caps taken
    /// from the relationship's open client plan assignment and the firm's caps from its effective
    /// limits, bank usage counted in the firm's metering period.
    /// </summary>
    internal async Task<AccountingClientCapacityView> ComputeAsync(
        string accountingTenantId, string relationshipId, string clientTenantId,
        DateTime utcNow, CancellationToken ct)
    {
        // Without an open assignment, every client-side cap below is null and that side counts as
        // unbounded; the plan is only loaded when an assignment exists.
        var assignment = await _plans.GetOpenAssignmentAsync(accountingTenantId, relationshipId, ct);
        var plan = assignment is null ? null : await _plans.GetAsync(accountingTenantId, assignment.ClientPlanId, ct);
        var limits = await _entitlement.EffectiveLimitsAsync(accountingTenantId, ct);
        var period = await _entitlement.UsagePeriodAsync(accountingTenantId, utcNow, ct);
        // The firm total has no client filter, while the client total adds clientTenantId. Without
        // a period both stay null, and each bank resource is unavailable unless nothing limits it.
        var firmUsage = period is null ? null
            : await _bankMeter.GetUsageAsync(accountingTenantId, period.StartUtc, null, ct);
        var clientUsage = period is null ? null
            : await _bankMeter.GetUsageAsync(accountingTenantId, period.StartUtc, null, ct, clientTenantId);
        // This is true if the firm caps either bank resource, which keeps both bank entries on the
        // period path even when only one has a firm cap.
        var firmHasBankLimits = limits.MonthlyBankImports is not null || limits.MonthlyBankLines is not null;

        var resources = new List<AccountingClientResourceView>
        {
            await DocumentsAsync(accountingTenantId, relationshipId, utcNow, ct),
            await UsersAsync(accountingTenantId, clientTenantId, assignment?.MaxClientUsers, limits.MaxClientUsers, ct),
            PeriodResource("bank_imports", assignment?.MonthlyBankImports, limits.MonthlyBankImports,
                clientUsage?.Imports, firmUsage?.Imports, firmHasBankLimits, period is not null),
            PeriodResource("bank_lines", assignment?.MonthlyBankLines, limits.MonthlyBankLines,
                clientUsage?.Lines, firmUsage?.Lines, firmHasBankLimits, period is not null)
        };
        // The mode is always Sponsored here, whatever the plan or limits.
        return new AccountingClientCapacityView(AccountingClientCapacityModes.Sponsored, plan, resources);
    }

    private async Task<AccountingClientResourceView> DocumentsAsync(
        string accountingTenantId, string relationshipId, DateTime utcNow, CancellationToken ct)
    {
        var allowance = await _processing.GetAllowanceAsync(
            relationshipId, AccountingFirmEntitlementService.YearMonthOf(utcNow), ct);
        var pool = await _processing.GetPoolAsync(accountingTenantId, ct);
        // With no allowance for the current month, a live subscription that has a Stripe id
        // reports documents as available with 0 remaining and blocker no_allowance. Otherwise
        // documents are unavailable with no remaining figure.
        if (allowance is null)
        {
            var subscription = await _subscriptions.GetAsync(accountingTenantId, ct);
            return subscription?.StripeSubscriptionId is not null
                && AccountingSubscriptionStatuses.IsLive(subscription.Status)
                ? new AccountingClientResourceView("documents", null, 0, null, 0, "no_allowance", true)
                : new AccountingClientResourceView("documents", null, 0, null, null, null, false);
        }
        // If consumption passes the limit, the client side is clamped at 0, e.g. limit 100 and
        // consumed 120 gives 0 and client_quota. With limit 100, consumed 40 and pool 25, the
        // result is remaining 25 and no blocker. A pool of 0 gives firm_pool. When both sides are
        // 0, client_quota wins.
        var clientRemaining = Math.Max(0,
            allowance.IngestionCreditLimit - allowance.ConsumedIngestionCredits);
        var remaining = Math.Min(clientRemaining, pool.RemainingIngestionCredits);
        var blocker = clientRemaining == 0 ? "client_quota"
            : pool.RemainingIngestionCredits == 0 ? "firm_pool" : null;
        return new AccountingClientResourceView(
            "documents", allowance.IngestionCreditLimit, allowance.ConsumedIngestionCredits,
            clientRemaining, remaining, blocker, true);
    }

    private async Task<AccountingClientResourceView> UsersAsync(
        string accountingTenantId, string clientTenantId, int? clientCap, int? firmLimit,
        CancellationToken ct)
    {
        var members = await _tenantUsers.CountByTenantAsync(clientTenantId, ct);
        // The firm limit is reduced by sponsored client users counted for the whole firm, e.g.
        // limit 10 with 12 counted gives 0 and blocker firm_limit. A null firm limit leaves the
        // firm side unbounded.
        int? firmRemaining = firmLimit is { } limit
            ? Math.Max(0, limit - await _firms.CountSponsoredClientUsersAsync(accountingTenantId, ct))
            : null;
        return Combine("client_users", clientCap, members, firmRemaining, true);
    }

    private static AccountingClientResourceView PeriodResource(
        string key, int? clientLimit, int? firmLimit, int? clientUsed, int? firmUsed,
        bool firmHasBankLimits, bool hasPeriod)
    {
        // With no cap on either side and no firm bank cap at all, the resource is unbounded and
        // available even without a period.
        if (clientLimit is null && firmLimit is null && !firmHasBankLimits)
            return new AccountingClientResourceView(key, null, 0, null, null, null, true);
        // Any relevant cap without a metering period makes the resource unavailable with 0
        // remaining.
        if (!hasPeriod)
            return new AccountingClientResourceView(key, clientLimit, 0, null, 0, "no_paid_period", false);
        // Missing firm usage counts as 0, e.g. firm limit 500 and no usage gives 500.
        int? firmRemaining = firmLimit is null ? null
            : Math.Max(0, (int)firmLimit - (firmUsed ?? 0));
        return Combine(key, clientLimit, clientUsed ?? 0, firmRemaining, true);
    }

    private static AccountingClientResourceView Combine(
        string key, int? clientLimit, int clientUsed, int? firmRemaining, bool available)
    {
        // In Combine, a null limit on one side leaves the other side's remaining as the result.
        // For example, client limit 5 with 3 used and firm remaining 0 gives remaining 0 and
        // blocker firm_limit. The client_quota blocker is checked first.
        int? clientRemaining = clientLimit is null ? null
            : Math.Max(0, (int)clientLimit - clientUsed);
        int? remaining = clientRemaining is null ? firmRemaining
            : firmRemaining is null ? clientRemaining : Math.Min((int)clientRemaining, (int)firmRemaining);
        string? blocker = clientRemaining == 0 ? "client_quota"
            : firmRemaining == 0 ? "firm_limit" : null;
        return new AccountingClientResourceView(key, clientLimit, clientUsed, clientRemaining, remaining, blocker, available);
    }
}
