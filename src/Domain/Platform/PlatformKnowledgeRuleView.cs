using PririVel.Domain.Knowledge;

namespace PririVel.Domain.Platform;

/// <summary>
/// A curated knowledge rule, with its curation note and verification flag
/// flattened in for display.
/// </summary>
/// <param name="Rule">The knowledge rule itself.</param>
/// <param name="CurationNote">The curator's rationale for the rule's current state, if any.</param>
/// <param name="NeverVerified">True when the rule has never been verified.</param>
public sealed record PlatformKnowledgeRuleView(
    AccountingKnowledgeRule Rule,
    string? CurationNote,
    bool NeverVerified);
