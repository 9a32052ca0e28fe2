/*
 * Turns a prepared accounting client history into a business summary for the assistant: which
 * trends can be claimed, which facts and reasons can be stated, and which limitations must be
 * admitted. Compose is the entry point. It first runs FindConflicts, and any conflict it finds
 * drops the matching comparisons and statements. It then builds readiness-state comparisons and
 * completed-period flow comparisons, both through Compare. Statements and Limitations are derived
 * from that comparison list and the current period. SourcesFor and IsEmpty are standalone helpers
 * that callers use before composing.
 */
using PririVel.Domain.Assistant;
using PririVel.Domain.Tenancy;

namespace PririVel.Application.Assistant;

/// <summary>
/// Business policies over a prepared history: comparisons, readiness sources,
/// conflicts and honest limitations.
/// </summary>
internal static class AssistantHistoryPolicy
{
    /// <summary>
    /// Days between acceptance and our notification are noise up to this point:
    /// an invoice received Monday is not a two-day lag.
    /// </summary>
    public const int LagToleranceDays = 1;

    /// <summary>Receptions below this are counted, not reported as a median.</summary>
    public const int MinLagSamples = 3;

    /// <summary>Whether the dataset can conclude nothing at all.</summary>
    public static bool IsEmpty(AccountingClientHistory h) =>
        h.Arrivals.Count == 0 &&
        h.RequestFlow.Count == 0 &&
        h.Processing.Count == 0 &&
        (h.RequestState is null || h.RequestState.OpenNow == 0) &&
        h.Readiness.All(r => r.Signals.All(s => !s.Evaluated || s.Count == 0
            || s.Type == AccountingMonthlyReadinessSignalType.BankMovementsEvaluated));

    /// <summary>The readiness sources a focus is allowed to narrate.</summary>
    public static AccountingHistorySources SourcesFor(AssistantHistoryFocus focus) => focus switch
    {
        AssistantHistoryFocus.Readiness or AssistantHistoryFocus.Reconciliation
            => AccountingHistorySources.Readiness,
        AssistantHistoryFocus.Documents => AccountingHistorySources.Arrivals,
        AssistantHistoryFocus.Requests => AccountingHistorySources.Requests,
        AssistantHistoryFocus.Processing => AccountingHistorySources.Processing,
        _ => AccountingHistorySources.All,
    };

    /// <summary>
    /// Compares a latest value against a baseline. Difference inside the
    /// tolerance is noise, not a trend; a partially conflicting baseline is
    /// reported as partial evidence rather than a trend.
    /// </summary>
    public static AssistantComparisonDirection Compare(
        int latest, IReadOnlyList<int> earlier, int tolerance = 0)
    {
        // An empty baseline gives NotComparable rather than a trend. Callers strip null points
        // before passing the baseline, so this also covers a history whose earlier values were all
        // unevaluated.
        if (earlier.Count == 0) return AssistantComparisonDirection.NotComparable;
        // A value must differ by strictly more than the tolerance to count. With latest 5, earlier
        // [4, 3] and tolerance 1, only 3 counts as lower than 5, so higher is 1 and the result is
        // Mixed; with tolerance 0 both count and the result is MoreThanBefore.
        var higher = earlier.Count(value => latest - value > tolerance);
        var lower = earlier.Count(value => value - latest > tolerance);
        if (higher == earlier.Count) return AssistantComparisonDirection.MoreThanBefore;
        if (lower == earlier.Count) return AssistantComparisonDirection.LessThanBefore;
        // SameAsBefore requires every earlier value to sit inside the tolerance. Any mix of
        // higher, lower or equal values ends up as Mixed.
        if (higher == 0 && lower == 0) return AssistantComparisonDirection.SameAsBefore;
        return AssistantComparisonDirection.Mixed;
    }

