/*
 * Grants and spends user-capacity credits held per tenant. A grant copies an active package's slot
 * count and validity into a new row. Spending sums the remaining slots of the grants the
 * repository lists as active now. Only if they cover the request does it drain them
 * soonest-expiring first, writing one consumption row per grant touched.
 */
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Billing;

namespace PririVel.Application.Billing;

public sealed class UserCapacityCreditsService
{
    private readonly IUserCapacityCreditsRepository _repo;
    private readonly Func<DateTimeOffset> _utcNowProvider;

    public UserCapacityCreditsService(
        IUserCapacityCreditsRepository repo,
        Func<DateTimeOffset>? utcNowProvider = null)
    {
        _repo = repo;
        _utcNowProvider = utcNowProvider ?? (() => DateTimeOffset.UtcNow);
    }

    public async Task<Guid> GrantFromPackageAsync(
        Guid packageDefinitionId,
        string tenantId,
        UserCapacityCreditSource source,
        string? grantedByUserId,
        string? externalReference,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(tenantId))
            throw new ArgumentException("TenantId is required.", nameof(tenantId));

        var package = await _repo.GetPackageByIdAsync(packageDefinitionId, ct);
        if (package is null || !package.IsActive)
            throw new InvalidOperationException("Package is missing or inactive.");

        // Initial and remaining slots both start at the package's count, and expiry is the grant
        // instant plus ValidityDays.
        var grantedUtc = _utcNowProvider();
        var grant = new UserCapacityCreditGrant
        {
            Id = Guid.NewGuid(),
            PackageDefinitionId = package.Id,
            TenantId = tenantId,
            Source = source,
            InitialAdditionalUserSlots = package.AdditionalUserSlots,
            RemainingAdditionalUserSlots = package.AdditionalUserSlots,
            GrantedByUserId = grantedByUserId,
            ExternalReference = externalReference,
            GrantedUtc = grantedUtc,
            ExpiresUtc = grantedUtc.AddDays(package.ValidityDays)
        };

        return await _repo.InsertGrantAsync(grant, ct);
    }

    /// <summary>
    /// The userId argument does not affect the result: the balance is per tenant, summed with
    /// negative remainders clamped to zero.
    /// </summary>
    public async Task<UserCapacityCreditBalance> GetAvailableBalanceAsync(
        string tenantId,
        string userId,
        CancellationToken ct)
    {
        var nowUtc = _utcNowProvider();
        var grants = await _repo.ListActiveGrantsAsync(tenantId, nowUtc, ct);
        return new UserCapacityCreditBalance(grants.Sum(g => Math.Max(g.RemainingAdditionalUserSlots, 0)));
    }

    public Task<UserCapacityPackageDefinition?> GetPackageByIdAsync(
        Guid packageDefinitionId,
        CancellationToken ct)
        => _repo.GetPackageByIdAsync(packageDefinitionId, ct);

    public async Task<UserCapacityCreditConsumeResult> TryConsumeAsync(
        string tenantId,
        string userId,
        int quantity,
        string reason,
        string? referenceId,
        CancellationToken ct)
    {
        // Zero or negative quantities succeed at once without any repository call, reporting 0
        // consumed.
        if (quantity <= 0)
            return new UserCapacityCreditConsumeResult(true, quantity, 0);

        var nowUtc = _utcNowProvider();
        var grants = await _repo.ListActiveGrantsAsync(tenantId, nowUtc, ct);
        var available = grants.Sum(g => Math.Max(g.RemainingAdditionalUserSlots, 0));
        // Availability is checked up front, so a shortfall consumes nothing: needing 5 with 4
        // available returns failure.
        if (available < quantity)
            return new UserCapacityCreditConsumeResult(false, quantity, 0);

        var remaining = quantity;
        var consumed = 0;
        var ordered = grants.OrderBy(g => g.ExpiresUtc).ThenBy(g => g.GrantedUtc).ToArray();

        foreach (var grant in ordered)
        {
            if (grant.RemainingAdditionalUserSlots <= 0)
                continue;

            // Each grant gives up as much as is still needed. For 5 slots over grants holding 2
            // and 4 in expiry order, the first gives 2 and the second gives 3, leaving the second
            // with 1.
            var take = Math.Min(remaining, grant.RemainingAdditionalUserSlots);
            var consumedRow = await _repo.TryConsumeAsync(grant.Id, take, nowUtc, ct);
            // A false result from the repository's decrement is treated as a concurrent change and
            // aborts the loop with an exception.
            if (!consumedRow)
                throw new InvalidOperationException("Unable to consume user-capacity credits due to concurrent changes.");

            await _repo.InsertConsumptionAsync(new UserCapacityCreditConsumption
            {
                Id = Guid.NewGuid(),
                GrantId = grant.Id,
                TenantId = tenantId,
                UserId = userId,
                Quantity = take,
                Reason = reason,
                ReferenceId = referenceId,
                ConsumedUtc = nowUtc
            }, ct);

            remaining -= take;
            consumed += take;
            if (remaining == 0)
                return new UserCapacityCreditConsumeResult(true, quantity, consumed);
        }

        // Reached only if the ordered grants run out before the requested quantity is covered,
        // despite the earlier availability check.
        throw new InvalidOperationException("User-capacity credit consumption did not complete after availability check.");
    }
}
