/*
 * Checks the bank movement and financial ledger repositories against the test database, using two
 * helpers that seed an invoice and a fully posted statement line. A posted line links four
 * records: the import, the ledger transaction whose source id is the line's id, a signed movement
 * entry on a bank account, and the statement line pointing back at the transaction. Most tests
 * work on a fresh tenant id and check that writes happen once: a duplicate upsert updates, a
 * repeated append is dropped and a repeated movement key is rejected by the database. The
 * read-model test expects the posted line and one allocation to appear in summaries, quality
 * snapshots and the drift report.
 */
using PririVel.Domain.BankMovements;
using PririVel.Domain.Financial;
using PririVel.Domain.Invoices;
using PririVel.Infrastructure.Persistence;
using PririVel.Tests.Database;

namespace PririVel.Tests.Persistence;

/// <summary>Bank movements against invoices (allocations, matches, enrichment), counterparty alias
/// rules, the financial ledger (accounts, movement keys) and the ledger read models.</summary>
public sealed class BankPersistenceTests(DatabaseFixture db) : PersistenceTest(db)
{
    /// <summary>
    /// Inserts a persisted invoice document directly, with the given total and a fixed VAT amount,
    /// and returns its id.
    /// </summary>
    private async Task<Guid> SeedInvoiceAsync(string tenant, decimal total = 100m)
    {
        var id = Guid.NewGuid();
        await Exec("insert into document_files (id, tenant_id, user_id, status, doc_type, total_amount, vat_amount, issue_date) values (@id, @tenant, 'u', 'persisted', 'FT', @total, 23, '2025-04-10')",
            new { id, tenant, total });
        return id;
    }

    /// <summary>A posted statement line: import, ledger transaction with its movement entry, account.</summary>
    private async Task<(Guid Line, Guid Account)> SeedPostedLineAsync(string tenant, decimal amount = -100m)
    {
        var import = Guid.NewGuid();
        var line = Guid.NewGuid();
        var transaction = Guid.NewGuid();
        var account = Guid.NewGuid();
        await Exec("insert into bank_statement_imports (id, tenant_id, user_id, source_type, source_id, status) values (@import, @tenant, 'u', 'upload', @src, 'completed')",
            new { import, tenant, src = import.ToString() });
        await Exec("insert into financial_accounts (id, tenant_id, name, account_type, currency) values (@account, @tenant, 'Banco', 'bank_account', 'EUR')", new { account, tenant });
        // Direction follows the sign of amount: the default -100 gives outflow and a positive
        // amount gives inflow. The transaction's source id is the line id in the N format, 32 hex
        // digits without hyphens, which ties the transaction to the statement line.
        await Exec("""
            insert into financial_transactions (id, tenant_id, occurred_at_utc, direction, nature, currency, source_type, source_id, classification_confidence)
            values (@transaction, @tenant, '2025-04-12T10:00:00Z', @direction, 'supplier_payment', 'EUR', 'bank_statement_line', @src, 0.9)
            """, new { transaction, tenant, direction = amount < 0 ? "outflow" : "inflow", src = line.ToString("N") });
        // The entry keeps the signed amount on the seeded account.
        await Exec("insert into financial_entries (tenant_id, financial_transaction_id, financial_account_id, amount, currency, entry_kind) values (@tenant, @transaction, @account, @amount, 'EUR', 'statement_movement')",
            new { tenant, transaction, account, amount });
        // The line is stored as processed and already carries its transaction id.
        await Exec("""
            insert into bank_statement_lines (id, import_id, tenant_id, line_no, amount, mov_date, status, financial_transaction_id, mov_type)
            values (@line, @import, @tenant, 1, @amount, '2025-04-12', 'processed', @transaction, 'debito')
            """, new { line, import, tenant, amount, transaction });
        return (line, account);
    }

    [Fact]
    public async Task AllocationAddListAndRemove()
    {
        var tenant = NewId("tenant");
        var invoice = await SeedInvoiceAsync(tenant);
        var (line, _) = await SeedPostedLineAsync(tenant);
        var allocations = new BankMovementAllocationRepository(Uow);

        var added = await allocations.AddActiveAsync(new BankMovementInvoiceAllocation
        {
            TenantId = tenant, DocumentLineId = line, InvoiceFileId = invoice, AllocatedAmount = 100m,
            Status = BankMovementMatchStatus.active, CreatedByUserId = "u", UpdatedByUserId = "u",
        }, Ct);
        // The allocation was given the line as DocumentLineId, but the test expects it back as
        // StatementLineId with DocumentLineId null. It also expects a manual origin, which the
        // initializer never set.
        Assert.Equal((line, (Guid?)null, BankMovementMatchOrigin.manual), (added.StatementLineId!.Value, added.DocumentLineId, added.AllocationOrigin));
        Assert.Single(await allocations.ListActiveByInvoiceAsync(tenant, invoice, Ct));
        Assert.Single(await allocations.ListActiveByMovementAsync(tenant, line, Ct));

        // Removal is keyed by tenant, invoice and allocation id, and returns the number of rows
        // removed, here 1.
        Assert.Equal(1, await allocations.RemoveActiveByIdAsync(tenant, invoice, added.Id!.Value, "u", Ct));
        Assert.Empty(await allocations.ListActiveByInvoiceAsync(tenant, invoice, Ct));
    }

