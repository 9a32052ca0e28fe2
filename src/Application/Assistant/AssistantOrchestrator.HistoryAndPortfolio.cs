/*
 * Answers business-history, portfolio-size, document-activity and processing-usage questions by
 * calling a read service once per answer and turning its result into facts, sources, data-issue
 * codes and a Portuguese paragraph built only from those same numbers. History reads first pass
 * through WithHistoryFilters, so follow-up questions keep the focus and period count of earlier
 * turns before AnswerHistoryAsync runs. The monthly insight answers share InsightPeriod to choose
 * their month. Helpers such as DocumentsText, CriteriaText, Count, UsageWindow and Duration format
 * search results, counts, time windows and durations without doing any reads of their own.
 */
using System.Diagnostics;
using System.Globalization;
using PririVel.Common.Text;
using PririVel.Common.Time;
using PririVel.Domain.Assistant;
using PririVel.Domain.Invoices;
using PririVel.Domain.Tenancy;
using PririVel.Options;
using PririVel.Application.Tenancy;
using Microsoft.Extensions.Options;

namespace PririVel.Application.Assistant;

/// <summary>
/// Turns a conversational question into read-only evidence from the user's
/// authorized accounting/client scope. Every fact and source is observed from
/// the deterministic tools; the response writer may only rephrase what is here.
/// </summary>
public sealed partial class AssistantOrchestrator
{
    /// <summary>
    /// Builds the user-facing reply for a document search: a header with the count and the criteria
    /// that matched, then one bullet per item, then a hint to refine when the search returned fewer
    /// items than exist.
    /// </summary>
    private static string DocumentsText(
        ClientDocumentSearchResult result,
        DocumentEvidenceSelectors selectors)
    {
        // An empty result still names the criteria and explains that documents still processing or
        // failed are not searched, so the user is not led to think the client has none.
        if (result.Items.Count == 0)
        {
            return $"Não encontrei documentos concluídos de {result.ClientName} que correspondam ao pedido ({CriteriaText(selectors)}). " +
                   "Documentos ainda em processamento ou com falha não são pesquisados.";
        }

        var header = $"Encontrei {result.Items.Count} {(result.Items.Count == 1 ? "documento" : "documentos")} de {result.ClientName} " +
                     $"que correspondem ao pedido ({CriteriaText(selectors)}).";
        var lines = result.Items.Select(item =>
        {
            // Each bullet shows only the parts that exist: null or blank entries are filtered out
            // before joining. For example, a supplier plus an amount of 12.5 with currency EUR
            // gives "• Supplier · 12.50 EUR".
            var parts = new[]
            {
                item.Date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                item.Supplier,
                item.InvoiceNumber,
                item.Amount.HasValue ? $"{item.Amount.Value.ToString("0.00", CultureInfo.InvariantCulture)} {item.Currency}" : null
            };
            return $"• {string.Join(" · ", parts.Where(part => !string.IsNullOrWhiteSpace(part)))}";
        });
        // Only the Truncated flag from the search adds this line; the bullets above are whatever
        // items were returned.
        var more = result.Truncated ? "\n… existem mais resultados; refine o pedido (por exemplo com o NIF, o número ou o valor)." : "";
        return header + "\n" + string.Join("\n", lines) + more;
    }

    /// <summary>Describes what was searched for in the user's own vocabulary.</summary>
    private static string CriteriaText(DocumentEvidenceSelectors selectors)
    {
        // Each selector that was set adds one label, in a fixed order. With none set the result is
        // an empty string, so the parentheses in the reply would be empty.
        var criteria = new List<string>();
        if (selectors.Nif is not null) criteria.Add("NIF");
        if (selectors.Atcud is not null) criteria.Add("ATCUD");
        if (selectors.InvoiceNumber is not null) criteria.Add("número");
        if (selectors.IssueFrom.HasValue || selectors.IssueTo.HasValue) criteria.Add("data");
        if (selectors.Amount.HasValue) criteria.Add("valor");
        if (selectors.SupplierText is not null) criteria.Add("fornecedor");
        if (selectors.Text is not null) criteria.Add("texto");
        return string.Join(", ", criteria);
    }

