/*
 * Classifies a Portuguese assistant question into a tool intent by running keyword regexes over
 * trimmed, lowercased, diacritic-folded text, and extracts a year and month for readiness
 * questions. Resolve checks topics in a fixed order: fiscal rules, then bank movements, then
 * readiness, then failures, requests, pending and attention. Singular or plural client phrasing
 * picks between single-client and portfolio tools. The internal predicates reuse the same regexes
 * for other callers, who must pass text already run through Normalize. Period parsing uses a
 * relative-month marker only when no month name appears.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using PririVel.Common.Text;
using PririVel.Domain.Assistant;

namespace PririVel.Application.Assistant;

/// <summary>
/// Deterministic keyword-driven intent classifier for the operational assistant.
/// Fiscal-rule/legislation questions are detected first and routed to retrieval.
/// No external IA is used.
/// </summary>
public static class DeterministicAssistantIntentResolver
{
    // PT month names; index+1 is the month number.
    private static readonly string[] MonthNames =
    {
        "janeiro", "fevereiro", "marco", "abril", "maio", "junho",
        "julho", "agosto", "setembro", "outubro", "novembro", "dezembro",
    };

    /// <summary>
    /// Checked first in Resolve, so a question that also mentions readiness, failures or requests
    /// still goes to knowledge search.
    /// </summary>
    private static readonly Regex FiscalRule = new(
        @"\b(iva|irc|irs|taxa|taxas|deducao|deduzir|regra fiscal|regras fiscais|legislacao|lei|tributacao|tributar|obrigacao|obrigacoes fiscais)\b",
        RegexOptions.Compiled);

    /// <summary>
    /// The Lisbon time is used only for readiness periods, and hasContextClient only switches the
    /// failure, request and attention branches.
    /// </summary>
    public static AssistantIntent Resolve(string question, bool hasContextClient, DateTimeOffset nowLisbon)
    {
        var text = Normalize(question);

        if (FiscalRule.IsMatch(text)) return AssistantIntent.Of(AssistantTool.SearchAccountingKnowledge);

        // Movement words are unsupported unless a readiness word is also present, in which case
        // the question falls through to the readiness branch.
        if (Movements.IsMatch(text) && !Readiness.IsMatch(text))
            return AssistantIntent.Unsupported(AssistantUnsupportedReason.UnreconciledSummary);

        // Singular wins: text containing both "do cliente" and "clientes" counts as singular only.
        var isSingular = Singular.IsMatch(text);
        var isPlural = Plural.IsMatch(text) && !isSingular;

        if (Readiness.IsMatch(text))
        {
            // A readiness question with neither singular nor plural phrasing is still answered
            // with the single-business readiness tool.
            if (isPlural) return AssistantIntent.Unsupported(AssistantUnsupportedReason.PortfolioReadiness);

            // The period can be (null, null) when no month name or relative marker is found.
            var (year, month) = ParsePeriod(text, nowLisbon);
            return AssistantIntent.Of(AssistantTool.GetBusinessReadiness, year, month);
        }

        // Use the single-client tool only when the question is singular and a
        // context client is present; otherwise stay portfolio-wide.
        var useOverview = isSingular && hasContextClient;

        // The order of these checks settles overlaps, so "pedidos falhados" matches Failures
        // before Requests.
        if (Failures.IsMatch(text))
            return AssistantIntent.Of(useOverview ? AssistantTool.GetBusinessAttention : AssistantTool.GetProcessingFailures);

        if (Requests.IsMatch(text))
            return AssistantIntent.Of(useOverview ? AssistantTool.GetBusinessAttention : AssistantTool.GetOutstandingDocumentRequests);

        // Unlike the other branches, this uses isSingular alone, so singular phrasing picks the
        // business tool even without a context client.
        if (Pending.IsMatch(text))
            return AssistantIntent.Of(isSingular ? AssistantTool.GetBusinessAttention : AssistantTool.GetPortfolioAttention);

        if (Attention.IsMatch(text))
            return AssistantIntent.Of(useOverview ? AssistantTool.GetBusinessAttention : AssistantTool.GetPortfolioAttention);

        return AssistantIntent.Unsupported(AssistantUnsupportedReason.Unrecognized);
    }
    private static readonly Regex Movements = new(
        @"\b(movimento|movimentos|reconcilia\w*|extrato|extratos)\b|sem documento", RegexOptions.Compiled);
    private static readonly Regex Readiness = new(
        @"\b(pront[oa]s?|fecho|fechar|readiness|attentionrequired|insufficientdata)\b|aparece como", RegexOptions.Compiled);
    /// <summary>
    /// The word boundary sits only before the stem, so "falha", "falhou" and "falhados" all match.
    /// </summary>
    private static readonly Regex Failures = new(
        @"\bfalh\w*|erro de processamento|erros de processamento", RegexOptions.Compiled);
    private static readonly Regex Requests = new(
        @"\bpedido\w*|\bsolicitad\w*|por receber", RegexOptions.Compiled);
    private static readonly Regex Pending = new(
        @"\bpendente\w*|\bpendencia\w*", RegexOptions.Compiled);
    private static readonly Regex Attention = new(
        @"\batencao\b|\bprecisam\b|\bprecisa\b|\burgente\w*|\bprioridade\w*|\bhoje\b", RegexOptions.Compiled);
    private static readonly Regex Singular = new(
        @"\b(este|neste|deste|esse|nesse|desse|o|do|no) cliente\b", RegexOptions.Compiled);
    private static readonly Regex Plural = new(
        @"\bclientes\b|\bquem\b", RegexOptions.Compiled);
    /// <summary>
    /// Used only by IsClientOverview, never by Resolve.
    /// </summary>
    private static readonly Regex Overview = new(
        @"\b(como esta|ponto de situacao|visao geral|resumo|situacao|panorama|estado geral)\b", RegexOptions.Compiled);
    /// <summary>
    /// Matches years 2000 to 2099; only the first match in the text is used.
    /// </summary>
    private static readonly Regex ExplicitYear = new(
        @"\b(20\d{2})\b", RegexOptions.Compiled);
    private static readonly Regex PreviousMonth = new(
        @"\b(?:mes passado|mes anterior|ultimo mes)\b", RegexOptions.Compiled);
    private static readonly Regex CurrentMonth = new(
        @"\b(?:d?este mes|neste mes|mes atual|mes corrente|mes em curso|mes de hoje)\b", RegexOptions.Compiled);
    /// <summary>
    /// Accepts one or two digits or the words one to six; the digit range is narrowed to 1 to 12 in
    /// RelativeMonth.
    /// </summary>
    private static readonly Regex MonthsAgo = new(
        @"\b(?:ha|faz)\s+(\d{1,2}|um|dois|tres|quatro|cinco|seis)\s+(?:mes|meses)\b", RegexOptions.Compiled);

    internal static bool IsFiscalRuleQuestion(string normalizedText) => FiscalRule.IsMatch(normalizedText);

    internal static bool IsOperationalTopic(string normalizedText) =>
        FiscalRule.IsMatch(normalizedText) || Movements.IsMatch(normalizedText) || Readiness.IsMatch(normalizedText) ||
        Failures.IsMatch(normalizedText) || Requests.IsMatch(normalizedText) || Pending.IsMatch(normalizedText) ||
        Attention.IsMatch(normalizedText);

    /// <summary>
    /// True only for overview phrasing about a singular client with no other topic keyword, so it
    /// never overlaps a question Resolve would route to a tool.
    /// </summary>
    internal static bool IsClientOverview(string normalizedText) =>
        Overview.IsMatch(normalizedText) && Singular.IsMatch(normalizedText) && !Readiness.IsMatch(normalizedText) &&
        !Failures.IsMatch(normalizedText) && !Requests.IsMatch(normalizedText) && !Pending.IsMatch(normalizedText) &&
        !Attention.IsMatch(normalizedText) && !FiscalRule.IsMatch(normalizedText) && !Movements.IsMatch(normalizedText);

    internal static bool IsReadinessQuestion(string normalizedText) => Readiness.IsMatch(normalizedText);

    internal static bool IsSingularClient(string normalizedText) => Singular.IsMatch(normalizedText);

    internal static bool IsPluralClients(string normalizedText) => Plural.IsMatch(normalizedText);

    internal static (int? Year, int? Month) ExtractPeriod(string normalizedText, DateTimeOffset nowLisbon) =>
        ParsePeriod(normalizedText, nowLisbon);

    /// <summary>
    /// All patterns are written lowercase and without accents, so they only match text in this
    /// form.
    /// </summary>
    internal static string Normalize(string value) => DiacriticFolding.Fold(value.Trim().ToLowerInvariant());

    /// <summary>
    /// Relative calendar-month resolution: "este mês"/"neste mês"/"mês atual"/
    /// "mês corrente"/"mês em curso"/"mês de hoje" → current month;
    /// "mês passado"/"mês anterior"/"último mês" → previous month;
    /// "há"/"faz" N meses (digits or a PT word up to six) → N months back.
    /// Anchored on the given Lisbon time, crossing year boundaries. Null when no
    /// relative-month marker is present.
    /// </summary>
    internal static (int Year, int Month, Match Match)? RelativeMonth(string normalizedText, DateTimeOffset nowLisbon)
    {
        // Anchoring on day 1 keeps AddMonths from clamping the day when stepping back.
        var today = new DateTime(nowLisbon.Year, nowLisbon.Month, 1);

        var current = CurrentMonth.Match(normalizedText);
        // The current-month marker is checked before the previous-month marker, so text with both
        // resolves to the current month.
        if (current.Success) return (today.Year, today.Month, current);

        var previous = PreviousMonth.Match(normalizedText);
        if (previous.Success)
        {
            var target = today.AddMonths(-1);
            return (target.Year, target.Month, previous);
        }

        var ago = MonthsAgo.Match(normalizedText);
        if (ago.Success)
        {
            var raw = ago.Groups[1].Value;
            // The regex allows only these six words, so the default arm is reached only by "seis".
            var amount = int.TryParse(raw, out var numeric)
                ? numeric
                : raw switch { "um" => 1, "dois" => 2, "tres" => 3, "quatro" => 4, "cinco" => 5, _ => 6 };
            // Values such as "ha 0 meses" or "ha 24 meses" fall outside this range and yield null;
            // with a February anchor, "ha 3 meses" steps back to November of the prior year.
            if (amount is >= 1 and <= 12)
            {
                var target = today.AddMonths(-amount);
                return (target.Year, target.Month, ago);
            }
        }

        return null;
    }

    /// <summary>Explicit month name (PT) plus an optional explicit 4-digit year;
    /// without a year, a month later than the current one resolves to the
    /// previous year. A relative-month marker (<see cref="RelativeMonth"/>) is
    /// used when no month name is present. Null period when neither is found.</summary>
    private static (int? Year, int? Month) ParsePeriod(string text, DateTimeOffset nowLisbon)
    {
        var relative = RelativeMonth(text, nowLisbon);
        // A month name overrides any relative marker, so "janeiro, nao o mes passado" resolves to
        // January.
        if (relative is { } relativeMonth && !MonthNames.Any(name => Regex.IsMatch(text, $@"\b{name}\b")))
            return (relativeMonth.Year, relativeMonth.Month);

        int? explicitMonth = null;
        // The first match in calendar order wins, not the first in the text: "marco ou janeiro"
        // gives month 1.
        for (var i = 0; i < MonthNames.Length; i++)
            if (Regex.IsMatch(text, $@"\b{MonthNames[i]}\b"))
            {
                explicitMonth = i + 1;
                break;
            }

        if (explicitMonth is null) return (null, null);

        var yearText = ExplicitYear.Match(text);
        // An explicit year is honoured only alongside a month name; relative markers ignore it.
        if (yearText.Success) return (int.Parse(yearText.Groups[1].Value, CultureInfo.InvariantCulture), explicitMonth);

        // With an April anchor, "dezembro" resolves to December of the previous year, while
        // "abril" stays in the current year.
        return (explicitMonth > nowLisbon.Month ? nowLisbon.Year - 1 : nowLisbon.Year, explicitMonth);
    }
}