    /// <summary>
    /// Builds every comparison allowed by the available sources and the focus, then derives
    /// statements, limitations and conflict codes from the same list. A metric is left out, rather
    /// than reported as NotComparable, when its source is absent, its focus excludes it, or a
    /// conflict makes its data unreliable.
    /// </summary>
    public static AssistantBusinessHistory Compose(
        AccountingClientHistory history,
        AssistantHistoryFocus focus,
        bool asksWhy)
    {
        // Conflicts are computed first because they decide which comparisons and statements may be
        // produced at all.
        var conflicts = FindConflicts(history);
        var comparisons = new List<AssistantHistoryComparison>();

        // Readiness comparisons use every readiness snapshot, the current period included, because
        // they compare the current state against earlier states.
        if (history.Has(AccountingHistorySources.Readiness) && history.Readiness.Count > 0)
        {
            if (focus is AssistantHistoryFocus.All or AssistantHistoryFocus.Readiness)
            {
                comparisons.Add(StateComparison(
                    history, AssistantHistoryMetric.MissingDocuments,
                    AccountingMonthlyReadinessSignalType.EFaturaDocumentMissing));
                // When the requested counts over all periods add up to more than the currently
                // open requests, the requested-documents trend is not trusted and is skipped.
                if (!conflicts.Contains(Conflict.RequestsExceedOpen))
                {
                    comparisons.Add(StateComparison(
                        history, AssistantHistoryMetric.RequestedDocuments,
                        AccountingMonthlyReadinessSignalType.EFaturaDocumentRequested));
                }
            }

            // Reconciliation review is the one readiness metric that the Reconciliation focus also
            // allows.
            if (focus is AssistantHistoryFocus.All or AssistantHistoryFocus.Readiness
                or AssistantHistoryFocus.Reconciliation)
            {
                comparisons.Add(StateComparison(
                    history, AssistantHistoryMetric.ReconciliationReview,
                    AccountingMonthlyReadinessSignalType.ReconciliationAttention));
            }
        }

        // Flow metrics only use periods strictly before the current one, so a partly elapsed month
        // is never compared against full ones.
        var completed = history.Periods
            .Where(p => p.CompareTo(history.CurrentPeriod) < 0)
            .ToList();

        if (history.Has(AccountingHistorySources.Arrivals)
            && (focus == AssistantHistoryFocus.All || focus == AssistantHistoryFocus.Documents))
        {
            // A period with no arrival row counts as zero received documents rather than as
            // missing data.
            comparisons.Add(FlowComparison(
                AssistantHistoryMetric.DocumentsReceived, completed,
                p => history.Arrivals.FirstOrDefault(a => a.Period == p)?.Received ?? 0));

            if (!conflicts.Contains(Conflict.LagSamplesExceedReceived))
            {
                // Lag is only reported for periods with at least MinLagSamples samples and a
                // median. The median is rounded half away from zero, so 2.5 days becomes 3, and it
                // is compared with a one-day tolerance.
                comparisons.Add(FlowComparison(
                    AssistantHistoryMetric.ArrivalLagDays, completed, p =>
                    {
                        var arrivals = history.Arrivals.FirstOrDefault(a => a.Period == p);
                        return arrivals is { LagSamples: >= MinLagSamples }
                               && arrivals.MedianLagDays is { } median
                            ? (int?)Math.Round(median, MidpointRounding.AwayFromZero)
                            : null;
                    }, tolerance: LagToleranceDays));
            }
        }

        // As with arrivals, a period with no request-flow row counts as zero opened and zero
        // resolved.
        if (history.Has(AccountingHistorySources.Requests)
            && (focus == AssistantHistoryFocus.All || focus == AssistantHistoryFocus.Requests))
        {
            comparisons.Add(FlowComparison(
                AssistantHistoryMetric.RequestsOpened, completed,
                p => history.RequestFlow.FirstOrDefault(f => f.Period == p)?.Opened ?? 0));
            comparisons.Add(FlowComparison(
                AssistantHistoryMetric.RequestsResolved, completed,
                p => history.RequestFlow.FirstOrDefault(f => f.Period == p)?.Resolved ?? 0));
        }

        // A retried-failure count above the failed count drops the whole failure trend.
        if (history.Has(AccountingHistorySources.Processing)
            && (focus == AssistantHistoryFocus.All || focus == AssistantHistoryFocus.Processing)
            && !conflicts.Contains(Conflict.RetryExceedsFailed))
        {
            comparisons.Add(FlowComparison(
                AssistantHistoryMetric.ProcessingFailures, completed,
                p => history.Processing.FirstOrDefault(f => f.Period == p)?.FailedNow ?? 0));
        }

        // The reported readiness state is the state of the current period's snapshot only. It is
        // null when the readiness source is absent or no snapshot matches the current period.
        var readiness = history.Has(AccountingHistorySources.Readiness)
            ? history.Readiness.FirstOrDefault(r => r.Period == history.CurrentPeriod)?.State
            : null;

        return new AssistantBusinessHistory(
            history, focus, readiness, comparisons,
            Statements(history, focus, asksWhy, comparisons, conflicts),
            Limitations(history, focus, comparisons),
            conflicts.Select(ConflictCode).ToList());
    }

