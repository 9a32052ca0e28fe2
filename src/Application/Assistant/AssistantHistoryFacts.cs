using PririVel.Common.Text;
using PririVel.Common.Time;
using PririVel.Domain.Assistant;
using PririVel.Domain.Tenancy;

namespace PririVel.Application.Assistant;

/// <summary>
/// Translates the composed read model (<see cref="AssistantBusinessHistory"/>) into
/// deterministic cited facts.
///
/// Each fact has one key, one label and one value, so a reply cannot show one number
/// while citing a differently-valued key. The builders here are the only factory of
/// history and comparison keys, so two callers cannot drift.
/// </summary>
internal static class AssistantHistoryFacts
{
    /// <summary>Key of the fact for <paramref name="name"/> inside <paramref name="period"/>.</summary>
    public static string Key (string name, AccountingHistoryPeriod period) => "history." + name + "." + period.Key;

    /// <summary>Key of the fact comparing a <paramref name="metric"/> between the first and the last month.</summary>
    public static string CompareKey (AssistantHistoryMetric metric) => "history.compare." + MetricName(metric);

    /// <summary>Stable name of a metric.</summary>
    public static string MetricName (AssistantHistoryMetric metric) => metric switch
    {
        AssistantHistoryMetric.MissingDocuments => "missing_documents",
        AssistantHistoryMetric.RequestedDocuments => "requested_documents",
        AssistantHistoryMetric.ReconciliationReview => "reconciliation_review",
        AssistantHistoryMetric.DocumentsReceived => "documents_received",
        AssistantHistoryMetric.ArrivalLagDays => "arrival_lag_days",
        AssistantHistoryMetric.RequestsOpened => "requests_opened",
        AssistantHistoryMetric.RequestsResolved => "requests_resolved",
        _ => "processing_failures"
    };

    /// <summary>
    /// Stable name of a readiness signal's fact. A type this does not name still gets
    /// a distinct fact; it is never folded into another one.
    /// </summary>
    public static string SignalName (AccountingMonthlyReadinessSignalType type) => type switch
    {
        AccountingMonthlyReadinessSignalType.DocumentProcessingFailed => "failed_documents",
        AccountingMonthlyReadinessSignalType.EFaturaDocumentMissing => "missing_documents",
        AccountingMonthlyReadinessSignalType.EFaturaDocumentRequested => "requested_documents",
        AccountingMonthlyReadinessSignalType.BankMovementsEvaluated => "bank_movements",
        AccountingMonthlyReadinessSignalType.ReconciliationAttention => "reconciliation_review",
        _ => type.ToString().ToLowerInvariant()
    };

    /// <summary>Human label of a fact name.</summary>
    public static string Label (string name) => name switch
    {
        "readiness_state" => "Preparação do mês",
        "missing_documents" => "e-Fatura sem documento",
        "requested_documents" => "Pedidos por receber",
        "failed_documents" => "Documentos com falha",
        "reconciliation_review" => "Reconciliação a rever",
        "bank_movements" => "Movimentos bancários",
        "documents_received" => "Documentos recebidos",
        "arrival_lag_days" => "Atraso mediano da receção (dias)",
        "arrival_lag_samples" => "Documentos com data de emissão",
        "requests_opened" => "Pedidos abertos",
        "requests_resolved" => "Pedidos resolvidos",
        "processing_failures" => "Falhas de processamento",
        "processing_failures_after_retry" => "Falhas já reprocessadas",
        _ => name
    };

