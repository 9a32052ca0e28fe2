/*
 * Grants, reports and spends processing credits for a tenant or user through a repository. A grant
 * copies a package's credit counts and validity into a new record. Balance queries and consumption
 * both read the grants that the repository lists as active at the injected current time.
 * Consumption checks the total first, then draws from grants in a fixed order. For each grant it
 * touches, it makes a conditional repository decrement and records a consumption row.
 */
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Billing;

namespace PririVel.Application.Billing;

public sealed class ProcessingCreditsService
{
    private readonly IProcessingCreditsRepository _repo;
    /// <summary>
    /// Supplies the current time for grant timestamps, expiry and active-grant queries; it defaults
    /// to DateTimeOffset.UtcNow.
    /// </summary>
    private readonly Func<DateTimeOffset> _utcNowProvider;

    public ProcessingCreditsService(IProcessingCreditsRepository repo, Func<DateTimeOffset>? utcNowProvider = null)
    {
        _repo = repo;
        _utcNowProvider = utcNowProvider ?? (() => DateTimeOffset.UtcNow);
    }

    public async Task<Guid> GrantFromPackageAsync(
        Guid packageDefinitionId,
        string tenantId,
        string? userId,
        ProcessingCreditTargetType targetType,
        ProcessingCreditSource source,
        string? grantedByUserId,
        string? externalReference,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(tenantId))
            throw new ArgumentException("TenantId is required.", nameof(tenantId));

        // User-target grants need a user id; for tenant-target grants any passed userId is
        // discarded when the grant is built.
        if (targetType == ProcessingCreditTargetType.user && string.IsNullOrWhiteSpace(userId))
            throw new ArgumentException("UserId is required for user-target grants.", nameof(userId));

        var package = await _repo.GetPackageByIdAsync(packageDefinitionId, ct);
        if (package is null || !package.IsActive)
            throw new InvalidOperationException("Package is missing or inactive.");

        // One timestamp serves both GrantedUtc and ExpiresUtc; with ValidityDays 30, a grant made
        // at noon expires at noon thirty days later.
        var now = _utcNowProvider();
        var grant = new ProcessingCreditGrant
        {
            Id = Guid.NewGuid(),
            PackageDefinitionId = package.Id,
            TenantId = tenantId,
            UserId = targetType == ProcessingCreditTargetType.user ? userId : null,
            TargetType = targetType,
            Source = source,
            InitialIngestionCredits = package.IngestionCredits,
            InitialReprocessCredits = package.ReprocessCredits,
            RemainingIngestionCredits = package.IngestionCredits,
            RemainingReprocessCredits = package.ReprocessCredits,
            GrantedByUserId = grantedByUserId,
            ExternalReference = externalReference,
            GrantedUtc = now,
            ExpiresUtc = now.AddDays(package.ValidityDays)
        };