    /// <summary>
    /// Builds a series of one point per readiness snapshot, ordered by period. A signal that is
    /// absent or unevaluated becomes a null point and is not treated as zero.
    /// </summary>
    private static AssistantHistoryComparison StateComparison(
        AccountingClientHistory history,
        AssistantHistoryMetric metric,
        AccountingMonthlyReadinessSignalType signal)
    {
        var series = history.Readiness
            .Select(r =>
            {
                var s = r.Signal(signal);
                return new AssistantHistoryPoint(
                    r.Period, s is { Evaluated: true } ? s.Count : null);
            })
            .OrderBy(p => p.Period)
            .ToList();

        // Earlier points keep their nulls so the full series can be shown, but only non-null
        // values reach Compare. A current point with a null value makes the metric NotComparable.
        var current = series.FirstOrDefault(p => p.Period == history.CurrentPeriod);
        var earlier = series.Where(p => p.Period != history.CurrentPeriod).ToList();

        var direction = current is { Value: { } latest } && earlier.Count > 0
            ? Compare(latest, earlier.Where(p => p.Value is not null).Select(p => p.Value!.Value).ToList())
            : AssistantComparisonDirection.NotComparable;

        return new AssistantHistoryComparison(metric, direction, current, earlier, series);
    }

    /// <summary>
    /// Compares the last completed period against the completed periods before it. The latest point
    /// is the last one in the order of history.Periods, so the trend depends on that order.
    /// </summary>
    private static AssistantHistoryComparison FlowComparison(
        AssistantHistoryMetric metric,
        IReadOnlyList<AccountingHistoryPeriod> completed,
        Func<AccountingHistoryPeriod, int?> valueOf,
        int tolerance = 0)
    {
        var series = completed.Select(p => new AssistantHistoryPoint(p, valueOf(p))).ToList();
        // With fewer than two completed periods there is nothing to compare against, so the result
        // is NotComparable with an empty baseline.
        if (series.Count < 2)
        {
            return new AssistantHistoryComparison(
                metric, AssistantComparisonDirection.NotComparable,
                series.LastOrDefault(), Array.Empty<AssistantHistoryPoint>(), series);
        }

        var latest = series[^1];
        // Null earlier values, such as lag periods below the sample minimum, are dropped from the
        // baseline. If none remain, or the latest value is null, the result is NotComparable.
        var earlier = series.Take(series.Count - 1).Where(p => p.Value is not null).ToList();
        var direction = latest is { Value: { } value } && earlier.Count > 0
            ? Compare(value, earlier.Select(p => p.Value!.Value).ToList(), tolerance)
            : AssistantComparisonDirection.NotComparable;

        return new AssistantHistoryComparison(metric, direction, latest, earlier, series);
    }

    /// <summary>
    /// Produces the snake-case codes exposed on the result. Every value not listed explicitly maps
    /// to retry_exceeds_failed.
    /// </summary>
    private static string ConflictCode(Conflict conflict) => conflict switch
    {
        Conflict.RequestsExceedOpen => "requests_exceed_open",
        Conflict.RemindersExceedOpen => "reminders_exceed_open",
        Conflict.LagSamplesExceedReceived => "lag_samples_exceed_received",
        _ => "retry_exceeds_failed",
    };

    private enum Conflict
    {
        RequestsExceedOpen,
        RemindersExceedOpen,
        LagSamplesExceedReceived,
        RetryExceedsFailed,
    }

    /// <summary>
    /// Contradicting source pairs. A sum that overshoots, a subset counter
    /// above its whole, or a retried set larger than the failed set means the
    /// periods do not share one data cut.
    /// </summary>
    private static HashSet<Conflict> FindConflicts(AccountingClientHistory history)
    {
        // Each check needs only the sources it compares, so a conflict can only be raised between
        // sources the history actually contains.
        var found = new HashSet<Conflict>();

        if (history.Has(AccountingHistorySources.Readiness)
            && history.Has(AccountingHistorySources.Requests)
            && history.RequestState is { } state)
        {
            // Requested counts are summed across every evaluated snapshot, not only the current
            // one. For example, 2 requested in one month and 3 in another give 5, which conflicts
            // with 4 open requests.
            var documented = history.Readiness
                .Select(r => r.Signal(AccountingMonthlyReadinessSignalType.EFaturaDocumentRequested))
                .Where(s => s is { Evaluated: true })
                .Sum(s => s!.Count);
            if (documented > state.OpenNow) found.Add(Conflict.RequestsExceedOpen);
        }

        // Open requests with a reminder are a subset of all open requests, so more reminders than
        // open requests is contradictory.
        if (history.Has(AccountingHistorySources.Requests)
            && history.RequestState is { } stateNow
            && stateNow.OpenWithReminder > stateNow.OpenNow)
        {
            found.Add(Conflict.RemindersExceedOpen);
        }

        // A single period with more lag samples than received documents is enough to flag the
        // arrivals source.
        if (history.Has(AccountingHistorySources.Arrivals)
            && history.Arrivals.Any(a => a.LagSamples > a.Received))
        {
            found.Add(Conflict.LagSamplesExceedReceived);
        }

        if (history.Has(AccountingHistorySources.Processing)
            && history.Processing.Any(p => p.FailedAfterRetry > p.FailedNow))
        {
            found.Add(Conflict.RetryExceedsFailed);
        }

        return found;
    }

