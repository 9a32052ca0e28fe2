/*
 * Decides whether financial reads may be switched over by checking one global snapshot of
 * statement processing for a time window against configured limits. EvaluateGlobalAsync reads the
 * snapshot from the repository. It derives rates over posted transactions and postable lines, plus
 * revenue and expense drift between legacy and ledger totals, and adds a text blocker for each
 * limit crossed. Promotion is allowed only when no blocker was added.
 */
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Persistence;
using PririVel.Options;
using Microsoft.Extensions.Options;

namespace PririVel.Application.BankMovements;

public sealed class BankStatementCutoverGateService : IBankStatementCutoverGateService
{
    private readonly IBankStatementCutoverGateRepository _repo;
    private readonly FinancialEngineFeaturesOptions _features;

    public BankStatementCutoverGateService(
        IBankStatementCutoverGateRepository repo,
        IOptions<FinancialEngineFeaturesOptions> features)
    {
        _repo = repo;
        _features = features.Value;
    }

    public async Task<BankStatementCutoverGateResult> EvaluateGlobalAsync(DateTimeOffset fromUtc, DateTimeOffset toUtc, CancellationToken ct)
    {
        var row = await _repo.GetGlobalSnapshotAsync(fromUtc, toUtc, ct);
        // Negative counts are treated as zero, so each rate divides only by a positive count or is
        // 0; 12 unknown classifications over 400 posted gives 0.03.
        var posted = row.PostedTransactions > 0 ? row.PostedTransactions : 0L;
        var eligibleLines = row.PostableLines > 0 ? row.PostableLines : 0L;
        var unknownRate = posted == 0
            ? 0m
            : (decimal)row.UnknownClassifications / posted;
        var unmappedRate = posted == 0
            ? 0m
            : (decimal)row.UnmappedTransactions / posted;
        var postingFailureRate = eligibleLines == 0
            ? 0m
            : Math.Max(0m, (decimal)row.UnpostedPostableLines / eligibleLines);

        var revenueDrift = AbsPercentDrift(row.LegacyRevenueAbs, row.LedgerRevenueAbs);
        var expenseDrift = AbsPercentDrift(row.LegacyExpenseAbs, row.LedgerExpenseAbs);

        var blockers = new List<string>();
        // The limits come from options read once at construction. A value equal to its limit does
        // not block, and each message shows both numbers as percentages.
        if (unknownRate > _features.FinancialReadCutoverUnknownRateMax)
            blockers.Add($"unknown_rate={unknownRate:P2} > {_features.FinancialReadCutoverUnknownRateMax:P2}");
        if (unmappedRate > _features.FinancialReadCutoverUnmappedRateMax)
            blockers.Add($"unmapped_rate={unmappedRate:P2} > {_features.FinancialReadCutoverUnmappedRateMax:P2}");
        if (row.AvgConfidence < _features.FinancialReadCutoverConfidenceMin)
            blockers.Add($"avg_confidence={row.AvgConfidence:P2} < {_features.FinancialReadCutoverConfidenceMin:P2}");
        if (postingFailureRate > _features.FinancialReadCutoverPostingFailureRateMax)
            blockers.Add($"posting_failure_rate={postingFailureRate:P2} > {_features.FinancialReadCutoverPostingFailureRateMax:P2}");
        if (revenueDrift > _features.FinancialReadCutoverKpiDriftMax)
            blockers.Add($"revenue_drift={revenueDrift:P2} > {_features.FinancialReadCutoverKpiDriftMax:P2}");
        if (expenseDrift > _features.FinancialReadCutoverKpiDriftMax)
            blockers.Add($"expense_drift={expenseDrift:P2} > {_features.FinancialReadCutoverKpiDriftMax:P2}");

        return new BankStatementCutoverGateResult
        {
            CanPromoteReadCutover = blockers.Count == 0,
            FromUtc = fromUtc,
            ToUtc = toUtc,
            ProcessedLines = row.ProcessedLines,
            PostedTransactions = row.PostedTransactions,
            UnknownRate = unknownRate,
            UnmappedRate = unmappedRate,
            AvgConfidence = row.AvgConfidence,
            PostingFailureRate = postingFailureRate,
            RevenueDriftPercent = revenueDrift,
            ExpenseDriftPercent = expenseDrift,
            Blockers = blockers
        };
    }

    /// <summary>
    /// Relative change from legacy to ledger, with the legacy magnitude floored at 0.01 to avoid
    /// dividing by zero: legacy 1000 and ledger 1030 give 0.03, while legacy 0 and ledger 5 give
    /// 500.
    /// </summary>
    private static decimal AbsPercentDrift(decimal legacy, decimal ledger)
    {
        var denom = Math.Max(Math.Abs(legacy), 0.01m);
        return Math.Abs(ledger - legacy) / denom;
    }
}
