/*
 * Serves a paged, filterable catalogue of accounting knowledge rules and single-rule lookups,
 * reading the table accounting_knowledge_rules on the unit of work's connection and transaction.
 * Both methods select the shared Columns list into AccountingKnowledgeRepository.RuleRow. They
 * hand those rows to AccountingKnowledgeRepository.MapAsync and wrap each mapped rule with View.
 */
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Knowledge;
using PririVel.Domain.Platform;

namespace PririVel.Infrastructure.Persistence;

public sealed class PlatformKnowledgeCatalogRepository : IPlatformKnowledgeCatalogRepository
{
    /// <summary>
    /// Aliases turn snake_case columns into RuleRow property names so Dapper can bind them, so a
    /// column added here needs a matching property.
    /// </summary>
    private const string Columns = """
id Id, code Code, version Version, domain Domain, topic Topic, jurisdiction Jurisdiction, region Region, entity_regime EntityRegime,
title Title, rule_summary RuleSummary, exclusivity_group ExclusivityGroup, source_authority SourceAuthority, source_document SourceDocument,
source_reference SourceReference, source_url SourceUrl, valid_from ValidFrom, valid_to ValidTo, tax_year TaxYear, last_verified_at LastVerifiedAt,
is_active IsActive, risk_level RiskLevel, requires_professional_judgment RequiresProfessionalJudgment, keywords Keywords, curation_note CurationNote
""";

    private readonly IUnitOfWork _uow;
    public PlatformKnowledgeCatalogRepository(IUnitOfWork uow) { _uow = uow; }

    public async Task<(IReadOnlyList<PlatformKnowledgeRuleView> Items, int Total)> ListAsync(PlatformKnowledgeQuery query, CancellationToken ct)
    {
        // One argument object feeds both the count query and the page query, so Total and Items
        // use identical filters.
        var args = new
        {
            Search = PlatformFirmReadRepository.Blank(query.Search),
            Domain = query.Domain?.ToString(),
            Active = query.Active,
            Verified = query.Verified,
            query.Skip,
            query.Take,
        };
        // Each filter is off when its parameter is null, and the ::text and ::boolean casts give
        // Postgres a type for a null parameter. Search is a case-insensitive substring test on
        // code, title or topic via strpos, so a character like % has no wildcard meaning. Verified
        // compares last_verified_at with 1970-01-01, so a rule dated on or before that day counts
        // as unverified.
        var total = await _uow.Connection.ExecuteScalarAsync<int>(new CommandDefinition(
            """
select count(*)::int from accounting_knowledge_rules where (@Search::text is null or strpos(lower(code), lower(@Search)) > 0 or strpos(lower(title), lower(@Search)) > 0 or strpos(lower(topic), lower(@Search)) > 0)
  and (@Domain::text is null or domain = @Domain)
  and (@Active::boolean is null or is_active = @Active)
  and (@Verified::boolean is null or (last_verified_at > date '1970-01-01') = @Verified);
""",
            args, _uow.Transaction, cancellationToken: ct));
        // Ordering by code then version keeps paging stable: Skip 20 with Take 10 returns the 21st
        // to 30th rules in that order.
        var rows = (await _uow.Connection.QueryAsync<AccountingKnowledgeRepository.RuleRow>(new CommandDefinition(
            $"""
select {Columns} from accounting_knowledge_rules where (@Search::text is null or strpos(lower(code), lower(@Search)) > 0 or strpos(lower(title), lower(@Search)) > 0 or strpos(lower(topic), lower(@Search)) > 0)
  and (@Domain::text is null or domain = @Domain)
  and (@Active::boolean is null or is_active = @Active)
  and (@Verified::boolean is null or (last_verified_at > date '1970-01-01') = @Verified) order by code, version offset @Skip limit @Take;
""",
            args, _uow.Transaction, cancellationToken: ct))).ToList();
        var mapped = await AccountingKnowledgeRepository.MapAsync(_uow, rows, ct);
        return (mapped.Select(View).ToList(), total);
    }

    public async Task<PlatformKnowledgeRuleView?> GetAsync(string code, int version, CancellationToken ct)
    {
        var rows = (await _uow.Connection.QueryAsync<AccountingKnowledgeRepository.RuleRow>(new CommandDefinition(
            $"select {Columns} from accounting_knowledge_rules where code = @Code and version = @Version;",
            new { Code = code, Version = version }, _uow.Transaction, cancellationToken: ct))).ToList();
        var mapped = await AccountingKnowledgeRepository.MapAsync(_uow, rows, ct);
        // When no row has this code and version, the result is null.
        return mapped.Count == 0 ? null : View(mapped[0]);
    }

    /// <summary>
    /// The third argument is true when LastVerifiedAt is on or before 1970-01-01, the inverse of
    /// the Verified filter in ListAsync.
    /// </summary>
    private static PlatformKnowledgeRuleView View(AccountingKnowledgeRule rule) =>
        new(rule, rule.CurationNote, rule.LastVerifiedAt <= new DateOnly(1970, 1, 1));
}