    /// <summary>
    /// Statements carry a kind, a code and the fact keys that support them. Facts and reasons come
    /// from the current period, comparisons come from the list Compose already built, and
    /// conflicting sources are left out.
    /// </summary>
    private static List<AssistantHistoryStatement> Statements(
        AccountingClientHistory history,
        AssistantHistoryFocus focus,
        bool asksWhy,
        IReadOnlyList<AssistantHistoryComparison> comparisons,
        HashSet<Conflict> conflicts)
    {
        var statements = new List<AssistantHistoryStatement>();
        var current = history.CurrentPeriod;

        if (history.Has(AccountingHistorySources.Readiness))
        {
            var snapshot = history.Readiness.FirstOrDefault(r => r.Period == current);
            if (snapshot is not null)
            {
                statements.Add(new AssistantHistoryStatement(
                    AssistantStatementKind.Fact, "readiness_state",
                    new[] { AssistantHistoryFacts.Key("readiness_state", current) }));

                // Blockers are only listed when the current state requires attention, and only
                // from evaluated signals that themselves require attention. If none qualify, no
                // reason statement is added.
                if (snapshot.State == AccountingMonthlyReadinessState.AttentionRequired)
                {
                    var blockers = snapshot.Signals
                        .Where(s => s is { Evaluated: true, RequiresAttention: true })
                        .Select(s => AssistantHistoryFacts.Key(
                            AssistantHistoryFacts.SignalName(s.Type), current))
                        .ToList();
                    if (blockers.Count > 0)
                    {
                        statements.Add(new AssistantHistoryStatement(
                            AssistantStatementKind.SupportedReason, "readiness_blocked_by", blockers));
                    }
                }
            }
        }

        // Every comparison that reached a direction, Mixed included, becomes a comparison
        // statement.
        foreach (var comparison in comparisons.Where(
                     c => c.Direction != AssistantComparisonDirection.NotComparable))
        {
            statements.Add(new AssistantHistoryStatement(
                AssistantStatementKind.Comparison,
                "compare_" + AssistantHistoryFacts.MetricName(comparison.Metric),
                new[] { AssistantHistoryFacts.CompareKey(comparison.Metric) }));
        }

        if (history.Has(AccountingHistorySources.Requests)
            && history.RequestState is not null
            && !conflicts.Contains(Conflict.RemindersExceedOpen))
        {
            statements.Add(new AssistantHistoryStatement(
                AssistantStatementKind.Fact, "requests_state",
                new[] { "history.requests_open_now", "history.requests_open_with_reminder" }));
        }

        if (history.Has(AccountingHistorySources.Processing)
            && history.Processing.Count > 0
            && !conflicts.Contains(Conflict.RetryExceedsFailed))
        {
            statements.Add(new AssistantHistoryStatement(
                AssistantStatementKind.Fact, "processing_recurrence",
                new[] { "history.processing_recurrence", "history.processing_failure_periods" }));
        }

        // The correlation is stated only when both metrics rose against every earlier value. It
        // reports co-occurrence and makes no cause claim; if either metric was filtered out or not
        // comparable, Direction returns NotComparable and nothing is stated.
        if (Direction(comparisons, AssistantHistoryMetric.MissingDocuments)
            == AssistantComparisonDirection.MoreThanBefore
            && Direction(comparisons, AssistantHistoryMetric.ProcessingFailures)
            == AssistantComparisonDirection.MoreThanBefore)
        {
            statements.Add(new AssistantHistoryStatement(
                AssistantStatementKind.Correlation, "missing_and_failures_rise_together",
                new[]
                {
                    AssistantHistoryFacts.CompareKey(AssistantHistoryMetric.MissingDocuments),
                    AssistantHistoryFacts.CompareKey(AssistantHistoryMetric.ProcessingFailures),
                }));
        }

        // A why question is answered with an UnknownCause statement that lists the supporting
        // facts and names no cause. Processing and Reconciliation focus never get this statement.
        if (asksWhy
            && focus is AssistantHistoryFocus.All or AssistantHistoryFocus.Readiness
                or AssistantHistoryFocus.Documents or AssistantHistoryFocus.Requests)
        {
            var keys = new List<string>();

            if (history.Has(AccountingHistorySources.Readiness))
            {
                var snapshot = history.Readiness.FirstOrDefault(r => r.Period == current);
                if (snapshot is not null)
                {
                    // The requested signal is skipped under the RequestsExceedOpen conflict.
                    // Either signal is listed only when it was evaluated for the current period
                    // with a count above zero.
                    foreach (var type in new[]
                             {
                                 AccountingMonthlyReadinessSignalType.EFaturaDocumentMissing,
                                 AccountingMonthlyReadinessSignalType.EFaturaDocumentRequested,
                             }
                             .Where(type => type != AccountingMonthlyReadinessSignalType.EFaturaDocumentRequested
                                            || !conflicts.Contains(Conflict.RequestsExceedOpen))
                             .Where(type => snapshot.Signal(type) is { Evaluated: true } s && s.Count > 0))
                    {
                        keys.Add(AssistantHistoryFacts.Key(
                            AssistantHistoryFacts.SignalName(type), current));
                    }
                }
            }

            if (history.Has(AccountingHistorySources.Requests)
                && history.RequestState is { OpenNow: > 0 })
            {
                keys.Add("history.requests_open_now");
            }

            // Without any supporting key the why statement is omitted instead of being emitted
            // empty.
            if (keys.Count > 0)
            {
                statements.Add(new AssistantHistoryStatement(
                    AssistantStatementKind.UnknownCause, "why_documents_not_sent", keys));
            }
        }

        return statements;
    }

