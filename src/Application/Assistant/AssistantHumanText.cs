/*
 * Turns structured assistant results into Portuguese prose: a KnowledgeLookupResult, or lists of
 * key/value facts from readiness and attention tools. Knowledge picks its wording from the lookup
 * state and reason. Readiness and Investigation rebuild "readiness.signal.*" facts into Signal
 * records through Signals and PeriodText, then build sentences from them. Investigation also
 * merges the answers of other tools and uses the same signals to decide which attention details to
 * shorten and which next steps to list. The shared helpers Count, Join and PtDate format counted
 * nouns, lists and dates the same way in every answer, and the class keeps no state between calls.
 */
using System.Globalization;
using System.Linq;
using PririVel.Common.Text;
using PririVel.Domain.Assistant;
using PririVel.Domain.Knowledge;
using PririVel.Domain.Tenancy;

namespace PririVel.Application.Assistant;

/// <summary>
/// Texto em português para o ledger humano do Provador.
///
/// O conteúdo usa <b>apenas fatos estruturados de resposta técnica</b>: contagens, datas, códigos de sinal,
/// estados de conformidade, títulos de regras e referências normativas. Não lê texto livre de documentos,
/// não reescreve a narrativa técnica e não introduz norma, jurisprudência ou expectativa de submissão.
/// Preserva os mesmos factos que o modo técnico mostra, traduz códigos internos e mantém os avisos de fronteira
/// (conhecimento curado de apoio e preparação operacional).
/// </summary>
internal static class AssistantHumanText
{
    /// <summary>
    /// Appended to applicable, not-applicable and no-rule knowledge answers; conflict,
    /// missing-input, no-rule-in-force and too-broad answers omit it.
    /// </summary>
    public const string KnowledgeDisclaimer =
        "É conhecimento curado de apoio, não aconselhamento fiscal nem confirmação de conformidade.";

    /// <summary>
    /// Readiness appends this unless withDisclaimer is false; Investigation adds it as its last
    /// paragraph only when a readiness response was present.
    /// </summary>
    public const string OperationalDisclaimer =
        "Isto é preparação operacional, não confirma o cumprimento fiscal.";

    /// <summary>
    /// Types not listed here, including values that are not named members, fall back to the enum's
    /// ToString text.
    /// </summary>
    public static string SignalLabel(AccountingMonthlyReadinessSignalType type) => type switch
    {
        AccountingMonthlyReadinessSignalType.DocumentProcessingFailed => "Documentos com falha",
        AccountingMonthlyReadinessSignalType.EFaturaDocumentMissing => "e-Fatura sem documento",
        AccountingMonthlyReadinessSignalType.EFaturaDocumentRequested => "Pedidos por receber",
        AccountingMonthlyReadinessSignalType.BankMovementsEvaluated => "Movimentos bancários",
        AccountingMonthlyReadinessSignalType.ReconciliationAttention => "Reconciliação a rever",
        _ => type.ToString()
    };

    /// <summary>
    /// BankMovementsEvaluated, EFaturaDocumentRequested and any other unlisted type all map to the
    /// generic "verificar"; Investigation deduplicates the steps, so it appears once.
    /// </summary>
    public static string NextStep(AccountingMonthlyReadinessSignalType type) => type switch
    {
        AccountingMonthlyReadinessSignalType.DocumentProcessingFailed => "rever os documentos com falha de processamento",
        AccountingMonthlyReadinessSignalType.EFaturaDocumentMissing => "pedir ou associar os documentos em falta",
        AccountingMonthlyReadinessSignalType.ReconciliationAttention => "rever a reconciliação",
        _ => "verificar"
    };

    /// <summary>
    /// Every unknown key maps to the same generic phrase, and Phrases deduplicates it, so several
    /// unknown keys still print it once.
    /// </summary>
    private static string AttributePhrase(string key) => key switch
    {
        "region" => "a região",
        "entity_regime" => "o regime da entidade",
        "vat_periodicity" => "a periodicidade do IVA",
        _ => "mais informação sobre o caso"
    };

