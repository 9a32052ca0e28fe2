/*
 * Tests bank movement handling with in-memory fakes in place of repositories. Deduplication is
 * graded by which stored movement keys match. Counterparty resolution must prefer a tenant alias
 * rule and otherwise fall back by operation type. Reconciliation candidates are scored by amount
 * and date, monthly movements are classified by their allocations and e-Fatura matches, and
 * account references are built from statement origins.
 */
using PririVel.Abstractions.Persistence;
using PririVel.Application.BankMovements;
using PririVel.Application.Financial;
using PririVel.Application.Invoices;
using PririVel.Application.Reconciliation;
using PririVel.Common.Financial;
using PririVel.Domain.BankMovements;
using PririVel.Domain.Financial;
using PririVel.Domain.Reconciliation;

namespace PririVel.Tests.Bank;

public class DeduplicationAndMatchingTests
{
    /// <summary>
    /// InsertAsync echoes the keys back as if all were stored. GetByKeysAsync returns whatever the
    /// supplied function picks from the keys the service asks about, so each case decides which
    /// keys already exist.
    /// </summary>
    private sealed class FakeMovementKeys(Func<IReadOnlyList<FinancialTransactionMovementKey>, IReadOnlyList<FinancialTransactionMovementKey>> hits)
        : IFinancialTransactionMovementKeyRepository
    {
        public Task<IReadOnlyList<FinancialTransactionMovementKey>> InsertAsync(IReadOnlyList<FinancialTransactionMovementKey> keys, CancellationToken ct)
            => Task.FromResult(keys);

        public Task<IReadOnlyList<FinancialTransactionMovementKey>> GetByKeysAsync(string tenantId, IReadOnlyList<FinancialTransactionMovementKey> keys, CancellationToken ct)
            => Task.FromResult(hits(keys));
    }

    /// <summary>
    /// Two fixed transaction ids; the case whose matching keys point at both is the ambiguous one.
    /// </summary>
    private static readonly Guid TxA = Guid.NewGuid();
    private static readonly Guid TxB = Guid.NewGuid();

    /// <summary>
    /// Copies a candidate key's type, value and confidence and ties it to a transaction, the way a
    /// stored row would look.
    /// </summary>
    private static FinancialTransactionMovementKey Stored(FinancialTransactionMovementKey key, Guid tx)
        => new() { KeyType = key.KeyType, KeyValue = key.KeyValue, Confidence = key.Confidence, FinancialTransactionId = tx };

    [Theory]
    [InlineData("none", FinancialMovementDeduplicationStatus.NoDuplicate)]
    [InlineData("strong", FinancialMovementDeduplicationStatus.DuplicateStrong)]
    [InlineData("medium", FinancialMovementDeduplicationStatus.DuplicateMedium)]
    [InlineData("weak", FinancialMovementDeduplicationStatus.PotentialDuplicate)]
    [InlineData("split", FinancialMovementDeduplicationStatus.AmbiguousDuplicate)]
    public async Task Ledger_deduplication_grades_the_stored_key_matches(string scenario, FinancialMovementDeduplicationStatus expected)
    {
        // The "strong", "medium" and "weak" keys are picked with Single, so the service must
        // produce exactly one key of each type, which the count of three below also checks. Strong
        // plus weak on TxA grades as a strong duplicate, medium alone as medium, and weak alone
        // only as potential. Strong on TxA with medium on TxB disagree and give ambiguous.
        var service = new FinancialTransactionDeduplicationService(new FakeMovementKeys(keys => scenario switch
        {
            "strong" => [Stored(keys.Single(k => k.KeyType == "strong"), TxA), Stored(keys.Single(k => k.KeyType == "weak"), TxA)],
            "medium" => [Stored(keys.Single(k => k.KeyType == "medium"), TxA)],
            "weak" => [Stored(keys.Single(k => k.KeyType == "weak"), TxA)],
            "split" => [Stored(keys.Single(k => k.KeyType == "strong"), TxA), Stored(keys.Single(k => k.KeyType == "medium"), TxB)],
            _ => []
        }));

        var result = await service.EvaluateAsync(new FinancialTransactionDeduplicationRequest
        {
            TenantId = "t1",
            SourceType = "bank_statement",
            SourceId = "s1",
            BankAccountFingerprint = "bank:pt50000201231234567890154",
            Line = new BankStatementLine
            {
                MovType = "debito",
                Amount = 25m,
                MovDate = new DateTime(2024, 3, 4),
                Description = "COMPRA LOJA",
                Origin = "PT50 0002 0123 1234 5678 9015 4",
                RawJson = "{\"reference\":\"REF-77\"}"
            }
        }, CancellationToken.None);

        Assert.Equal(expected, result.Status);
        Assert.Equal(3, result.CandidateKeys.Count);
        // TxA is returned as the existing transaction only for the strong and medium grades; for
        // every other grade the id is not TxA.
        Assert.Equal(expected is FinancialMovementDeduplicationStatus.DuplicateStrong or FinancialMovementDeduplicationStatus.DuplicateMedium,
            result.ExistingFinancialTransactionId == TxA);
    }

