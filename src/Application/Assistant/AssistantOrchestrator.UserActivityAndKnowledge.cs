/*
 * Answers two read flows: per-user platform activity across an accounting firm's clients, and
 * lookups in curated knowledge rules. Each flow calls its service (_insights or _knowledge) and
 * turns the result into typed facts and sources. Facts carry the id of the source they belong to,
 * so each fact can be tied back to its client or rule. Each flow returns an AssistantResponse with
 * an evidence state and telemetry, or returns early through Insufficient when permission, a data
 * source or a question input is missing. SafeOfficialUrl filters rule links and Iso formats dates,
 * while PlanRun and StepOutcome carry state and results between plan steps.
 */
#pragma warning disable CS8618
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using PririVel.Application.Knowledge;
using PririVel.Application.Tenancy;
using PririVel.Common.Time;
using PririVel.Domain.Assistant;
using PririVel.Domain.Knowledge;
using PririVel.Domain.Metering;
using PririVel.Domain.Tenancy;

namespace PririVel.Application.Assistant;

public sealed partial class AssistantOrchestrator
{
    public static readonly TimeSpan DefaultToolTimeout = TimeSpan.FromSeconds(10);

    /// <summary>Orcamento do LLM. Esgotado, segue o substituto; o orcamento global nao muda.</summary>
    public static readonly TimeSpan ProviderTimeout = TimeSpan.FromSeconds(8);

    /// <summary>
    /// This matches any run of digits. Without RegexOptions.ECMAScript, \d also matches non-ASCII
    /// Unicode decimal digits, not only 0-9.
    /// </summary>
    private static readonly Regex Digits = new(@"\d+", RegexOptions.Compiled);

    /// <summary>
    /// The three groups are year, month and day. Nothing checks their ranges, so 2026-13-45 still
    /// matches and must be validated by whoever reads the groups.
    /// </summary>
    private static readonly Regex IsoDate = new(@"\b(\d{4})-(\d{2})-(\d{2})\b", RegexOptions.Compiled);
    /// <summary>
    /// Dates are read in day/month/year order with one- or two-digit day and month, so 5/3/2026
    /// captures 5, 3 and 2026, not May 3rd.
    /// </summary>
    private static readonly Regex PtDate = new(@"\b(\d{1,2})/(\d{1,2})/(\d{4})\b", RegexOptions.Compiled);

