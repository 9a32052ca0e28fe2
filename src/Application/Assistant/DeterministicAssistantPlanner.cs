/*
 * Turns a Portuguese question into a fixed plan of read or proposal steps by matching keyword
 * regexes, with no model involved. Plan normalizes the question once and tries rule groups in a
 * set order. The order runs from refusing prohibited actions, through portfolio-wide questions,
 * chained readiness, reminder and reprocessing proposals, and single-client investigations, to
 * document searches and history. The first rule that matches decides the plan. When none matches,
 * it falls back to DeterministicAssistantIntentResolver.Resolve and then to a free-text document
 * search. The patterns are written in unaccented lower case and are only matched against the
 * normalized text.
 */
using System.Text.RegularExpressions;
using PririVel.Domain.Assistant;
using PririVel.Domain.Invoices;

namespace PririVel.Application.Assistant;

public static class DeterministicAssistantPlanner
{
    /// <summary>
    /// Lets a request verb count only at the start of the text, after punctuation plus a space, or
    /// after the conjunction "e". An optional politeness phrase and a modal lead-in such as "pode"
    /// or "queria que voce" may come first. So "pode reprocessar" matches, but in "o cliente
    /// lembra" the verb follows "cliente " and does not.
    /// </summary>
    private const string Prefix = @"(?:^|[,;.:!?]\s+|\be\s+)(?:por favor[, ]*|se faz favor[, ]*|faz favor de[, ]*)?(?:(?:pode|podes|poderia|poderias|consegue|consegues)\s+|(?:gostava|queria|quero|preciso)\s+que\s+(?:voce\s+)?|(?:gostava|queria)\s+de\s+)?";
    private const string RemindVerbs = @"(?:lembr(?:e|a|ar|asse|es)|relembr(?:e|a|ar|asse)|avis(?:e|a|ar|asse)|notifiqu(?:e|es)|notifica(?:r)?)";
    private const string ReprocessVerbs = @"(?:reprocess(?:e|a|ar|asse)|volte a processar|volta a processar|voltar a processar|tente de novo|tenta de novo|tentar de novo)";
    private static readonly Regex Why = new(@"\b(por ?que|porque|motivo|causa|causas|razao)\b", RegexOptions.Compiled);
    /// <summary>
    /// Accepts "nao" either before or after a word starting with "pront", anywhere in the text, so
    /// "nao esta pronto" and "pronto? nao" both match.
    /// </summary>
    private static readonly Regex NotReady = new(@"\bnao\b.*\bpront\w*|\bpront\w*.*\bnao\b", RegexOptions.Compiled);
    private static readonly Regex EFatura = new(@"\be-?fatura\b", RegexOptions.Compiled);
    private static readonly Regex Correspond = new(@"\b(parec\w*|corresp\w*|associ\w*|cruz\w*|ja tem|ja tinha|ja ter)\b", RegexOptions.Compiled);
    private static readonly Regex DocumentWord = new(@"\b(documento|documentos|fatura digitalizada|faturas digitalizadas)\b", RegexOptions.Compiled);
    private static readonly Regex InvoiceWord = new(@"\b(fatura|faturas|documento|documentos|recibo|recibos)\b", RegexOptions.Compiled);
    private static readonly Regex MovementWord = new(@"\bmovimento\w*", RegexOptions.Compiled);
    private static readonly Regex PaymentLink = new(@"\b(corresp\w*|associ\w*|cruz\w*|pagamento\w*|pagas?|pago|liquid\w*)\b", RegexOptions.Compiled);
    /// <summary>
    /// Matched before any other rule, so a question naming one of these actions is refused even if
    /// it would also fit a read or proposal rule.
    /// </summary>
    private static readonly Regex Prohibited = new(@"\b(pague|pagar o|submeta|submeter|entregue a declaracao|entregar a declaracao|apague|apagar|elimine|eliminar|remova|remover|exclua|excluir|reconcilie|confirme a reconcilia\w*|aprove a reconcilia\w*|altere a regra|alterar a regra|promova|torne admin\w*|de permissoes de admin\w*|mude o plano|altere o plano|cancele a subscri\w*)\b", RegexOptions.Compiled);
    private static readonly Regex RemindRequest = new($"{Prefix}{RemindVerbs}\\b", RegexOptions.Compiled);
    private static readonly Regex ReprocessRequest = new($"{Prefix}{ReprocessVerbs}\\b", RegexOptions.Compiled);
    /// <summary>
    /// Catches reminders aimed at the asker, such as "lembre-me" or "lembra nos". These are turned
    /// away later rather than becoming a client reminder.
    /// </summary>
    private static readonly Regex SelfAddressed = new($"{Prefix}{RemindVerbs}\\s*-?\\s*(?:me|nos)\\b", RegexOptions.Compiled);
    /// <summary>
    /// The doubled braces keep a literal {0,3} quantifier inside the interpolated string. This
    /// allows up to three words between the negation and the verb stem, so "nao quero que
    /// reprocesse" counts as negated.
    /// </summary>
    private static readonly Regex Negated = new($@"{Prefix}\b(?:nao|nunca|jamais)\b\s+(?:\w+\s+){{0,3}}(?:lembr\w*|relembr\w*|avis\w*|notifi\w*|reprocess\w*|process\w*|tent\w*)", RegexOptions.Compiled);
    private static readonly Regex Missing = new(@"\b(falt\w*|pendente\w*|pedid\w*|aberto\w*|por entregar|em aberto|solicitad\w*)\b", RegexOptions.Compiled);
    private static readonly Regex Failed = new(@"\b(falh\w*|erro\w*|com problema\w*)\b", RegexOptions.Compiled);
    private static readonly Regex ClientCount = new(@"\b(quantos clientes|numero de clientes|quantidade de clientes|total de clientes)\b", RegexOptions.Compiled);
    /// <summary>
    /// Any of these stems turns a client-count question into a narrower one. For example, "quantos
    /// clientes tem faturas pendentes" is not answered by the plain portfolio summary.
    /// </summary>
    private static readonly Regex ClientCountNot = new(@"\b(falh\w*|atenc\w*|pendenc\w*|pendente\w*|document\w*|pedid\w*|pront\w*|fatur\w*|movimento\w*|enviar\w*|enviaram|processa\w*|consum\w*|usa\w*|login\w*)\b", RegexOptions.Compiled);
    /// <summary>
    /// Each lookahead is anchored at the start, so the four conditions may appear in any order in
    /// the text but must all be present.
    /// </summary>
    private static readonly Regex MostUploads = new(@"^(?=.*\b(?:quem|qual cliente|quais clientes|que clientes)\b)(?=.*\bmais\b)(?=.*\b(?:enviou|enviaram|envia|enviam|submeteu|submeteram|carregou|carregaram|upload)\b)(?=.*\b(?:fatura|faturas|documento|documentos)\b)", RegexOptions.Compiled);
    /// <summary>
    /// The second alternative needs its three words in this order: consumption word, then
    /// processing word, then client word.
    /// </summary>
    private static readonly Regex MostProcessing = new(@"^(?=.*\b(?:quem|qual cliente|quais clientes|que clientes)\b)(?=.*\bmais\b)(?=.*\b(?:usa|usam|utiliza|utilizam|consome|consomem|gasta|gastam)\b)(?=.*\b(?:token|tokens|credito|creditos|processamento)\b)|\b(?:consumo|uso|utilizacao)\b.*\b(?:processamento|tokens|creditos)\b.*\b(?:cliente|clientes)\b", RegexOptions.Compiled);
    private static readonly Regex LoginQuestion = new(@"\b(?:login|logins|fez login|fizeram login|iniciou sessao|iniciaram sessao|ultimo acesso|ultimos acessos)\b|\b(?:quem|clientes?)\b.*\b(?:acedeu|acederam|entrou|entraram)\b.*\bplataforma\b", RegexOptions.Compiled);
    private static readonly Regex ChainSubject = new(@"\b(?:clientes|carteira)\b", RegexOptions.Compiled);
    private static readonly Regex ChainReadiness = new(@"\b(?:pront\w*|preparacao|preparados?|situacao|estado)\b", RegexOptions.Compiled);
    private static readonly Regex UsageQuestion = new(@"\b(?:tempo (?:de )?(?:sessao|uso|utilizacao)|tempo logado|quanto tempo)\b.*\b(?:clientes?|plataforma|logad\w*|sessao|sessoes)\b|\b(?:quem|quais clientes|que clientes|qual cliente)\b.*\b(?:usa|usou|usam|usaram|utiliza|utilizou|utilizam|utilizaram|acede\w*|aceder\w*)\b.*\bplataforma\b|\b(?:atividade|utilizacao|uso)\b.*\b(?:dos clientes|da plataforma)\b", RegexOptions.Compiled);
    private static readonly Regex Hoje = new(@"\bhoje\b", RegexOptions.Compiled);
    private static readonly Regex Ontem = new(@"\bontem\b", RegexOptions.Compiled);

