/*
 * Turns a user's question into a validated read plan from the intent model, then runs that plan's
 * read steps and builds the assistant's answer. TryPlanWithModelAsync calls the model under a
 * provider timeout and re-validates its output. ExecuteChainAsync sends single-read intents
 * straight to RunStepAsync and multi-read intents through ExecutePlanAsync, which charges a read
 * budget per step, records a StepOutcome per step and merges them in Combine. One PlanRun is
 * shared by the steps of a plan: an attention step caches the attention overview there and stores
 * the clients it found, which a later readiness step with PreviousClients input reads, so step
 * order matters.
 */
using System.Diagnostics;
using PririVel.Abstractions.Application;
using PririVel.Application.Tenancy;
using PririVel.Domain.Assistant;
using PririVel.Domain.Tenancy;
using PririVel.Options;
using Microsoft.Extensions.Logging;

namespace PririVel.Application.Assistant;

public sealed partial class AssistantOrchestrator
{
    /// <summary>
    /// Returns the validated plan, or null, together with the elapsed milliseconds. The plan is
    /// null when the model returned nothing, its output failed validation, or the call threw
    /// anything other than the caller's own cancellation, which propagates.
    /// </summary>
    private async Task<(AssistantPlan? Plan, long Ms)> TryPlanWithModelAsync(
        string question, IReadOnlyList<AssistantTurn> history, bool hasClient, bool hasPeriod, DateTimeOffset nowLisbon, CancellationToken ct)
    {
        var clock = Stopwatch.StartNew();
        try
        {
            // The linked source fires on either the caller's token or ProviderTimeout; a timeout
            // surfaces as OperationCanceledException while ct is still uncancelled, so the catch
            // filter below treats it as "planner unavailable".
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(ProviderTimeout);
            // DateOnly is taken from nowLisbon.DateTime, the offset-local clock part, so the model
            // sees the Lisbon calendar date rather than the UTC one.
            var plan = await _intentModel.PlanAsync(new AssistantIntentModelInput(
                question, history, hasClient, hasPeriod, DateOnly.FromDateTime(nowLisbon.DateTime)), timeout.Token);
            // The planner's whole structured output is re-validated against the same grammar + budgets the native path uses.
            var (validated, rejection) = AssistantPlanValidator.Validate(plan, _budgets.MaxReadToolCalls, trustedFilters: false);
            // Only output that exists and then fails validation counts as invalid; a null plan
            // from the model is not recorded as a rejection.
            if (plan is not null && validated is null)
            {
                AssistantMetrics.IntentInvalidOutput.Add(1);
                AssistantMetrics.PlanRejected.Add(1, new KeyValuePair<string, object?>("reason", rejection.ToString()));
            }
            // A provider call is counted on both the success path and the failure path below, so
            // the metric reflects attempts, not usable plans.
            AssistantMetrics.ProviderCalls.Add(1, new KeyValuePair<string, object?>("role", "plan"));
            return (validated, clock.ElapsedMilliseconds);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            AssistantMetrics.ProviderCalls.Add(1, new KeyValuePair<string, object?>("role", "plan"));
            // Only the exception type name is logged, not its message.
            _logger?.LogWarning("Assistant planner unavailable ({ExceptionType}).", ex.GetType().Name);
            return (null, clock.ElapsedMilliseconds);
        }
    }

    /// <summary>
    /// Runs a validated plan. A single read is the answer on its own, with its kind, proposal and
    /// correlations; only the intents that may carry several reads are merged into one
    /// investigation by <see cref="ExecutePlanAsync"/>.
    /// </summary>
    private async Task<AssistantResponse> ExecuteChainAsync(
        string accountingTenantId, string actorUserId, AssistantRequest request, AssistantPlan plan,
        string question, DateTimeOffset nowLisbon, long providerMs, int providerCalls, CancellationToken ct)
    {
        // Intents that may carry several reads go through budgeted, fault-tolerant execution;
        // every other intent answers from one step.
        if (AssistantPlanCatalog.AllowsMultipleReads(plan.Intent))
        {
            return await ExecutePlanAsync(accountingTenantId, actorUserId, request, plan, question, nowLisbon, providerMs, providerCalls, ct);
        }

        // Only the first read runs, with a fresh PlanRun, so no state from other steps is
        // available to it.
        var answer = await RunStepAsync(accountingTenantId, actorUserId, request, plan.Reads[0], new PlanRun(), question, nowLisbon, ct);
        // The step's telemetry is copied with the planner's latency and call count in place of its
        // own provider figures.
        return answer with { Telemetry = answer.Telemetry with { ProviderLatencyMs = providerMs, ProviderCalls = providerCalls } };
    }