    /// <summary>
    /// Copies the plan, filling missing Focus and HistoryPeriods on each business-history read from
    /// the conversation. Filters already set on a step are kept, and steps for other tools,
    /// including null steps, pass through unchanged.
    /// </summary>
    private static AssistantPlan WithHistoryFilters(
        AssistantPlan plan,
        string question,
        IReadOnlyList<AssistantTurn> conversation)
    {
        // Plans without a business-history read are returned as the same instance, and detection
        // does not run for them.
        if (plan.Reads is null || !plan.Reads.Any(r => r?.Tool == AssistantTool.GetBusinessHistory))
        {
            return plan;
        }

        // The resolver cannot see prior turns, so a follow-up that names no
        // business area inherits the focus wanted by the turn it follows —
        // and only an explicit wish for some other focus overrides that.
        var detected = AssistantHistoryIntent.Detect(
            DeterministicAssistantIntentResolver.Normalize(question),
            conversation);

        // The null-coalescing operators mean a detected value is used only where the step left
        // that filter null. A step that asks for 3 periods keeps 3, even if the earlier turn
        // implied a different number.
        return plan with
        {
            Reads = plan.Reads
                .Select(step => step?.Tool == AssistantTool.GetBusinessHistory
                    ? step with
                    {
                        Filters = step.EffectiveFilters with
                        {
                            Focus = step.EffectiveFilters.Focus ?? detected?.Focus,
                            HistoryPeriods = step.EffectiveFilters.HistoryPeriods ?? detected?.Periods
                        }
                    }
                    : step)
                .ToList()
        };
    }

