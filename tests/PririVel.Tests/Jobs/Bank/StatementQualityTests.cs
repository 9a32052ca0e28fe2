/*
 * Checks how the statement quality snapshot and the global cutover gate read a window of posted
 * statement lines, and how corrections change them. The first test posts one categorised debit and
 * one uncategorised fee, sees half the lines unknown and the gate blocked, then applies a manual
 * category override to the fee; after that only the unmapped-rate blocker is left. The second test
 * runs the historical backfill as a dry run and then for real on a line that was never posted, and
 * shows that an empty window is refused. It then queues a line reprocess, which the worker's
 * maintenance task completes by rebuilding the ledger transaction as a fee with the new amount.
 */
using Microsoft.Extensions.DependencyInjection;
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Persistence;
using PririVel.Application.BankMovements;
using PririVel.Domain.Financial;
using PririVel.Tests.App;
using PririVel.Tests.Database;

namespace PririVel.Tests.Jobs.Bank;

/// <summary>
/// Quality and the cutover gate read the posted window; an operator's override, the
/// historical backfill and the queued line reprocess (drained by the start's worker) correct it.
/// </summary>
[Collection(DatabaseCollection.Name)]
public sealed class StatementQualityTests(AppFixture app)
{
    private static readonly CancellationToken Ct = CancellationToken.None;

    [Fact]
    public async Task AnOverrideClearsTheUnknownMovementThatBlockedTheCutover()
    {
        var scenario = new Scenario(app);
        var (ownerId, _) = await scenario.NewUserAsync();
        var tenantId = await scenario.NewCompanyAsync(ownerId);
        var account = await scenario.NewBankAccountAsync(tenantId, "iban:PT50003500001234567890500");
        // The window opens just before ingestion and, below, closes a minute after posting, so it
        // holds exactly the lines and postings made here.
        var from = DateTimeOffset.UtcNow;
        var electricity = Scenario.Movement("2026-06-02", "PAGAMENTO EDP", -60m);
        // Only this line carries a category; the fee has none, and it is the single unknown
        // classification counted below.
        electricity.AiCategory = "utilities_and_telecom";
        var (importId, lines) = await scenario.IngestStatementAsync(tenantId, ownerId, account.ExternalRef,
            electricity, Scenario.Movement("2026-06-03", "COMISSAO MANUTENCAO CONTA", -5.20m));
        await scenario.WithAsync(sp => sp.GetRequiredService<IBankStatementFinancialPostingService>().PostImportAsync(
            new BankStatementFinancialPostingRequest { TenantId = tenantId, ImportId = importId }, Ct));
        var to = DateTimeOffset.UtcNow.AddMinutes(1);

        var quality = await scenario.WithAsync(sp => sp.GetRequiredService<IBankStatementQualityService>().GetTenantSnapshotAsync(tenantId, from, to, Ct));
        // Two lines are processed and posted, one is unknown: 1 / 2 gives the 0.5 unknown rate.
        Assert.Equal((2L, 2L, 1L, 0.5d), (quality.ProcessedLines, quality.PostedTransactions, quality.UnknownClassifications, quality.UnknownRate));
        var gate = await scenario.WithAsync(sp => sp.GetRequiredService<IBankStatementCutoverGateService>().EvaluateGlobalAsync(from, to, Ct));
        Assert.False(gate.CanPromoteReadCutover);
        // The gate is blocked while it lists a blocker that starts with unknown_rate.
        Assert.Contains(gate.Blockers, b => b.StartsWith("unknown_rate"));

        var fee = lines.Single(l => l.Amount == -5.20m);
        var request = new BankStatementManualOverrideRequest { TenantId = tenantId, ImportId = importId, LineId = fee.Id!.Value, Category = "financial_costs" };
        var overridden = await scenario.WithAsync(sp => sp.GetRequiredService<IBankStatementManualOverrideService>().ApplyAsync(request, Ct));
        // The override updates both the statement line and the matching ledger transaction.
        Assert.Equal((true, true), (overridden.LineUpdated, overridden.LedgerUpdated));
        // With a random line id the service returns the line_not_found skip reason rather than
        // throwing.
        request.LineId = Guid.NewGuid();
        Assert.Equal("line_not_found", (await scenario.WithAsync(sp => sp.GetRequiredService<IBankStatementManualOverrideService>().ApplyAsync(request, Ct))).SkipReason);

        quality = await scenario.WithAsync(sp => sp.GetRequiredService<IBankStatementQualityService>().GetTenantSnapshotAsync(tenantId, from, to, Ct));
        // After the override no classification is unknown, and the override itself is counted.
        Assert.Equal((0L, 1L), (quality.UnknownClassifications, quality.ManualOverrides));
        // The fee's counter-entry still sits on the unmapped account: only that blocker is left.
        gate = await scenario.WithAsync(sp => sp.GetRequiredService<IBankStatementCutoverGateService>().EvaluateGlobalAsync(from, to, Ct));
        Assert.StartsWith("unmapped_rate", Assert.Single(gate.Blockers));
    }