    /// <summary>
    /// Runs the planned read steps in order and merges what they found. When no step produced an
    /// outcome, it answers as for a plan it could not apply.
    /// </summary>
    private async Task<AssistantResponse> ExecutePlanAsync(
        string accountingTenantId, string actorUserId, AssistantRequest request, AssistantPlan plan,
        string question, DateTimeOffset nowLisbon, long providerMs, int providerCalls, CancellationToken ct)
    {
        // Several whitelisted read steps, each grounded independently. Read-only, bounded, never a gate: asking about every
        // unhealthy client area must not require ten round trips, and it must not punish the turn the grammar already allows.
        var budget = new AssistantReadBudget(_budgets.MaxReadToolCalls);
        // Shared across every step of this plan, so an attention step's results can feed a later
        // readiness step.
        var run = new PlanRun();
        var outcomes = new List<StepOutcome>();
        foreach (var step in plan.Reads)
        {
            // Cancellation stops further steps but keeps the outcomes already gathered; if it
            // arrives before the first step, the list stays empty.
            if (ct.IsCancellationRequested)
            {
                break;
            }
            // A step refused by the budget adds no StepOutcome, so Combine never lists it.
            if (!budget.TryCharge(step.Tool))
            {
                continue; // Over budget: that question is simply not investigated further, and says so.
            }
            // One step failing (a dependency, a bad id) must not erase the others: report what respected authority found, and say what could not.
            try
            {
                // Every step receives the same run, and steps execute strictly in plan order.
                var answer = await RunStepAsync(accountingTenantId, actorUserId, request, step, run, question, nowLisbon, ct);
                outcomes.Add(new StepOutcome(step, answer, Unavailable: false));
            }
            catch (Exception exception) when (!ct.IsCancellationRequested)
            {
                _logger?.LogWarning("Assistant read step {Tool} unavailable ({ExceptionType}).", step.Tool, exception.GetType().Name);
                // TimedOut is set only for TimeoutException; other failures are reported as
                // unavailable without a timeout marker.
                outcomes.Add(new StepOutcome(step, null, Unavailable: true, TimedOut: exception is TimeoutException));
            }
        }
        // Reached when every step was over budget or cancellation came before the first step ran.
        if (outcomes.Count == 0)
        {
            return Insufficient(
                AssistantAnswerKind.Capabilities,
                "Não apliquei essa interpretação. Pode reformular a pergunta?",
                AssistantAnswerGuards.CapabilityCards(request.ContextClientTenantId),
                providerMs,
                toolCalls: 0,
                providerCalls);
        }
        return Combine(outcomes, providerMs, providerCalls);
    }