        // Returns the id reported by the repository's insert.
        return await _repo.InsertGrantAsync(grant, ct);
    }

    public async Task<ProcessingCreditBalance> GetAvailableBalanceAsync(string tenantId, string? userId, CancellationToken ct)
    {
        var now = _utcNowProvider();
        var grants = await _repo.ListActiveGrantsAsync(tenantId, userId, now, ct);
        return ToBalance(grants);
    }

    public Task<ProcessingPackageDefinition?> GetPackageByIdAsync(Guid packageDefinitionId, CancellationToken ct)
        => _repo.GetPackageByIdAsync(packageDefinitionId, ct);

    public async Task<ProcessingCreditConsumeResult> TryConsumeAsync(
        string tenantId,
        string? userId,
        ProcessingCreditKind kind,
        int quantity,
        string reason,
        string referenceId,
        CancellationToken ct)
    {
        // A zero or negative quantity succeeds without touching the repository and reports 0
        // consumed.
        if (quantity <= 0)
            return new ProcessingCreditConsumeResult(true, quantity, 0);

        var now = _utcNowProvider();
        // Spending order is user grants before tenant grants, then soonest expiry, then oldest
        // grant.
        var grants = (await _repo.ListActiveGrantsAsync(tenantId, userId, now, ct))
            .OrderBy(g => g.TargetType == ProcessingCreditTargetType.user ? 0 : 1)
            .ThenBy(g => g.ExpiresUtc)
            .ThenBy(g => g.GrantedUtc)
            .ToArray();

        var available = grants.Sum(g => RemainingForKind(g, kind));
        // If the total is short, failure is returned before any credit is decremented.
        if (available < quantity)
            return new ProcessingCreditConsumeResult(false, quantity, 0);

        var remaining = quantity;
        var consumed = 0;

        foreach (var grant in grants)
        {
            var bucket = RemainingForKind(grant, kind);
            if (bucket <= 0)
                continue;

            // Takes from each grant only what is still needed; for example, quantity 7 over grants
            // holding 5 and 10 takes 5, then 2, and writes two consumption rows.
            var take = Math.Min(remaining, bucket);
            // The repository may refuse when the grant changed after it was listed; that refusal
            // ends the call with an exception.
            var ok = await _repo.TryConsumeAsync(grant.Id, kind, take, now, ct);
            if (!ok)
                throw new InvalidOperationException("Unable to consume processing credits due to concurrent changes.");

            await _repo.InsertConsumptionAsync(new ProcessingCreditConsumption
            {
                Id = Guid.NewGuid(),
                GrantId = grant.Id,
                TenantId = tenantId,
                UserId = userId,
                Kind = kind,
                Quantity = take,
                Reason = reason,
                ReferenceId = referenceId,
                ConsumedUtc = now
            }, ct);

            remaining -= take;
            consumed += take;
            if (remaining == 0)
                break;
        }

        // The loop should reach zero first, because the availability sum used the same grants and
        // buckets.
        if (remaining > 0)
            throw new InvalidOperationException("Credit consumption did not complete after availability check.");

        // The result carries the success flag, the requested quantity and the quantity actually
        // consumed.
        return new ProcessingCreditConsumeResult(true, quantity, consumed);
    }

    /// <summary>
    /// Negative remainders count as zero; totals add the user and tenant parts, and grants with any
    /// other target type are left out.
    /// </summary>
    private static ProcessingCreditBalance ToBalance(IReadOnlyList<ProcessingCreditGrant> grants)
    {
        var userIngestion    = grants.Where(g => g.TargetType == ProcessingCreditTargetType.user).Sum(g => Math.Max(g.RemainingIngestionCredits, 0));
        var tenantIngestion  = grants.Where(g => g.TargetType == ProcessingCreditTargetType.tenant).Sum(g => Math.Max(g.RemainingIngestionCredits, 0));
        var userReprocess    = grants.Where(g => g.TargetType == ProcessingCreditTargetType.user).Sum(g => Math.Max(g.RemainingReprocessCredits, 0));
        var tenantReprocess  = grants.Where(g => g.TargetType == ProcessingCreditTargetType.tenant).Sum(g => Math.Max(g.RemainingReprocessCredits, 0));

        return new ProcessingCreditBalance(
            userIngestion + tenantIngestion,
            userReprocess + tenantReprocess,
            userIngestion,
            tenantIngestion,
            userReprocess,
            tenantReprocess);
    }

    /// <summary>
    /// Unrecognized kinds count as zero credits, so consuming them fails the availability check for
    /// any positive quantity.
    /// </summary>
    private static int RemainingForKind(ProcessingCreditGrant grant, ProcessingCreditKind kind)
        => kind switch
        {
            ProcessingCreditKind.ingestion => Math.Max(grant.RemainingIngestionCredits, 0),
            ProcessingCreditKind.reprocess => Math.Max(grant.RemainingReprocessCredits, 0),
            _ => 0
        };
}
