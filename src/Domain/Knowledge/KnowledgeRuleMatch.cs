/*
 * Immutable record of one matched knowledge rule, with its source, validity dates and
 * applicability.
 */
using System;
using System.Collections.Generic;

namespace PririVel.Domain.Knowledge;

/// <summary>
/// ValidTo is nullable, while ValidFrom and LastVerifiedAt always hold a date.
/// </summary>
public sealed record KnowledgeRuleMatch(
	string RuleCode,
	int Version,
	string Title,
	string RuleSummary,
	KnowledgeApplicabilityState ApplicabilityState,
	IReadOnlyList<string> MissingInputs,
	string SourceAuthority,
	string SourceDocument,
	string SourceReference,
	string SourceUrl,
	DateOnly ValidFrom,
	DateOnly? ValidTo,
	DateOnly LastVerifiedAt,
	bool RequiresProfessionalJudgment);