    /// <summary>Routes one planned step to its whole-book read. One client block never authorizes another; each key is re-checked downstream.</summary>
    private Task<AssistantResponse> RunStepAsync(
        string accountingTenantId, string actorUserId, AssistantRequest request, AssistantReadStep step,
        PlanRun run, string question, DateTimeOffset nowLisbon, CancellationToken ct)
    {
        // Tools with no case of their own, such as GetBusinessAttention, GetPortfolioAttention,
        // GetProcessingFailures and GetOutstandingDocumentRequests, fall to the attention reader
        // through the default branch.
        switch (step.Tool)
        {
            case AssistantTool.GetBusinessReadiness:
                return AnswerReadinessAsync(accountingTenantId, actorUserId, request, step, run, nowLisbon, ct);
            case AssistantTool.SearchAccountingKnowledge:
                return AnswerKnowledgeAsync(question, nowLisbon, ct);
            case AssistantTool.SearchClientDocumentEvidence:
                return AnswerDocumentsAsync(accountingTenantId, actorUserId, request, step, ct);
            case AssistantTool.CorrelateEFaturaWithDocuments:
            case AssistantTool.CorrelateDocumentsWithBankMovements:
                return AnswerCorrelationAsync(accountingTenantId, actorUserId, request, step, ct);
            case AssistantTool.ProposeDocumentReminder:
            case AssistantTool.ProposeReprocessFailedDocuments:
                return AnswerActionProposalAsync(accountingTenantId, actorUserId, request, step, ct);
            case AssistantTool.GetPortfolioSummary:
                return AnswerPortfolioSummaryAsync(accountingTenantId, actorUserId, ct);
            case AssistantTool.GetPortfolioDocumentActivity:
                return AnswerDocumentActivityAsync(accountingTenantId, actorUserId, step, nowLisbon, ct);
            case AssistantTool.GetPortfolioProcessingUsage:
                return AnswerProcessingUsageAsync(accountingTenantId, actorUserId, step, nowLisbon, ct);
            case AssistantTool.GetPortfolioUserActivity:
                return AnswerUserActivityAsync(accountingTenantId, actorUserId, step, nowLisbon, ct);
            case AssistantTool.GetBusinessHistory:
                return AnswerHistoryAsync(accountingTenantId, actorUserId, request, step, question, ct);
            default:
                return AnswerAttentionAsync(accountingTenantId, actorUserId, request, step, run, ct);
        }
    }


    /// <summary>
    /// Merges step outcomes into one ClientInvestigation answer with no proposal. For example, one
    /// confirmed step with three facts plus one unavailable step gives PartialResult true, state
    /// Unresolved, NoEvidence false, and a "source_unavailable:" entry naming the failed tool.
    /// </summary>
    private static AssistantResponse Combine(IReadOnlyList<StepOutcome> outcomes, long providerMs, int providerCalls)
    {
        var facts = new List<AssistantFact>();
        var sources = new List<AssistantSource>();
        var missing = new List<string>();
        var truncated = false;
        var grounded = true;
        var anyGrounded = false;
        var anyUnavailable = false;
        var toolCalls = 0;
        foreach (var outcome in outcomes)
        {
            // A combined turn never carries another answer's proposal or navigation; each step is shown as what it answered, small and labelled.
            var title = SectionTitle(outcome.Step.Tool);
            // Unavailable outcomes have no answer and add no tool call.
            toolCalls += outcome.Response?.Telemetry.ToolCalls ?? 0;
            if (outcome.Unavailable)
            {
                anyUnavailable = true;
                grounded = false;
                missing.Add($"source_unavailable:{outcome.Step.Tool}");
                // "timeout" is added at most once, however many steps timed out.
                if (outcome.TimedOut && !missing.Contains("timeout", StringComparer.Ordinal))
                {
                    missing.Add("timeout");
                }
                continue;
            }
            anyGrounded = true;
            // Response is non-null here because ExecutePlanAsync builds only unavailable outcomes
            // without one; any unconfirmed step makes the whole turn unconfirmed.
            grounded &= outcome.Response.EvidenceState == AssistantEvidenceState.Confirmed;
            // Labels are prefixed with the section title, so a count from an attention step reads
            // as "Atenção · Clientes com atenção".
            facts.AddRange(outcome.Response.Facts.Select(f => f with { Label = title + " · " + f.Label }));
            sources.AddRange(outcome.Response.Sources);
            foreach (var value in outcome.Response.MissingInputs)
            {
                // Missing inputs are de-duplicated with ordinal comparison, keeping first-seen
                // order.
                if (!missing.Contains(value, StringComparer.Ordinal))
                {
                    missing.Add(value);
                }
            }
            truncated |= outcome.Response.FactsTruncated;
        }
        var partial = anyGrounded && anyUnavailable;
        // Confirmed only when at least one step answered, none was unavailable, and every answered
        // step was confirmed.
        var state = anyGrounded && grounded ? AssistantEvidenceState.Confirmed : AssistantEvidenceState.Unresolved;
        var insufficient = state == AssistantEvidenceState.Unresolved && facts.Count == 0;
        // The client label is taken from the first source that carries a client tenant id, or
        // null; unavailable steps are still passed as parts, with a null response.
        var investigation = AssistantHumanText.Investigation(
            sources.FirstOrDefault(src => src.ClientTenantId is not null)?.Label,
            outcomes.Select(o => new AssistantHumanText.InvestigationPart(o.Step.Tool, SectionTitle(o.Step.Tool), o.Unavailable ? null : o.Response)).ToList());
        return new AssistantResponse(
            investigation, AssistantAnswerKind.ClientInvestigation, state, facts, sources, missing, truncated,
            new AssistantTelemetry(toolCalls, providerMs, InputTokens: null, OutputTokens: null, EstimatedCost: null,
                NarrationUsed: false, NarrationRejected: false, NoEvidence: insufficient, PartialResult: partial, providerCalls), null);
    }

