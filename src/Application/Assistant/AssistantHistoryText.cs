/*
 * Builds the European Portuguese answer the assistant gives about one client's accounting history.
 * Its input is an AssistantBusinessHistory that wraps the raw AccountingClientHistory together
 * with derived comparisons, statements, limitation codes and conflict codes. Compose is the entry
 * point and assembles paragraphs in a fixed order: the current-state or no-activity sentence,
 * bulleted comparison lines, request and processing commentary, notes ending with the analysed
 * span, then the unavailable-source and readiness disclaimers. These are joined by blank lines.
 * The helpers are stateless static functions sharing only the Priority ordering. Notes reads the
 * already formatted comparison lines by their text, so the labels in Describe and the prefixes
 * checked in Notes must stay in step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PririVel.Common.Text;
using PririVel.Domain.Assistant;
using PririVel.Domain.Tenancy;

namespace PririVel.Application.Assistant;

/// <summary>
/// Turns a composed business history into PT-PT prose.
/// Keep it concrete: numbers, weeks, months. No internal readiness-list keys
/// and nothing that sounds like the API.
/// </summary>
internal static class AssistantHistoryText
{
    /// <summary>Most comparison lines given in one answer.</summary>
    private const int MaxComparisonLines = 4;

    /// <summary>
    /// Each branch below appends at most one paragraph, so the order of the steps is the order the
    /// reader sees. Only the final notes paragraph, whose last sentence is always the analysed
    /// span, is guaranteed to be present.
    /// </summary>
    public static string Compose(AssistantBusinessHistory composed)
    {
        AccountingClientHistory history = composed.Source;
        string client = history.ClientName;

        // Gives up early when the number of unavailable sources equals the number of flags in
        // Sources, that is, when nothing asked for could be read. For example, with Arrivals and
        // Requests requested and both unavailable, only the retry message is returned.
        if (history.Unavailable.Count == history.Sources.CountFlags())
        {
            return $"Não foi possível obter o histórico de {client} neste momento. "
                + "Tente novamente dentro de instantes.";
        }

        List<string> paragraphs = new();
        // The history counts as empty only when the policy finds nothing and no source failed. A
        // failed source therefore never produces the "no activity" sentence, since the missing
        // data could explain the silence.
        bool empty = AssistantHistoryPolicy.IsEmpty(history) && history.Unavailable.Count == 0;
        // An empty history gets no comparison lines at all. Notes then sees an empty list, so the
        // notes about open items and the incomplete month cannot fire.
        List<string> comparison = empty ? new List<string>() : ComparisonLines(composed);

        List<string> stateSentences = new();

        string? state = State(composed);
        if (state is not null)
            stateSentences.Add(state);

        string? nothingRegistered = null;

        // If no activity source was asked about, NothingRegistered returns null and no sentence is
        // added. If the history is not empty, has no state sentence and has comparison lines, an
        // introduction such as "Sobre X, de janeiro a julho de 2025:" is added so the bullets do
        // not start the answer unannounced.
        if (empty)
        {
            nothingRegistered = NothingRegistered(history);

            if (nothingRegistered is not null)
                stateSentences.Add(
                    $"Não há atividade registada para {client} neste período: "
                    + $"sem {nothingRegistered}.");
        }
        else if (stateSentences.Count == 0 && comparison.Count > 0)
            stateSentences.Add($"Sobre {client}, {PeriodSpan(history)}:");

        if (stateSentences.Count > 0)
            paragraphs.Add(string.Join(" ", stateSentences));

        // All comparison lines form a single paragraph, with one bullet per line separated by
        // newlines instead of the blank lines used between paragraphs.
        if (comparison.Count > 0)
            paragraphs.Add(string.Join("\n", comparison.Select(line => "• " + line)));

        List<string> commentSentences = new();

        // The request commentary is skipped for an empty history because it would only restate
        // that nothing was registered.
        if (!empty)
        {
            string? requests = RequestState(composed);
            if (requests is not null)
                commentSentences.Add(requests);
        }

        // The same rule holds for processing: a history with nothing recorded gets no failure
        // commentary.
        if (!empty)
        {
            string? processing = Processing(composed);
            if (processing is not null)
                commentSentences.Add(processing);
        }

        // Unlike the request and processing commentary, the Correlation and UnknownCause
        // statements are checked even for an empty history. Each kind adds its fixed sentence
        // once, however many matching statements exist.
        if (composed.Statements.Any(s => s.Kind == AssistantStatementKind.Correlation))
            commentSentences.Add("Os documentos em falta e as falhas de processamento aumentaram nos mesmos "
                + "períodos; isso não indica que um seja a causa do outro.");

        if (composed.Statements.Any(s => s.Kind == AssistantStatementKind.UnknownCause))
            commentSentences.Add("Os registos não dizem porque é que os documentos ainda não chegaram.");

        if (commentSentences.Count > 0)
            paragraphs.Add(string.Join(" ", commentSentences));

        // This fallback fires only when no state, no comparison and no commentary was produced, so
        // the answer never starts with the notes alone.
        if (paragraphs.Count == 0)
            paragraphs.Add($"Ainda não há dados suficientes para comparar {client} neste período.");

        // The notes are told whether there was content (!empty), which controls the reminder and
        // failure-floor notes. The period span is appended afterwards, so this paragraph is never
        // empty.
        List<string> notes = Notes(composed, comparison, !empty);
        notes.Add($"Período analisado: {PeriodSpan(history)}.");
        paragraphs.Add(string.Join(" ", notes));

        // Each unavailable source is named through SourceName, so the reader knows which
        // conclusions were withheld.
        if (history.Unavailable.Count > 0)
        {
            List<string> sources = history.Unavailable.Select(SourceName).ToList();
            paragraphs.Add(
                $"Não consegui consultar {AssistantHumanText.Join(sources)} neste momento, "
                + "por isso não tiro conclusões que dependam disso.");
        }

        // The disclaimer appears whenever readiness data was requested, whatever the state
        // sentence said.
        if (history.Has(AccountingHistorySources.Readiness))
            paragraphs.Add("Isto é preparação operacional, não confirma o cumprimento fiscal.");

        return string.Join("\n\n", paragraphs);
    }

    /// <summary>
    /// The activities the history was asked about, listed as what was not found.
    /// Returns null when none of them was asked about.
    /// </summary>
    private static string? NothingRegistered(AccountingClientHistory history)
    {
        // The capacity matches the three activity sources checked below. Readiness is not an
        // activity, so it is never listed here.
        List<string> asked = new(3);

        if (history.Has(AccountingHistorySources.Arrivals))
            asked.Add("documentos recebidos");
        if (history.Has(AccountingHistorySources.Requests))
            asked.Add("pedidos de documentos");
        if (history.Has(AccountingHistorySources.Processing))
            asked.Add("falhas de processamento");

        // For example, with Arrivals and Processing requested, the list holds "documentos
        // recebidos" and "falhas de processamento", combined by AssistantHumanText.Join.
        return asked.Count == 0 ? null : AssistantHumanText.Join(asked);
    }

    /// <summary>
    /// Readiness, Arrivals and Requests have their own names. Processing, and any other value,
    /// falls to the default arm.
    /// </summary>
    private static string SourceName(AccountingHistorySources source) => source switch
    {
        AccountingHistorySources.Readiness => "a preparação dos meses",
        AccountingHistorySources.Arrivals => "os documentos recebidos",
        AccountingHistorySources.Requests => "os pedidos de documentos",
        _ => "as falhas de processamento",
    };

    /// <summary>
    /// This is true only when every period shares one year. An empty Periods list gives zero
    /// distinct years, and therefore false.
    /// </summary>
    private static bool SameYear(AccountingClientHistory h) =>
        h.Periods.Select(p => p.Year).Distinct().Count() == 1;

    private static string MonthName(AccountingHistoryPeriod period) =>
        PortugueseMonthName.FromMonth(period.Month).ToLowerInvariant();

    /// <summary>
    /// The year is added only when the history spans more than one year. With periods from November
    /// 2024 to February 2025, a February point reads "fevereiro de 2025", while within 2025 alone
    /// it reads "fevereiro".
    /// </summary>
    private static string Month(AccountingClientHistory h, AccountingHistoryPeriod period) =>
        SameYear(h) ? MonthName(period) : $"{MonthName(period)} de {period.Year.ToString(CultureInfo.InvariantCulture)}";

    /// <summary>
    /// The whole span of the history, naming both ends: "de janeiro a julho de 2025" when it all
    /// falls within one year, and both years when it does not. Described by <i>what</i> it covers
    /// rather than by how many months that is, so a month with nothing recorded in it does not look
    /// as though the period was shorter than it is. A single month is given as "março de 2025".
    /// </summary>
    private static string PeriodSpan(AccountingClientHistory h)
    {
        // Periods must not be empty, since index 0 would throw. The first entry is taken as the
        // start of the span and CurrentPeriod as its end. Across years this gives, for example,
        // "de novembro de 2024 a fevereiro de 2025".
        AccountingHistoryPeriod first = h.Periods[0];
        AccountingHistoryPeriod last = h.CurrentPeriod;

        // A single period is named from CurrentPeriod, not from Periods[0].
        if (h.Periods.Count == 1)
            return $"{MonthName(last)} de {last.Year.ToString(CultureInfo.InvariantCulture)}";

        if (!SameYear(h))
            return $"de {MonthName(first)} de {first.Year.ToString(CultureInfo.InvariantCulture)} "
               + $"a {MonthName(last)} de {last.Year.ToString(CultureInfo.InvariantCulture)}";

        return $"de {MonthName(first)} a {MonthName(last)} de {last.Year.ToString(CultureInfo.InvariantCulture)}";
    }

    /// <summary>
    /// How the latest month's preparation is going: whether it is ready, whether there is too little
    /// data to tell, or what is holding it back.
    /// </summary>
    private static string? State(AssistantBusinessHistory composed)
    {
        // Without a current readiness state there is no state sentence, and Compose may fall back
        // to the introduction line instead.
        if (composed.CurrentState is not { } state)
            return null;

        AccountingClientHistory history = composed.Source;
        string month = MonthName(history.CurrentPeriod);

        return state switch
        {
            AccountingMonthlyReadinessState.Ready =>
                $"A preparação de {month} não tem bloqueios operacionais neste momento.",

            AccountingMonthlyReadinessState.InsufficientData =>
                $"Ainda não há dados suficientes para avaliar a preparação de {month}.",

            _ => StateExplanation(history, month)
        };
    }

    private static string StateExplanation(AccountingClientHistory history, string month)
    {
        // This requires a readiness entry for the current period, because First throws otherwise.
        // Only evaluated signals that need attention and have a positive count are kept. They are
        // ordered by count, largest first, with Type as the tie-break so the output is repeatable.
        List<AccountingMonthlyReadinessSignal> holding = history.Readiness
            .First(r => r.Period == history.CurrentPeriod).Signals
            .Where(s => s is not null && s.Evaluated && s.RequiresAttention && s.Count > 0)
            .OrderByDescending(s => s.Count)
            .ThenBy(s => s.Type)
            .ToList();

        // The state is neither ready nor lacking data, yet no signal qualifies, so a generic
        // sentence is used instead of an empty reason list.
        if (holding.Count == 0)
            return $"A preparação de {month} ainda exige atenção.";

        List<string> reasons = holding.Select(Reason).ToList();
        // One reason dominates when its count exceeds the sum of all the others. Counts 5, 2 and 2
        // give 5 > 4, so the first reason is stressed. Counts 4, 2 and 2 give 4 > 4, which is
        // false, so all three are listed evenly.
        bool dominant = holding.Count > 1
            && holding[0].Count > holding.Skip(1).Sum(s => s.Count);

        if (holding.Count == 1)
            return $"A preparação de {month} continua por concluir por causa de {reasons[0]}.";

        return dominant
            ? $"A preparação de {month} continua por concluir, sobretudo por {reasons[0]}; "
              + $"também há {AssistantHumanText.Join(reasons.Skip(1).ToList())}."
            : $"A preparação de {month} continua por concluir: {AssistantHumanText.Join(reasons)}.";
    }

    /// <summary>
    /// Each signal type has its own counted noun. Unknown types fall back to the neutral
    /// "ocorrência" or "ocorrências".
    /// </summary>
    private static string Reason(AccountingMonthlyReadinessSignal signal) => signal.Type switch
    {
        AccountingMonthlyReadinessSignalType.DocumentProcessingFailed =>
            Plural(signal.Count, "documento com falha de processamento", "documentos com falha de processamento"),

        AccountingMonthlyReadinessSignalType.EFaturaDocumentMissing =>
            Plural(signal.Count, "registo e-Fatura sem documento", "registos e-Fatura sem documento"),

        AccountingMonthlyReadinessSignalType.EFaturaDocumentRequested =>
            Plural(signal.Count, "pedido de documento por receber", "pedidos de documentos por receber"),

        AccountingMonthlyReadinessSignalType.ReconciliationAttention =>
            Plural(signal.Count, "item de reconciliação a rever", "itens de reconciliação a rever"),

        _ => Plural(signal.Count, "ocorrência", "ocorrências")
    };

    /// <summary>
    /// Only a count of exactly 1 is singular, so zero reads as plural, for example "0 dias".
    /// Numbers use the invariant culture, so there is never a thousands separator.
    /// </summary>
    private static string Plural(int count, string singular, string plural) =>
        $"{count.ToString(CultureInfo.InvariantCulture)} {(count == 1 ? singular : plural)}";

    /// <summary>
    /// For these metrics, Describe phrases the direction without naming the latest month and never
    /// adds the incomplete-month caveat.
    /// </summary>
    private static bool IsState(AssistantHistoryMetric metric) =>
        metric is AssistantHistoryMetric.MissingDocuments
            or AssistantHistoryMetric.RequestedDocuments
            or AssistantHistoryMetric.ReconciliationReview;

    /// <summary>
    /// A comparison with nothing to say about it: every month recorded none at all. Reporting
    /// "Documentos em falha de processamento: 0, 0, 0" only adds noise, so it is left out.
    /// </summary>
    private static bool IsNothingToSay(AssistantHistoryComparison c) =>
        c.Points.Where(p => p.Value.HasValue).All(p => p.Value == 0);

    /// <summary>
    /// IsNothingToSay is true both when every valued point is zero and when no point has a value,
    /// because All over an empty sequence is true. Either way the comparison is dropped.
    /// </summary>
    private static List<string> ComparisonLines(AssistantBusinessHistory composed)
    {
        // Array.IndexOf returns -1 for a metric missing from Priority, which sorts it ahead of
        // every listed metric.
        List<AssistantHistoryComparison> compared = composed.Comparisons
            .Where(c => !IsNothingToSay(c))
            .OrderBy(c => Array.IndexOf(Priority, c.Metric))
            .ToList();

        // Comparisons with a clear direction are kept first, then those without one;
        // the ones kept are shown in priority order.
        int Rank(AssistantHistoryComparison c) => c.Direction switch
        {
            AssistantComparisonDirection.MoreThanBefore or AssistantComparisonDirection.LessThanBefore => 0,
            AssistantComparisonDirection.SameAsBefore or AssistantComparisonDirection.Mixed => 1,
            _ => 2
        };

        // OrderBy is stable, so within each rank the priority order from above is kept. Take then
        // selects at most four comparisons, preferring directional ones, and the final sort
        // restores priority order for display. For example, with three directional and three
        // same-as-before comparisons, the three directional ones and the highest-priority
        // same-as-before one remain. Describe can still return null, so fewer than four lines may
        // come out.
        return compared
            .OrderBy(Rank)
            .Take(MaxComparisonLines)
            .OrderBy(c => Array.IndexOf(Priority, c.Metric))
            .Select(c => Describe(composed.Source, c))
            .Where(line => line is not null)
            .Select(line => line!)
            .ToList();
    }

    /// <summary>
    /// Compares a figure against the months before it. When a flow figure leaves out the month
    /// still open, that month's own count is added and marked as incomplete.
    /// </summary>
    private static string? Describe(AccountingClientHistory history, AssistantHistoryComparison comparison)
    {
        // Only points with a value are used, newest period first, so the values read from the
        // latest month backwards.
        List<AssistantHistoryPoint> consulted = comparison.Points
            .Where(p => p.Value is not null)
            .OrderByDescending(p => p.Period)
            .ToList();

        if (consulted.Count == 0)
            return null;

        // The first three labels are the prefixes Notes matches to detect open-item comparisons.
        // Renaming one here without changing Notes silently drops the "state_is_current" note.
        string metric = comparison.Metric switch
        {
            AssistantHistoryMetric.MissingDocuments => "e-Faturas ainda sem documento",
            AssistantHistoryMetric.RequestedDocuments => "Pedidos de documentos ainda por receber",
            AssistantHistoryMetric.ReconciliationReview => "Itens de reconciliação ainda a rever",
            AssistantHistoryMetric.DocumentsReceived => "Documentos recebidos",
            AssistantHistoryMetric.ArrivalLagDays => "Atraso mediano entre a data do documento e a receção",
            AssistantHistoryMetric.RequestsOpened => "Pedidos de documentos abertos",
            AssistantHistoryMetric.RequestsResolved => "Pedidos de documentos resolvidos",
            _ => "Documentos em falha de processamento",
        };

        // The result is, for example, "3 em julho" followed by "5 em junho", with the year added
        // to each month name only when the span crosses years.
        string values = AssistantHumanText.Join(
            consulted.Select(p => ValueText(comparison.Metric, p.Value!.Value) + " em " + Month(history, p.Period)).ToList());

        string? caveat = null;

        // Flow metrics whose points leave out the current period get that month's own count,
        // labelled as incomplete, for example " (agosto, ainda incompleto: 2)". CurrentMonth
        // returns null for ArrivalLagDays, so that metric never gets the caveat.
        if (!IsState(comparison.Metric) && comparison.Points.All(p => p.Period != history.CurrentPeriod))
        {
            int? current = CurrentMonth(history, comparison.Metric);
            if (current is not null)
                caveat = $" ({MonthName(history.CurrentPeriod)}, ainda incompleto: {ValueText(comparison.Metric, current.Value)})";
        }

        string direction;
        // This counts the valued points outside the latest point's period. If Latest is null,
        // every valued point is counted.
        int earlierCount = comparison.Points.Count(p => p.Value.HasValue && p.Period != comparison.Latest?.Period);
        string? earlier = comparison.Earlier.Count >= 2 && comparison.Earlier.Count == earlierCount
            ? "nos meses anteriores"
            : AssistantHumanText.Join(comparison.Earlier.OrderByDescending(p => p.Period).Select(p => $"em {Month(history, p.Period)}").ToList());

        // The generic "nos meses anteriores" is used only when Earlier has at least two points and
        // matches that count. Otherwise each earlier month is named. Flow metrics name the latest
        // month as the subject, as in "julho teve mais do que nos meses anteriores". A direction
        // with no arm yields null, and the line then ends after the values.
        direction = comparison.Direction switch
        {
            AssistantComparisonDirection.MoreThanBefore =>
                IsState(comparison.Metric) ? $"mais do que {earlier}" : $"{Month(history, comparison.Latest.Period)} teve mais do que {earlier}",

            AssistantComparisonDirection.LessThanBefore =>
                IsState(comparison.Metric) ? $"menos do que {earlier}" : $"{Month(history, comparison.Latest.Period)} teve menos do que {earlier}",

            AssistantComparisonDirection.SameAsBefore =>
                IsState(comparison.Metric) ? $"o mesmo que {earlier}" : $"{Month(history, comparison.Latest.Period)} teve o mesmo que {earlier}",

            AssistantComparisonDirection.Mixed => "sem uma tendência clara face aos meses anteriores",
            _ => null,
        };

        if (direction is not null)
            return $"{metric}: {values}{caveat} — {direction}.";

        return $"{metric}: {values}{caveat}.";
    }

    /// <summary>The still-open period's own count for the metric, for the caveat.</summary>
    private static int? CurrentMonth(AccountingClientHistory history, AssistantHistoryMetric metric)
    {
        // The value for the period still open, which the comparison points do not include.
        AccountingHistoryPeriod period = history.CurrentPeriod;

        // A missing row for the current period counts as 0, so the caveat can read "ainda
        // incompleto: 0". Metrics with no arm return null, and no caveat is added.
        return metric switch
        {
            AssistantHistoryMetric.DocumentsReceived => history.Arrivals.FirstOrDefault(a => a.Period == period)?.Received ?? 0,
            AssistantHistoryMetric.RequestsOpened => history.RequestFlow.FirstOrDefault(f => f.Period == period)?.Opened ?? 0,
            AssistantHistoryMetric.RequestsResolved => history.RequestFlow.FirstOrDefault(f => f.Period == period)?.Resolved ?? 0,
            AssistantHistoryMetric.ProcessingFailures => history.Processing.FirstOrDefault(f => f.Period == period)?.FailedNow ?? 0,
            _ => null
        };
    }

    /// <summary>
    /// Only the lag metric carries a unit, "1 dia" or "3 dias". Every other metric is a bare count.
    /// </summary>
    private static string ValueText(AssistantHistoryMetric metric, int value) =>
        metric == AssistantHistoryMetric.ArrivalLagDays
            ? Plural(value, "dia", "dias")
            : value.ToString(CultureInfo.InvariantCulture);

    private static string? RequestState(AssistantBusinessHistory composed)
    {
        AccountingClientHistory history = composed.Source;

        // Both the requested Requests source and a non-null RequestState are needed. Without
        // either, nothing is said about requests.
        if (!history.Has(AccountingHistorySources.Requests) || history.RequestState is not { } requests)
            return null;

        // When nothing is open, the reminder and age details are skipped entirely.
        if (requests.OpenNow == 0)
            return "Não há pedidos de documentos em aberto.";

        string open = Plural(requests.OpenNow, "pedido de documento em aberto", "pedidos de documentos em aberto");

        // When more requests are counted as reminded than are open, the figures disagree,
        // so the number of reminded requests is not given.
        if (composed.Conflicts.Contains("reminders_exceed_open"))
            return $"Há {open}. Os registos de lembretes não são coerentes com os pedidos em aberto, "
                + "por isso não digo quantos já foram lembrados.";

        // The reminder count is phrased in words for 0 and 1 and as a number from 2 upwards.
        string reminded = requests.OpenWithReminder switch
        {
            0 => "nenhum recebeu lembrete",
            1 => "um já recebeu lembrete",
            var n => $"{n.ToString(CultureInfo.InvariantCulture)} já receberam lembrete",
        };

        // The last reminder's date is shown only when at least one open request was reminded and a
        // timestamp exists. It is converted to a Lisbon calendar date before formatting.
        string? lastReminder = requests.OpenWithReminder > 0 && requests.LastReminderUtc is { } l
            ? $" (o último a {AssistantHumanText.PtDate(AssistantHistoryFacts.LisbonDate(l))})"
            : "";

        // The age of the oldest open request is a separate sentence, appended after the reminder
        // sentence's full stop.
        string? aging = requests.OldestOpenUtc is { } oldest
            ? $" O mais antigo foi aberto a {AssistantHumanText.PtDate(AssistantHistoryFacts.LisbonDate(oldest))}."
            : "";

        // The result is, for example, "Há 3 pedidos de documentos em aberto: um já recebeu
        // lembrete (o último a …). O mais antigo foi aberto a …".
        return $"Há {open}: {reminded}{lastReminder}.{aging}";
    }

    private static string? Processing(AssistantBusinessHistory composed)
    {
        AccountingClientHistory history = composed.Source;

        // When more documents are counted as retried than as failed, the figures disagree
        // and nothing is said about them.
        if (!history.Has(AccountingHistorySources.Processing)
            || composed.Conflicts.Contains("retry_exceeds_failed"))
            return null;

        // Failures are summed across every month in the history, not only the current one.
        int failed = history.Processing.Sum(p => p.FailedNow);

        if (failed == 0)
        {
            // When nothing is failing now but a readiness signal counted failures, nothing is
            // said, so the text does not claim there are no failures while the state sentence
            // reports some.
            var hadFailures = history.Readiness
                .Select(r => r.Signal(AccountingMonthlyReadinessSignalType.DocumentProcessingFailed))
                .Any(s => s is not null && s.Evaluated && s.Count > 0);

            return hadFailures ? null : "Não há falhas de processamento registadas nestes meses.";
        }

        // The number of distinct months with failures decides between "repeats over several
        // months" and "a single month".
        int months = history.Processing.Count(p => p.FailedNow > 0);
        int retried = history.Processing.Sum(p => p.FailedAfterRetry);
        string trend = months > 1
            ? $"A falha repete-se em {months.ToString(CultureInfo.InvariantCulture)} meses diferentes."
            : "É uma ocorrência num único mês.";
        string retrySentence = retried > 0
            ? $" {Plural(retried, "já foi reprocessado e continua em falha", "já foram reprocessados e continuam em falha")}."
            : "";

        // For example, 3 failures over 2 months with 1 retried gives "Há 3 documentos em falha de
        // processamento registados nestes meses. A falha repete-se em 2 meses diferentes. 1 já foi
        // reprocessado e continua em falha."
        return $"Há {Plural(failed, "documento em falha de processamento", "documentos em falha de processamento")} "
            + $"registado{(failed == 1 ? "" : "s")} nestes meses. {trend}{retrySentence}";
    }

    private static List<string> Notes(
        AssistantBusinessHistory composed, IReadOnlyList<string> comparisonLines, bool hasContent)
    {
        List<string> notes = new();

        // Open-item comparisons are detected by the label prefixes written in Describe, not by
        // metric, so this check depends on those exact strings.
        bool open = comparisonLines.Any(l => l.StartsWith("e-Faturas ainda", StringComparison.Ordinal)
            || l.StartsWith("Pedidos de documentos ainda", StringComparison.Ordinal)
            || l.StartsWith("Itens de reconciliação", StringComparison.Ordinal));

        // The note about the month still open is only added when a comparison line
        // shows that month as incomplete.
        bool partialInComparison = comparisonLines.Any(l => l.Contains("ainda incompleto", StringComparison.Ordinal));

        // Limitations are handled in the order given, and unknown codes add nothing. Several notes
        // depend on which comparison lines were actually shown, so that a note never refers to a
        // line the reader did not see.
        foreach (string caveat in composed.Limitations)
        {
            switch (caveat)
            {
                case "lookback_limited":
                    // The month count quoted is the number of periods in the history.
                    notes.Add($"Limitei a análise aos últimos {composed.Source.Periods.Count.ToString(CultureInfo.InvariantCulture)} meses, o máximo que consulto de cada vez.");
                    break;
                case "state_is_current":
                    if (open)
                        notes.Add("Os meses anteriores mostram o que continua em aberto hoje, não o que estava em aberto na altura.");
                    break;
                case "current_period_partial":
                    if (partialInComparison)
                        notes.Add("O mês em curso ainda não terminou, por isso não entra nas comparações.");
                    break;
                case "last_reminder_only":
                    if (hasContent)
                        notes.Add("Só fica registado o último lembrete de cada pedido.");
                    break;
                case "failures_are_a_floor":
                    if (hasContent)
                        notes.Add("As falhas que já foram resolvidas não ficam registadas, por isso estes números são um mínimo.");
                    break;
                case "small_sample":
                    notes.Add("Há poucos documentos com data de emissão para comparar atrasos em todos os meses.");
                    break;
            }
        }

        // Known conflict codes add a note. Any other code maps to an empty string, which is
        // removed at the end. "retry_exceeds_failed" gets its note below, and
        // "reminders_exceed_open" is handled inside RequestState.
        foreach (string conflict in composed.Conflicts)
        {
            notes.Add(conflict switch
            {
                "requests_exceed_open" => "Os pedidos por receber contados na preparação superam os pedidos em aberto: os registos não são coerentes, e não comparo esse valor.",
                "lag_samples_exceed_received" => "Os registos de receção não são coerentes entre si, e não comparo os atrasos.",
                _ => ""
            });
        }

        if (composed.Conflicts.Contains("retry_exceeds_failed"))
            notes.Add("Os registos de falhas não são coerentes entre si, e não os comparo.");

        // This drops the empty strings produced by unmatched conflict codes, so no blank sentence
        // reaches the joined paragraph.
        return notes.Where(n => n.Length > 0).ToList();
    }

    /// <summary>
    /// The order in which comparisons are given.
    /// </summary>
    private static readonly AssistantHistoryMetric[] Priority =
    {
        AssistantHistoryMetric.MissingDocuments,
        AssistantHistoryMetric.RequestedDocuments,
        AssistantHistoryMetric.ProcessingFailures,
        AssistantHistoryMetric.ReconciliationReview,
        AssistantHistoryMetric.DocumentsReceived,
        AssistantHistoryMetric.ArrivalLagDays,
        AssistantHistoryMetric.RequestsOpened,
        AssistantHistoryMetric.RequestsResolved,
    };
}
