namespace PririVel.Domain.Knowledge;

/// <summary>One curated, citable fact of the firm's living accounting memory.
/// <para>A rule is the atom of the knowledge base: a single verifiable instruction (for example,
/// the Honduran full-period income-tax coefficient), the source where it was verified, and the
/// date at which it entered force. The base stores many versions of the same fiscal fact and
/// selects, for a given date, the one in force on that date: a return filed in 2024 must keep
/// citing the rule in force then, even after a later law replaces it.</para>
/// <para>The record is deliberately small and carries the rule in plain text. A value can be
/// constructed without sources.</para>
/// </summary>
/// <param name="Requirements">The curated requirements attached to the rule.</param>
/// <param name="ExclusivityGroup">Groups rules that should not apply simultaneously.</param>
/// <param name="SourceAuthority">Machine-readable authority identifier. Examples: "go-hn-dei",
/// "go-hn-sar", "go-hn-cnbs", "peer-institutional".</param>
/// <param name="ValidTo">Last date the rule is effective, inclusive; absent for a rule still in
/// force.</param>
/// <param name="TaxYear">Fiscal year the rule governs, when it is fiscal-year specific.</param>
/// <param name="RiskLevel">Curated severity when the rule is violated in practice: "low",
/// "medium", "high" or "critical".</param>
/// <param name="Keywords">Indexing keywords.</param>
public sealed record AccountingKnowledgeRule(
Guid Id,
string Code,
int Version,
KnowledgeDomain Domain,
string Topic,
string Jurisdiction,
string Region,
string EntityRegime,
string Title,
string RuleSummary,
IReadOnlyList<KnowledgeRequirement> Requirements,
string ExclusivityGroup,
string SourceAuthority,
string SourceDocument,
string SourceReference,
string SourceUrl,
DateOnly ValidFrom,
DateOnly? ValidTo,
int? TaxYear,
DateOnly LastVerifiedAt,
bool IsActive,
string RiskLevel,
bool RequiresProfessionalJudgment,
IReadOnlyList<string> Keywords)
{
/// <summary>Sentinel for a rule nobody has curated yet.
/// <para>This value, far enough in the past that no genuine curation reads as stale against it,
/// stands in until a rule is reviewed. See <see cref="IsCurated"/>.</para></summary>
public static readonly DateOnly NeverVerified = new(1970, 1, 1);

/// <summary>Whether this rule stands behind professional review, that is, whether it was
/// verified after <see cref="NeverVerified"/>.</summary>
public bool IsCurated => LastVerifiedAt > NeverVerified;

/// <summary>An optional note about how the rule was curated.</summary>
public string? CurationNote { get; init; }

/// <summary>Whether the rule is effective on the given date, taking its start, its end,
/// its curation and its active flag into account. The fiscal year is deliberately not part of
/// this test: a return for FY2024, filed right now, must cite the rules in force during
/// FY2024.</summary>
public bool IsInForceOn(DateOnly date) =>
IsActive && IsCurated && ValidFrom <= date && (ValidTo is null || date <= ValidTo.Value);
}

/// <summary>Everything the knowledge service needs to select the rules that apply to one item.
/// <para>At least one selector is expected: the code of a rule, the domain, the topic, or a
/// keyword. A request carrying none of them would match the whole base.</para></summary>
public sealed record KnowledgeQuery(
string Jurisdiction,
DateOnly AsOf,
string? Code = null,
KnowledgeDomain? Domain = null,
string? Topic = null,
IReadOnlyList<string>? Keywords = null,
string? Region = null,
string? EntityRegime = null,
IReadOnlyDictionary<string, string>? Attributes = null)
{
    /// <summary>True when the query names a rule outright or carries at least one selector.</summary>
    public bool HasSelector =>
        !string.IsNullOrWhiteSpace(Code) ||
        Domain is not null ||
        !string.IsNullOrWhiteSpace(Topic) ||
        Keywords is { Count: > 0 };
}