    [Fact]
    public async Task MatchUpsertReadAndRemove()
    {
        var tenant = NewId("tenant");
        var matches = new BankMovementMatchRepository(Uow);
        var movement = Guid.NewGuid();
        var invoice = Guid.NewGuid();

        // The movement and invoice ids are random and never seeded, so storing the match needs no
        // statement line or invoice rows.
        await matches.UpsertAsync(new BankMovementMatch
        {
            TenantId = tenant, DocumentLineId = movement, InvoiceFileId = invoice, Status = BankMovementMatchStatus.active,
            MatchOrigin = BankMovementMatchOrigin.auto_rule, AmountDifference = 0.5m,
        }, Ct);
        var match = (await matches.GetActiveByInvoiceAsync(tenant, invoice, Ct))!;
        Assert.Equal((movement, BankMovementMatchOrigin.auto_rule, 0.5m), (match.DocumentLineId, match.MatchOrigin, match.AmountDifference));

        // Removing by movement returns true, and afterwards no active match is found for that
        // movement.
        Assert.True(await matches.RemoveActiveByMovementAsync(tenant, movement, "u", Ct));
        Assert.Null(await matches.GetActiveByMovementAsync(tenant, movement, Ct));
    }

    [Fact]
    public async Task CounterpartyAliasUpsertAndLookup()
    {
        var tenant = NewId("tenant");
        var aliases = new BankMovementCounterpartyAliasRepository(Uow);
        var rule = new BankMovementCounterpartyAliasRule
        {
            Id = Guid.NewGuid(), TenantId = tenant, Pattern = "EDP*", NormalizedPattern = "edp", DisplayCounterparty = "EDP",
            CanonicalCounterparty = "edp", MatchType = "contains", Priority = 10, Confidence = 0.9m, IsActive = true,
            SuggestedTags = ["energia"],
        };

        await aliases.UpsertAsync(rule, Ct);
        // The second upsert uses the same Id with the priority changed from 10 to 5, and the saved
        // rule shows 5, so the upsert updates the rule rather than adding another.
        rule.Priority = 5;
        var saved = await aliases.UpsertAsync(rule, Ct);
        Assert.Equal(5, saved.Priority);
        // Lookup takes the normalized pattern and the canonical counterparty, and the suggested
        // tags come back intact.
        var found = (await aliases.GetByFingerprintAsync(tenant, saved.NormalizedPattern, "edp", Ct))!;
        Assert.Equal(["energia"], found.SuggestedTags!);
        // With includeInactive false, the list still holds the rule because the rule is active.
        Assert.Contains(await aliases.ListAsync(tenant, includeInactive: false, Ct), r => r.Id == rule.Id);
    }

    [Fact]
    public async Task EnrichmentEventsAppendOnceAndAreFoundByTarget()
    {
        var tenant = NewId("tenant");
        var enrichment = new ReconciliationEnrichmentRepository(Uow);
        var movement = Guid.NewGuid();
        var target = Guid.NewGuid();
        var evt = new ReconciliationEnrichmentEvent
        {
            TenantId = tenant, MovementLineId = movement, FieldName = "supplier_nif", Action = "applied", TargetEntityType = "invoice_file",
            TargetEntityId = target, SourceEntityId = Guid.NewGuid(), SourceConfidence = 0.8m, AfterValueJson = "{\"v\":\"1\"}", DedupKey = "k-" + tenant,
        };

        await enrichment.AppendAsync(evt, Ct);
        // Both appends share one DedupKey, so only one event is stored.
        await enrichment.AppendAsync(evt, Ct);
        // The stored JSON comes back with a space after the colon, as PostgreSQL's jsonb prints
        // it, so the text is compared in that form.
        Assert.Equal("{\"v\": \"1\"}", Assert.Single(await enrichment.ListByMovementAsync(tenant, movement, Ct)).AfterValueJson);
        // The target counts as having an applied event when asked on behalf of another movement,
        // but not when the movement passed is the one that applied it.
        Assert.True(await enrichment.ExistsAppliedEventForTargetAsync(tenant, "invoice_file", target, Guid.NewGuid(), Ct));
        Assert.False(await enrichment.ExistsAppliedEventForTargetAsync(tenant, "invoice_file", target, movement, Ct));
    }

