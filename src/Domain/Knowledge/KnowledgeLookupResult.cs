/*
 * Immutable result of a knowledge lookup, holding its state, reason, matching rules and missing
 * inputs.
 */
using System.Collections.Generic;

namespace PririVel.Domain.Knowledge;

public sealed record KnowledgeLookupResult(
	KnowledgeApplicabilityState State,
	KnowledgeLookupReason Reason,
	IReadOnlyList<KnowledgeRuleMatch> Matches,
	IReadOnlyList<string> MissingInputs)
{
	/// <summary>
	/// Builds an InsufficientData result with empty match and missing-input lists.
	/// </summary>
	public static KnowledgeLookupResult Insufficient(KnowledgeLookupReason reason) =>
		new(KnowledgeApplicabilityState.InsufficientData, reason, [], []);
}