    /// <summary>
    /// GetPortfolioAttention and GetPortfolioSummary share the "Carteira" title; any tool not
    /// listed, including SearchAccountingKnowledge, falls back to "Conhecimento".
    /// </summary>
    private static string SectionTitle(AssistantTool tool) => tool switch
    {
        AssistantTool.GetBusinessReadiness => "Preparação do mês",
        AssistantTool.GetOutstandingDocumentRequests => "Pedidos de documentos",
        AssistantTool.GetProcessingFailures => "Falhas de processamento",
        AssistantTool.GetBusinessAttention => "Atenção",
        AssistantTool.GetPortfolioAttention => "Carteira",
        AssistantTool.SearchClientDocumentEvidence => "Documentos",
        AssistantTool.CorrelateEFaturaWithDocuments => "e-Fatura e documentos",
        AssistantTool.CorrelateDocumentsWithBankMovements => "Faturas e movimentos",
        AssistantTool.ProposeDocumentReminder => "Lembrete",
        AssistantTool.ProposeReprocessFailedDocuments => "Reprocessamento",
        AssistantTool.GetPortfolioSummary => "Carteira",
        AssistantTool.GetPortfolioDocumentActivity => "Atividade de documentos",
        AssistantTool.GetPortfolioProcessingUsage => "Processamento",
        AssistantTool.GetPortfolioUserActivity => "Utilização",
        AssistantTool.GetBusinessHistory => "Histórico",
        _ => "Conhecimento",
    };