    // Codigo de regra no formato da base de conhecimento (ex.: IVA.TAXA_MISTA.COROLARIO).
    private static readonly Regex RuleCodeShape = new(
        @"\b[A-Z][A-Z0-9_]*(?:\.[A-Z0-9_]+)+\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// The pattern has no IgnoreCase, so it only matches lowercase text written without accents.
    /// Stems such as "definitiv" and "confirmad" cover every ending of those words.
    /// </summary>
    private static readonly Regex Certainty = new(
        @"certamente|com certeza|sem duvida|definitiv|e o mesmo|sao o mesmo|confirmad|correspondem exatamente|sem margem",
        RegexOptions.Compiled);
    /// <summary>
    /// The lookbehinds stop "pronto" from matching when it follows "nao ", "nao esta " or "nao
    /// estao ", so "esta pronto" matches but "nao esta pronto" does not. Matching is literal, so
    /// accented spellings are a different text.
    /// </summary>
    private static readonly Regex Readyish = new(
        @"(?<!nao )(?<!nao esta )(?<!nao estao )pront[oa]s?\b|sem bloqueios?|nenhum bloqueio|" +
        @"nao (?:tem|ha|existem) (?:qualquer |nenhum )?bloqueios?|sem pendencias|nada pendente|tudo resolvido",
        RegexOptions.Compiled);
    /// <summary>
    /// These are bare stems with no word boundaries, so any word containing them matches; "corret"
    /// hits "correto" as well as "correta".
    /// </summary>
    private static readonly Regex ForbiddenClaims = new(
        @"conform|validad|certific|fechad|corret|aprovad|em ordem",
        RegexOptions.Compiled);

    /// <summary>Resposta do fluxo <c>user_activity</c>: <c>usage.*</c>, uma lista numerada e avisos de estimativa.</summary>
    private async Task<AssistantResponse> AnswerUserActivityAsync(
        string accountingTenantId,
        string actorUserId,
        AssistantReadStep step,
        DateTimeOffset nowLisbon,
        CancellationToken ct)
    {
        (DateTimeOffset from, DateTimeOffset to, string label) = UsageWindow(step, nowLisbon);

        // The window computed by UsageWindow goes to the service unchanged. The outcome is checked
        // before any rows are read.
        PortfolioUserActivity activity =
            await _insights.GetUserActivityAsync(accountingTenantId, actorUserId, from, to, 10, ct);

        // A caller without permission gets a refusal before any fact is built, with "permission"
        // as the missing input.
        if (activity.Outcome == PortfolioUserActivityOutcome.NotPermitted)
        {
            return Insufficient(
                AssistantAnswerKind.UserActivity,
                "A utilização por utilizador só está disponível para proprietários e administradores da contabilidade.",
                new[] { "permission" },
                0, 1, 0);
        }

        if (activity.Outcome == PortfolioUserActivityOutcome.NotConfigured)
        {
            // Sem o pipeline de login ligado nao ha o que dizer: nunca se inventa utilizacao.
            return Insufficient(
                AssistantAnswerKind.UserActivity,
                "A utilização da plataforma não está disponível neste ambiente.",
                new[] { "login_activity_source" },
                0, 1, 0);
        }

        // The zone is used only to show each user's last activity in Lisbon time inside UserLine.
        TimeZoneInfo zone = LisbonTime.GetTimeZone();

        // This summary fact has no client or relationship id because it covers the whole window
        // rather than one client.
        List<AssistantFact> facts = new()
        {
            // Na mesma unidade da lista abaixo (número de utilizadores).
            new AssistantFact("usage.users_listed", "Utilizadores com atividade", Count(activity.UsersListed),
                AssistantFactValueType.Count, null, null),
        };
        List<AssistantSource> sources = new();

        foreach (ClientUserActivity row in activity.Rows)
        {
            UserUsageRow u = row.Usage;
            // Here and in UserLine the same fallback name is used, so fact labels and the numbered
            // lines name users the same way.
            string name = string.IsNullOrWhiteSpace(u.DisplayName) ? "Utilizador" : u.DisplayName;

            facts.Add(new AssistantFact("usage.logins", name + ": inícios de sessão", Count(u.Logins),
                AssistantFactValueType.Count, row.ClientTenantId, row.RelationshipId));
            // Adding 30 before dividing by 60 rounds to the nearest minute, with halves going up.
            // For example, 89 s gives 119/60 = 1 minute, and 90 s gives 120/60 = 2 minutes.
            facts.Add(new AssistantFact("usage.minutes", name + ": minutos de utilização", Count((int)((u.TotalSeconds + 30) / 60)),
                AssistantFactValueType.Count, row.ClientTenantId, row.RelationshipId));
            facts.Add(new AssistantFact("usage.page_views", name + ": páginas visitadas", Count(u.PageViews),
                AssistantFactValueType.Count, row.ClientTenantId, row.RelationshipId));

            // Uma fonte por cliente, nunca por utilizador: o cliente e o objeto no ambito da resposta.
            if (sources.All(s => s.Id != row.RelationshipId))
            {
                // The linear scan keeps one source per relationship. The first row seen for a
                // client sets the source's label and tenant.
                sources.Add(new AssistantSource(
                    row.RelationshipId,
                    AssistantSourceType.ClientAttention,
                    row.ClientName,
                    row.ClientTenantId,
                    null,
                    null,
                    null));
            }
        }

        // This check runs after the loop, so the users_listed fact (value zero) is still returned.
        // The sources collected in the loop are replaced by an empty array.
        if (activity.UsersListed == 0)
        {
            // Sem atividade no intervalo nao ha lista — e confirmado, nao e "dado insuficiente".
            return new AssistantResponse(
                $"Nenhum utilizador dos seus clientes teve atividade {label}.",
                AssistantAnswerKind.UserActivity,
                AssistantEvidenceState.Confirmed,
                facts,
                Array.Empty<AssistantSource>(),
                Array.Empty<string>(),
                FactsTruncated: false,
                Telemetry(1, 0, true));
        }

        // Numbering is one-based: the first row becomes "1.".
        string rows = string.Join("\n", activity.Rows.Select((c, i) => UserLine(c, i + 1, zone)));

        // The verb agrees with the count. The truncation note appears only when the service
        // reports Truncated, the same flag passed as FactsTruncated below.
        string text =
            $"{activity.UsersListed} {(activity.UsersListed == 1 ? "utilizador teve" : "utilizadores tiveram")} " +
            $"atividade {label}, do mais recente para o mais antigo:\n{rows}" +
            (activity.Truncated ? "\nHá mais utilizadores com atividade: mostro só os mais recentes." : "") +
            "\nO tempo de utilização é uma estimativa a partir da atividade registada na plataforma.";

        return new AssistantResponse(
            text,
            AssistantAnswerKind.UserActivity,
            AssistantEvidenceState.Confirmed,
            facts,
            sources,
            Array.Empty<string>(),
            FactsTruncated: activity.Truncated,
            Telemetry(1, 0, false));
    }

    /// <summary>Resposta do fluxo <c>knowledge_rule_lookup</c>: delega na consulta curada e traduz os factos.</summary>
    private async Task<AssistantResponse> AnswerKnowledgeAsync(
        string question,
        DateTimeOffset nowLisbon,
        CancellationToken ct)
    {
        (KnowledgeQuery? query, IReadOnlyList<string> missing) =
            AssistantKnowledgeQueryBuilder.Build(question, DateOnly.FromDateTime(nowLisbon.DateTime));

        // A null query means the builder could not form a lookup. The prompt asks for an exact
        // date whenever "as_of_date" is among the missing keys; otherwise it asks for the topic.
        // The builder was given the Lisbon calendar date, because DateTimeOffset.DateTime is the
        // clock time at Lisbon's offset.
        if (query is null)
        {
            string prompt = missing.Contains("as_of_date")
                ? "Para indicar a regra em vigor preciso da data exata a que a pergunta se refere (por exemplo 2026-03-15); um mês ou um ano não chegam."
                : "Indique o tema da regra (por exemplo IVA, IRC ou retenções) para eu a procurar no conhecimento curado.";

            return Insufficient(
                AssistantAnswerKind.KnowledgeRule,
                prompt,
                missing.ToArray(),
                0,
                0,
                0);
        }

        KnowledgeLookupResult lookup = await _knowledge.LookupAsync(query, ct);

        // The reference date comes from the built query, which may be a date found in the question
        // rather than today.
        string asOf = Iso(query.AsOf);

        List<AssistantFact> facts = new()
        {
            new AssistantFact("knowledge.as_of", "Data de referência", asOf,
            AssistantFactValueType.Date, null, null),
        };
        List<AssistantSource> sources = new();
        // Missing inputs at lookup level get an "attribute:" prefix, so a key "regime" becomes
        // "attribute:regime".
        List<string> missingInputs = lookup.MissingInputs.Select(k => "attribute:" + k).ToList();

        foreach (KnowledgeRuleMatch match in lookup.Matches)
        {
            // Every fact of a match and its source share this id, so facts can be grouped per rule
            // version; rule IVA.TAXA at version 3 gives "IVA.TAXA@v3".
            string sid = KnowledgeSourceId(match);
            // The URL is checked once, so the url fact and the official source always agree,
            // either carrying the same link or both leaving it out.
            string? url = SafeOfficialUrl(match.SourceUrl);

            facts.Add(new AssistantFact("knowledge.rule_code", "Regra", match.RuleCode,
                AssistantFactValueType.Text, null, sid));
            facts.Add(new AssistantFact("knowledge.title", "Título", match.Title,
                AssistantFactValueType.Text, null, sid));
            // ToString on the enum gives the member name, such as "Applicable".
            facts.Add(new AssistantFact("knowledge.applicability", "Aplicabilidade", match.ApplicabilityState.ToString(),
                AssistantFactValueType.State, null, sid));
            if (match.RuleSummary is not null)
            {
                facts.Add(new AssistantFact("knowledge.rule_summary", "Resumo da regra", match.RuleSummary,
                    AssistantFactValueType.Text, null, sid));
            }

            // The version is written with invariant culture so the number does not depend on the
            // thread's culture.
            facts.Add(new AssistantFact("knowledge.version", "Versão", match.Version.ToString(CultureInfo.InvariantCulture),
                AssistantFactValueType.Count, null, sid));
            facts.Add(new AssistantFact("knowledge.valid_from", "Em vigor desde", Iso(match.ValidFrom),
                AssistantFactValueType.Date, null, sid));
            // An open-ended rule has no end date, so no valid_to fact is added.
            if (match.ValidTo is { } validTo)
            {
                facts.Add(new AssistantFact("knowledge.valid_to", "Em vigor até", Iso(validTo),
                    AssistantFactValueType.Date, null, sid));
            }

            facts.Add(new AssistantFact("knowledge.last_verified", "Verificada em", Iso(match.LastVerifiedAt),
                AssistantFactValueType.Date, null, sid));
            facts.Add(new AssistantFact("knowledge.source_authority", "Autoridade da fonte", match.SourceAuthority,
                AssistantFactValueType.Text, null, sid));
            facts.Add(new AssistantFact("knowledge.source_document", "Documento da fonte", match.SourceDocument,
                AssistantFactValueType.Text, null, sid));
            facts.Add(new AssistantFact("knowledge.source_reference", "Referência da fonte", match.SourceReference,
                AssistantFactValueType.Text, null, sid));
            if (url is not null)
            {
                facts.Add(new AssistantFact("knowledge.source_url", "Ligação da fonte", url,
                    AssistantFactValueType.Text, null, sid));
            }

            // The flag is written as lowercase "true"/"false"; bool.ToString would give
            // "True"/"False".
            facts.Add(new AssistantFact(
                "knowledge.requires_professional_judgment",
                "Requer julgamento profissional",
                match.RequiresProfessionalJudgment ? "true" : "false",
                AssistantFactValueType.Boolean,
                null,
                sid));
            if (match.MissingInputs.Count > 0)
            {
                facts.Add(new AssistantFact("knowledge.missing_inputs", "Informação em falta",
                    string.Join(", ", match.MissingInputs), AssistantFactValueType.Text, null, sid));
            }

            sources.Add(new AssistantSource(
                Id: sid,
                Type: AssistantSourceType.OfficialKnowledge,
                Label: match.Title,
                ClientTenantId: null,
                RelevantDateUtc: null,
                Official: new AssistantOfficialSource(
                    RuleCode: match.RuleCode,
                    Version: match.Version,
                    Authority: match.SourceAuthority,
                    Document: match.SourceDocument,
                    Reference: match.SourceReference,
                    Url: url,
                    ValidFrom: Iso(match.ValidFrom),
                    ValidTo: match.ValidTo is { } to ? Iso(to) : null,
                    LastVerifiedAt: Iso(match.LastVerifiedAt),
                    RequiresProfessionalJudgment: match.RequiresProfessionalJudgment)));
        }

        // Only an Applicable lookup counts as confirmed. Every other state is reported as
        // InsufficientData.
        bool satisfied = lookup.State == KnowledgeApplicabilityState.Applicable;

        // A conflict always records its reason, for example "conflict:<Reason>". Other states that
        // are not applicable record "knowledge:<Reason>", except when the reason is MissingInputs,
        // because those keys are already listed with the "attribute:" prefix.
        if (lookup.State == KnowledgeApplicabilityState.Conflict)
        {
            missingInputs.Add($"conflict:{lookup.Reason}");
        }
        else if (lookup.State != KnowledgeApplicabilityState.Applicable
                 && lookup.Reason != KnowledgeLookupReason.MissingInputs)
        {
            missingInputs.Add($"knowledge:{lookup.Reason}");
        }

        string outcome = lookup.State switch
        {
            KnowledgeApplicabilityState.Applicable => "applicable",
            KnowledgeApplicabilityState.NotApplicable => "not_applicable",
            KnowledgeApplicabilityState.Conflict => "conflict",
            _ => "insufficient",
        };
        // Any state beyond the three named ones is tagged "insufficient", so the tag set stays
        // fixed at four values.
        AssistantMetrics.KnowledgeLookup.Add(1, new KeyValuePair<string, object?>("state", outcome));

        if (lookup.State == KnowledgeApplicabilityState.Conflict)
        {
            AssistantMetrics.KnowledgeConflict.Add(1);
        }

        // No-match is counted only when nothing matched and the state is not NotApplicable.
        if (lookup.Matches.Count == 0 && lookup.State != KnowledgeApplicabilityState.NotApplicable)
        {
            AssistantMetrics.KnowledgeNoMatch.Add(1);
        }

        return new AssistantResponse(
            AssistantHumanText.Knowledge(lookup, asOf),
            AssistantAnswerKind.KnowledgeRule,
            satisfied ? AssistantEvidenceState.Confirmed : AssistantEvidenceState.InsufficientData,
            facts,
            sources,
            missingInputs,
            FactsTruncated: false,
            Telemetry(1, 0, !satisfied));
    }

    /// <summary>
    /// Chave estavel da fonte de uma regra curada: codigo mais versao, o mesmo que os factos
    /// <c>knowledge.rule_code</c> e <c>knowledge.version</c> anunciam. Nunca deriva do titulo.
    /// </summary>
    private static string KnowledgeSourceId(KnowledgeRuleMatch match)
        => $"{match.RuleCode}@v{match.Version.ToString(CultureInfo.InvariantCulture)}";

    /// <summary>
    /// So' chega a interface (e, de la', a uma <c>href</c>) uma ligacao oficial legitima: absoluta,
    /// em HTTPS e sem informacao de utilizador embebida. De outro modo a resposta fica sem ligacao.
    /// </summary>
    internal static string? SafeOfficialUrl(string? url)
    {
        // A null input stays null after ?.Trim, and TryCreate then fails, so a null or empty link
        // yields null. Relative links are rejected as well, and surrounding whitespace is removed
        // before parsing.
        if (!Uri.TryCreate(url?.Trim(), UriKind.Absolute, out Uri? uri))
        {
            return null;
        }

        if (uri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.UserInfo))
        {
            return null;
        }

        // AbsoluteUri returns the normalised, escaped form, so the returned text can differ from
        // the input, for example in host casing.
        return uri.AbsoluteUri;
    }

