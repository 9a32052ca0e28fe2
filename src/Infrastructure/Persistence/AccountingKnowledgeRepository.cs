/*
 * Loads accounting knowledge rules that match a query and turns them into domain objects.
 * FindCandidatesAsync runs one filtered, ordered and limited select over the rules table. It then
 * hands the rows to MapAsync, which fetches the requirements of every returned rule in a second
 * query and attaches them to their rule. Both queries run on the unit of work's connection and
 * transaction, so they see that transaction's own changes.
 */
using System.Data;
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Knowledge;

namespace PririVel.Infrastructure.Persistence;

public sealed class AccountingKnowledgeRepository : IAccountingKnowledgeRepository
{
    private readonly IUnitOfWork _uow;

    public AccountingKnowledgeRepository(IUnitOfWork uow)
    {
        _uow = uow;
    }

    public async Task<IReadOnlyList<AccountingKnowledgeRule>> FindCandidatesAsync(
        KnowledgeQuery query,
        int limit,
        CancellationToken ct)
    {
        // A null parameter switches off its optional filter, because each filter is written as "is
        // null or matches"; the casts give Postgres a type for a null parameter. Jurisdiction is
        // always required and compared case-insensitively. Keywords use array overlap, so a rule
        // matches when it shares at least one keyword with the query. Ordering by code then
        // version keeps the limited slice stable.
        const string ruleSql = """
            select id Id, code Code, version Version, domain Domain, topic Topic, jurisdiction Jurisdiction, region Region,
                   entity_regime EntityRegime, title Title, rule_summary RuleSummary, exclusivity_group ExclusivityGroup,
                   source_authority SourceAuthority, source_document SourceDocument, source_reference SourceReference,
                   source_url SourceUrl, valid_from ValidFrom, valid_to ValidTo, tax_year TaxYear,
                   last_verified_at LastVerifiedAt, is_active IsActive, risk_level RiskLevel,
                   requires_professional_judgment RequiresProfessionalJudgment, keywords Keywords
            from accounting_knowledge_rules
            where is_active
              and upper(jurisdiction) = upper(@Jurisdiction)
              and (@Code::text is null or code = @Code)
              and (@Domain::text is null or domain = @Domain)
              and (@Topic::text is null or topic = @Topic)
              and (@Keywords::text[] is null or keywords && @Keywords::text[])
            order by code, version
            limit @Limit;
            """;
        // A blank or whitespace-only code or topic becomes null, which disables its filter. An
        // empty keyword list becomes null for the same reason. The domain is sent as its enum
        // name.
        var rows = (await _uow.Connection.QueryAsync<RuleRow>(new CommandDefinition(ruleSql, new
        {
            Jurisdiction = query.Jurisdiction,
            Code = string.IsNullOrWhiteSpace(query.Code) ? null : query.Code.Trim(),
            Domain = query.Domain?.ToString(),
            Topic = string.IsNullOrWhiteSpace(query.Topic) ? null : query.Topic.Trim(),
            Keywords = query.Keywords is { Count: > 0 } keywords ? keywords.ToArray() : null,
            Limit = limit
        }, _uow.Transaction, cancellationToken: ct))).ToList();
        return await MapAsync(_uow, rows, ct);
    }

    internal static async Task<IReadOnlyList<AccountingKnowledgeRule>> MapAsync(
        IUnitOfWork uow,
        IReadOnlyList<RuleRow> rows,
        CancellationToken ct)
    {
        // With no rules there are no ids to look up, so the requirements query is skipped.
        if (rows.Count == 0)
        {
            return [];
        }

        const string requirementSql = """
            select rule_id RuleId, attribute_key AttributeKey, allowed_values AllowedValues
            from accounting_knowledge_rule_requirements
            where rule_id = any(@Ids)
            order by attribute_key;
            """;
        // All requirements for the batch come back in one query rather than one per rule. Grouping
        // them by rule id keeps their attribute-key order within each group.
        var requirements = (await uow.Connection.QueryAsync<RequirementRow>(new CommandDefinition(requirementSql, new
        {
            Ids = rows.Select(r => r.Id).ToArray()
        }, uow.Transaction, cancellationToken: ct))).ToLookup(r => r.RuleId);

        // The results keep the code-and-version order of the rule query. A rule with no
        // requirement rows gets an empty list, because a lookup yields an empty sequence for a
        // missing key. Enum.Parse throws if the stored domain is not a KnowledgeDomain name, and
        // converting the dates to DateOnly drops their time of day.
        return rows.Select(r => new AccountingKnowledgeRule(
            r.Id,
            r.Code,
            r.Version,
            Enum.Parse<KnowledgeDomain>(r.Domain),
            r.Topic,
            r.Jurisdiction,
            r.Region,
            r.EntityRegime,
            r.Title,
            r.RuleSummary,
            requirements[r.Id].Select(q => new KnowledgeRequirement(q.AttributeKey, q.AllowedValues)).ToList(),
            r.ExclusivityGroup,
            r.SourceAuthority,
            r.SourceDocument,
            r.SourceReference,
            r.SourceUrl,
            DateOnly.FromDateTime(r.ValidFrom),
            r.ValidTo is { } validTo ? DateOnly.FromDateTime(validTo) : null,
            r.TaxYear,
            DateOnly.FromDateTime(r.LastVerifiedAt),
            r.IsActive,
            r.RiskLevel,
            r.RequiresProfessionalJudgment,
            r.Keywords)
        {
            CurationNote = r.CurationNote
        }).ToList();
    }

    /// <summary>
    /// Dapper fills these properties by matching them to the column aliases in the rule select.
    /// </summary>
    internal sealed class RuleRow
    {
        public string? CurationNote { get; init; }
        public Guid Id { get; init; }
        public string Code { get; init; } = "";
        public int Version { get; init; }
        public string Domain { get; init; } = "";
        public string Topic { get; init; } = "";
        public string Jurisdiction { get; init; } = "";
        public string? Region { get; init; }
        public string? EntityRegime { get; init; }
        public string Title { get; init; } = "";
        public string RuleSummary { get; init; } = "";
        public string? ExclusivityGroup { get; init; }
        public string SourceAuthority { get; init; } = "";
        public string SourceDocument { get; init; } = "";
        public string SourceReference { get; init; } = "";
        public string? SourceUrl { get; init; }
        public DateTime ValidFrom { get; init; }
        public DateTime? ValidTo { get; init; }
        public int? TaxYear { get; init; }
        public DateTime LastVerifiedAt { get; init; }
        public bool IsActive { get; init; }
        public string RiskLevel { get; init; } = "";
        public bool RequiresProfessionalJudgment { get; init; }
        public string[] Keywords { get; init; } = [];
    }

    /// <summary>
    /// One requirement: the attribute a rule depends on and the values allowed for it, tied to its
    /// rule by RuleId.
    /// </summary>
    internal sealed class RequirementRow
    {
        public Guid RuleId { get; init; }
        public string AttributeKey { get; init; } = "";
        public string[] AllowedValues { get; init; } = [];
    }
}
