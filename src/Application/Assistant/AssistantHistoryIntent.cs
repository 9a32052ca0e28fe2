using System.Globalization;
using System.Text.RegularExpressions;
using PririVel.Domain.Assistant;

namespace PririVel.Application.Assistant;

/// <summary>
/// Recognises the question shapes that need the business history — recurrence,
/// period comparison and multi-month state — and turns each into a focus and an
/// optional number of past periods.
///
/// History questions are read-only. Matching keys on vocabulary stems
/// (`falh\w*` also covers «falhado») and accepts digits as well as number words.
/// </summary>
internal static class AssistantHistoryIntent
{
    /// <summary>Most periods one question may ask for.</summary>
    internal const int MaxAskedPeriods = 120;

    // Question shapes that ask for a horizon. «meses anteriores» means the current
    // month plus N already analysed. «último ano» is TWELVE MONTHS — never a
    // calendar year.
    private static readonly Regex Horizon = new(
        @"\b(?:meses anteriores|meses passados|ultimos? (?:\d{1,4}|um|dois|tres|quatro|cinco|seis|sete|oito|nove|dez|onze|doze) meses|(?:\d{1,4}|dois|tres|quatro|cinco|seis) meses anteriores|ultimos meses|ultimo ano|ao longo dos meses|mes a mes|historico|evolucao)\b",
        RegexOptions.Compiled);

    // «aconteceu antes» also accepts words between the two («aconteceu-nos pela
    // terceira vez antes»).
    private static readonly Regex Recurrence = new(
        @"\b(?:de novo|outra vez|novamente|ja aconteceu|ja tinha acontecido|aconteceu antes|aconteceu\b.*\bantes|acontece sempre|recorrent\w*|repete\w*|repetid\w*|costuma\w*|habitual|normalmente|tipicamente|sempre)\b",
        RegexOptions.Compiled);

    /// <summary>
    /// Comparison words alone do not select history; Detect also needs a subject or an anaphora.
    /// </summary>
    private static readonly Regex Comparison = new(
        @"\b(?:melhorou|piorou|melhor ou pior|mais tarde do que|mais cedo do que|aumentou|diminuiu|subiu|desceu|compar\w+|em relacao aos? (?:meses|periodos)|face aos? (?:meses|periodos))\b",
        RegexOptions.Compiled);

    // The office already acted — «já pedimos», «lembretes já enviados», «já foram
    // avisados». The shape is stated in both orders, singular and plural.
    private static readonly Regex AlreadyAsked = new(
        @"\bja (?:pedimos|pedi|pediram|lembramos|lembrei|lembraram|avisamos|avisei|notificamos|notifiquei|enviamos|enviei|reenviamos|reenviei|mandamos|mandei)\b|\b(?:lembretes?|avisos?)\b.*\bja (?:foi|foram|enviad\w*|mandad\w*)\b|\bja (?:foi|foram) (?:lembrad\w*|avisad\w*|notificad\w*)\b|\blembretes? ja (?:enviad\w*|mandad\w*)\b",
        RegexOptions.Compiled);

    // «o que anda a acontecer», «o que se passa».
    private static readonly Regex WhatIsHappening = new(
        @"\bo que (?:se )?(?:esta|anda)? ?(?:a )?(?:acontec\w*|passa\w*)\b|\bo que se passa\b",
        RegexOptions.Compiled);

    // «continua», «persiste» — state, not recurrence.
    private static readonly Regex Continues = new(
        @"\b(?:continua|continuam|segue|persiste|permanece)\b",
        RegexOptions.Compiled);

    /// <summary>
    /// Readiness words count as a subject and also feed the «why does it still not close» shape.
    /// </summary>
    private static readonly Regex ReadinessWord = new(
        @"\bpront\w*|\bfecho\b|\bprepara\w*",
        RegexOptions.Compiled);

    private static readonly Regex Why = new(
        @"\b(?:por ?que|porque|motivo|causa|causas|razao)\b",
        RegexOptions.Compiled);

    // Shapes that refer back to the previous question («isso», «o mesmo», «esse
    // problema»). With a recurrence or comparison word, an anaphora takes the focus
    // of the customer's previous question.
    private static readonly Regex Anaphora = new(
        @"\b(?:isso|isto|aquilo|o mesmo|essa situacao|esse problema)\b",
        RegexOptions.Compiled);

    // Subject words; documents only count when no other subject is named.
    private static readonly Regex ProcessingWord = new(@"\b(?:falh\w*|erro\w*|reprocess\w*|processament\w*)\b", RegexOptions.Compiled);
    /// <summary>
    /// «pedimos» and «avisos» make requests the subject even without the «já» that AlreadyAsked
    /// needs.
    /// </summary>
    private static readonly Regex RequestWord = new(@"\b(?:pedid\w*|pedimos|lembrete\w*|lembramos|solicitad\w*|avisos?)\b", RegexOptions.Compiled);
    private static readonly Regex ReconciliationWord = new(@"\b(?:reconcilia\w*|movimento\w*|extrato\w*)\b", RegexOptions.Compiled);
    /// <summary>
    /// Document words include timing words («atras», «tarde») so lateness questions resolve to
    /// documents when no other subject is named.
    /// </summary>
    private static readonly Regex DocumentWord = new(@"\b(?:document\w*|fatura\w*|recibo\w*|chegand\w*|chegam|chegar\w*|recebid\w*|receber\w*|enviad\w*|enviar\w*|atras\w*|tarde)\b", RegexOptions.Compiled);

    // The phrases that carry a month count.
    private static readonly Regex LastMonths = new(
        @"\bultimos? (\d{1,4}|um|dois|tres|quatro|cinco|seis|sete|oito|nove|dez|onze|doze) meses\b",
        RegexOptions.Compiled);

