using PririVel.Abstractions.Persistence;
using PririVel.Domain.Billing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace PririVel.Application.Billing;

/// <summary>
/// Replaces the cached snapshots in one step, keeping the last ones if the
/// read fails.
/// </summary>
public static class PlanCatalogRefresher
{
    public static async Task<bool> RefreshAsync(
        IPlanCatalogRepository repository,
        PlanCatalogCache cache,
        DateTimeOffset now,
        ILogger? logger,
        CancellationToken ct)
    {
        try
        {
            // Both audiences are read before the cache changes, so a failure on the second read
            // leaves both old snapshots in place.
            var firm = await repository.ListAsync(PlanAudience.AccountingFirm, ct);
            var entrepreneur = await repository.ListAsync(PlanAudience.EntrepreneurDirect, ct);
            cache.Replace(new PlanCatalogSnapshot(firm), new DirectPlanSnapshot(entrepreneur), now);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger?.LogWarning(ex, "The plan catalog could not be read; keeping the last one.");
            // After a failure the old snapshots stay and count as fresh for one more interval.
            cache.KeepStale(now);
            return false;
        }
    }
}

/// <summary>
/// Keeps <see cref="PlanCatalogCache"/> current. Runs once up front, then
/// refreshes once per interval.
/// </summary>
public sealed class PlanCatalogRefreshService : BackgroundService
{
    private readonly IServiceScopeFactory _scopes;
    private readonly PlanCatalogCache _cache;
    private readonly ILogger<PlanCatalogRefreshService>? _logger;

    public PlanCatalogRefreshService(
        IServiceScopeFactory scopes,
        PlanCatalogCache cache,
        ILogger<PlanCatalogRefreshService>? logger = null)
    {
        _scopes = scopes;
        _cache = cache;
        _logger = logger;
    }

    /// <summary>
    /// Fills the cache before the host reports itself started, so the first
    /// request does not meet an empty snapshot. The wait is bounded: the
    /// periodic loop retries afterwards, and a slow database must not hold up
    /// the host's start.
    /// </summary>
    public override async Task StartAsync(CancellationToken cancellationToken)
    {
        using var bounded = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Start-up waits at most ten seconds; a timed-out first load leaves the Empty snapshots
        // until the next tick.
        bounded.CancelAfter(TimeSpan.FromSeconds(10));
        try
        {
            await RefreshOnceAsync(bounded.Token);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            _logger?.LogWarning("The first plan catalog load timed out; the periodic refresh will retry.");
        }
        // The base start runs only after the first refresh, so the loop never overlaps the
        // start-up load.
        await base.StartAsync(cancellationToken);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // A zero or negative interval falls back to 30 seconds, since PeriodicTimer rejects
        // non-positive periods.
        var interval = _cache.Interval > TimeSpan.Zero ? _cache.Interval : TimeSpan.FromSeconds(30);
        using var timer = new PeriodicTimer(interval);
        try
        {
            while (await timer.WaitForNextTickAsync(stoppingToken))
                await RefreshOnceAsync(stoppingToken);
        }
        catch (OperationCanceledException)
        {
            // Normal on shutdown.
        }
    }

    private async Task RefreshOnceAsync(CancellationToken ct)
    {
        try
        {
            // A scope per refresh.
            await using var scope = _scopes.CreateAsyncScope();
            // The repository is resolved inside a fresh scope because this singleton outlives any
            // scoped service.
            var repository = scope.ServiceProvider.GetRequiredService<IPlanCatalogRepository>();

            // The gate is taken after the scope is built, so only the read and swap are
            // serialised.
            await _cache.Gate.WaitAsync(ct);
            try
            {
                await PlanCatalogRefresher.RefreshAsync(repository, _cache, DateTimeOffset.UtcNow, _logger, ct);
            }
            finally
            {
                _cache.Gate.Release();
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger?.LogWarning(ex, "The plan catalog refresher could not run.");
        }
    }
}
