using System;
using System.Collections.Generic;
using System.Linq;
using PririVel.Domain.Assistant;

namespace PririVel.Application.Assistant;

/// <summary>
/// Fail-closed validation of a proposed <see cref="AssistantPlan"/>. The proposal is never
/// trusted: every step must use a catalogued intent/tool/scope pair and concrete, in-range
/// filters, and each (tool, scope) read may appear only once. Any defect rejects the
/// whole plan (<see cref="AssistantPlanRejection"/>); there is no partial or best-effort
/// acceptance. The validated plan is rebuilt from the catalogue, so a provider can never widen
/// or rename a step beyond what the fixed catalogue allows.
/// </summary>
public static class AssistantPlanValidator
{
    /// <summary>
    /// Validates <paramref name="proposed"/>, bounded by <paramref name="maxReads"/> (clamped to
    /// at least 1). <paramref name="trustedFilters"/> permits the history filters
    /// (<see cref="AssistantReadFilters.HistoryPeriods"/> and a defined
    /// <see cref="AssistantReadFilters.Focus"/>), a defined usage window and document selectors
    /// to survive into the rebuilt plan. It MUST stay <c>false</c> for provider proposals
    /// (the safe default).
    /// </summary>
    public static (AssistantPlan? Plan, AssistantPlanRejection Rejection) Validate(
        AssistantPlan? proposed, int maxReads, bool trustedFilters = false)
    {
        // Checks run cheapest-first and each returns at once, so a plan with several defects
        // reports only the first one hit here.
        if (proposed is null) return (null, AssistantPlanRejection.Missing);
        if (!Enum.IsDefined(proposed.Intent)) return (null, AssistantPlanRejection.UndefinedIntent);
        if (proposed.Reads is null || proposed.Reads.Count == 0)
            return (null, AssistantPlanRejection.NoReads);
        // A maxReads of 0 or below still allows one read. For example, maxReads = 0 with two reads
        // is TooManyReads, but one read passes.
        if (proposed.Reads.Count > Math.Max(1, maxReads))
            return (null, AssistantPlanRejection.TooManyReads);
        // Only intents the catalogue marks as multi-read may carry more than one step, before any
        // step is inspected.
        if (proposed.Reads.Count > 1 && !AssistantPlanCatalog.AllowsMultipleReads(proposed.Intent))
            return (null, AssistantPlanRejection.SeveralReadsNotAllowed);

        // The chained intent is shape-checked, not merely catalogued — a portfolio producer
        // followed by a selected-client readiness consumer fed by the producer's clients.
        // Anything else is structurally malformed and must not reach execution. The fixed
        // pair is rebuilt exactly like the single-read intents.
        if (proposed.Intent == AssistantPlanIntent.ChainedClientReadiness)
        {
            // The consumer's only legal filters are a real 1..12 month together with a
            // 2000..2100 year (or neither) — re-validated here and carried over.
            if (proposed.Reads.Count != 2
                || proposed.Reads[0] is not { } producer || proposed.Reads[1] is not { } consumer
                || !AssistantPlanCatalog.IsChainProducer(producer.Tool)
                || producer.Scope != AssistantReadScope.Portfolio
                || producer.Input != AssistantStepInput.None
                || consumer.Tool != AssistantTool.GetBusinessReadiness
                || consumer.Scope != AssistantReadScope.SelectedClient
                || consumer.Input != AssistantStepInput.PreviousClients)
            {
                // One rejection covers every shape defect, including a null step in either
                // position.
                return (null, AssistantPlanRejection.InvalidChain);
            }
            var chainFilters = consumer.EffectiveFilters;
            // Month and year must come together. Month 3 with no year, or year 2024 with no month,
            // is InvalidPeriod, just as month 13 or year 1999 is.
            if ((chainFilters.Month is { } chainMonth && (chainMonth is < 1 or > 12))
                || (chainFilters.Year is { } chainYear && (chainYear is < 2000 or > 2100))
                || ((chainFilters.Month is null) != (chainFilters.Year is null)))
            {
                return (null, AssistantPlanRejection.InvalidPeriod);
            }
            // The producer is rebuilt with no filters, so whatever the proposal attached to it is
            // discarded.
            var chainedPlan = new AssistantPlan(
                proposed.Intent,
                new[]
                {
                    new AssistantReadStep(
                        producer.Tool,
                        AssistantReadScope.Portfolio,
                        Filters: null,
                        AssistantStepInput.None),
                    new AssistantReadStep(
                        // The consumer is rebuilt from the catalogue; only the re-validated
                        // period survives, so the chain checks the resolved period of that read.
                        AssistantTool.GetBusinessReadiness,
                        AssistantReadScope.SelectedClient,
                        new AssistantReadFilters(chainFilters.Year, chainFilters.Month, null, null, null, null),
                        AssistantStepInput.PreviousClients),
                });
            return (chainedPlan, AssistantPlanRejection.None);
        }

        // This runs before the per-step loop. Null steps are skipped here and rejected in the loop
        // as UndefinedTool.
        if (proposed.Reads.Any(r => r is not null && r.Input != AssistantStepInput.None))
        {
            // A dependency input is reachable only through the chain pair above; a plan
            // proposing one anywhere else is structurally malformed.
            return (null, AssistantPlanRejection.InvalidChain);
        }

        var reads = new List<AssistantReadStep>(proposed.Reads.Count);
#pragma warning disable IDE0078 // the existing covered null-pattern formulation stays auditable
        // Keyed on the pair, so one tool may be read at two different scopes but not twice at the
        // same scope.
        var seen = new HashSet<(AssistantTool Tool, AssistantReadScope Scope)>();
        foreach (var read in proposed.Reads)
        {
            // A null step is reported as UndefinedTool, not under a separate reason.
            if (read is null || !Enum.IsDefined(read.Tool)) return (null, AssistantPlanRejection.UndefinedTool);
            if (!Enum.IsDefined(read.Scope)) return (null, AssistantPlanRejection.UndefinedScope);
            if (!AssistantPlanCatalog.AllowedTools(proposed.Intent).Contains(read.Tool))
                return (null, AssistantPlanRejection.ToolNotAllowedForIntent);
            if (!AssistantPlanCatalog.ScopeAllowed(proposed.Intent, read.Tool, read.Scope))
                return (null, AssistantPlanRejection.IncompatibleScope);
            // The duplicate test comes after the catalogue tests, so a repeated disallowed step is
            // reported as disallowed, not duplicated.
            if (!seen.Add((read.Tool, read.Scope))) return (null, AssistantPlanRejection.DuplicateRead);

            var filters = read.EffectiveFilters;
            // The period checks apply to every tool, including ones that later drop the period. A
            // bad month rejects the plan even where it would not survive.
            if (filters.Month is { } month && month is < 1 or > 12)
                return (null, AssistantPlanRejection.InvalidPeriod);
            if (filters.Year is { } year && year is < 2000 or > 2100)
                return (null, AssistantPlanRejection.InvalidPeriod);
            if ((filters.Month is null) != (filters.Year is null))
                return (null, AssistantPlanRejection.InvalidPeriod);

            // History never carries month or year. On the untrusted path it carries no filters at
            // all, even when valid ones were proposed.
            if (read.Tool == AssistantTool.GetBusinessHistory)
            {
                // The bounded-history filters survive only on the trusted path, range-checked;
                // an untrusted proposal gets no filters at all for this tool.
                if (trustedFilters
                    && filters.HistoryPeriods is { } periods && periods is < 1 or > AssistantHistoryIntent.MaxAskedPeriods)
                {
                    return (null, AssistantPlanRejection.InvalidPeriod);
                }
                // An undefined focus is reported as InvalidPeriod; no separate reason exists for
                // it.
                if (trustedFilters && filters.Focus is { } focus && !Enum.IsDefined(focus))
                    return (null, AssistantPlanRejection.InvalidPeriod);
                reads.Add(new AssistantReadStep(
                    read.Tool,
                    read.Scope,
                    trustedFilters ? new AssistantReadFilters(
                        null, null, null, null,
                        filters.Focus,
                        filters.HistoryPeriods) : null));
                continue;
            }

            // User-activity reads keep a defined usage window only on the trusted path and
            // only when no month was given.
            if (read.Tool == AssistantTool.GetPortfolioUserActivity
                && trustedFilters && filters.Month is null
                && filters.Window is { } usageWindow && Enum.IsDefined(usageWindow))
            {
                reads.Add(new AssistantReadStep(
                    read.Tool, read.Scope,
                    new AssistantReadFilters(null, null, null, usageWindow, null, null)));
                continue;
            }

            // Period tools accept ONLY a legal (month, year) — any other supplied filter is
            // dropped. Document-evidence reads carry their selectors on the trusted path only;
            // every other read carries no filters.
            if (AcceptsPeriod(read.Tool))
            {
                // Only year and month are copied; the other four filter slots are always null
                // here.
                reads.Add(new AssistantReadStep(
                    read.Tool,
                    read.Scope,
                    new AssistantReadFilters(
                        filters.Year,
                        filters.Month,
                        null, null, null, null)));
            }
            else
            {
                // Document selectors are kept only for document-evidence reads on the trusted
                // path. They are not range-checked here.
                var carried = read.Tool == AssistantTool.SearchClientDocumentEvidence
                    && trustedFilters
                    && filters.Documents is { } docs
                        ? new AssistantReadFilters(null, null, docs, null, null, null)
                        : null;
                reads.Add(new AssistantReadStep(read.Tool, read.Scope, carried));
            }
        }

        // Steps keep the proposed order; only their filters are rebuilt.
        return (new AssistantPlan(proposed.Intent, reads), AssistantPlanRejection.None);
#pragma warning restore IDE0078
    }

