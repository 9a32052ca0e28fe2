/*
 * Checks how bank statement lines get their duplicate flags in the test database. Each test
 * creates its own user and company, ingests two statements through Scenario, and reads the
 * returned lines for duplicate status, exclusion from analytics and the line they point back to.
 * The first two tests cover what ingestion decides by itself once it knows the account, either
 * from a statement hint or from each line's origin. The third ingests without any account and
 * assigns one afterwards. It then calls the month cleanup service twice: first as a dry run, then
 * with the same request applied.
 */
using Microsoft.Extensions.DependencyInjection;
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Persistence;
using PririVel.Application.BankMovements;
using PririVel.Domain.BankMovements;
using PririVel.Tests.App;
using PririVel.Tests.Database;

namespace PririVel.Tests.Jobs.Bank;

/// <summary>A movement seen in two statements is flagged at ingestion, and the month's cleanup retires a copy that escaped it.</summary>
[Collection(DatabaseCollection.Name)]
public sealed class DuplicateMovementTests(AppFixture app)
{
    /// <summary>
    /// Passed to the services called directly, and it never cancels them.
    /// </summary>
    private static readonly CancellationToken Ct = CancellationToken.None;

    /// <summary>
    /// Runs once with the account as the statement hint and no origin, and once with no hint but
    /// the spaced account on every line's origin. Both runs must end with the same flags.
    /// </summary>
    [Theory]
    [InlineData("bank:PT50003500001234567890154", null)]
    [InlineData(null, "PT50 0035 0000 1234 5678 9015 4")] // the account known only from each line's origin
    public async Task AMovementImportedTwiceIsFlaggedAtIngestion(string? accountHint, string? origin)
    {
        var scenario = new Scenario(app);
        var (ownerId, _) = await scenario.NewUserAsync();
        var tenantId = await scenario.NewCompanyAsync(ownerId);
        // Both statements contain the -45.10 payment with the same date, text, amount and balance.
        // Each statement also has one movement of its own.
        var (_, first) = await scenario.IngestStatementAsync(tenantId, ownerId, accountHint,
            Scenario.Movement("2026-02-03", "PAGAMENTO SERVICOS EDP COMERCIAL", -45.10m, origin, 900m),
            Scenario.Movement("2026-02-04", "TRF RECEBIDA ALFA LDA", 300m, origin, 1200m));
        var (_, second) = await scenario.IngestStatementAsync(tenantId, ownerId, accountHint,
            Scenario.Movement("2026-02-03", "PAGAMENTO SERVICOS EDP COMERCIAL", -45.10m, origin, 900m),
            Scenario.Movement("2026-02-05", "COMPRA TALHO CENTRAL", -20m, origin, 1180m));

        // This account has no earlier lines, so every line of the first import comes in unique.
        Assert.All(first, l => Assert.Equal(BankStatementDuplicateStatus.Unique, l.DuplicateStatus));
        // The repeated payment is matched, skipped as a strong duplicate, kept out of analytics
        // and linked to first[0], the first statement's payment line.
        var copy = second.Single(l => l.Amount == -45.10m);
        Assert.Equal((BankStatementDuplicateStatus.StrongDuplicateSkipped, true, first[0].Id), (copy.DuplicateStatus, copy.ExcludedFromAnalytics, copy.DuplicateOfLineId));
        // The -20 purchase that appears only in the second statement is left unique.
        Assert.Equal(BankStatementDuplicateStatus.Unique, second.Single(l => l.Amount == -20m).DuplicateStatus);
    }

    [Fact]
    public async Task AnEqualMovementOfTheNextDayWithItsOwnBalanceIsOnlySuspected()
    {
        var scenario = new Scenario(app);
        var (ownerId, _) = await scenario.NewUserAsync();
        var tenantId = await scenario.NewCompanyAsync(ownerId);
        const string account = "bank:PT50003500001234567890162";
        // The description and amount are the same one day later, but the balance falls from 500 to
        // 498.80, exactly the 1.20 debit. The test expects only a suspicion for this line, not a
        // skip.
        await scenario.IngestStatementAsync(tenantId, ownerId, account, Scenario.Movement("2026-04-06", "COMPRA CAFE CENTRAL", -1.20m, balance: 500m));
        var (_, next) = await scenario.IngestStatementAsync(tenantId, ownerId, account, Scenario.Movement("2026-04-07", "COMPRA CAFE CENTRAL", -1.20m, balance: 498.80m));

        // Assert.Single also requires the second statement to have produced exactly one line.
        Assert.Equal(BankStatementDuplicateStatus.SuspectedDuplicate, Assert.Single(next).DuplicateStatus);
    }

