namespace PririVel.Domain.Knowledge;

/// <summary>
/// Deterministic, side-effect-free rule applicability policy.
/// </summary>
/// <remarks>
/// <para><b>Determinism.</b> The evaluation is a pure
/// function of its inputs: there are no calls to <c>DateTime.UtcNow</c>,
/// no <c>Random</c>, no I/O, no static mutable state, no service resolution and no
/// culture-sensitive string comparison. Returned collections are sorted
/// using ordinal semantics.</para>
///
/// <para><b>Temporal anchor.</b> The service uses
/// <see cref="KnowledgeQuery.AsOf"/> and <see cref="AccountingKnowledgeRule.IsInForceOn"/>
/// as the <i>only</i> temporal source.</para>
///
/// <para><b>Outcome precedence.</b> The service evaluates
/// these in strict order:
/// <list type="number">
/// <item><description>Jurisdiction: drop rules of another jurisdiction; outcome
/// <see cref="KnowledgeLookupReason.NoRuleFound"/> when nothing survives.</description></item>
/// <item><description>Temporal: drop rules not in force at <c>AsOf</c>; outcome
/// <see cref="KnowledgeLookupReason.NoRuleInForce"/> when nothing survives.</description></item>
/// <item><description>Keywords: when the query carries keywords, keep only the rules
/// with the largest keyword overlap.</description></item>
/// <item><description>Overlap detection: if two or more rules share the same
/// <see cref="AccountingKnowledgeRule.Code"/> (case-insensitive), emit
/// <see cref="KnowledgeLookupReason.OverlappingVersions"/> outcome with the
/// conflicting rules.</description></item>
/// <item><description>Attribute requirements: every mandatory attribute key must
/// be present and its value in the rule's allowed set. A missing key makes the rule
/// insufficient, a mismatching value makes it not applicable.</description></item>
/// <item><description>Exclusivity: if more than one applicable rule
/// shares an <see cref="AccountingKnowledgeRule.ExclusivityGroup"/>, emit
/// <see cref="KnowledgeLookupReason.ExclusiveRulesConflict"/> outcome with the
/// rule codes. If an insufficient rule shares a group with an applicable rule,
/// the outcome is <see cref="KnowledgeLookupReason.MissingInputs"/>.</description></item>
/// <item><description>Broadness ceiling: a single lookup may return at most
/// <c>MaxRulesReturned</c> rules. Output exceeding the ceiling downgrades the
/// outcome to <see cref="KnowledgeLookupReason.TooBroad"/>.</description></item>
/// </list></para>
/// </remarks>
public static class AccountingKnowledgeApplicabilityPolicy
{
    /// <summary>
    /// Hard cap on how many matched rules a single lookup may surface in a
    /// <see cref="KnowledgeLookupResult"/>.
    /// </summary>
    public const int MaxRulesReturned = 8;