    [Fact]
    public async Task FinancialAccountsUpsertAndSystemAccounts()
    {
        var tenant = NewId("tenant");
        var accounts = new FinancialAccountRepository(Uow);

        var account = await accounts.UpsertAsync(new FinancialAccount
        {
            TenantId = tenant, Type = FinancialAccountType.bank_account, Name = "Conta", Currency = "EUR", ExternalRef = "PT50",
            IsActive = true, ReviewStatus = FinancialAccountReviewStatus.reviewed, ProvisioningSource = FinancialAccountProvisioningSource.manual,
        }, Ct);
        Assert.Equal(account.Id, (await accounts.GetByExternalRefAsync(tenant, "PT50", Ct))!.Id);

        // Ensuring the unmapped account twice for the same tenant and currency returns the same
        // account.
        var unmapped = await accounts.EnsureUnmappedAccountAsync(tenant, "EUR", Ct);
        Assert.Equal(unmapped.Id, (await accounts.EnsureUnmappedAccountAsync(tenant, "EUR", Ct)).Id);
        Assert.True((await accounts.EnsureSystemNatureAccountAsync(tenant, "fee", "EUR", Ct)).IsSystem);
        // The list holds the bank account, the unmapped account and the fee account, 3 in all.
        Assert.Equal(3, (await accounts.ListByTenantAsync(tenant, includeInactive: true, Ct)).Count);
    }

    [Fact]
    public async Task MovementKeysInsertOnceAndMatchWithoutFingerprint()
    {
        var tenant = NewId("tenant");
        var keys = new FinancialTransactionMovementKeyRepository(Uow);
        // Each call builds an identical key except for a new FinancialTransactionId.
        FinancialTransactionMovementKey Key() => new()
        {
            TenantId = tenant, FinancialTransactionId = Guid.NewGuid(), KeyType = "strong", KeyValue = "v1",
            Confidence = FinancialMovementDeduplicationConfidence.Strong, SourceType = "bank_statement_line", SourceId = "s1",
        };

        var inserted = Assert.Single(await keys.InsertAsync([Key()], Ct));
        Assert.Equal(FinancialMovementDeduplicationConfidence.Strong, inserted.Confidence);
        // Inserting an equal key for another transaction makes the database throw, so the
        // rejection doesn't depend on the transaction id.
        await Assert.ThrowsAsync<Npgsql.PostgresException>(() => keys.InsertAsync([Key()], Ct));
        // Looking up by a key with yet another transaction id still finds the first row.
        Assert.Equal(inserted.Id, Assert.Single(await keys.GetByKeysAsync(tenant, [Key()], Ct)).Id);
    }

    [Fact]
    public async Task LedgerReadModelsCountThePostedLine()
    {
        var tenant = NewId("tenant");
        var invoice = await SeedInvoiceAsync(tenant);
        var (line, account) = await SeedPostedLineAsync(tenant);
        // Allocates the full 100 of the posted line to the invoice as an active manual allocation.
        await Exec("insert into bank_movement_invoice_allocations (tenant_id, statement_line_id, invoice_file_id, allocated_amount, status, allocation_origin) values (@tenant, @line, @invoice, 100, 'active', 'manual')",
            new { tenant, line, invoice });

        // The summary covers the seeded movement's year and month on its account. The -100
        // movement shows as an expense of 100 and a balance of -100.
        var summary = await new BankMovementLedgerSummaryRepository(Uow).GetPeriodSummaryAsync(tenant, 2025, 4, account, Ct);
        Assert.Equal((100m, -100m), (summary.ExpenseAbs, summary.Balance));

        // The window is an hour either side of now, not around the movement date, yet the
        // processed line and its posted transaction are each expected once.
        var quality = await new BankStatementQualityRepository(Uow).GetSnapshotAsync(tenant, DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddHours(1), Ct);
        Assert.Equal((1L, 1L), (quality.ProcessedLines, quality.PostedTransactions));
        var gate = await new BankStatementCutoverGateRepository(Uow).GetGlobalSnapshotAsync(DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddHours(1), Ct);
        // The gate snapshot spans every tenant, so other tests' rows can raise the count above 1.
        Assert.True(gate.PostedTransactions >= 1);
        // The drift report counts the one active allocation seeded above.
        Assert.Equal(1, (await new ReconciliationDriftRepository(Uow).BuildReportAsync(tenant, Ct)).N2NActiveAllocations);
    }
}