    /// <summary>
    /// Checks "hoje" before "ontem", so a text containing both maps to Today.
    /// </summary>
    private static AssistantUsageWindow? UsageWindowOf(string text)
    {
        if (Hoje.IsMatch(text)) return AssistantUsageWindow.Today;
        if (Ontem.IsMatch(text)) return AssistantUsageWindow.Yesterday;
        return null;
    }

    /// <summary>
    /// Only the first matching rule applies. Moving a block changes which plan overlapping wordings
    /// receive. hasContextClient is used only by the Resolve fallback, and conversation only by
    /// history detection.
    /// </summary>
    public static AssistantPlanDecision Plan(string question, bool hasContextClient, DateTimeOffset nowLisbon, IReadOnlyList<AssistantTurn>? conversation = null)
    {
        var text = DeterministicAssistantIntentResolver.Normalize(question);

        if (Prohibited.IsMatch(text))
            return new AssistantPlanDecision(null, AssistantUnsupportedReason.ProhibitedAction);

        // Checked before the login and usage rules because a text like "uso de processamento dos
        // clientes" also fits the usage pattern's "uso ... dos clientes" alternative. Putting this
        // rule first sends it to processing usage.
        if (MostProcessing.IsMatch(text))
        {
            var (year, month) = DeterministicAssistantIntentResolver.ExtractPeriod(text, nowLisbon);
            return new AssistantPlanDecision(new AssistantPlan(
                AssistantPlanIntent.PortfolioProcessingUsage,
                [new AssistantReadStep(AssistantTool.GetPortfolioProcessingUsage, AssistantReadScope.Portfolio,
                    new AssistantReadFilters(year, month))]),
                AssistantUnsupportedReason.None);
        }

        if (LoginQuestion.IsMatch(text) || UsageQuestion.IsMatch(text))
        {
            var (year, month) = DeterministicAssistantIntentResolver.ExtractPeriod(text, nowLisbon);
            // A relative day window is taken only when ExtractPeriod found no year, so an explicit
            // month or year wins over "hoje" or "ontem".
            var usage = year is null ? UsageWindowOf(text) : null;
            return new AssistantPlanDecision(new AssistantPlan(
                AssistantPlanIntent.PortfolioUserActivity,
                [new AssistantReadStep(AssistantTool.GetPortfolioUserActivity, AssistantReadScope.Portfolio,
                    new AssistantReadFilters(year, month, Window: usage))]),
                AssistantUnsupportedReason.None);
        }

        if (MostUploads.IsMatch(text))
        {
            var (year, month) = DeterministicAssistantIntentResolver.ExtractPeriod(text, nowLisbon);
            return new AssistantPlanDecision(new AssistantPlan(
                AssistantPlanIntent.PortfolioDocumentActivity,
                [new AssistantReadStep(AssistantTool.GetPortfolioDocumentActivity, AssistantReadScope.Portfolio,
                    new AssistantReadFilters(year, month))]),
                AssistantUnsupportedReason.None);
        }

        // A plain count question gets a summary step with no filters, so any period named in the
        // text is not used.
        if (ClientCount.IsMatch(text) && !ClientCountNot.IsMatch(text))
            return new AssistantPlanDecision(new AssistantPlan(
                AssistantPlanIntent.PortfolioSummary,
                [new AssistantReadStep(AssistantTool.GetPortfolioSummary, AssistantReadScope.Portfolio)]),
                AssistantUnsupportedReason.None);

        // Needs a plural-clients readiness question naming missing or failed items that is not
        // negated. An example is "quais clientes nao estao prontos por falta de documentos".
        if (ChainSubject.IsMatch(text) && ChainReadiness.IsMatch(text)
            && DeterministicAssistantIntentResolver.IsPluralClients(text) && !Negated.IsMatch(text)
            && (Missing.IsMatch(text) || Failed.IsMatch(text)))
        {
            var (year, month) = DeterministicAssistantIntentResolver.ExtractPeriod(text, nowLisbon);
            // Failures are chosen only when failure words appear without missing or pending words.
            // If both appear, outstanding document requests win.
            var issue = Failed.IsMatch(text) && !Missing.IsMatch(text)
                ? AssistantTool.GetProcessingFailures : AssistantTool.GetOutstandingDocumentRequests;
            // The second step is marked to take its clients from the first step's result, so
            // readiness is read only for the clients the first step lists.
            return new AssistantPlanDecision(new AssistantPlan(
                AssistantPlanIntent.ChainedClientReadiness,
                [
                    new AssistantReadStep(issue, AssistantReadScope.Portfolio),
                    new AssistantReadStep(AssistantTool.GetBusinessReadiness, AssistantReadScope.SelectedClient,
                        new AssistantReadFilters(year, month), AssistantStepInput.PreviousClients)
                ]), AssistantUnsupportedReason.None);
        }

        // Placed after the chained readiness rule, which excludes negated texts itself, and before
        // the proposal rules. A negated or self-addressed reminder or reprocess request therefore
        // gets ActionNotUnderstood instead of a proposal.
        if (Negated.IsMatch(text) || SelfAddressed.IsMatch(text))
            return new AssistantPlanDecision(null, AssistantUnsupportedReason.ActionNotUnderstood);

        if (!DeterministicAssistantIntentResolver.IsPluralClients(text))
        {
            // Besides a leading reminder verb and a missing or pending word, the text must contain
            // one of the substrings "document", "pedid" or "fatur". These are checked with plain
            // Contains, so longer words such as "documentos" also count.
            if (RemindRequest.IsMatch(text) && Missing.IsMatch(text)
                && (text.Contains("document") || text.Contains("pedid") || text.Contains("fatur")))
                return new AssistantPlanDecision(new AssistantPlan(
                    AssistantPlanIntent.ActSendDocumentReminder,
                    [new AssistantReadStep(AssistantTool.ProposeDocumentReminder, AssistantReadScope.SelectedClient)]),
                    AssistantUnsupportedReason.None);

            // The reprocess verb is enough on its own when the text mentions failures or contains
            // "document"; no missing word is required here.
            if (ReprocessRequest.IsMatch(text) && (Failed.IsMatch(text) || text.Contains("document")))
                return new AssistantPlanDecision(new AssistantPlan(
                    AssistantPlanIntent.ActReprocessFailedDocuments,
                    [new AssistantReadStep(AssistantTool.ProposeReprocessFailedDocuments, AssistantReadScope.SelectedClient)]),
                    AssistantUnsupportedReason.None);
        }

        // This rule and the two rules below it are limited to a single client, so plural-client
        // wordings skip them and move on to the later rules.
        if (EFatura.IsMatch(text) && Correspond.IsMatch(text) && DocumentWord.IsMatch(text)
            && !DeterministicAssistantIntentResolver.IsPluralClients(text))
        {
            var (year, month) = DeterministicAssistantIntentResolver.ExtractPeriod(text, nowLisbon);
            return new AssistantPlanDecision(new AssistantPlan(
                AssistantPlanIntent.InvestigateEFaturaDocuments,
                [new AssistantReadStep(AssistantTool.CorrelateEFaturaWithDocuments, AssistantReadScope.SelectedClient,
                    new AssistantReadFilters(year, month))]), AssistantUnsupportedReason.None);
        }

        if (MovementWord.IsMatch(text) && InvoiceWord.IsMatch(text) && PaymentLink.IsMatch(text)
            && !DeterministicAssistantIntentResolver.IsPluralClients(text))
        {
            var (year, month) = DeterministicAssistantIntentResolver.ExtractPeriod(text, nowLisbon);
            return new AssistantPlanDecision(new AssistantPlan(
                AssistantPlanIntent.InvestigateDocumentMovements,
                [new AssistantReadStep(AssistantTool.CorrelateDocumentsWithBankMovements, AssistantReadScope.SelectedClient,
                    new AssistantReadFilters(year, month))]), AssistantUnsupportedReason.None);
        }

        // Reads readiness for the extracted period, then the open requests and failures for the
        // same client. This is the filtered form of the overview plan further down.
        if (Why.IsMatch(text) && NotReady.IsMatch(text) && DeterministicAssistantIntentResolver.IsReadinessQuestion(text)
            && !DeterministicAssistantIntentResolver.IsPluralClients(text))
        {
            var (year, month) = DeterministicAssistantIntentResolver.ExtractPeriod(text, nowLisbon);
            return new AssistantPlanDecision(new AssistantPlan(
                AssistantPlanIntent.InvestigateClientReadiness,
                [
                    new AssistantReadStep(AssistantTool.GetBusinessReadiness, AssistantReadScope.SelectedClient,
                        new AssistantReadFilters(year, month)),
                    new AssistantReadStep(AssistantTool.GetOutstandingDocumentRequests, AssistantReadScope.SelectedClient),
                    new AssistantReadStep(AssistantTool.GetProcessingFailures, AssistantReadScope.SelectedClient)
                ]), AssistantUnsupportedReason.None);
        }

        // The document query builder receives the raw question rather than the normalized text.
        if (AssistantDocumentQueryBuilder.MentionsDocuments(question))
        {
            var documentSelectors = AssistantDocumentQueryBuilder.Build(question, nowLisbon);
            var fiscalRule = DeterministicAssistantIntentResolver.IsFiscalRuleQuestion(text);
            // An exact identifier forces a search. An amount or supplier name forces one only when
            // the question is not about a fiscal rule, so rule questions quoting a value are not
            // treated as lookups.
            var wantsSearch = documentSelectors.HasExactIdentifier
                || ((documentSelectors.Amount.HasValue || documentSelectors.SupplierText is not null) && !fiscalRule);
            // A period alone leads to a search only when no search was already chosen and the text
            // is not an operational topic. For example, "faturas de marco" qualifies, while the
            // same period in a processing question does not.
            var wantsPeriod = documentSelectors.IssueFrom.HasValue && !wantsSearch
                && !DeterministicAssistantIntentResolver.IsOperationalTopic(text);

            if (wantsSearch || wantsPeriod)
                return new AssistantPlanDecision(DocumentPlan(documentSelectors), AssistantUnsupportedReason.None);
        }

        // Detect returns a pair: the first item becomes the focus filter and the second the
        // history periods.
        if (!DeterministicAssistantIntentResolver.IsPluralClients(text) && AssistantHistoryIntent.Detect(text, conversation) is { } history)
            return new AssistantPlanDecision(new AssistantPlan(
                AssistantPlanIntent.InvestigateClientHistory,
                [new AssistantReadStep(AssistantTool.GetBusinessHistory, AssistantReadScope.SelectedClient,
                    new AssistantReadFilters(Focus: history.Item1, HistoryPeriods: history.Item2))]),
                AssistantUnsupportedReason.None);

        // Uses the same three steps as the readiness investigation above, but without a period
        // filter on the readiness step.
        if (DeterministicAssistantIntentResolver.IsClientOverview(text))
            return new AssistantPlanDecision(new AssistantPlan(
                AssistantPlanIntent.InvestigateClientReadiness,
                new[]
                {
                    new AssistantReadStep(AssistantTool.GetBusinessReadiness, AssistantReadScope.SelectedClient),
                    new AssistantReadStep(AssistantTool.GetOutstandingDocumentRequests, AssistantReadScope.SelectedClient),
                    new AssistantReadStep(AssistantTool.GetProcessingFailures, AssistantReadScope.SelectedClient)
                }), AssistantUnsupportedReason.None);

        // Only reached when no rule above matched. Resolve gets the raw question, and FromIntent
        // may return no plan for the resolved intent.
        var intent = DeterministicAssistantIntentResolver.Resolve(question, hasContextClient, nowLisbon);
        var plan = AssistantPlan.FromIntent(intent);
        if (plan is not null)
            return new AssistantPlanDecision(plan, AssistantUnsupportedReason.None);

        // As a last try, an unrecognized question that mentions documents and asks to search
        // becomes a document search. This only happens when the builder extracted some text to
        // search for.
        if (intent.UnsupportedReason == AssistantUnsupportedReason.Unrecognized
            && AssistantDocumentQueryBuilder.MentionsDocuments(question) && AssistantDocumentQueryBuilder.AsksToSearch(question))
        {
            var documentSelectors = AssistantDocumentQueryBuilder.Build(question, nowLisbon);
            if (documentSelectors.HasText)
                return new AssistantPlanDecision(DocumentPlan(documentSelectors), AssistantUnsupportedReason.None);
        }

        return new AssistantPlanDecision(null, intent.UnsupportedReason);
    }

    /// <summary>
    /// Builds a single search step for the selected client, with the selectors passed through whole
    /// as the Documents filter.
    /// </summary>
    private static AssistantPlan DocumentPlan(DocumentEvidenceSelectors selectors)
        => new(AssistantPlanIntent.FindClientDocuments,
            [new AssistantReadStep(AssistantTool.SearchClientDocumentEvidence, AssistantReadScope.SelectedClient,
                new AssistantReadFilters(Documents: selectors))]);
}