    /// <summary>
    /// Number words here stop at «seis», so «sete meses anteriores» matches Horizon but not this
    /// count, and Periods then returns null.
    /// </summary>
    private static readonly Regex MonthsBefore = new(
        @"\b(\d{1,4}|dois|tres|quatro|cinco|seis) meses anteriores\b",
        RegexOptions.Compiled);

    /// <summary>
    /// Checked before LastMonths, so «ultimos doze meses» and «ultimo ano» both give 12.
    /// </summary>
    private static readonly Regex WholeYear = new(
        @"\b(?:ultimo ano|ano todo|doze meses)\b",
        RegexOptions.Compiled);

    /// <summary>
    /// The focus and the number of periods of a history question, or null when the
    /// question is not one. An anaphora with no subject of its own takes the focus
    /// of the last user turn in <paramref name="conversation"/>.
    /// </summary>
    public static (AssistantHistoryFocus Focus, int? Periods)? Detect (string normalized, IReadOnlyList<AssistantTurn>? conversation)
    {
        var horizon = Horizon.IsMatch(normalized);
        var alreadyAsked = AlreadyAsked.IsMatch(normalized);
        var recurrence = Recurrence.IsMatch(normalized);
        var comparison = Comparison.IsMatch(normalized);
        var happening = WhatIsHappening.IsMatch(normalized);
        // All three shapes must appear, e.g. «porque continua sem estar pronto»; any one alone is
        // not enough.
        var stillNotReady = Why.IsMatch(normalized) && Continues.IsMatch(normalized) && ReadinessWord.IsMatch(normalized);
        var focus = FocusOf(normalized);
        var hasSubject = focus.HasValue || Anaphora.IsMatch(normalized);
        // Horizon, already-asked, what-is-happening and still-not-ready shapes qualify on their
        // own; recurrence and comparison need a subject or an anaphora.
        if (!(horizon || alreadyAsked || happening || stillNotReady || ((recurrence || comparison) && hasSubject)))
            return null;

        // Already-asked wins over still-not-ready, which wins over the named subject; with no
        // subject the focus falls to the enum default.
        var chosen = alreadyAsked ? AssistantHistoryFocus.Requests
            : stillNotReady ? AssistantHistoryFocus.Readiness
            : focus.GetValueOrDefault();
        // Only an anaphora with no subject of its own borrows the previous focus; a previous turn
        // without a subject leaves the default in place.
        if (!focus.HasValue && !alreadyAsked && !stillNotReady && Anaphora.IsMatch(normalized) && conversation != null)
        {
            // The previous text is normalized again so its focus is found with the same patterns
            // as the current question.
            var previous = conversation.LastOrDefault(t => t.Role == AssistantTurnRole.User);
            if (previous != null && FocusOf(DeterministicAssistantIntentResolver.Normalize(previous.Text)) is { } previousFocus)
                chosen = previousFocus;
        }
        return (chosen, Periods(normalized));
    }

    /// <summary>Whether the question asks for a reason.</summary>
    public static bool AsksWhy (string normalized) => Why.IsMatch(normalized);

    /// <summary>The focus asked about, or null when the question names none.</summary>
    internal static AssistantHistoryFocus? FocusOf (string normalized)
    {
        var hits = new List<AssistantHistoryFocus>(4);
        if (ProcessingWord.IsMatch(normalized)) hits.Add(AssistantHistoryFocus.Processing);
        if (RequestWord.IsMatch(normalized)) hits.Add(AssistantHistoryFocus.Requests);
        if (ReconciliationWord.IsMatch(normalized)) hits.Add(AssistantHistoryFocus.Reconciliation);
        if (ReadinessWord.IsMatch(normalized)) hits.Add(AssistantHistoryFocus.Readiness);
        // The documents reading only holds when no other subject is named; one
        // subject returns it, two or more return the whole month.
        if (hits.Count == 0 && DocumentWord.IsMatch(normalized)) hits.Add(AssistantHistoryFocus.Documents);
        // Two or more subjects give All instead of choosing one, e.g. failures and requests named
        // together.
        return hits.Count == 1 ? hits[0] : hits.Count == 0 ? null : AssistantHistoryFocus.All;
    }

    /// <summary>
    /// The number of past months the question asks about, clamped to
    /// <see cref="MaxAskedPeriods"/>. A whole year is 12 months; «meses anteriores»
    /// is the current month plus N.
    /// </summary>
    internal static int? Periods (string normalized)
    {
        if (WholeYear.IsMatch(normalized)) return 12;
        var last = LastMonths.Match(normalized);
        // Zero months, e.g. «ultimos 0 meses», is ignored rather than returned, and the check
        // moves on to MonthsBefore.
        if (last?.Success == true && Number(last.Groups[1].Value) is { } months && months >= 1)
            return Math.Min(months, MaxAskedPeriods);
        var before = MonthsBefore.Match(normalized);
        if (before?.Success == true && Number(before.Groups[1].Value) is { } extra && extra >= 1)
            return Math.Min(extra + 1, MaxAskedPeriods);
        return null;
    }

    private static int? Number (string word)
    {
        // NumberStyles.None accepts bare digits only, no sign or spaces; the regex limits them to
        // four digits, so parsing cannot overflow.
        if (int.TryParse(word, NumberStyles.None, CultureInfo.InvariantCulture, out var digits)) return digits;
        return word switch
        {
            "um" => 1,
            "dois" => 2,
            "tres" => 3,
            "quatro" => 4,
            "cinco" => 5,
            "seis" => 6,
            "sete" => 7,
            "oito" => 8,
            "nove" => 9,
            "dez" => 10,
            "onze" => 11,
            "doze" => 12,
            _ => null
        };
    }
}