    /// <summary>
    /// Loads the selected client's history for the accounting tenant and actor, then derives facts,
    /// text, data-issue codes, evidence state and telemetry from that one load. A null load means
    /// the client is not in the actor's portfolio.
    /// </summary>
    private async Task<AssistantResponse> AnswerHistoryAsync(
        string accountingTenantId,
        string actorUserId,
        AssistantRequest request,
        AssistantReadStep step,
        string question,
        CancellationToken ct)
    {
        // Without a client in the request context there is nothing to load, so the answer is
        // returned before any read.
        if (string.IsNullOrWhiteSpace(request.ContextClientTenantId))
        {
            return Insufficient(
                AssistantAnswerKind.ClientHistory,
                "Selecione um cliente para ver o histórico dele.",
                new[] { "client" });
        }

        // Absent focus means the whole picture: the intent resolver fills the
        // focus before planning, this default covers direct orchestrator use.
        var focus = step.EffectiveFilters.Focus is { } f && Enum.IsDefined(f) ? f : AssistantHistoryFocus.All;
        // Null, zero or negative period counts fall back to the configured default. The upper
        // bound is not clamped here; MaxHistoryPeriods is passed to the loader instead.
        var periods = step.EffectiveFilters.HistoryPeriods is >= 1
            ? step.EffectiveFilters.HistoryPeriods.Value
            : _budgets.HistoryDefaultPeriods;

        var focusTag = new KeyValuePair<string, object?>("focus", focus.ToString());
        // Latency is recorded right after the load, before the null check, so lookups of clients
        // outside the portfolio are timed as well.
        var clock = Stopwatch.StartNew();
        var history = await _history.LoadAsync(
            accountingTenantId,
            actorUserId,
            request.ContextClientTenantId!,
            periods,
            _budgets.MaxHistoryPeriods,
            AssistantHistoryPolicy.SourcesFor(focus),
            _utcNow(),
            ct);
        AssistantMetrics.HistoryLatencyMs.Record(clock.ElapsedMilliseconds, focusTag);

        if (history is null)
        {
            return Insufficient(AssistantAnswerKind.ClientHistory, "Esse cliente não está disponível na sua carteira.", new[] { "client" }, toolCalls: 1);
        }

        var composed = AssistantHistoryPolicy.Compose(
            history,
            focus,
            AssistantHistoryIntent.AsksWhy(DeterministicAssistantIntentResolver.Normalize(question)));
        // Counts as total failure only when every requested source flag is unavailable. For
        // example, with 3 flags and 3 unavailable, no facts or sources are emitted and the answer
        // is marked as having no evidence.
        var totalFailure = history.Unavailable.Count == history.Sources.CountFlags();
        var facts = totalFailure ? new List<AssistantFact>() : AssistantHistoryFacts.Build(composed);
        var text = AssistantHistoryText.Compose(composed);

        // Uncertainty is carried by the evidence state and the deterministic
        // paragraph — the safety codes stay what they are, a failed or empty
        // source, never a quality judgement of the model's own output.
        var dataIssues = new List<string>();
        // Each issue code names its kind in a fixed prefix format, such as
        // source_unavailable:GetBusinessHistory:<source> or signal:<type>:<period key>. These
        // record failed, conflicting or unevaluated inputs, not a judgement of answer quality.
        foreach (var unavailable in history.Unavailable)
        {
            dataIssues.Add($"source_unavailable:{nameof(AssistantTool.GetBusinessHistory)}:{unavailable}");
        }

        foreach (var conflict in composed.Conflicts)
        {
            dataIssues.Add("conflict:" + conflict);
        }

        foreach (var period in history.Readiness)
        {
            // Only signals the readiness data could not evaluate become issues; signals that were
            // evaluated are left out, whatever their result.
            foreach (var signal in period.Signals.Where(s => !s.Evaluated))
            {
                dataIssues.Add($"signal:{signal.Type}:{period.Period.Key}");
            }
        }

        // Partial means some sources but not all failed. Evidence becomes Bounded on any
        // unavailable source, including total failure, while partial stays false in that case.
        var partial = history.Unavailable.Count > 0 && !totalFailure;
        var evidence = history.Unavailable.Count > 0
            ? AssistantEvidenceState.Bounded
            : AssistantEvidenceState.Confirmed;
        var empty = totalFailure || facts.Count > 0 && AssistantHistoryPolicy.IsEmpty(history);
        var sources = totalFailure
            ? Array.Empty<AssistantSource>()
            : new[]
            {
                new AssistantSource(
                    history.ClientTenantId,
                    AssistantSourceType.ClientReadiness,
                    history.ClientName,
                    history.ClientTenantId,
                    history.AsOfUtc)
            };

        // The outcome tag takes exactly one of three values: unavailable (all sources failed),
        // partial (some failed) or ok (none failed). The HistoryPartial counter below is
        // incremented whenever any source is unavailable.
        AssistantMetrics.HistoryReadCount.Add(history.SourceReads,
            new KeyValuePair<string, object?>("outcome", totalFailure ? "unavailable" : partial ? "partial" : "ok"));
        AssistantMetrics.HistoryLookbackPeriods.Record(history.Periods.Count);
        AssistantMetrics.HistoryFactsCount.Record(facts.Count);
        if (history.Unavailable.Count > 0)
        {
            AssistantMetrics.HistoryPartial.Add(1);
        }

        return new AssistantResponse(
            text,
            AssistantAnswerKind.ClientHistory,
            evidence,
            facts,
            sources,
            dataIssues,
            FactsTruncated: false,
            Telemetry(
                toolCalls: 1,
                providerMs: 0,
                noEvidence: empty,
                partial: partial));
    }

    /// <summary>
    /// Month the analytics tools report on: the year/month asked for, when it
    /// is well-formed, otherwise the current month.
    /// </summary>
    private (int Year, int Month) InsightPeriod(AssistantReadStep step, DateTimeOffset nowLisbon)
    {
        // Both Year and Month must be present and Month must be between 1 and 12. For example,
        // Year set with Month 13 falls back to the current Lisbon year and month. The year itself
        // is not range-checked.
        var year = step.EffectiveFilters.Year;
        var month = step.EffectiveFilters.Month;
        return year is { } y && month is { } m && m is >= 1 and <= 12
            ? (y, m)
            : (nowLisbon.Year, nowLisbon.Month);
    }

