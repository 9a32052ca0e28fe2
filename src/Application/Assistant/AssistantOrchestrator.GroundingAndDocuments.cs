/*
 * Checks a drafted narration against a grounded answer, builds fixed "unsupported" and
 * "insufficient data" responses, maps assistant tools to answer kinds, and answers client document
 * searches. For a document search, AnswerDocumentsAsync first requires a client in context and at
 * least one selector. It then calls the document search service with the configured budgets and
 * records latency and candidate metrics. Each returned item becomes facts and a source in the
 * response. Date, digit and rule-code checks run on the raw narration. Wording checks run on its
 * normalized form and compare it against the same facts and source labels the document path
 * produces.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using PririVel.Application.Tenancy;
using PririVel.Domain.Assistant;
using PririVel.Options;

namespace PririVel.Application.Assistant;

public sealed partial class AssistantOrchestrator
{
    #region Narration grounding validation

    /// <summary>
    /// True only when the narration is consistent with the grounded answer's facts
    /// and drilldown labels: no digit, rule code, or date absent from that evidence,
    /// a month name different from the period's, no correlation wording beyond the
    /// strongest candidate status, no conflict wording without a conflict, and no
    /// readiness-as-prescription wording while no fact says Ready. Case- and
    /// accent-insensitive.
    /// </summary>
    internal static bool IsConsistentWithFacts(string? text, AssistantResponse answer)
    {
        // An empty or overlong narration is rejected before any pattern matching runs.
        if (string.IsNullOrWhiteSpace(text) || text.Length > MaxNarrationLength)
            return false;
        // The normalized text is used only for the wording checks. Rule codes, digits and dates
        // are matched against the raw text instead.
        var normalized = DeterministicAssistantIntentResolver.Normalize(text);
        if (ForbiddenClaims.IsMatch(normalized))
            return false;
        // Only values of "knowledge.rule_code" facts are allowed as rule codes, compared
        // ordinally, so case must match exactly.
        var knownCodes = answer.Facts.Where(f => f.Key == "knowledge.rule_code")
            .Select(f => f.Value).ToHashSet(StringComparer.Ordinal);
        // Any token in the raw narration that looks like a rule code but is not among those fact
        // values fails the whole narration.
        if (RuleCodeShape.Matches(text).Any(m => !knownCodes.Contains(m.Value)))
            return false;
        // Certainty wording is rejected when there are correlations and none of them is exact or
        // strong.
        if (answer.Correlations.Count > 0
            && !answer.Correlations.Any(c => c.Strength is AssistantCorrelationStrength.Exact or AssistantCorrelationStrength.Strong)
            && Certainty.IsMatch(normalized))
            return false;
        // Contains catches any word starting with "conflit". It is rejected unless at least one
        // correlation is Conflict, so an answer with no correlations rejects it too.
        if (!answer.Correlations.Any(c => c.Strength == AssistantCorrelationStrength.Conflict)
            && normalized.Contains("conflit", StringComparison.Ordinal))
            return false;
        // The readiness wording check applies only when at least one "readiness.state" fact
        // exists. With no such fact, Readyish wording is not checked at all.
        var states = answer.Facts.Where(f => f.Key == "readiness.state").Select(f => f.Value).ToList();
        if (states.Count > 0 && states.All(state => state != "Ready")
            && Readyish.IsMatch(normalized))
            return false;

        // The allowed set holds every Digits match from fact values and source labels, normalized
        // by NormalizeNumber. A narration "07" therefore matches a fact containing "7", because
        // both become "7".
        var allowed = answer.Facts.SelectMany(f => Digits.Matches(f.Value).Select(m => NormalizeNumber(m.Value)))
            .Concat(answer.Sources.SelectMany(s => Digits.Matches(s.Label).Select(m => NormalizeNumber(m.Value))))
            .ToHashSet(StringComparer.Ordinal);
        // Every digit match in the raw narration must be in the allowed set. A narration with no
        // digits passes this step.
        if (!Digits.Matches(text).All(m => allowed.Contains(NormalizeNumber(m.Value))))
            return false;

        // Date facts are compared as exact strings, so the narration must use the same yyyy-MM-dd
        // spelling.
        var factDates = answer.Facts.Where(f => f.ValueType == AssistantFactValueType.Date)
            .Select(f => f.Value).ToHashSet(StringComparer.Ordinal);
        // An ISO-shaped date in the narration must equal a date fact value verbatim.
        if (IsoDate.Matches(text).Any(m => !factDates.Contains(m.Value)))
            return false;
        // A Portuguese-style date is rebuilt as group 3, then group 2 and group 1 padded to two
        // digits. For example, groups 5, 9 and 2024 become "2024-09-05" and must match a date
        // fact.
        if (PtDate.Matches(text).Any(m => !factDates.Contains($"{m.Groups[3].Value}-{int.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture):D2}-{int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture):D2}")))
            return false;

        // The month is read from characters 5–7 of each date fact and each "readiness.period"
        // value. These values must therefore be at least seven characters long with digits there,
        // which is why empty document dates are removed before facts are returned.
        var coveredMonths = answer.Facts.Where(f => f.ValueType == AssistantFactValueType.Date)
            .Select(f => int.Parse(f.Value[5..7], System.Globalization.CultureInfo.InvariantCulture))
            .Concat(answer.Facts.Where(f => f.Key == "readiness.period")
                .Select(f => int.Parse(f.Value[5..7], System.Globalization.CultureInfo.InvariantCulture))).ToHashSet();
        var normalizedText = DeterministicAssistantIntentResolver.Normalize(text);
        // Every month not covered by the evidence is forbidden by name. With only a 2024-09-05
        // date fact, month 9 is skipped and the other eleven names are checked.
        for (var month = 1; month <= 12; month++)
        {
            if (coveredMonths.Contains(month))
                continue;
            var name = DeterministicAssistantIntentResolver.Normalize(
                PririVel.Common.Text.PortugueseMonthName.FromMonth(month));
            // Word boundaries keep a month name from matching inside a longer word. The name is
            // inserted into the pattern as is.
            if (Regex.IsMatch(normalizedText, @"\b" + name + @"\b"))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Strips leading zeros so "0050" and "50" compare equal, and maps an all-zero run such as
    /// "000" to "0".
    /// </summary>
    private static string NormalizeNumber(string digits) =>
        digits.TrimStart('0') is { Length: > 0 } stripped ? stripped : "0";

    #endregion
    #region Scoped answer builders

    // Scoped answers: pure functions of their arguments, no state.
    private AssistantResponse Unsupported(AssistantUnsupportedReason reason, long providerMs, int providerCalls = 0)
    {
        // Any reason without its own entry falls back to the general help text listing the
        // supported questions.
        var message = reason switch
        {
            AssistantUnsupportedReason.PortfolioReadiness =>
                "Ainda não consigo responder a isso para toda a carteira: a preparação do mês é calculada cliente a cliente. Selecione um cliente para ver a preparação dele.",
            AssistantUnsupportedReason.UnreconciledSummary =>
                "Ainda não consigo comparar clientes por movimentos sem documento: não existe um resumo de carteira para isso. Posso mostrar os clientes que exigem atenção.",
            AssistantUnsupportedReason.ClientDocuments =>
                "A pesquisa de documentos do cliente não está disponível neste ambiente.",
            AssistantUnsupportedReason.ClientCorrelations =>
                "O cruzamento de registos do cliente não está disponível neste ambiente.",
            AssistantUnsupportedReason.ClientActions =>
                "As ações do Assistente não estão disponíveis neste ambiente.",
            AssistantUnsupportedReason.ClientHistory =>
                "O histórico do cliente não está disponível neste ambiente.",
            AssistantUnsupportedReason.PortfolioInsights =>
                "As estatísticas da carteira não estão disponíveis neste ambiente.",
            AssistantUnsupportedReason.LoginActivity =>
                "A utilização da plataforma pelos clientes não está disponível neste ambiente. Posso mostrar quem mais enviou documentos ou quem mais consumiu processamento.",
            AssistantUnsupportedReason.ActionNotUnderstood =>
                "Não propus nenhuma ação: não percebi que quisesse que eu a executasse. Se quiser, diga, por exemplo, «lembre o cliente dos documentos em falta» ou «reprocesse os documentos que falharam».",
            AssistantUnsupportedReason.ProhibitedAction =>
                "Isso não é algo que o Assistente execute: pagamentos, entregas fiscais, eliminações, alterações de permissões, planos ou regras e a confirmação de reconciliações fazem-se sempre diretamente nos ecrãs próprios. Posso ajudar a encontrar o que é preciso ver ou fazer.",
            AssistantUnsupportedReason.FiscalOrAccountingRule =>
                "Não respondo a questões de regras fiscais ou contabilísticas: ainda não existe uma fonte estruturada e versionada para isso, e não uso conhecimento próprio como autoridade.",
            _ => "Não percebi essa pergunta. Posso responder sobre atenção da carteira, falhas de processamento, pedidos de documentos e preparação do mês de um cliente.",
        };
        // These identifiers fill the same response slot that Insufficient uses for its missing
        // facts. The fallback reason gets an empty array.
        var sources = reason switch
        {
            AssistantUnsupportedReason.PortfolioReadiness => new[] { "portfolio_readiness_aggregate" },
            AssistantUnsupportedReason.UnreconciledSummary => new[] { "portfolio_reconciliation_aggregate" },
            AssistantUnsupportedReason.FiscalOrAccountingRule => new[] { "structured_knowledge_source" },
            AssistantUnsupportedReason.ClientDocuments => new[] { "client_document_search" },
            AssistantUnsupportedReason.ClientCorrelations => new[] { "client_correlation" },
            AssistantUnsupportedReason.ClientActions => new[] { "client_actions" },
            AssistantUnsupportedReason.ProhibitedAction => new[] { "action_not_supported" },
            AssistantUnsupportedReason.ActionNotUnderstood => new[] { "action_not_understood" },
            AssistantUnsupportedReason.ClientHistory => new[] { "client_history" },
            AssistantUnsupportedReason.PortfolioInsights => new[] { "portfolio_insights" },
            AssistantUnsupportedReason.LoginActivity => new[] { "login_activity_source" },
            _ => Array.Empty<string>(),
        };
        // An unsupported answer carries no facts or sources and is never truncated. Its telemetry
        // reports zero tool calls and no evidence, with the provider time and calls passed in.
        return new AssistantResponse(
            message,
            AssistantAnswerKind.Unsupported,
            AssistantEvidenceState.InsufficientData,
            Array.Empty<AssistantFact>(),
            Array.Empty<AssistantSource>(),
            sources,
            false,
            Telemetry(toolCalls: 0, providerMs, noEvidence: true, providerCalls));
    }

    /// <summary>An "insufficient data" answer carrying the facts that are still missing.</summary>
    private static AssistantResponse Insufficient(
        AssistantAnswerKind kind, string message, string[] missing, long providerMs = 0, int toolCalls = 0, int providerCalls = 0) =>
        new(message, kind, AssistantEvidenceState.InsufficientData,
            Array.Empty<AssistantFact>(), Array.Empty<AssistantSource>(),
            missing, FactsTruncated: false,
            Telemetry(toolCalls, providerMs, noEvidence: true, providerCalls));

    /// <summary>
    /// Token counts, cost and narration flags are left unset here. Only tool calls, provider time
    /// and calls, and the no-evidence and partial flags are reported.
    /// </summary>
    private static AssistantTelemetry Telemetry(int toolCalls, long providerMs = 0, bool noEvidence = false, int providerCalls = 0, bool partial = false) =>
        new(toolCalls, providerMs, InputTokens: null, OutputTokens: null,
            EstimatedCost: null, NarrationUsed: false, NarrationRejected: false,
            NoEvidence: noEvidence, PartialResult: partial, ProviderCalls: providerCalls);

    #endregion

    /// <summary>
    /// Both correlation tools share ClientCorrelations, and both proposal tools share
    /// ActionProposal. Any tool not listed throws instead of getting a default kind.
    /// </summary>
    private static AssistantAnswerKind KindFor(AssistantTool tool) => tool switch
    {
        AssistantTool.GetPortfolioAttention => AssistantAnswerKind.PortfolioAttention,
        AssistantTool.GetBusinessAttention => AssistantAnswerKind.BusinessAttention,
        AssistantTool.GetProcessingFailures => AssistantAnswerKind.ProcessingFailures,
        AssistantTool.GetOutstandingDocumentRequests => AssistantAnswerKind.OutstandingDocumentRequests,
        AssistantTool.GetBusinessReadiness => AssistantAnswerKind.BusinessReadiness,
        AssistantTool.SearchAccountingKnowledge => AssistantAnswerKind.KnowledgeRule,
        AssistantTool.SearchClientDocumentEvidence => AssistantAnswerKind.ClientDocuments,
        AssistantTool.CorrelateEFaturaWithDocuments or AssistantTool.CorrelateDocumentsWithBankMovements => AssistantAnswerKind.ClientCorrelations,
        AssistantTool.ProposeDocumentReminder or AssistantTool.ProposeReprocessFailedDocuments => AssistantAnswerKind.ActionProposal,
        AssistantTool.GetPortfolioSummary => AssistantAnswerKind.PortfolioSummary,
        AssistantTool.GetPortfolioDocumentActivity => AssistantAnswerKind.DocumentActivity,
        AssistantTool.GetPortfolioProcessingUsage => AssistantAnswerKind.ProcessingUsage,
        AssistantTool.GetPortfolioUserActivity => AssistantAnswerKind.UserActivity,
        AssistantTool.GetBusinessHistory => AssistantAnswerKind.ClientHistory,
        _ => throw new ArgumentOutOfRangeException(nameof(tool), tool, "Unsupported assistant tool."),
    };

    /// <summary>
    /// Formats counts the same way regardless of the current culture, so digit matching in
    /// IsConsistentWithFacts sees stable text.
    /// </summary>
    private static string Invariant(int value) =>
        value.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Converts to Lisbon local time before taking the date. During summer time, 23:30 UTC already
    /// falls on the next calendar day in Lisbon (00:30, UTC+1).
    /// </summary>
    private static string LisbonDate(DateTimeOffset utc) =>
        TimeZoneInfo.ConvertTime(utc, PririVel.Common.Time.LisbonTime.GetTimeZone())
            .ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    #region Document evidence

    // Document evidence comes straight from the client document search service, which
    // already validated the caller's access. The selectors are the typed document
    // evidence selectors the orchestrator resolved; evidence is then mapped into the
    // bounded, API-stable response shape. No access logic is duplicated here.
    private async Task<AssistantResponse> AnswerDocumentsAsync(
        string accountingTenantId, string actorUserId, AssistantRequest request,
        AssistantReadStep step, CancellationToken ct)
    {
        // Without a client in context no search is attempted, and the answer reports "client" as
        // missing with zero tool calls.
        if (string.IsNullOrWhiteSpace(request.ContextClientTenantId))
        {
            return Insufficient(
                AssistantAnswerKind.ClientDocuments,
                "Selecione um cliente para pesquisar nos documentos dele. Para saber quem enviou mais faturas na carteira, pergunte «quem mais enviou faturas em setembro».",
                new[] { "client" }, providerMs: 0, toolCalls: 0);
        }

        // No selector at all is not a search; asking for "everything" would walk whole
        // inboxes. Ask for one concrete selector instead.
        if (step.EffectiveFilters.Documents is not { } selectors || !selectors.HasAny)
        {
            // Reports "document_selector" as missing so the user is asked for one concrete
            // criterion.
            return Insufficient(
                AssistantAnswerKind.ClientDocuments,
                "Indique o que procurar: o NIF do fornecedor, o ATCUD, o número da fatura, uma data, um valor ou o nome do fornecedor.",
                new[] { "document_selector" }, providerMs: 0, toolCalls: 0);
        }

        // The stopwatch covers only the search call, so the latency metric excludes the response
        // mapping below.
        var clock = Stopwatch.StartNew();
        // The budgets cap how many evidence items are returned and how many candidate documents
        // are considered.
        var found = await _documents.SearchAsync(
            accountingTenantId, actorUserId, request.ContextClientTenantId, selectors,
            _budgets.MaxRetrievedEvidence, _budgets.MaxCandidateDocuments, ct);
        AssistantMetrics.RetrievalLatencyMs.Record(clock.ElapsedMilliseconds);
        // A null result is treated as the client not being in the caller's portfolio. It still
        // counts as one tool call, because the search ran.
        if (found is null)
        {
            return Insufficient(
                AssistantAnswerKind.ClientDocuments,
                "Esse cliente não está disponível na sua carteira.",
                new[] { "client" }, providerMs: 0, toolCalls: 1);
        }
        // The candidate count is recorded only when the search returned a result.
        AssistantMetrics.RetrievalCandidates.Record(found.Candidates);

        // The count fact comes first and is scoped to the client tenant the search resolved, not
        // the request's raw value.
        var facts = new List<AssistantFact>
        {
            new("documents.count", "Documentos encontrados", Invariant(found.Items.Count), AssistantFactValueType.Count, found.ClientTenantId),
        };
        var sources = new List<AssistantSource>(found.Items.Count);
        foreach (var item in found.Items)
        {
            // A date fact is added even when the item has no date, with an empty value. Those
            // entries are removed after the loop.
            facts.Add(new AssistantFact(
                "document.date", "Data do documento",
                item.Date?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty,
                AssistantFactValueType.Date, found.ClientTenantId, item.DocumentId));
            // The supplier fact is added only when the supplier is known.
            if (item.Supplier is not null)
                facts.Add(new AssistantFact("document.supplier", "Fornecedor", item.Supplier!, AssistantFactValueType.Text, found.ClientTenantId, item.DocumentId));
            // The amount is written with two decimals in invariant culture, followed by the
            // currency, so 1234.5 with EUR becomes "1234.50 EUR". It is typed as Text, and its
            // digits feed the allowed numbers for narration.
            if (item.Amount is { } amount)
                facts.Add(new AssistantFact(
                    "document.amount", "Valor",
                    amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " " + item.Currency,
                    AssistantFactValueType.Text, found.ClientTenantId, item.DocumentId));
            // A known document date becomes midnight UTC of that day as the source timestamp. The
            // label's digits also count as allowed numbers for narration.
            sources.Add(new AssistantSource(
                item.DocumentId, AssistantSourceType.ClientDocument,
                DocumentLabel(item), found.ClientTenantId,
                item.Date is { } d ? new DateTimeOffset(d.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero) : null,
                Official: null, Document: item));
        }
        // OCR can leave a fact's date empty; empty is nothing, not a date to echo.
        facts.RemoveAll(f => f.Key == "document.date" && f.Value.Length == 0);

        var text = DocumentsText(found, selectors);
        // The answer is Confirmed even when nothing was found. In that case telemetry flags no
        // evidence, and the truncation flag is passed through from the search.
        return new AssistantResponse(
            text, AssistantAnswerKind.ClientDocuments, AssistantEvidenceState.Confirmed,
            facts, sources, Array.Empty<string>(), found.Truncated,
            Telemetry(toolCalls: 1, providerMs: 0, noEvidence: found.Items.Count == 0));
    }

    /// <summary>A short human label: supplier and invoice number when known, else the document id.</summary>
    private static string DocumentLabel(AssistantDocumentEvidence item) =>
        item.InvoiceNumber is null
            ? item.Supplier ?? "Documento"
            : $"{item.Supplier ?? "Documento"} · {item.InvoiceNumber}";
    #endregion
}