    /// <summary>
    /// Both list calls return the same rules, lookups by fingerprint or id find nothing, and
    /// upserts echo the rule back.
    /// </summary>
    private sealed class FakeAliases(params BankMovementCounterpartyAliasRule[] rules) : IBankMovementCounterpartyAliasRepository
    {
        public Task<IReadOnlyList<BankMovementCounterpartyAliasRule>> ListApplicableAsync(string? tenantId, CancellationToken ct)
            => Task.FromResult<IReadOnlyList<BankMovementCounterpartyAliasRule>>(rules);
        public Task<IReadOnlyList<BankMovementCounterpartyAliasRule>> ListAsync(string? tenantId, bool includeInactive, CancellationToken ct)
            => Task.FromResult<IReadOnlyList<BankMovementCounterpartyAliasRule>>(rules);
        public Task<BankMovementCounterpartyAliasRule?> GetByFingerprintAsync(string? tenantId, string normalizedPattern, string canonicalCounterparty, CancellationToken ct)
            => Task.FromResult<BankMovementCounterpartyAliasRule?>(null);
        public Task<BankMovementCounterpartyAliasRule?> GetByIdAsync(string? tenantId, Guid id, CancellationToken ct)
            => Task.FromResult<BankMovementCounterpartyAliasRule?>(null);
        public Task<BankMovementCounterpartyAliasRule> UpsertAsync(BankMovementCounterpartyAliasRule rule, CancellationToken ct)
            => Task.FromResult(rule);
    }

    [Fact]
    public async Task Counterparty_resolution_prefers_the_tenant_alias_rule_over_a_global_one()
    {
        var own = new BankMovementCounterpartyAliasRule { Id = Guid.NewGuid(), TenantId = "t1", Pattern = "EDP", MatchType = "contains", CanonicalCounterparty = "EDP Comercial", Confidence = 0.9m };
        // Both rules match "EDP" by contains, and the global one is listed first, so the tenant
        // rule's precedence does not come from list order.
        var global = new BankMovementCounterpartyAliasRule { Id = Guid.NewGuid(), IsGlobal = true, Pattern = "EDP", MatchType = "contains", CanonicalCounterparty = "EDP Global" };
        var resolver = new BankStatementCounterpartyResolver(new FakeAliases(global, own));

        var result = await resolver.ResolveAsync("t1", "DD EDP COMERCIAL 123", null!, "direct_debit", "debito", -40m, CancellationToken.None);

        Assert.Equal("alias_rule", result.ResolutionSource);
        Assert.Equal("EDP Comercial", result.CounterpartyCanonical);
        Assert.Equal(own.Id, result.MatchedAliasRuleId);
    }

    [Theory]
    [InlineData("bank_fee", "Banco", "bank_internal")]
    [InlineData("government_payment", "Estado", "bank_internal")]
    [InlineData("unknown", null, "unknown")]
    public async Task Counterparty_resolution_falls_back_to_fixed_names_by_operation_type(string operationType, string? canonical, string source)
    {
        // With no alias rules, only the fixed fallback by operation type can name the
        // counterparty. Bank fees become Banco and government payments Estado, both with source
        // bank_internal. An unknown type gets no name.
        var resolver = new BankStatementCounterpartyResolver(new FakeAliases());

        var result = await resolver.ResolveAsync("t1", "COMISSAO MANUTENCAO", null!, operationType, "debito", -5m, CancellationToken.None);

        Assert.Equal(canonical, result.CounterpartyCanonical);
        Assert.Equal(source, result.ResolutionSource);
    }