    /// <summary>Locale-invariant count for the evidence record.</summary>
    private static string Count(int n) => n.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Portfolio size by relationship state. The facts carry the counts; the
    /// text below is composed from those same counts only.
    /// </summary>
    private async Task<AssistantResponse> AnswerPortfolioSummaryAsync(
        string accountingTenantId,
        string actorUserId,
        CancellationToken ct)
    {
        // A single count read supplies both the three facts and the sentence, so the text cannot
        // disagree with the facts.
        var counts = await _insights.GetClientCountsAsync(accountingTenantId, actorUserId, ct);
        var facts = new List<AssistantFact>
        {
            new("insights.clients_total", "Clientes na carteira", Count(counts.Total), AssistantFactValueType.Count),
            new("insights.clients_active", "Clientes ativos", Count(counts.Active), AssistantFactValueType.Count),
            new("insights.clients_pending", "Pendentes de aprovação", Count(counts.Pending), AssistantFactValueType.Count)
        };

        // The pending and other-state clauses appear only when their counts are above zero. For
        // example, Total 5, Active 3, Pending 1 and Other 1 gives "Tem 5 clientes na carteira: 3
        // ativos e 1 a aguardar aprovação do cliente (1 com outro estado)."
        var text = counts.Total == 0
            ? "Ainda não tem clientes na carteira."
            : $"Tem {counts.Total} {(counts.Total == 1 ? "cliente" : "clientes")} na carteira: " +
              $"{counts.Active} {(counts.Active == 1 ? "ativo" : "ativos")}" +
              (counts.Pending > 0 ? $" e {counts.Pending} {(counts.Pending == 1 ? "a aguardar aprovação do cliente" : "a aguardar aprovação do cliente")}" : "") +
              (counts.Other > 0 ? $" ({counts.Other} com outro estado)" : "") +
              ".";

        return new AssistantResponse(
            text,
            AssistantAnswerKind.PortfolioSummary,
            AssistantEvidenceState.Confirmed,
            facts,
            Array.Empty<AssistantSource>(),
            Array.Empty<string>(),
            FactsTruncated: false,
            Telemetry(toolCalls: 1, providerMs: 0, counts.Total == 0, partial: false));
    }

    /// <summary>Which clients sent documents in which month, busiest first.</summary>
    private async Task<AssistantResponse> AnswerDocumentActivityAsync(
        string accountingTenantId,
        string actorUserId,
        AssistantReadStep step,
        DateTimeOffset nowLisbon,
        CancellationToken ct)
    {
        // The ranking request is limited to MaxInsightRanking clients. The period label is the
        // lower-cased Portuguese month name plus the year.
        var (year, month) = InsightPeriod(step, nowLisbon);
        var activity = await _insights.GetDocumentActivityAsync(
            accountingTenantId, actorUserId, year, month, top: MaxInsightRanking, ct);
        var period = $"{PortugueseMonthName.FromMonth(month).ToLowerInvariant()} de {year}";

        var facts = new List<AssistantFact>
        {
            new("insights.documents_total", "Documentos recebidos", Count(activity.TotalDocuments), AssistantFactValueType.Count),
            new("insights.clients_with_documents", "Clientes que enviaram", Count(activity.ClientsWithDocuments), AssistantFactValueType.Count)
        };
        var sources = new List<AssistantSource>();
        // Each ranked client adds one per-client fact and one source, both keyed by the tenant and
        // relationship ids, so a sentence about a client can be traced back to its count.
        foreach (var client in activity.Top)
        {
            facts.Add(new AssistantFact("insights.documents", "Documentos recebidos", Count(client.Documents), AssistantFactValueType.Count, client.ClientTenantId, client.RelationshipId));
            sources.Add(new AssistantSource(client.RelationshipId, AssistantSourceType.ClientAttention, client.ClientName, client.ClientTenantId));
        }

        // When there are no documents, the total facts are still returned but the sources are
        // dropped, and the answer is flagged as having no evidence.
        if (activity.TotalDocuments == 0)
        {
            return new AssistantResponse(
                $"Nenhum cliente enviou documentos em {period}.",
                AssistantAnswerKind.DocumentActivity,
                AssistantEvidenceState.Confirmed,
                facts,
                Array.Empty<AssistantSource>(),
                Array.Empty<string>(),
                activity.Truncated,
                Telemetry(toolCalls: 1, providerMs: 0, noEvidence: true, partial: false));
        }

        // Ranks are numbered from 1 in the order of the Top list as returned by the reader.
        var lines = activity.Top.Select((c, i) => $"{i + 1}. {c.ClientName}: {c.Documents} {(c.Documents == 1 ? "documento" : "documentos")}");
        var text = $"Em {period}, {activity.ClientsWithDocuments} {(activity.ClientsWithDocuments == 1 ? "cliente enviou" : "clientes enviaram")} " +
                   $"{activity.TotalDocuments} {(activity.TotalDocuments == 1 ? "documento" : "documentos")}. " +
                   $"Quem mais enviou:\n{string.Join("\n", lines)}" +
                   (activity.Truncated ? $"\nA carteira é maior que {MaxQuestionLength} clientes: contei só os primeiros." : "");

        return new AssistantResponse(
            text,
            AssistantAnswerKind.DocumentActivity,
            AssistantEvidenceState.Confirmed,
            facts,
            sources,
            Array.Empty<string>(),
            activity.Truncated,
            Telemetry(toolCalls: 1, providerMs: 0, noEvidence: false, partial: false));
    }

