using System.Diagnostics;
using System.Diagnostics.Metrics;
using PririVel.Abstractions.Persistence;
using PririVel.Common.Text;
using PririVel.Domain.Knowledge;

namespace PririVel.Application.Knowledge;

/// <summary>
/// Application boundary for source-backed accounting knowledge. It normalises the
/// caller's keywords to the stored form, bounds the candidate set, and applies the
/// shared read-time policy. Every lookup outcome is returned as a result; only a
/// malformed request (missing selector, empty jurisdiction) is an error.
/// </summary>
public class AccountingKnowledgeService
{
    /// <summary>
    /// Queries matching more than this many candidates are answered as too broad rather than
    /// truncated.
    /// </summary>
    public const int MaxCandidates = 50;

    private static readonly Meter Meter = new("PririVel.Knowledge");
    /// <summary>
    /// Static meter instruments are shared across all instances.
    /// </summary>
    private static readonly Histogram<double> LookupLatencyMs = Meter.CreateHistogram<double>("knowledge_lookup_latency", "ms");
    private static readonly Counter<long> Hits = Meter.CreateCounter<long>("knowledge_hit");
    private static readonly Counter<long> InsufficientData = Meter.CreateCounter<long>("knowledge_insufficient_data");
    private static readonly Histogram<int> RulesReturned = Meter.CreateHistogram<int>("knowledge_rules_returned");

    private readonly IAccountingKnowledgeRepository _repository;

    public AccountingKnowledgeService(IAccountingKnowledgeRepository repository)
    {
        _repository = repository;
    }

    public virtual async Task<KnowledgeLookupResult> LookupAsync(KnowledgeQuery query, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(query);
        if (string.IsNullOrWhiteSpace(query.Jurisdiction))
            throw new ArgumentException("A jurisdiction is required.", nameof(query));
        if (!query.HasSelector)
            throw new ArgumentException("At least one of code, domain, topic or keywords is required.", nameof(query));

        var started = Stopwatch.GetTimestamp();

        // Fold the caller's keywords the same way as the stored form:
        // trimmed, lower-cased and diacritic-folded.
        var normalized = query with { Keywords = NormalizeKeywords(query.Keywords) };

        // Fetch one past the cap so a too-broad query can be detected.
        var candidates = await _repository.FindCandidatesAsync(normalized, MaxCandidates + 1, ct);
        // A 51st candidate proves the query exceeds the cap without fetching everything.
        var result = candidates.Count > MaxCandidates
            ? KnowledgeLookupResult.Insufficient(KnowledgeLookupReason.TooBroad)
            : AccountingKnowledgeApplicabilityPolicy.Evaluate(candidates, normalized);

        LookupLatencyMs.Record(Stopwatch.GetElapsedTime(started).TotalMilliseconds);
        // Metrics are recorded for too-broad results as well as evaluated ones.
        if (result.State == KnowledgeApplicabilityState.Applicable) Hits.Add(1);
        if (result.State == KnowledgeApplicabilityState.InsufficientData) InsufficientData.Add(1);
        RulesReturned.Record(result.Matches.Count);

        return result;
    }

    /// <summary>
    /// Null stays null so an absent keyword list is distinct from an empty one; blanks and
    /// duplicates after folding are dropped, so " Tax" and "tax" become one entry.
    /// </summary>
    public static IReadOnlyList<string>? NormalizeKeywords(IReadOnlyList<string>? keywords)
        => keywords?
            .Select(NormalizeKeyword)
            .Where(k => k.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToList();

    public static string NormalizeKeyword(string? keyword)
        => DiacriticFolding.Fold((keyword ?? string.Empty).Trim().ToLowerInvariant());
}
