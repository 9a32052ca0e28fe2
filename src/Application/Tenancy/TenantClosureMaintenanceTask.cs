/*
 * A maintenance job that resolves TenantClosureService on each run, first finalizes expired
 * closures and then sends due reminders. Each step is capped at BatchSize, and the job returns the
 * sum of both counts.
 */
using PririVel.Abstractions.Jobs;
using Microsoft.Extensions.DependencyInjection;

namespace PririVel.Application.Tenancy;

/// <summary>Finalizes expired closures and sends the return-window reminder e-mails.</summary>
public sealed class TenantClosureMaintenanceTask : IJobMaintenanceTask
{
    /// <summary>
    /// Applies to each call separately, so one run handles at most 100 finalizations plus 100
    /// reminders.
    /// </summary>
    private const int BatchSize = 100;

    private readonly IServiceProvider _services;

    public TenantClosureMaintenanceTask(IServiceProvider services)
    {
        _services = services;
    }

    public string Name => "tenant_closures";

    public async Task<int> RunAsync(CancellationToken cancellationToken)
    {
        // Resolved from the provider when the job runs rather than in the constructor.
        var closures = _services.GetRequiredService<TenantClosureService>();
        var finalized = await closures.FinalizeExpiredAsync(BatchSize, cancellationToken);
        var reminded = await closures.SendDueRemindersAsync(BatchSize, cancellationToken);
        return finalized + reminded;
    }
}