    /// <summary>
    /// Credits each client spent on sponsored document processing,
    /// measured against their monthly cap. <c>null</c> from the reader means
    /// the requester is an employee rather than a practice owner or admin —
    /// the reason is returned without reading anything.
    /// </summary>
    private async Task<AssistantResponse> AnswerProcessingUsageAsync(
        string accountingTenantId,
        string actorUserId,
        AssistantReadStep step,
        DateTimeOffset nowLisbon,
        CancellationToken ct)
    {
        var (year, month) = InsightPeriod(step, nowLisbon);
        // The reader decides who may see usage. A null return is treated as a permission refusal
        // and produces no facts.
        var usage = await _insights.GetProcessingUsageAsync(
            accountingTenantId, actorUserId, year, month, top: MaxInsightRanking, ct);
        if (usage is null)
        {
            return Insufficient(
                AssistantAnswerKind.ProcessingUsage,
                "O consumo de processamento por cliente só está disponível para proprietários e administradores da contabilidade.",
                new[] { "permission" },
                toolCalls: 1);
        }

        var period = $"{PortugueseMonthName.FromMonth(month).ToLowerInvariant()} de {year}";
        var facts = new List<AssistantFact>
        {
            new("insights.processing_total", "Créditos consumidos", Count(usage.TotalConsumed), AssistantFactValueType.Count),
            new("insights.clients_with_processing", "Clientes com consumo", Count(usage.ClientsWithConsumption), AssistantFactValueType.Count)
        };
        var sources = new List<AssistantSource>();
        // Each client contributes two facts, consumed and limit, so the "consumed de limit" line
        // has both numbers backed by evidence.
        foreach (var client in usage.Top)
        {
            facts.Add(new AssistantFact("insights.processing_consumed", "Créditos consumidos", Count(client.Consumed), AssistantFactValueType.Count, client.ClientTenantId, client.RelationshipId));
            facts.Add(new AssistantFact("insights.processing_limit", "Limite mensal", Count(client.Limit), AssistantFactValueType.Count, client.ClientTenantId, client.RelationshipId));
            sources.Add(new AssistantSource(client.RelationshipId, AssistantSourceType.ClientAttention, client.ClientName, client.ClientTenantId));
        }

        // When nothing was consumed, the totals are still returned as facts, but the sources are
        // dropped and the answer is marked as having no evidence.
        if (usage.TotalConsumed == 0)
        {
            return new AssistantResponse(
                $"Nenhum cliente consumiu créditos de processamento patrocinados em {period}.",
                AssistantAnswerKind.ProcessingUsage,
                AssistantEvidenceState.Confirmed,
                facts,
                Array.Empty<AssistantSource>(),
                Array.Empty<string>(),
                FactsTruncated: false,
                Telemetry(toolCalls: 1, providerMs: 0, noEvidence: true, partial: false));
        }

        var lines = usage.Top.Select((c, i) => $"{i + 1}. {c.ClientName}: {c.Consumed} de {c.Limit}");
        var text = $"Em {period}, {usage.ClientsWithConsumption} {(usage.ClientsWithConsumption == 1 ? "cliente consumiu" : "clientes consumiram")} " +
                   $"{usage.TotalConsumed} créditos de processamento patrocinados pela contabilidade. " +
                   $"Quem mais consumiu (consumo de limite mensal):\n{string.Join("\n", lines)}";

        return new AssistantResponse(
            text,
            AssistantAnswerKind.ProcessingUsage,
            AssistantEvidenceState.Confirmed,
            facts,
            sources,
            Array.Empty<string>(),
            FactsTruncated: false,
            Telemetry(toolCalls: 1, providerMs: 0, noEvidence: false, partial: false));
    }