    /// <summary>
    /// Evaluate the supplied <paramref name="candidates"/> against the
    /// supplied <paramref name="query"/> and return a deterministic
    /// <see cref="KnowledgeLookupResult"/>.
    /// </summary>
    /// <remarks>
    /// The candidate collection should already be filtered to the query's
    /// jurisdiction (the service still pins this for safety).
    /// Candidates not in force at <c>query.AsOf</c> are
    /// ignored **before** attribute / conflict evaluation — so an inactive rule
    /// can never silently decide the outcome.
    /// </remarks>
    public static KnowledgeLookupResult Evaluate(
        IReadOnlyCollection<AccountingKnowledgeRule> candidates,
        KnowledgeQuery query)
    {
        // Jurisdiction is pinned again here, ignoring case, even though callers should already
        // have filtered by it.
        var sameJurisdiction = candidates.Where(r =>
            string.Equals(r.Jurisdiction, query.Jurisdiction, StringComparison.OrdinalIgnoreCase)).ToList();

        if (sameJurisdiction.Count == 0)
        {
            return KnowledgeLookupResult.Insufficient(KnowledgeLookupReason.NoRuleFound);
        }

        // AsOf is the only date the policy consults.
        var inForce = sameJurisdiction.Where(r => r.IsInForceOn(query.AsOf!)).ToList();

        if (inForce.Count == 0)
        {
            return KnowledgeLookupResult.Insufficient(KnowledgeLookupReason.NoRuleInForce);
        }

        if (query.Keywords is { Count: > 0 })
        {
            // The overlap count is an ordinal, case-sensitive set intersection, so each distinct
            // keyword counts once. For example, with overlaps of 3, 3 and 1, only the two rules
            // scoring 3 survive. When every rule scores 0, the best score is 0 and all in-force
            // rules are kept.
            var overlaps = inForce.ToDictionary(r => r, r => r.Keywords.Intersect(query.Keywords, StringComparer.Ordinal).Count());
            var best = overlaps.Values.Max();
            inForce = inForce.Where(r => overlaps[r] == best).ToList();
        }

        // Version overlap is checked only among rules that survived the keyword narrowing. Two
        // versions of one code where only one matches the best keywords produce no overlap
        // outcome.
        var groupedByCode = inForce
            .GroupBy(static r => r.Code, StringComparer.OrdinalIgnoreCase)
            .Where(static g => g.Count() > 1)
            .ToList();

        if (groupedByCode.Count > 0)
        {
            // Only the colliding groups are reported, ordered by code and then version, so
            // repeated calls give the same list.
            var matches = groupedByCode
                .SelectMany(static g => g)
                .OrderBy(static r => r.Code, StringComparer.Ordinal)
                .ThenBy(static r => r.Version)
                .Select(static r => ToMatch(r, KnowledgeApplicabilityState.Conflict, Array.Empty<string>()))
                .ToList();
            return new KnowledgeLookupResult(
                State: KnowledgeApplicabilityState.Conflict,
                Reason: KnowledgeLookupReason.OverlappingVersions,
                Matches: matches,
                MissingInputs: Array.Empty<string>());
        }

        var attributes = BuildAttributes(query);
        var evaluated = inForce.Select(r => Evaluate(r, attributes)).ToList();

        var applicable = evaluated.Where(static e => e.State == KnowledgeApplicabilityState.Applicable).ToList();
        var insufficient = evaluated.Where(static e => e.State == KnowledgeApplicabilityState.InsufficientData).ToList();

        // Only applicable rules take part in exclusivity conflicts, and rules with a null group
        // never conflict. Group names are compared ignoring case.
        var conflicts = applicable
            .Where(static e => e.Rule.ExclusivityGroup is not null)
            .GroupBy(static e => e.Rule.ExclusivityGroup!, StringComparer.OrdinalIgnoreCase)
            .Where(static g => g.Count() > 1)
            .ToList();

        if (conflicts.Count > 0)
        {
            // All members of every conflicting exclusivity group are returned, ordered ordinally
            // by code.
            var conflicted = conflicts
                .SelectMany(static g => g)
                .OrderBy(static e => e.Rule.Code, StringComparer.Ordinal)
                .Select(static e => ToMatch(e.Rule, KnowledgeApplicabilityState.Conflict, Array.Empty<string>()))
                .ToList();
            return new KnowledgeLookupResult(
                State: KnowledgeApplicabilityState.Conflict,
                Reason: KnowledgeLookupReason.ExclusiveRulesConflict,
                Matches: conflicted,
                MissingInputs: Array.Empty<string>());
        }

        var applicableGroups = applicable
            .Where(static e => e.Rule.ExclusivityGroup is not null)
            .Select(static e => e.Rule.ExclusivityGroup!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // An applicable answer is withheld when a rule with missing inputs shares an exclusivity
        // group with an applicable rule. Once those inputs were supplied, that rule could turn the
        // group into an exclusive conflict.
        var blockedBracket = insufficient
            .Where(static e => e.Rule.ExclusivityGroup is not null)
            .Where(e => applicableGroups.Contains(e.Rule.ExclusivityGroup!))
            .ToList();

        if (blockedBracket.Count > 0)
        {
            // All insufficient rules are returned, not only the blocking ones, together with the
            // union of their missing keys.
            return Insufficient(insufficient);
        }

        if (applicable.Count > 0)
        {
            var matched = applicable
                .Select(static e => ToMatch(e.Rule, KnowledgeApplicabilityState.Applicable, Array.Empty<string>()))
                .Concat(insufficient.Select(static e => ToMatch(e.Rule, KnowledgeApplicabilityState.InsufficientData, e.Missing)))
                .OrderBy(static m => m.RuleCode, StringComparer.Ordinal)
                .ToList();

            // The ceiling counts applicable and insufficient rules together. Seven applicable
            // rules plus two insufficient ones give 9, which is over 8 and yields TooBroad without
            // returning any match.
            if (matched.Count > MaxRulesReturned)
            {
                return KnowledgeLookupResult.Insufficient(KnowledgeLookupReason.TooBroad);
            }

            return new KnowledgeLookupResult(
                State: KnowledgeApplicabilityState.Applicable,
                Reason: KnowledgeLookupReason.None,
                Matches: matched,
                MissingInputs: UnionMissing(insufficient));
        }

        // No rule fully matched, but some lack only inputs, so the caller is asked for the missing
        // keys.
        if (insufficient.Count > 0)
        {
            return Insufficient(insufficient);
        }

        // Reached only when every surviving rule had a mismatching value.
        return new KnowledgeLookupResult(
            State: KnowledgeApplicabilityState.NotApplicable,
            Reason: KnowledgeLookupReason.None,
            Matches: Array.Empty<KnowledgeRuleMatch>(),
            MissingInputs: Array.Empty<string>());
    }

    /// <summary>
    /// Builds the InsufficientData result, applying the same ceiling of MaxRulesReturned.
    /// </summary>
    private static KnowledgeLookupResult Insufficient(List<Evaluated> insufficient)
    {
        var matched = insufficient
            .OrderBy(static e => e.Rule.Code, StringComparer.Ordinal)
            .Select(static e => ToMatch(e.Rule, KnowledgeApplicabilityState.InsufficientData, e.Missing))
            .ToList();

        if (matched.Count > MaxRulesReturned)
        {
            return KnowledgeLookupResult.Insufficient(KnowledgeLookupReason.TooBroad);
        }

        return new KnowledgeLookupResult(
            State: KnowledgeApplicabilityState.InsufficientData,
            Reason: KnowledgeLookupReason.MissingInputs,
            Matches: matched,
            MissingInputs: UnionMissing(insufficient));
    }

    /// <summary>
    /// Duplicates are removed ignoring case, and the result is sorted ordinally, so the list order
    /// does not depend on candidate order.
    /// </summary>
    private static IReadOnlyList<string> UnionMissing(IEnumerable<Evaluated> insufficient) =>
        insufficient
            .SelectMany(static e => e.Missing)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(static k => k, StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// Produces the case-insensitive attribute map that requirements are checked against, with keys
    /// and values trimmed.
    /// </summary>
    private static Dictionary<string, string> BuildAttributes(KnowledgeQuery query)
    {
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        if (query.Attributes is not null)
        {
            foreach (var (key, value) in query.Attributes)
            {
                // Blank keys and blank values are skipped, so a requirement on such a key counts
                // as missing rather than mismatched.
                if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(value))
                {
                    continue;
                }

                dict[key.Trim()] = value.Trim();
            }
        }

        // Region and EntityRegime are written after the free-form attributes. They therefore
        // replace any "region" or "entity_regime" entry supplied there, in any casing.
        if (!string.IsNullOrWhiteSpace(query.Region))
        {
            dict["region"] = query.Region.Trim();
        }

        if (!string.IsNullOrWhiteSpace(query.EntityRegime))
        {
            dict["entity_regime"] = query.EntityRegime.Trim();
        }

        return dict;
    }

    /// <summary>
    /// Classifies a single rule as Applicable, InsufficientData or NotApplicable against the
    /// prepared attributes.
    /// </summary>
    private static Evaluated Evaluate(
        AccountingKnowledgeRule rule,
        Dictionary<string, string> attributes)
    {
        var requirements = rule.Requirements.ToList();

        // The rule's own region and regime become ordinary requirements. A rule pinned to a region
        // the query does not state is then insufficient, never assumed.
        if (!string.IsNullOrWhiteSpace(rule.Region))
        {
            requirements.Add(new KnowledgeRequirement("region", new[] { rule.Region! }));
        }

        if (!string.IsNullOrWhiteSpace(rule.EntityRegime))
        {
            requirements.Add(new KnowledgeRequirement("entity_regime", new[] { rule.EntityRegime! }));
        }

        var missing = new List<string>();
        var matched = true;

        foreach (var requirement in requirements)
        {
            if (!attributes.TryGetValue(requirement.AttributeKey, out var value))
            {
                missing.Add(requirement.AttributeKey);
                continue;
            }

            // A value outside the allowed set stops the scan. A mismatch therefore outranks
            // missing keys: any keys already collected are dropped, and the rule is reported as
            // not applicable.
            if (!requirement.AllowedValues.Contains(value, StringComparer.OrdinalIgnoreCase))
            {
                matched = false;
                break;
            }
        }

        if (!matched)
        {
            return new Evaluated(rule, KnowledgeApplicabilityState.NotApplicable, Array.Empty<string>());
        }

        // Missing keys are deduplicated ignoring case and sorted ordinally.
        if (missing.Count > 0)
        {
            var normalizedMissing = missing
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(static k => k, StringComparer.Ordinal)
                .ToList();
            return new Evaluated(rule, KnowledgeApplicabilityState.InsufficientData, normalizedMissing);
        }

        return new Evaluated(rule, KnowledgeApplicabilityState.Applicable, Array.Empty<string>());
    }

    private static KnowledgeRuleMatch ToMatch(
        AccountingKnowledgeRule rule,
        KnowledgeApplicabilityState state,
        IReadOnlyList<string> missing) =>
        new(
            RuleCode: rule.Code,
            Version: rule.Version,
            Title: rule.Title,
            RuleSummary: state == KnowledgeApplicabilityState.Applicable ? rule.RuleSummary : null,
            ApplicabilityState: state,
            MissingInputs: missing,
            SourceAuthority: rule.SourceAuthority,
            SourceDocument: rule.SourceDocument,
            SourceReference: rule.SourceReference,
            SourceUrl: rule.SourceUrl,
            ValidFrom: rule.ValidFrom,
            ValidTo: rule.ValidTo,
            LastVerifiedAt: rule.LastVerifiedAt,
            RequiresProfessionalJudgment: rule.RequiresProfessionalJudgment);

    /// <summary>
    /// Pairs a rule with its state and the missing keys behind it. Missing is empty unless the
    /// state is InsufficientData.
    /// </summary>
    private sealed record Evaluated(
        AccountingKnowledgeRule Rule,
        KnowledgeApplicabilityState State,
        IReadOnlyList<string> Missing);
}
