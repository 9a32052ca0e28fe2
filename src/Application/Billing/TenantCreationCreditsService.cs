/*
 * Grants and spends tenant-creation credits, which let a user go past the tenant limit of their
 * current tenant's plan. A grant copies an active package's slot count and validity into a new row
 * with its own expiry. The balance is the sum of remaining slots over the grants the repository
 * lists as active now. On tenant creation a credit is taken only when the plan limit is exceeded,
 * and the spend is recorded as a consumption row plus an allocation row.
 */
using PririVel.Abstractions.Persistence;
using PririVel.Application.Tenancy;
using PririVel.Domain.Billing;

namespace PririVel.Application.Billing;

public sealed class TenantCreationCreditsService
{
    private readonly ITenantCreationCreditsRepository _repo;
    private readonly TenantPlanResolver _planResolver;
    private readonly ITenantRepository _tenantRepo;
    private readonly IPlanPolicyProvider _planPolicies;
    /// <summary>
    /// Clock used for grant times, expiries and active-grant lookups; it defaults to
    /// DateTimeOffset.UtcNow when none is injected.
    /// </summary>
    private readonly Func<DateTimeOffset> _utcNowProvider;

    public TenantCreationCreditsService(
        ITenantCreationCreditsRepository repo,
        TenantPlanResolver planResolver,
        ITenantRepository tenantRepo,
        IPlanPolicyProvider planPolicies,
        Func<DateTimeOffset>? utcNowProvider = null)
    {
        _repo = repo;
        _planResolver = planResolver;
        _tenantRepo = tenantRepo;
        _planPolicies = planPolicies;
        _utcNowProvider = utcNowProvider ?? (() => DateTimeOffset.UtcNow);
    }

    public async Task<Guid> GrantFromPackageAsync(
        Guid packageDefinitionId,
        string tenantId,
        TenantCreationCreditSource source,
        string? grantedByUserId,
        string? externalReference,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(tenantId))
            throw new ArgumentException("TenantId is required.", nameof(tenantId));

        var package = await _repo.GetPackageByIdAsync(packageDefinitionId, ct);
        if (package is null || !package.IsActive)
            throw new InvalidOperationException("Package is missing or inactive.");

        // Initial and remaining slots both start at the package's count. Expiry is the grant
        // instant plus ValidityDays, so 30 days yields an expiry exactly 30×24 hours later.
        var grantedUtc = _utcNowProvider();
        var grant = new TenantCreationCreditGrant
        {
            Id = Guid.NewGuid(),
            PackageDefinitionId = package.Id,
            TenantId = tenantId,
            Source = source,
            InitialAdditionalTenantSlots = package.AdditionalTenantSlots,
            RemainingAdditionalTenantSlots = package.AdditionalTenantSlots,
            GrantedByUserId = grantedByUserId,
            ExternalReference = externalReference,
            GrantedUtc = grantedUtc,
            ExpiresUtc = grantedUtc.AddDays(package.ValidityDays)
        };

        return await _repo.InsertGrantAsync(grant, ct);
    }

    public async Task<TenantCreationCreditBalance> GetAvailableBalanceAsync(
        string tenantId,
        CancellationToken ct)
    {
        var nowUtc = _utcNowProvider();
        var grants = await _repo.ListActiveGrantsAsync(tenantId, nowUtc, ct);
        // Negative remainders are clamped to zero before summing, so grants with 2, -1 and 3
        // remaining give a balance of 5.
        return new TenantCreationCreditBalance(grants.Sum(g => Math.Max(g.RemainingAdditionalTenantSlots, 0)));
    }

    public Task<TenantCreationPackageDefinition?> GetPackageByIdAsync(
        Guid packageDefinitionId,
        CancellationToken ct)
        => _repo.GetPackageByIdAsync(packageDefinitionId, ct);

    public async Task<TenantCreationCreditConsumeResult> TryConsumeForCreatedTenantAsync(
        string currentTenantId,
        string userId,
        string createdTenantId,
        CancellationToken ct)
    {
        // With no current tenant, creation is allowed outright without resolving a plan, reporting
        // 0 needed and 0 taken.
        if (string.IsNullOrWhiteSpace(currentTenantId))
            return new TenantCreationCreditConsumeResult(true, 0, 0);

        var plan = await _planResolver.GetPlanAsync(currentTenantId, ct);
        var policy = _planPolicies.Get(plan);

        var existingUserTenantIds = await _tenantRepo.CountForUserAsync(userId, ct);
        // The projected count equals the user's tenant count but is never less than 1: a count of
        // 3 gives otherTenants 2 and projected 3.
        var otherTenants = Math.Max(0, existingUserTenantIds - 1);
        var projected = otherTenants + 1;

        // Within the plan's MaxTenants no credit is spent. For example, projected 3 against
        // MaxTenants 3 succeeds, while projected 4 falls through to the grants.
        if (projected <= policy.MaxTenants)
            return new TenantCreationCreditConsumeResult(true, 1, 0);

        var nowUtc = _utcNowProvider();
        var grants = await _repo.ListActiveGrantsAsync(currentTenantId, nowUtc, ct);
        var available = grants.Sum(g => Math.Max(g.RemainingAdditionalTenantSlots, 0));
        if (available < 1)
            return new TenantCreationCreditConsumeResult(false, 1, 0);

        // Grants expiring soonest are used first, with ties going to the oldest grant. Since only
        // one slot is needed, the first grant with a positive balance is the only one touched.
        var ordered = grants.OrderBy(g => g.ExpiresUtc).ThenBy(g => g.GrantedUtc).ToArray();
        foreach (var grant in ordered)
        {
            if (grant.RemainingAdditionalTenantSlots <= 0)
                continue;

            // A false result from the repository's decrement is treated as a concurrent change and
            // aborts with an exception rather than trying the next grant.
            var consumed = await _repo.TryConsumeAsync(grant.Id, 1, nowUtc, ct);
            if (!consumed)
                throw new InvalidOperationException("Unable to consume tenant-creation credits due to concurrent changes.");

            // After the decrement succeeds, a consumption row and then an allocation row record
            // which created tenant used the slot. The allocation row also carries the grant's
            // expiry.
            await _repo.InsertConsumptionAsync(new TenantCreationCreditConsumption
            {
                Id = Guid.NewGuid(),
                GrantId = grant.Id,
                TenantId = currentTenantId,
                CreatedTenantId = createdTenantId,
                Quantity = 1,
                Reason = "tenant_creation",
                ReferenceId = createdTenantId,
                ConsumedUtc = nowUtc
            }, ct);

            await _repo.InsertAllocationAsync(new TenantCreationCreditAllocation
            {
                Id = Guid.NewGuid(),
                GrantId = grant.Id,
                TenantId = currentTenantId,
                CreatedTenantId = createdTenantId,
                GrantedUtc = nowUtc,
                ExpiresUtc = grant.ExpiresUtc
            }, ct);

            return new TenantCreationCreditConsumeResult(true, 1, 1);
        }

        // Reached only if no grant in the list had a positive balance even though their clamped
        // sum was at least 1.
        throw new InvalidOperationException("Tenant-creation credit consumption did not complete after availability check.");
    }
}