    [Fact]
    public async Task TheCleanupRetiresOnlyTheLaterCopyOnceBothStatementsHaveTheirAccount()
    {
        var scenario = new Scenario(app);
        var (ownerId, _) = await scenario.NewUserAsync();
        var tenantId = await scenario.NewCompanyAsync(ownerId);
        // Without an account neither statement can be compared, so both copies come in unique.
        var (firstImport, first) = await scenario.IngestStatementAsync(tenantId, ownerId, null,
            Scenario.Movement("2026-03-10", "DD SEGUROS FIDELIDADE", -80m, balance: 500m));
        var (secondImport, second) = await scenario.IngestStatementAsync(tenantId, ownerId, null,
            Scenario.Movement("2026-03-10", "DD SEGUROS FIDELIDADE", -80m, balance: 500m));
        // The later copy is the one checked, since it is the line the cleanup must retire.
        Assert.Equal(BankStatementDuplicateStatus.Unique, second[0].DuplicateStatus);
        // The account exists only after both imports and is then attached to each one, which
        // places the two copies under one account for the cleanup.
        var account = await scenario.NewBankAccountAsync(tenantId, "iban:PT50003500001234567890177");
        await scenario.AssignAccountAsync(tenantId, firstImport, account.Id!.Value);
        await scenario.AssignAccountAsync(tenantId, secondImport, account.Id!.Value);

        // DryRun is left unset, and the first call reports Persisted false, so this request starts
        // as a preview.
        var cleanup = new BankStatementDuplicateCleanupApplyRequest { TenantId = tenantId, Year = 2026, Month = 3 };
        var dryRun = await scenario.WithAsync(sp => sp.GetRequiredService<IBankStatementDuplicateCleanupService>().ApplyDuplicateCleanupAsync(cleanup, Ct));
        // Exactly one line is safe to exclude, one of the two -80 copies and not both.
        Assert.Equal((false, 1), (dryRun.Persisted, dryRun.Preview.SafeToExclude));
        // Narrowing the same month to the new account still finds that single line.
        var accountDryRun = await scenario.WithAsync(sp => sp.GetRequiredService<IBankStatementDuplicateCleanupService>()
            .ApplyDuplicateCleanupAsync(new BankStatementDuplicateCleanupApplyRequest { TenantId = tenantId, Year = 2026, Month = 3, FinancialAccountId = account.Id }, Ct));
        Assert.Equal(1, accountDryRun.Preview.SafeToExclude);

        // The same request object is reused, now applied and attributed to the owner.
        cleanup.DryRun = false;
        cleanup.ExecutedByUserId = ownerId;
        var applied = await scenario.WithAsync(sp => sp.GetRequiredService<IBankStatementDuplicateCleanupService>().ApplyDuplicateCleanupAsync(cleanup, Ct));
        // One line is updated and one audit record is written.
        Assert.Equal((true, 1, 1), (applied.Persisted, applied.UpdatedLines, applied.AuditedLines));
        var lines = scenario.WithAsync(sp => sp.GetRequiredService<IBankStatementImportRepository>().GetLineByIdAsync(tenantId, first[0].Id!.Value, Ct));
        // The earlier import keeps its unique line. The later copy becomes an inactive duplicate
        // and is excluded from analytics.
        Assert.Equal(BankStatementDuplicateStatus.Unique, (await lines)!.DuplicateStatus);
        var retired = await scenario.WithAsync(sp => sp.GetRequiredService<IBankStatementImportRepository>().GetLineByIdAsync(tenantId, second[0].Id!.Value, Ct));
        Assert.Equal((BankStatementDuplicateStatus.InactiveDuplicate, true), (retired!.DuplicateStatus, retired.ExcludedFromAnalytics));
    }
}