    /// <summary>
    /// Answers attention questions from the portfolio attention overview, narrowed by tool category
    /// and, when client-scoped, by the selected client, and records the matching items in the run
    /// for chaining.
    /// </summary>
    private async Task<AssistantResponse> AnswerAttentionAsync(
        string accountingTenantId, string actorUserId, AssistantRequest request, AssistantReadStep step, PlanRun run, CancellationToken ct)
    {
        var tool = step.Tool;
        var kind = KindFor(tool);
        string? clientName = null;
        // GetBusinessAttention is always client-scoped; other attention tools are client-scoped
        // only when the step asks for the selected client.
        var clientScoped = tool == AssistantTool.GetBusinessAttention || step.Scope == AssistantReadScope.SelectedClient;
        if (clientScoped)
        {
            if (string.IsNullOrWhiteSpace(request.ContextClientTenantId))
            {
                return Insufficient(kind, "Selecione um cliente para ver o que está pendente.", new[] { "client" }, 0, 0, 0);
            }
            // The service re-proves the link is active; the planner's client id is a claim, not a capability.
            var summary = await _portfolio.GetActiveClientAsync(accountingTenantId, request.ContextClientTenantId, actorUserId, ct);
            if (summary?.ClientTenantId is null || summary.Name is null)
            {
                // The failed client lookup is counted as one tool call, matching the named order
                // of Insufficient's numeric arguments used in ExecutePlanAsync.
                return Insufficient(kind, "Esse cliente não está disponível na sua carteira.", new[] { "client" }, 0, 1, 0);
            }
            clientName = summary.Name;
        }
        // ??= loads the overview once per plan; later attention steps reuse the cached overview
        // and only filter it differently.
        var overview = run.Attention ??= await _attention.ListAsync(accountingTenantId, actorUserId, ct);
        IEnumerable<AccountingAttentionItem> scoped = overview.Items;
        scoped = tool switch
        {
            AssistantTool.GetProcessingFailures => scoped.Where(i => i.Category == AccountingAttentionCategory.DocumentProcessingFailed),
            AssistantTool.GetOutstandingDocumentRequests => scoped.Where(i => i.Category == AccountingAttentionCategory.EFaturaDocumentRequested),
            _ => scoped,
        };
        if (clientScoped)
        {
            // Items are matched against the request's context client id, compared ordinally, not
            // against the id returned by the lookup.
            scoped = scoped.Where(i => string.Equals(i.ClientTenantId, request.ContextClientTenantId, StringComparison.Ordinal));
        }
        // Materialized once so the counts, the visible slice and run.PreviousClients all see the
        // same list.
        var materialized = scoped.ToList();
        // A chained plan's readiness step reads the clients this step found.
        run.PreviousClients = materialized;
        // Only the first MaxItems items become per-item facts and sources; partial marks that more
        // exist, while both counts cover the full list.
        var visible = materialized.Take(MaxItems).ToList();
        var partial = materialized.Count > visible.Count;
        var clientCount = materialized.Select(i => i.ClientTenantId).Distinct(StringComparer.Ordinal).Count();
        var facts = new List<AssistantFact>
        {
            new("attention.client_count", "Clientes com atenção", Invariant(clientCount), AssistantFactValueType.Count),
            new("attention.item_count", "Itens de atenção", Invariant(materialized.Count), AssistantFactValueType.Count),
        };
        IEnumerable<AccountingAttentionSuppressedItem> suppressed = overview.Suppressed;
        if (clientScoped)
        {
            suppressed = suppressed.Where(s => string.Equals(s.Item.ClientTenantId, request.ContextClientTenantId, StringComparison.Ordinal));
        }
        // Hidden items are filtered by the same category rule as the visible ones, so a failures
        // question reports only suppressed failures.
        var suppressedCount = tool switch
        {
            AssistantTool.GetProcessingFailures => suppressed.Count(s => s.Item.Category == AccountingAttentionCategory.DocumentProcessingFailed),
            AssistantTool.GetOutstandingDocumentRequests => suppressed.Count(s => s.Item.Category == AccountingAttentionCategory.EFaturaDocumentRequested),
            _ => suppressed.Count(),
        };
        if (suppressedCount > 0)
        {
            facts.Add(new AssistantFact("attention.hidden_count", "Itens adiados ou marcados como não aplicáveis", Invariant(suppressedCount), AssistantFactValueType.Count));
        }
        var sources = new List<AssistantSource>();
        foreach (var item in visible)
        {
            facts.Add(new AssistantFact("attention.category", "Tipo de atenção", item.Category.ToString(), AssistantFactValueType.State, item.ClientTenantId, item.AttentionKey));
            facts.Add(new AssistantFact("attention.next_action", "Próxima ação", item.NextAction.ToString(), AssistantFactValueType.State, item.ClientTenantId, item.AttentionKey));
            facts.Add(new AssistantFact("attention.evidence_count", "Ocorrências", Invariant(item.Evidence.Count), AssistantFactValueType.Count, item.ClientTenantId, item.AttentionKey));
            facts.Add(new AssistantFact("attention.relevant_date", "Data mais antiga", LisbonDate(item.RelevantDateUtc), AssistantFactValueType.Date, item.ClientTenantId, item.AttentionKey));
            // The lower-bound flag is emitted only when the item's evidence count may be
            // truncated, telling readers the count is a minimum.
            if (item.Evidence.CountMayBeTruncated)
            {
                facts.Add(new AssistantFact("attention.count_lower_bound", "Contagem é um mínimo", "true", AssistantFactValueType.Boolean, item.ClientTenantId, item.AttentionKey));
            }
            sources.Add(new AssistantSource(item.AttentionKey, AssistantSourceType.ClientAttention, item.ClientName, item.ClientTenantId, item.RelevantDateUtc));
        }
        var missing = Array.Empty<string>();
        var text = AttentionText(tool, materialized, visible, clientCount, clientName, clientScoped);
        // Confirmed even when nothing matched: an empty list is a grounded "none", costing one
        // tool call.
        return new AssistantResponse(text, kind, AssistantEvidenceState.Confirmed, facts, sources, missing, partial, Telemetry(1), null);
    }

