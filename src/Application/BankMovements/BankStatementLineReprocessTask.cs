using PririVel.Abstractions.Application;
using PririVel.Abstractions.Jobs;

namespace PririVel.Application.BankMovements;

/// <summary>
/// The polling loop of the line reprocess queue: drains the lines that
/// <see cref="IBankStatementLineReprocessService.QueueAsync"/> marked pending, up to BatchSize a run.
/// </summary>
public sealed class BankStatementLineReprocessTask(IBankStatementLineReprocessService reprocess) : IJobMaintenanceTask
{
    private const int BatchSize = 50;

    public string Name => "bank_statement_line_reprocess";

    /// <summary>Returns how many lines were claimed, whether they succeeded or failed.</summary>
    public async Task<int> RunAsync(CancellationToken cancellationToken)
    {
        var claimed = 0;
        while (claimed < BatchSize && await reprocess.ProcessNextPendingAsync(cancellationToken))
            claimed++;
        return claimed;
    }
}