    /// <summary>
    /// The movement is -100 on 10 May 2024 and candidates are positive, yet an exact match occurs,
    /// so the sign does not block matching. The same amount at 0 days with the current flag scores
    /// 360. 99.995 three days off still counts as exact at 131, so the 0.005 gap is tolerated. An
    /// equal amount five days off scores 129 and is not exact, so exactness also depends on the
    /// date. Half the amount 40 days off scores 0.
    /// </summary>
    [Theory]
    [InlineData(0, 100.00, 360, true)]
    [InlineData(3, 99.995, 131, true)]
    [InlineData(5, 100.00, 129, false)]
    [InlineData(40, 50.00, 0, false)]
    public void Match_scoring_adds_amount_and_date_proximity(int daysApart, double candidateAmount, int expectedScore, bool exact)
    {
        var score = ReconciliationCandidateScorePolicy.Evaluate(
            new DateTime(2024, 5, 10), -100m, new DateTime(2024, 5, 10).AddDays(daysApart), (decimal)candidateAmount,
            isCurrentReconciliation: daysApart == 0);

        Assert.Equal(expectedScore, score.Score);
        Assert.Equal(exact, score.IsExactMatch);
    }

    /// <summary>
    /// No allocations is a movement without a document, and 40 of 100 is partial. With 99.995
    /// allocated and no e-Fatura match, the missing match is what gets reported. -100 covered by 60
    /// and 40, both matched, is complete despite the sign. Allocating 120 to 100 is an amount
    /// difference.
    /// </summary>
    [Theory]
    [InlineData(100, new double[0], new bool[0], MonthlyReconciliationStatus.MovementWithoutDocument)]
    [InlineData(100, new[] { 40.0 }, new[] { true }, MonthlyReconciliationStatus.PartiallyAllocated)]
    [InlineData(100, new[] { 99.995 }, new[] { false }, MonthlyReconciliationStatus.DocumentWithoutEFatura)]
    [InlineData(-100, new[] { 60.0, 40.0 }, new[] { true, true }, MonthlyReconciliationStatus.Complete)]
    [InlineData(100, new[] { 120.0 }, new[] { true }, MonthlyReconciliationStatus.AmountDifference)]
    public void Monthly_summary_policy_classifies_movements(double amount, double[] allocations, bool[] matched, MonthlyReconciliationStatus expected)
    {
        var movement = new MonthlyReconciliationMovement
        {
            FinancialTransactionId = Guid.NewGuid(),
            OccurredAtUtc = new DateTime(2024, 5, 1),
            Direction = "outflow",
            Amount = (decimal)amount,
            Currency = "EUR",
            AccountName = "Conta",
            Allocations = allocations.Select((a, i) => new MonthlyReconciliationAllocation
            {
                DocumentFileId = Guid.NewGuid(),
                AllocatedAmount = (decimal)a,
                HasActiveEFaturaMatch = matched[i]
            }).ToList()
        };

        var classified = new MonthlyReconciliationSummaryPolicy().Classify(movement);

        Assert.Equal(expected, classified.Status);
    }

    /// <summary>
    /// An IBAN origin loses its spaces and keeps upper case under bank:, unlike the lower-case
    /// fingerprint used in the deduplication test. A masked card keeps its last four digits under
    /// card:, and a blank origin gives null.
    /// </summary>
    [Theory]
    [InlineData("PT50 0002 0123 1234 5678 9015 4", "bank:PT50000201231234567890154")]
    [InlineData("**** 1844", "card:1844")]
    [InlineData("  ", null)]
    public void External_reference_is_built_from_the_statement_origin(string origin, string? expected)
    {
        Assert.Equal(expected, FinancialAccountExternalRefBuilder.BuildFromStatementOrigin(origin));
    }
}