    /// <summary>
    /// Month-end readiness of the selected client or, for the readiness step of a chained plan, of
    /// each client the previous step found (at most <see cref="MaxInsightRanking"/>). The period is
    /// the step's, else the context's, else the current Lisbon month.
    /// </summary>
    private async Task<AssistantResponse> AnswerReadinessAsync(
        string accountingTenantId,
        string actorUserId,
        AssistantRequest request,
        AssistantReadStep step,
        PlanRun run,
        DateTimeOffset nowLisbon,
        CancellationToken ct)
    {
        // Step filters win only when both year and month are set; a step with a year but no month
        // falls through to the context, then to the current Lisbon month.
        var (year, month) = step.EffectiveFilters is { Year: { } y, Month: { } m }
            ? (y, m)
            : request is { ContextYear: { } contextYear, ContextMonth: { } contextMonth }
                ? (contextYear, contextMonth)
                : (nowLisbon.Year, nowLisbon.Month);

        var chained = step.Input == AssistantStepInput.PreviousClients;
        // Chained steps take distinct client ids in first-seen order, capped at MaxInsightRanking;
        // with no earlier attention step PreviousClients is null and the list is empty.
        IReadOnlyList<string> clients = chained
            ? (run.PreviousClients ?? []).Select(i => i.ClientTenantId).Distinct(StringComparer.Ordinal).Take(MaxInsightRanking).ToList()
            : string.IsNullOrWhiteSpace(request.ContextClientTenantId) ? [] : [request.ContextClientTenantId];
        if (clients.Count == 0)
        {
            // An empty chained input is a confirmed "no clients" answer marked as no evidence,
            // whereas an unchained call without a selected client asks the user to pick one.
            return chained
                ? new AssistantResponse(
                    "Nenhum cliente da leitura anterior para ver a preparação do mês.",
                    AssistantAnswerKind.BusinessReadiness, AssistantEvidenceState.Confirmed,
                    [], [], [], false, Telemetry(0, noEvidence: true))
                : Insufficient(AssistantAnswerKind.BusinessReadiness, "Selecione um cliente para ver a preparação do mês dele.", ["client"]);
        }

        var facts = new List<AssistantFact>();
        var sources = new List<AssistantSource>();
        var texts = new List<string>();
        foreach (var clientTenantId in clients)
        {
            // The service re-checks that the client is an active one of this portfolio; null is a
            // client the caller cannot see.
            var readiness = await _readiness.LoadAsync(accountingTenantId, actorUserId, clientTenantId, year, month, ct);
            // A client the caller cannot see is skipped silently but still counted in the tool
            // calls reported below.
            if (readiness is null)
            {
                continue;
            }

            var clientFacts = new List<AssistantFact>
            {
                new("readiness.period", "Período", $"{readiness.Year:D4}-{readiness.Month:D2}", AssistantFactValueType.Text, readiness.ClientTenantId),
                new("readiness.state", "Preparação do mês", readiness.State.ToString(), AssistantFactValueType.State, readiness.ClientTenantId),
            };
            foreach (var signal in readiness.Signals)
            {
                // Each signal yields three facts sharing one key prefix built from its type: its
                // count, whether it was evaluated, and whether it requires attention.
                var key = "readiness.signal." + signal.Type;
                var label = AssistantHumanText.SignalLabel(signal.Type);
                clientFacts.Add(new(key + ".count", label, Invariant(signal.Count), AssistantFactValueType.Count, readiness.ClientTenantId));
                clientFacts.Add(new(key + ".evaluated", label + ": avaliado", signal.Evaluated ? "true" : "false", AssistantFactValueType.Boolean, readiness.ClientTenantId));
                clientFacts.Add(new(key + ".requires_attention", label + ": exige atenção", signal.RequiresAttention ? "true" : "false", AssistantFactValueType.Boolean, readiness.ClientTenantId));
            }

            facts.AddRange(clientFacts);
            sources.Add(new AssistantSource(readiness.ClientTenantId, AssistantSourceType.ClientReadiness, readiness.ClientName, readiness.ClientTenantId));
            // Per-client texts omit the disclaimer because it is appended once after all of them
            // are joined.
            texts.Add(AssistantHumanText.Readiness(readiness.ClientName, clientFacts, withDisclaimer: false));
        }

        if (sources.Count == 0)
        {
            // Reached when every candidate client returned null; toolCalls still reflects every
            // load attempted.
            return Insufficient(AssistantAnswerKind.BusinessReadiness, "Esse cliente não está disponível na sua carteira.", ["client"], toolCalls: clients.Count);
        }

        return new AssistantResponse(
            string.Join("\n", texts) + " " + AssistantHumanText.OperationalDisclaimer,
            AssistantAnswerKind.BusinessReadiness,
            AssistantEvidenceState.Confirmed,
            facts,
            sources,
            [],
            false,
            Telemetry(clients.Count));
    }