    /// <summary>
    /// The singular is used only for exactly 1, so zero takes the plural: Count(0, "pedido",
    /// "pedidos") gives "0 pedidos".
    /// </summary>
    private static string Count(int count, string singular, string plural)
        => count.ToString(CultureInfo.InvariantCulture) + " " + (count == 1 ? singular : plural);

    /// <summary>
    /// Portuguese list style: ["a","b","c"] gives "a, b e c", two items give "a e b", and an empty
    /// list gives "".
    /// </summary>
    internal static string Join(IReadOnlyList<string> items) => items.Count switch
    {
        0 => "",
        1 => items[0],
        _ => string.Join(", ", items.Take(items.Count - 1)) + " e " + items[items.Count - 1]
    };

    /// <summary>
    /// Input in yyyy-MM-dd form becomes dd/MM/yyyy. The parts are not checked as numbers, and any
    /// other shape is returned unchanged.
    /// </summary>
    internal static string PtDate(string iso)
    {
        // ISO yyyy-MM-dd
        var parts = iso.Split('-');
        return parts.Length == 3 && parts[0].Length == 4 ? $"{parts[2]}/{parts[1]}/{parts[0]}" : iso;
    }

    /// <summary>
    /// Gives DateOnly values the ISO form, so they go through the same PtDate path as the string
    /// dates.
    /// </summary>
    private static string Iso(DateOnly date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Keys are mapped to phrases before deduplication, so distinct unknown keys do not repeat the
    /// generic phrase.
    /// </summary>
    private static string Phrases(IEnumerable<string> keys)
        => Join(keys.Select(AttributePhrase).Distinct(StringComparer.Ordinal).ToList());

    /// <summary>
    /// asOf is shown as a day-first date in every branch that mentions a date; the too-broad answer
    /// does not use it.
    /// </summary>
    public static string Knowledge(KnowledgeLookupResult result, string asOf)
    {
        var when = PtDate(asOf);
        switch (result.State)
        {
            case KnowledgeApplicabilityState.Applicable:
            {
                // Only matches whose own state is Applicable are counted, so the number in the
                // multi-rule sentence can be lower than result.Matches.Count.
                var applicable = result.Matches
                    .Where(m => m.ApplicabilityState == KnowledgeApplicabilityState.Applicable).ToList();
                // With one rule, its title and summary form a single sentence. With several, each
                // rule after the first gets "Além disso, ", and each SummarySuffix closes its own
                // sentence.
                string content = applicable.Count == 1
                    ? $"Em {when}, aplica-se a regra «{applicable[0].Title}»{SummarySuffix(applicable[0])}"
                    : $"Em {when}, aplicam-se {applicable.Count} regras, todas em vigor nessa data. "
                      + string.Join(" ", applicable.Select((m, i) => (i == 0 ? "" : "Além disso, ") + "«" + m.Title + "»" + SummarySuffix(m)));
                // Validity dates are shown only for a single rule, and a null ValidTo drops the
                // "até" part.
                string details = applicable.Count == 1
                    ? $" Em vigor desde {PtDate(Iso(applicable[0].ValidFrom))}"
                      + (applicable[0].ValidTo is { } to ? $" até {PtDate(Iso(to))}" : "") + "."
                    : "";
                // Sources are deduplicated as "authority (reference)" strings, so two rules from
                // the same reference give one entry.
                string sources = Join(applicable.Select(m => $"{m.SourceAuthority} ({m.SourceReference})")
                    .Distinct(StringComparer.Ordinal).ToList());
                // One rule that requires professional judgment is enough to add the warning to the
                // whole answer.
                string deference = applicable.Any(m => m.RequiresProfessionalJudgment)
                    ? " Requer julgamento profissional: confirme o caso concreto antes de decidir."
                    : "";
                // Even when rules applied, missing inputs still add a hint that other rules could
                // apply.
                string missing = result.MissingInputs.Count > 0
                    ? " Outras regras poderão aplicar-se se indicar " + Phrases(result.MissingInputs) + "."
                    : "";
                return $"{content}{details} Fonte: {sources}.{deference}{missing} {KnowledgeDisclaimer}";
            }

            // Lists the distinct rule codes of every match, not titles, picks none of them, and
            // adds no knowledge disclaimer.
            case KnowledgeApplicabilityState.Conflict:
            {
                string rules = Join(result.Matches.Select(m => m.RuleCode).Distinct(StringComparer.Ordinal).ToList());
                // Reasons other than the two conflict kinds add no extra sentence.
                string reason = result.Reason switch
                {
                    KnowledgeLookupReason.OverlappingVersions => " Duas versões da mesma regra estão em vigor nessa data.",
                    KnowledgeLookupReason.ExclusiveRulesConflict => " Duas regras alternativas aplicam-se em simultâneo.",
                    _ => ""
                };
                return $"Existe um conflito entre regras em {when} ({rules}) que o sistema não consegue resolver.{reason}"
                       + " Não escolhi nenhuma: é necessário julgamento profissional para decidir qual prevalece.";
            }

            case KnowledgeApplicabilityState.NotApplicable:
                return "Nenhuma regra curada se aplica ao caso descrito em " + when + ". " + KnowledgeDisclaimer;

            // Every other state lands here, and the wording then depends only on Reason; an
            // unrecognised reason falls back to the no-rule answer with the disclaimer.
            default:
            {
                return result.Reason switch
                {
                    KnowledgeLookupReason.MissingInputs => $"Não consigo determinar a regra aplicável em {when}: falta indicar {Phrases(result.MissingInputs)}.",
                    KnowledgeLookupReason.NoRuleInForce => "Existem regras sobre este tema, mas nenhuma está em vigor em " + when + ".",
                    KnowledgeLookupReason.TooBroad => "A pergunta é demasiado ampla: indique um tema mais concreto para eu devolver só a regra relevante.",
                    _ => "Não existe, no conhecimento curado, uma regra para essa pergunta. Não uso conhecimento próprio como fonte. "
                         + KnowledgeDisclaimer
                };
            }
        }
    }

    /// <summary>
    /// Trailing periods and spaces are stripped before exactly one period is added, so "Aplica-se
    /// X. " gives ": Aplica-se X.". A blank summary gives just "." to close the title sentence.
    /// </summary>
    internal static string SummarySuffix(KnowledgeRuleMatch match)
        => !string.IsNullOrWhiteSpace(match.RuleSummary) ? ": " + match.RuleSummary.Trim().TrimEnd('.', ' ') + "." : ".";

    /// <summary>
    /// One readiness signal rebuilt from facts. Name is the raw key segment, and Type is null when
    /// that segment is not a defined enum member.
    /// </summary>
    private sealed record Signal(string Name, AccountingMonthlyReadinessSignalType? Type, bool Evaluated, int Count,
        bool RequiresAttention)
    {
        /// <summary>
        /// Untyped signals are labelled with their raw name.
        /// </summary>
        public string Label => Type is { } t ? SignalLabel(t) : Name;

        /// <summary>
        /// Known types get their own nouns. BankMovementsEvaluated and untyped signals fall to "N
        /// ocorrência(s) em &lt;label&gt;", with the label in lower case.
        /// </summary>
        public string CountText => Type switch
        {
            AccountingMonthlyReadinessSignalType.DocumentProcessingFailed => Count_(Count, "documento com falha de processamento", "documentos com falha de processamento"),
            AccountingMonthlyReadinessSignalType.EFaturaDocumentMissing => Count_(Count, "registo e-Fatura sem documento", "registos e-Fatura sem documento"),
            AccountingMonthlyReadinessSignalType.EFaturaDocumentRequested => Count_(Count, "pedido de documento por receber", "pedidos de documentos por receber"),
            AccountingMonthlyReadinessSignalType.ReconciliationAttention => Count_(Count, "item de reconciliação a rever", "itens de reconciliação a rever"),
            _ => Count_(Count, "ocorrência", "ocorrências") + " em " + Label.ToLowerInvariant()
        };

        /// <summary>
        /// Needed because, inside the record, Count names the int property, so the outer helper has
        /// to be reached by its class name.
        /// </summary>
        private static string Count_(int count, string singular, string plural) => AssistantHumanText.Count(count, singular, plural);
    }

    /// <summary>
    /// Facts are keyed "readiness.signal.&lt;name&gt;.&lt;leaf&gt;", where the name is the segment
    /// up to the next dot, kept in first-seen order. For example,
    /// ".ReconciliationAttention.count"="3" and ".ReconciliationAttention.evaluated"="true"
    /// together give one Signal with Count 3 and Evaluated true.
    /// </summary>
    private static List<Signal> Signals(IReadOnlyList<AssistantFact> facts)
    {
        var list = new List<Signal>();
        foreach (var name in facts
                     .Where(f => f.Key.StartsWith("readiness.signal.", StringComparison.Ordinal))
                     .Select(f => f.Key["readiness.signal.".Length..].Split('.')[0])
                     .Distinct(StringComparer.Ordinal))
        {
            // Takes the first fact with the exact key; a missing leaf yields null.
            string? LeafValue(string leaf) => facts.FirstOrDefault(f => f.Key == "readiness.signal." + name + "." + leaf)?.Value;
            // Enum.TryParse also accepts numeric text such as "42", so IsDefined rejects values
            // that are not named members.
            AccountingMonthlyReadinessSignalType? type = Enum.TryParse<AccountingMonthlyReadinessSignalType>(name, out var parsed)
                                                         && Enum.IsDefined(parsed) ? parsed : null;
            // A missing or non-numeric count leaves n at 0.
            _ = int.TryParse(LeafValue("count"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n);
            // Only the exact lowercase "true" counts as set; "True" or a missing leaf is false.
            list.Add(new Signal(name, type, LeafValue("evaluated") == "true", n, LeafValue("requires_attention") == "true"));
        }

        return list;
    }

    /// <summary>
    /// Expects "yyyy-MM". A valid month becomes the lowercased PortugueseMonthName, then " de " and
    /// the year. Any other shape is returned raw, and an absent fact gives "o período indicado".
    /// </summary>
    private static string PeriodText(IReadOnlyList<AssistantFact> facts)
    {
        string? raw = facts.FirstOrDefault(f => f.Key == "readiness.period")?.Value;
        string[]? split = raw?.Split('-');
        return split is { Length: 2 }
               && int.TryParse(split[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var year)
               && int.TryParse(split[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var month)
               && month is >= 1 and <= 12
            ? PortugueseMonthName.FromMonth(month).ToLowerInvariant() + " de " + year.ToString(CultureInfo.InvariantCulture)
            : raw ?? "o período indicado";
    }

    /// <summary>
    /// With withDisclaimer false only the lead text is returned; Investigation calls ReadinessLead
    /// directly instead.
    /// </summary>
    public static string Readiness(string clientName, IReadOnlyList<AssistantFact> facts, bool withDisclaimer = true)
    {
        string text = ReadinessLead(clientName, facts);
        return withDisclaimer ? text + " " + OperationalDisclaimer : text;
    }

    /// <summary>
    /// Splits the signals into attention, clear and unevaluated groups. Attention requires
    /// Evaluated, so an unevaluated signal marked requires_attention counts only as unevaluated.
    /// </summary>
    private static string ReadinessLead(string clientName, IReadOnlyList<AssistantFact> facts)
    {
        string period = PeriodText(facts);
        string? state = facts.FirstOrDefault(f => f.Key == "readiness.state")?.Value;
        List<Signal> signals = Signals(facts);
        var attention = signals.Where(s => s.Evaluated && s.RequiresAttention).ToList();
        var clear = signals.Where(s => s.Evaluated && !s.RequiresAttention).Select(s => s.Label).ToList();
        var unevaluated = signals.Where(s => !s.Evaluated).Select(s => s.Label).ToList();

        var sentences = new List<string>();
        switch (state)
        {
            // The Ready sentence names neither clear nor attention signals; only unevaluated ones
            // are added after the switch.
            case "Ready":
                sentences.Add($"Em {period}, {clientName} não tem bloqueios nos sinais avaliados.");
                break;
            case "AttentionRequired":
                // With two attention signals this reads "tem 2 sinais que exigem atenção: 3 itens
                // de reconciliação a rever e 1 documento com falha de processamento."
                sentences.Add($"Em {period}, {clientName} tem {Count(attention.Count, "sinal que exige", "sinais que exigem")} atenção: {Join(attention.Select(s => s.CountText).ToList())}.");
                if (clear.Count > 0) sentences.Add("Sem necessidade de atenção em: " + Join(clear) + ".");
                break;
            case "InsufficientData":
                // "avaliado" gets a plural "s" unless exactly one signal is unevaluated.
                sentences.Add($"Não consigo dizer se {clientName} está pronto para o fecho de {period}: {Count(unevaluated.Count, "sinal não pôde", "sinais não puderam")} ser avaliado{(unevaluated.Count != 1 ? "s" : "")}.");
                if (attention.Count > 0) sentences.Add("Dos sinais avaliados, exigem atenção: " + Join(attention.Select(s => s.CountText).ToList()) + ".");
                break;
            default:
                // An unrecognised state is echoed as it is, and a missing one becomes
                // "desconhecido".
                sentences.Add($"Em {period}, o estado de preparação de {clientName} é «{state ?? "desconhecido"}».");
                break;
        }

        // InsufficientData already counted the unevaluated signals, so only the other states list
        // them by label.
        if (state != "InsufficientData" && unevaluated.Count > 0)
            sentences.Add("Não foi possível avaliar: " + Join(unevaluated) + ".");

        return string.Join(" ", sentences);
    }

    /// <summary>
    /// A null Response means the tool gave no answer; Investigation lists its Title as unavailable.
    /// </summary>
    internal sealed record InvestigationPart(AssistantTool Tool, string Title, AssistantResponse Response);

    /// <summary>
    /// Paragraphs are separated by blank lines in this order: readiness lead, other tools' answers
    /// in part order, one combined attention-detail paragraph, the unavailable list, next steps,
    /// disclaimer.
    /// </summary>
    public static string Investigation(string clientName, IReadOnlyList<InvestigationPart> parts)
    {
        // A blank client name becomes "o cliente" in the readiness lead.
        string who = string.IsNullOrWhiteSpace(clientName) ? "o cliente" : clientName;
        var paragraphs = new List<string>();

        // Only the first readiness part that has a response is used, and its signals drive both
        // coverage and next steps.
        AssistantResponse? readinessResponse = parts.FirstOrDefault(p => p.Tool == AssistantTool.GetBusinessReadiness && p.Response != null)?.Response;
        List<Signal> signals = readinessResponse == null ? new List<Signal>() : Signals(readinessResponse.Facts);
        if (readinessResponse != null) paragraphs.Add(ReadinessLead(who, readinessResponse.Facts));

        var details = new List<string>();
        foreach (var part in parts.Where(p => p.Response != null))
        {
            switch (part.Tool)
            {
                case AssistantTool.GetOutstandingDocumentRequests:
                    // Covered is true when readiness already flagged this signal for attention, so
                    // the detail then adds only the oldest date.
                    details.Add(AttentionDetail(part.Response, "pedido por receber", "pedidos por receber", "O pedido por receber mais antigo é de", "Não há pedidos de documentos por receber.",
                        Covered(AccountingMonthlyReadinessSignalType.EFaturaDocumentRequested, signals)));
                    break;
                case AssistantTool.GetProcessingFailures:
                    details.Add(AttentionDetail(part.Response, "documento com falha de processamento", "documentos com falha de processamento", "A falha de processamento mais antiga é de", "Não há falhas de processamento.",
                        Covered(AccountingMonthlyReadinessSignalType.DocumentProcessingFailed, signals)));
                    break;
                // Already rendered as the first paragraph.
                case AssistantTool.GetBusinessReadiness:
                    break;
                default:
                    // Other tools contribute their own AnswerText, prefixed by the part title.
                    paragraphs.Add(part.Title + ": " + part.Response.AnswerText);
                    break;
            }
        }

        // Covered details with nothing new return empty strings, which are dropped here.
        string supporting = string.Join(" ", details.Where(d => d.Length > 0));
        if (supporting.Length > 0) paragraphs.Add(supporting);

        var unavailable = parts.Where(p => p.Response == null).Select(p => p.Title).ToList();
        if (unavailable.Count > 0)
            paragraphs.Add("Não foi possível obter neste momento: " + Join(unavailable) + ". O que se vê vem das fontes que responderam.");

        // Next steps come from every typed signal that was evaluated and needs attention; signals
        // sharing the generic step collapse into one "verificar".
        var steps = signals.Where(s => s.Type != null && s.Evaluated && s.RequiresAttention).Select(s => NextStep(s.Type!.Value)).Distinct(StringComparer.Ordinal).ToList();
        // Without a readiness response there are no signals, so no next steps are shown.
        if (steps.Count > 0) paragraphs.Add("Próximos passos: " + Join(steps) + ".");

        // The disclaimer is tied to the readiness content, so answers without it end without the
        // disclaimer.
        if (readinessResponse != null) paragraphs.Add(OperationalDisclaimer);
        return string.Join("\n\n", paragraphs);
    }

    /// <summary>
    /// count sums every evidence_count fact, with non-numeric values as 0. unbounded is true when
    /// any item_count fact is not "0", so items can exist even with a zero evidence count.
    /// </summary>
    private static string AttentionDetail(AssistantResponse response, string singular, string plural, string oldestLead, string none, bool covered)
    {
        int count = response.Facts.Where(f => f.Key == "attention.evidence_count")
                                  .Sum(f => int.TryParse(f.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0);
        bool unbounded = response.Facts.Any(f => f.Key == "attention.item_count" && f.Value != "0");
        // With nothing to report, a covered signal adds nothing and an uncovered one states the
        // "none" sentence.
        if (count == 0 && !unbounded) return covered ? "" : none;

        // Ordinal order on yyyy-MM-dd strings matches date order, so the first value is the
        // oldest.
        string? oldest = response.Facts.Where(f => f.Key == "attention.relevant_date").Select(f => f.Value)
            .OrderBy(v => v, StringComparer.Ordinal).FirstOrDefault();
        // The count is omitted here because the readiness lead already gave it.
        if (covered) return oldest != null ? oldestLead + " " + PtDate(oldest) + "." : "";

        string bound = response.Facts.Any(f => f.Key == "attention.count_lower_bound" && f.Value == "true") ? "pelo menos " : "";
        // For example, count 4 with the lower-bound marker and an oldest date gives "Há pelo menos
        // 4 pedidos por receber; o mais antigo é de dd/MM/yyyy."
        string text = "Há " + bound + Count(count, singular, plural);
        return oldest != null ? text + "; o mais antigo é de " + PtDate(oldest) + "." : text + ".";
    }

    /// <summary>
    /// Uses the same predicate as ReadinessLead's attention list and the next-steps filter, so
    /// these three always agree.
    /// </summary>
    private static bool Covered(AccountingMonthlyReadinessSignalType type, List<Signal> signals)
        => signals.Any(s => s.Type == type && s.Evaluated && s.RequiresAttention);
}