    /// <summary>
    /// The time window a usage question refers to, in the Lisbon day the user
    /// is in: today, yesterday, a named month, or the last 7 days by default.
    /// Returned as UTC instants for the queue, which stores UTC.
    /// </summary>
    private static (DateTimeOffset From, DateTimeOffset To, string Label) UsageWindow(AssistantReadStep step, DateTimeOffset nowLisbon)
    {
        // Each boundary is midnight of a Lisbon calendar day, using that day's own UTC offset,
        // then converted to UTC. This means windows that span a daylight-saving change still start
        // and end on local midnights.
        var zone = LisbonTime.GetTimeZone();
        DateTimeOffset Midnight(DateTime day) => new DateTimeOffset(day.Date, zone.GetUtcOffset(day.Date));

        var filters = step.EffectiveFilters;
        // A named month takes precedence over Window, and runs from the first of that month to the
        // first of the next one, exclusive.
        if (filters.Year is { } year && filters.Month is { } month)
        {
            var start = new DateTime(year, month, 1);
            return (Midnight(start).ToUniversalTime(), Midnight(start.AddMonths(1)).ToUniversalTime(),
                $"em {PortugueseMonthName.FromMonth(month).ToLowerInvariant()} de {year}");
        }

        // The end of each window is exclusive. Today runs from midnight to the next midnight, and
        // yesterday ends at today's midnight.
        var today = nowLisbon.DateTime.Date;
        switch (filters.Window)
        {
            case AssistantUsageWindow.Today:
                return (Midnight(today).ToUniversalTime(), Midnight(today.AddDays(1)).ToUniversalTime(), "hoje");
            case AssistantUsageWindow.Yesterday:
                return (Midnight(today.AddDays(-1)).ToUniversalTime(), Midnight(today).ToUniversalTime(), "ontem");
            default:
                // Any other Window value, including none, gives seven calendar days that include
                // today: from six days ago at midnight until tomorrow's midnight.
                return (Midnight(today.AddDays(-6)).ToUniversalTime(), Midnight(today.AddDays(1)).ToUniversalTime(), "nos últimos 7 dias");
        }
    }

    /// <summary>Whole seconds read as minutes and hours, as people say them.</summary>
    private static string Duration(long seconds)
    {
        // Adding 30 before the integer division rounds to the nearest minute. For example, 89 s
        // gives 1 min, 90 s gives 2 min, 29 s gives "menos de 1 min", and 3700 s rounds to 62
        // minutes, shown as "1 h 02 min".
        var minutes = (seconds + 30) / 60;
        return minutes >= 1
            ? minutes >= 60 ? $"{minutes / 60} h {minutes % 60:00} min" : $"{minutes} min"
            : "menos de 1 min";
    }
}