    /// <summary>
    /// The attention answer in words: how many failed documents, open requests or items for how
    /// many clients (or for the selected client), then one line per visible item and how many
    /// were left out.
    /// </summary>
    private static string AttentionText(
        AssistantTool tool,
        IReadOnlyList<AccountingAttentionItem> all,
        IReadOnlyList<AccountingAttentionItem> visible,
        int clientCount,
        string? clientName,
        bool clientScoped)
    {
        // Singular and plural phrases are chosen by tool; every other tool uses the generic
        // attention wording.
        var (one, many) = tool switch
        {
            AssistantTool.GetProcessingFailures => ("documento com falha de processamento", "documentos com falha de processamento"),
            AssistantTool.GetOutstandingDocumentRequests => ("pedido de documentos por receber", "pedidos de documentos por receber"),
            _ => ("item que precisa de atenção", "itens que precisam de atenção"),
        };
        // With no items, the scoped text names the client and the unscoped text says that no
        // client has any.
        if (all.Count == 0)
        {
            return clientScoped ? $"{clientName} não tem {many}." : $"Nenhum cliente tem {many}.";
        }

        // For failures and requests the count sums evidence occurrences, not items: two items with
        // 3 and 1 occurrences read as 4 documents, whereas the generic wording would say 2 items.
        var count = tool is AssistantTool.GetProcessingFailures or AssistantTool.GetOutstandingDocumentRequests ? all.Sum(i => i.Evidence.Count) : all.Count;
        var what = $"{count} {(count == 1 ? one : many)}";
        var lead = clientScoped
            ? $"{clientName} tem {what}."
            : $"{clientCount} {(clientCount == 1 ? "cliente tem" : "clientes têm")} {what}.";
        var lines = visible.Select(item =>
        {
            // Categories without a Portuguese phrase fall back to the enum name.
            var category = item.Category switch
            {
                AccountingAttentionCategory.DocumentProcessingFailed => "documentos com falha",
                AccountingAttentionCategory.EFaturaDocumentMissing => "e-Fatura sem documento",
                AccountingAttentionCategory.EFaturaDocumentRequested => "pedidos por receber",
                _ => item.Category.ToString(),
            };
            return $"• {item.ClientName}: {category} ({Invariant(item.Evidence.Count)}), desde {AssistantHumanText.PtDate(LisbonDate(item.RelevantDateUtc))}";
        });
        // The tail reports how many matching items fell beyond the visible slice; it is empty when
        // all are shown.
        var more = all.Count > visible.Count ? $"\n… e mais {Invariant(all.Count - visible.Count)}." : "";
        return lead + "\n" + string.Join("\n", lines) + more;
    }
}