    /// <summary>
    /// Reduces <paramref name="plan"/> to what a model's plan can carry: the intent and, per read,
    /// the tool, scope and input, with the period only on tools that accept one. <paramref name="mode"/>
    /// tags the plan-source metric; the filters the server derives from <paramref name="question"/>
    /// are added afterwards by the orchestrator, as for a model's plan. Null reads stay null, for
    /// Validate to reject.
    /// </summary>
    public static AssistantPlan MinimizeForModel(AssistantPlan plan, string mode, string question)
    {
        AssistantMetrics.PlanSource.Add(1, new KeyValuePair<string, object?>("source", mode));
        return plan with
        {
            Reads = plan.Reads?.Select(read => read is null ? read! : new AssistantReadStep(
                read.Tool,
                read.Scope,
                AcceptsPeriod(read.Tool) ? new AssistantReadFilters(read.EffectiveFilters.Year, read.EffectiveFilters.Month) : null,
                read.Input)).ToList()!,
        };
    }

    /// <summary>Whether a catalogued tool accepts the bounded (year, month) switch.</summary>
    public static bool AcceptsPeriod(AssistantTool tool) => tool switch
    {
        AssistantTool.GetBusinessReadiness or
        AssistantTool.CorrelateEFaturaWithDocuments or
        AssistantTool.CorrelateDocumentsWithBankMovements or
        AssistantTool.GetPortfolioDocumentActivity or
        AssistantTool.GetPortfolioProcessingUsage or
        AssistantTool.GetPortfolioUserActivity => true,
        _ => false,
    };
}