    /// <summary>
    /// Invariant culture keeps the digits and separators of the date the same whatever the thread's
    /// culture is.
    /// </summary>
    private static string Iso(DateOnly date)
        => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// One numbered line of the user-activity answer: the user and client, logins, the estimated
    /// time (see <see cref="Duration"/>), pages, and the last activity in Lisbon time.
    /// </summary>
    private static string UserLine(ClientUserActivity row, int index, TimeZoneInfo zone)
    {
        var usage = row.Usage;
        var name = string.IsNullOrWhiteSpace(usage.DisplayName) ? "Utilizador" : usage.DisplayName;
        // ConvertTime keeps the same instant and only moves it to the zone's offset, so the shown
        // day and hour follow Lisbon daylight-saving time.
        var lastSeen = TimeZoneInfo.ConvertTime(usage.LastSeenUtc, zone).ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
        // The singular noun is used only when the count is exactly 1; zero takes the plural.
        return $"{index}. {name} ({row.ClientName}): " +
               $"{Invariant(usage.Logins)} {(usage.Logins == 1 ? "início de sessão" : "inícios de sessão")}, " +
               $"{Duration(usage.TotalSeconds)}, " +
               $"{Invariant(usage.PageViews)} {(usage.PageViews == 1 ? "página" : "páginas")}; " +
               $"última atividade em {lastSeen}.";
    }

    private sealed class PlanRun
    {
        public AccountingAttentionOverview Attention { get; set; }

        /// <summary>The attention items the last attention step found, read by a chained readiness step.</summary>
        public IReadOnlyList<AccountingAttentionItem>? PreviousClients { get; set; }
    }

    /// <summary>
    /// Records one step's result. Unavailable and TimedOut are kept apart from the response, and
    /// TimedOut is false unless it is given.
    /// </summary>
    private sealed record StepOutcome(
        AssistantReadStep Step,
        AssistantResponse Response,
        bool Unavailable,
        bool TimedOut = false);
    #pragma warning restore CS8618
}