    [Fact]
    public async Task TheBackfillPostsUnlinkedLinesAndAQueuedLineIsRebuiltByTheWorker()
    {
        var scenario = new Scenario(app);
        var (ownerId, _) = await scenario.NewUserAsync();
        var tenantId = await scenario.NewCompanyAsync(ownerId);
        // This import is never posted, so its one line has no ledger transaction and becomes the
        // backfill's candidate.
        var from = DateTimeOffset.UtcNow;
        // The account hint names an account that was never created; the fourth argument sets the
        // line's origin.
        var (importId, lines) = await scenario.IngestStatementAsync(tenantId, ownerId, "iban:PT50003500001234567890600",
            Scenario.Movement("2026-06-10", "COMISSAO MANUTENCAO CONTA", -5.20m, "PT50 0035 0000 1234 5678 9060 0"));
        var backfill = new BankStatementHistoricalBackfillRequest { TenantId = tenantId, FromUtc = from, ToUtc = DateTimeOffset.UtcNow.AddMinutes(1) };

        // This run comes before DryRun is set to false; its counts show one candidate and nothing
        // reposted.
        var dryRun = await scenario.WithAsync(sp => sp.GetRequiredService<IBankStatementHistoricalBackfillService>().RunAsync(backfill, Ct));
        backfill.DryRun = false;
        var run = await scenario.WithAsync(sp => sp.GetRequiredService<IBankStatementHistoricalBackfillService>().RunAsync(backfill, Ct));
        // The dry run finds 1 candidate and reposts 0; the real run reposts that 1 line.
        Assert.Equal((1, 0, 1), (dryRun.RepostCandidates, dryRun.RepostedLines, run.RepostedLines));
        // Setting ToUtc equal to FromUtc makes an empty window, which RunAsync refuses with an
        // InvalidOperationException.
        backfill.ToUtc = backfill.FromUtc;
        await Assert.ThrowsAsync<InvalidOperationException>(() => scenario.WithAsync(sp => sp.GetRequiredService<IBankStatementHistoricalBackfillService>().RunAsync(backfill, Ct)));

        var line = lines[0];
        // A random line id is tried first to get line_not_found. The 6.20 amount differs from the
        // 5.20 on the statement, so the rebuilt entries show that the reprocess applied.
        var reprocess = new BankStatementLineReprocessRequest
        {
            TenantId = tenantId, ImportId = importId, LineId = Guid.NewGuid(), Amount = 6.20m, MovType = "debito", Category = "financial_costs",
        };
        Assert.Equal("line_not_found", (await scenario.WithAsync(sp => sp.GetRequiredService<IBankStatementLineReprocessService>().QueueAsync(reprocess, Ct))).SkipReason);
        reprocess.LineId = line.Id!.Value;
        // Queuing only records the request; the worker's maintenance task carries it out below.
        Assert.True((await scenario.WithAsync(sp => sp.GetRequiredService<IBankStatementLineReprocessService>().QueueAsync(reprocess, Ct))).Queued);

        BankStatementLineReprocessStatusResult? status = null;
        // Up to 40 rounds of the worker task, stopping at completed or failed; a null status on
        // the first pass lets the loop start.
        for (var i = 0; i < 40 && status?.ReprocessStatus is not ("completed" or "failed"); i++)
        {
            await scenario.RunMaintenanceTaskAsync("bank_statement_line_reprocess");
            status = await scenario.WithAsync(sp => sp.GetRequiredService<IBankStatementLineReprocessService>().GetStatusAsync(tenantId, importId, line.Id!.Value, Ct));
        }
        Assert.True(status!.ReprocessStatus == "completed", status.ErrorMessage ?? status.ReprocessMessage);
        // The finished status carries the id of the rebuilt ledger transaction.
        var rebuilt = await scenario.WithAsync(sp => sp.GetRequiredService<IFinancialTransactionRepository>().GetByIdAsync(tenantId, status.FinancialTransactionId!.Value, Ct));
        Assert.Equal(TransactionNature.fee, rebuilt!.Nature);
        var entries = await scenario.WithAsync(sp => sp.GetRequiredService<IFinancialTransactionRepository>().ListEntriesAsync(tenantId, rebuilt.Id!.Value, Ct));
        // Sorted, the two entries are -6.20 and 6.20: the new amount, balanced across both sides.
        Assert.Equal([-6.20m, 6.20m], entries.Select(e => e.Amount).Order());
    }
}