    /// <summary>
    /// A metric that was never built into the comparison list reads as NotComparable.
    /// </summary>
    internal static AssistantComparisonDirection Direction(
        IEnumerable<AssistantHistoryComparison> comparisons, AssistantHistoryMetric metric) =>
        comparisons.FirstOrDefault(c => c.Metric == metric)?.Direction
        ?? AssistantComparisonDirection.NotComparable;

    /// <summary>What the period boundaries alone do not explain.</summary>
    private static List<string> Limitations(
        AccountingClientHistory history,
        AssistantHistoryFocus focus,
        IReadOnlyList<AssistantHistoryComparison> comparisons)
    {
        var limitations = new List<string>();

        // Each limitation below is added on its own, so several can appear together. A history
        // with no sources adds at most lookback_limited.
        if (history.LookbackLimited) limitations.Add("lookback_limited");

        // With more than one period, readiness reflects only the present state, so it is flagged
        // as current-only.
        if (history.Has(AccountingHistorySources.Readiness)
            && history.Periods.Count > 1
            && history.Readiness.Count > 0)
        {
            limitations.Add("state_is_current");
        }

        // With more than one period, any flow source includes the current, unfinished period, so
        // that period is flagged as partial.
        if ((history.Has(AccountingHistorySources.Arrivals)
             || history.Has(AccountingHistorySources.Requests)
             || history.Has(AccountingHistorySources.Processing))
            && history.Periods.Count > 1)
        {
            limitations.Add("current_period_partial");
        }

        if (history.Has(AccountingHistorySources.Requests)
            && history.RequestState is { OpenWithReminder: > 0 })
        {
            limitations.Add("last_reminder_only");
        }

        if (history.Has(AccountingHistorySources.Processing) && history.Processing.Count > 0)
        {
            limitations.Add("failures_are_a_floor");
        }

        // Flags a completed period that received documents but had too few lag samples to give a
        // median. Such a period shows a null lag point instead of a value.
        if (history.Has(AccountingHistorySources.Arrivals)
            && focus is AssistantHistoryFocus.All or AssistantHistoryFocus.Documents
            && history.Arrivals.Any(a => a.Period.CompareTo(history.CurrentPeriod) < 0
                                         && a.Received > 0 && a.LagSamples < MinLagSamples))
        {
            limitations.Add("small_sample");
        }

        return limitations;
    }
}
