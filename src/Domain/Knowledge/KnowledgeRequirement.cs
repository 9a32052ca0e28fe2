namespace PririVel.Domain.Knowledge;

/// <summary>
/// One attribute requirement of an accounting knowledge rule, as listed in
/// <see cref="AccountingKnowledgeRule.Requirements"/>.
/// </summary>
/// <remarks>
/// <para>A requirement matches when the consumer-supplied query attribute for
/// <see cref="AttributeKey"/> is one of the <see cref="AllowedValues"/>
/// (case-insensitive ordinal compare). A candidate rule is <i>applicable</i>
/// only when <b>every</b> requirement is matched and every
/// <see cref="AttributeKey"/> is present in the query.</para>
///
/// <para>When a requirement's attribute is missing from the query the rule
/// becomes <i>insufficient input</i> — the policy never
/// silently assumes a missing value. When any requirement mismatches the query
/// value, the rule is <i>not applicable</i> for that lookup.</para>
/// </remarks>
public sealed record KnowledgeRequirement(
    string AttributeKey,
    IReadOnlyList<string> AllowedValues);