    /// <summary>Human month name, e.g. «fevereiro de 2026».</summary>
    public static string MonthLabel (AccountingHistoryPeriod period)
        => PortugueseMonthName.FromMonth(period.Month).ToLowerInvariant() + " de " + period.Year.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>A UTC instant rendered as the Lisbon date the accountant sees.</summary>
    public static string LisbonDate (DateTimeOffset utc)
        => TimeZoneInfo.ConvertTime(utc, LisbonTime.GetTimeZone()).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    private static string Count (int n) => n.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public static List<AssistantFact> Build (AssistantBusinessHistory composed)
    {
        // Every fact carries the client tenant as both of its tenant arguments, so the whole list
        // belongs to exactly one client.
        var (client, facts) = (composed.Source.ClientTenantId, new List<AssistantFact>());
        var source = composed.Source;
        // Periods[0] is taken as the oldest month of the window, so an empty Periods list throws
        // here; the window fact below relies on it being the start.
        var first = source.Periods[0];

        // Every fact goes through Add, so key, label and value are fixed together and cannot
        // disagree inside one fact.
        void Add (string key, string label, string value, AssistantFactValueType type) => facts.Add(new AssistantFact(key, label, value, type, client, client));
        // Month keys end in the period key and labels end in the month name, e.g. «Pedidos abertos
        // (fevereiro de 2026)» for a February 2026 period.
        void Month (string name, AccountingHistoryPeriod period, string value, AssistantFactValueType type = AssistantFactValueType.Count)
            => Add(Key(name, period), Label(name) + " (" + MonthLabel(period) + ")", value, type);

        Add("history.window", "Período analisado", first.Key + ".." + source.CurrentPeriod.Key, AssistantFactValueType.Text);
        Add("history.lookback_periods", "Meses analisados", Count(source.Periods.Count), AssistantFactValueType.Count);
        if (source.LookbackLimited)
            Add("history.lookback_limited", "Janela limitada ao máximo permitido", "true", AssistantFactValueType.Boolean);

        // NotComparable comparisons give no fact at all, so a reply has nothing to cite for them
        // rather than a neutral value.
        foreach (var comparison in composed.Comparisons.Where(c => c.Direction != AssistantComparisonDirection.NotComparable))
            Add(CompareKey(comparison.Metric), "Comparação · " + Label(MetricName(comparison.Metric)), comparison.Direction.ToString(), AssistantFactValueType.State);

        // Aggregations — only where the underlying series exists, and not where the
        // value would contradict what the per-period facts show.
        var conflicts = composed.Conflicts;
        // The aggregate request facts need both the Requests source and a request state; if either
        // is absent, none of them is emitted.
        if (source.Has(AccountingHistorySources.Requests) && source.RequestState is { } requestState)
        {
            Add("history.requests_open_now", "Pedidos de documentos em aberto", Count(requestState.OpenNow), AssistantFactValueType.Count);
            // When reminders exceed open requests, both the reminder count and the last-reminder
            // date are withheld, since either would contradict the open count.
            if (!conflicts.Contains("reminders_exceed_open"))
            {
                Add("history.requests_open_with_reminder", "Pedidos em aberto com lembrete enviado", Count(requestState.OpenWithReminder), AssistantFactValueType.Count);
                if (requestState.LastReminderUtc is { } reminded)
                    Add("history.last_reminder", "Último lembrete enviado", LisbonDate(reminded), AssistantFactValueType.Date);
            }
            // The oldest open request is given even under the reminder conflict, because it does
            // not depend on reminder counts.
            if (requestState.OldestOpenUtc is { } oldest)
                Add("history.oldest_open_request", "Pedido em aberto mais antigo", LisbonDate(oldest), AssistantFactValueType.Date);
        }

        // Under the retry conflict the recurrence summary is dropped together with the per-month
        // failure facts further down, so no failure number shows alone.
        if (source.Has(AccountingHistorySources.Processing) && !conflicts.Contains("retry_exceeds_failed"))
        {
            // Only months with FailedNow above zero count; months that had failures and then
            // recovered fully do not.
            var periodsWithFailures = source.Processing.Count(p => p.FailedNow > 0);
            Add("history.processing_failure_periods", "Meses com falhas registadas", Count(periodsWithFailures), AssistantFactValueType.Count);
            // Zero months gives None, one gives Isolated, two or more give Recurrent; e.g.
            // failures in March and May give Recurrent.
            Add("history.processing_recurrence", "Recorrência das falhas", periodsWithFailures switch
            {
                0 => "None",
                1 => "Isolated",
                _ => "Recurrent"
            }, AssistantFactValueType.State);
        }

        // Facts are listed newest month first, so the current month comes before older ones.
        foreach (var period in source.Periods.OrderByDescending(p => p))
        {
            var atCurrent = period == source.CurrentPeriod;
            Add("history.period." + period.Key, "Mês", period.Key, AssistantFactValueType.Text);

            // A month with no readiness row gets no readiness facts, not zero counts.
            if (source.Has(AccountingHistorySources.Readiness)
                && source.Readiness.FirstOrDefault(r => r.Period == period) is { } readiness)
            {
                Month("readiness_state", period, readiness.State.ToString(), AssistantFactValueType.State);
                // Missing documents, requested documents and reconciliation are given for
                // every month; requested documents are left out when the open-request
                // counts conflict, the total then comes from `history.requests_open_now`.
                foreach (var type in new[] { AccountingMonthlyReadinessSignalType.EFaturaDocumentMissing, AccountingMonthlyReadinessSignalType.EFaturaDocumentRequested, AccountingMonthlyReadinessSignalType.ReconciliationAttention })
                    if (type != AccountingMonthlyReadinessSignalType.EFaturaDocumentRequested || !conflicts.Contains("requests_exceed_open"))
                        if (readiness.Signal(type) is { Evaluated: true } signal)
                            Month(SignalName(type), period, Count(signal.Count));
                // Failed documents and bank movements are given for the current month only.
                if (atCurrent)
                    foreach (var type in new[] { AccountingMonthlyReadinessSignalType.DocumentProcessingFailed, AccountingMonthlyReadinessSignalType.BankMovementsEvaluated })
                        if (readiness.Signal(type) is { Evaluated: true } signal)
                            Month(SignalName(type), period, Count(signal.Count));
            }

            if (source.Has(AccountingHistorySources.Arrivals))
            {
                var arrivals = source.Arrivals.FirstOrDefault(a => a.Period == period);
                // A month with no arrivals row still reports 0 received, unlike readiness, so
                // every analysed month has a received count.
                Month("documents_received", period, Count(arrivals?.Received ?? 0));
                // Below 3 samples the median lag is withheld so nothing downstream can
                // state it; the count of samples is itself a fact to cite.
                if (!conflicts.Contains("lag_samples_exceed_received") && arrivals is { LagSamples: > 0 })
                {
                    Month("arrival_lag_samples", period, Count(arrivals.LagSamples));
                    // Median lag is rounded half away from zero, e.g. 2.5 days becomes 3 and 2.4
                    // becomes 2.
                    if (arrivals.LagSamples >= AssistantHistoryPolicy.MinLagSamples && arrivals.MedianLagDays is { } median)
                        Month("arrival_lag_days", period, Count((int)Math.Round(median, MidpointRounding.AwayFromZero)));
                }
            }

            if (source.Has(AccountingHistorySources.Requests))
            {
                var flow = source.RequestFlow.FirstOrDefault(f => f.Period == period);
                // Missing flow rows read as 0 opened and 0 resolved, so the series has no gaps.
                Month("requests_opened", period, Count(flow?.Opened ?? 0));
                Month("requests_resolved", period, Count(flow?.Resolved ?? 0));
            }

            if (source.Has(AccountingHistorySources.Processing)
                && !conflicts.Contains("retry_exceeds_failed"))
            {
                var processing = source.Processing.FirstOrDefault(p => p.Period == period);
                Month("processing_failures", period, Count(processing?.FailedNow ?? 0));
                // The after-retry count appears only when positive, while FailedNow is always
                // given, 0 included.
                if (processing != null && processing.FailedAfterRetry > 0)
                    Month("processing_failures_after_retry", period, Count(processing.FailedAfterRetry));
            }
        }

        return facts;
    }
}
