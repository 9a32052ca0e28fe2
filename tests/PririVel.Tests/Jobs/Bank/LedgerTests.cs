/*
 * Checks financial posting against the database. An imported statement is posted once into
 * transactions whose two entries cancel out, one of them on the bank account. A transfer becomes
 * opposite entries on its two accounts; it is refused for a zero amount, and recording it again
 * under the same source returns the existing transaction.
 */
using Microsoft.Extensions.DependencyInjection;
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Persistence;
using PririVel.Application.BankMovements;
using PririVel.Application.Financial;
using PririVel.Tests.App;
using PririVel.Tests.Database;

namespace PririVel.Tests.Jobs.Bank;

/// <summary>A statement is posted to the double-entry ledger once; a transfer between two accounts is recorded and read back.</summary>
[Collection(DatabaseCollection.Name)]
public sealed class LedgerTests(AppFixture app)
{
    private static readonly CancellationToken Ct = CancellationToken.None;

    [Fact]
    public async Task AStatementIsPostedOnceAsBalancedTransactions()
    {
        var scenario = new Scenario(app);
        var (ownerId, _) = await scenario.NewUserAsync();
        var tenantId = await scenario.NewCompanyAsync(ownerId);
        // The statement is ingested under this account's external reference, which links its lines
        // to the account that later carries one entry of each posting.
        var account = await scenario.NewBankAccountAsync(tenantId, "iban:PT50003500001234567890200");
        var electricity = Scenario.Movement("2026-05-06", "PAGAMENTO EDP", -45.10m);
        // The category hint is what makes this payment an operational expense once it is posted.
        electricity.AiCategory = "utilities_and_telecom";
        var (importId, _) = await scenario.IngestStatementAsync(tenantId, ownerId, account.ExternalRef,
            electricity, Scenario.Movement("2026-05-07", "TRF RECEBIDA ALFA LDA", 300m));

        var request = new BankStatementFinancialPostingRequest { TenantId = tenantId, ImportId = importId };
        // Both lines are posted and none fail; posting the same import a second time is refused
        // with InvalidOperationException.
        var posted = await scenario.WithAsync(sp => sp.GetRequiredService<IBankStatementFinancialPostingService>().PostImportAsync(request, Ct));
        Assert.Equal((true, 2, 0), (posted.Persisted, posted.PostedLines, posted.FailedLines));
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            scenario.WithAsync(sp => sp.GetRequiredService<IBankStatementFinancialPostingService>().PostImportAsync(request, Ct)));

        // After posting, each line carries the id of the transaction made for it, which the reads
        // below use.
        var lines = await scenario.WithAsync(sp => sp.GetRequiredService<IBankStatementImportRepository>()
            .ListLinesByImportAsync(tenantId, importId, 1, 10, null, null, Ct));
        var paid = lines.Single(l => l.Amount == -45.10m);
        var transaction = await scenario.WithAsync(sp => sp.GetRequiredService<IFinancialTransactionRepository>().GetByIdAsync(tenantId, paid.FinancialTransactionId!.Value, Ct));
        var entries = await scenario.WithAsync(sp => sp.GetRequiredService<IFinancialTransactionRepository>().ListEntriesAsync(tenantId, paid.FinancialTransactionId!.Value, Ct));
        // The negative amount becomes an outflow, and its two entries are -45.10 and 45.10, which
        // sum to zero, with the negative one on the bank account.
        Assert.Equal(("outflow", "operational_expense"), (transaction!.Direction.ToString(), transaction.Nature.ToString()));
        Assert.Equal([-45.10m, 45.10m], entries.Select(e => e.Amount).Order());
        Assert.Contains(entries, e => e.FinancialAccountId == account.Id && e.Amount == -45.10m);
    }

    [Fact]
    public async Task ATransferMovesTheAmountBetweenTwoAccounts()
    {
        var scenario = new Scenario(app);
        var (ownerId, _) = await scenario.NewUserAsync();
        var tenantId = await scenario.NewCompanyAsync(ownerId);
        var from = await scenario.NewBankAccountAsync(tenantId, "iban:PT50003500001234567890300");
        var to = await scenario.NewBankAccountAsync(tenantId, "iban:PT50003500001234567890400");
        // Here the accounts are named by their ids, not by external reference.
        var transfer = new RecordTransferRequest
        {
            TenantId = tenantId, OccurredAtUtc = new DateTime(2026, 5, 8, 0, 0, 0, DateTimeKind.Utc), Amount = 100m,
            FromAccountId = from.Id, ToAccountId = to.Id,
        };

        var result = await scenario.WithAsync(sp => sp.GetRequiredService<IFinancialFlowService>().RecordTransferAsync(transfer, Ct));

        // Persisted is true and TransactionId is set, and the entry read below depends on that id.
        Assert.True(result.Persisted);
        var entries = await scenario.WithAsync(sp => sp.GetRequiredService<IFinancialTransactionRepository>().ListEntriesAsync(tenantId, result.TransactionId!.Value, Ct));
        // Ordered by amount, the source account's -100 comes first and the destination's 100
        // second.
        Assert.Equal([(from.Id!.Value, -100m), (to.Id!.Value, 100m)], entries.OrderBy(e => e.Amount).Select(e => (e.FinancialAccountId, e.Amount)));
        // The same request object is changed to a zero amount, and that transfer is refused with
        // InvalidOperationException.
        transfer.Amount = 0m;
        await Assert.ThrowsAsync<InvalidOperationException>(() => scenario.WithAsync(sp => sp.GetRequiredService<IFinancialFlowService>().RecordTransferAsync(transfer, Ct)));

        // Recorded again under the same source, a transfer naming its accounts by reference gives the
        // transaction it made the first time.
        var sourced = new RecordTransferRequest
        {
            TenantId = tenantId, OccurredAtUtc = new DateTime(2026, 5, 9, 0, 0, 0, DateTimeKind.Utc), Amount = 40m,
            FromAccountExternalRef = from.ExternalRef, ToAccountExternalRef = to.ExternalRef, SourceType = "manual_transfer", SourceId = "t-1",
        };
        var made = await scenario.WithAsync(sp => sp.GetRequiredService<IFinancialFlowService>().RecordTransferAsync(sourced, Ct));
        var again = await scenario.WithAsync(sp => sp.GetRequiredService<IFinancialFlowService>().RecordTransferAsync(sourced, Ct));
        Assert.Equal((true, made.TransactionId), (again.AlreadyExists, again.TransactionId));
    }
}
