/*
 * Declares one process-wide meter and the counters and histograms that assistant code records
 * telemetry through, each addressed by a fixed instrument name. Callers increment the counters and
 * record values into the histograms, attaching their own tags. Latency histograms are fed by
 * taking a Stopwatch.GetTimestamp value before the work and passing it to ElapsedMs afterwards.
 * The instruments only report data when a listener or exporter subscribes to the meter name.
 */
using System.Diagnostics;
using System.Diagnostics.Metrics;

namespace PririVel.Application.Assistant;

/// <summary>
/// Metrics instruments for the deterministic assistant. Counter/histogram names are stable
/// contracts in telemetry dashboards — rename only behind a deprecation window.
/// Tag cardinality is intentional: bounded enums only (action/intent/tool/kind); never user ids,
/// client ids, or free-text.
/// </summary>
internal static class AssistantMetrics
{
    /// <summary>
    /// Public constant so telemetry setup can subscribe to this meter by name; changing it silently
    /// stops collection of every instrument below unless the subscription changes with it.
    /// </summary>
    public const string MeterName = "PririVel.Assistant";

    /// <summary>
    /// Static initializers run in textual order, so this field must stay above the instrument
    /// fields; moved below them, every CreateCounter or CreateHistogram call would run on a null
    /// meter and the type initializer would throw on first use.
    /// </summary>
    private static readonly Meter Meter = new(MeterName);

    /// <summary>
    /// Counters accumulate whatever amount is added, usually one per event, and the tags carried on
    /// each addition split the total into series.
    /// </summary>
    public static readonly Counter<long> PlanSource = Meter.CreateCounter<long>("assistant_plan_source");
    public static readonly Counter<long> PlanRejected = Meter.CreateCounter<long>("assistant_plan_rejected");
    public static readonly Counter<long> ReadToolCalls = Meter.CreateCounter<long>("assistant_read_tool_calls");
    /// <summary>
    /// Latency histograms declare the unit "ms" and take whole milliseconds from ElapsedMs, which
    /// truncates rather than rounds, so a 12.9 ms call is recorded as 12.
    /// </summary>
    public static readonly Histogram<long> ReadToolLatencyMs = Meter.CreateHistogram<long>("assistant_read_tool_latency_ms", unit: "ms");
    /// <summary>
    /// Unitless histogram holding a size per recording, so dashboards see its distribution rather
    /// than a running total.
    /// </summary>
    public static readonly Histogram<long> RetrievalCandidates = Meter.CreateHistogram<long>("assistant_retrieval_candidates");
    public static readonly Histogram<long> RetrievalLatencyMs = Meter.CreateHistogram<long>("assistant_retrieval_latency_ms", unit: "ms");
    public static readonly Counter<long> ProviderCalls = Meter.CreateCounter<long>("assistant_provider_calls");
    public static readonly Histogram<long> SynthesisLatencyMs = Meter.CreateHistogram<long>("assistant_synthesis_latency_ms", unit: "ms");
    public static readonly Counter<long> SynthesisFallback = Meter.CreateCounter<long>("assistant_synthesis_fallback");
    /// <summary>
    /// A histogram rather than a counter, so each answer records how many follow-ups it had and the
    /// spread of those values is kept.
    /// </summary>
    public static readonly Histogram<long> FollowUpsCount = Meter.CreateHistogram<long>("assistant_followups_count");
    public static readonly Counter<long> AnswerKind = Meter.CreateCounter<long>("assistant_answer_kind");
    public static readonly Counter<long> PartialResult = Meter.CreateCounter<long>("assistant_partial_result");
    public static readonly Counter<long> NoEvidence = Meter.CreateCounter<long>("assistant_no_evidence");
    public static readonly Counter<long> ActionProposed = Meter.CreateCounter<long>("assistant_action_proposed");
    public static readonly Counter<long> ActionConfirmed = Meter.CreateCounter<long>("assistant_action_confirmed");
    public static readonly Counter<long> ActionSucceeded = Meter.CreateCounter<long>("assistant_action_succeeded");
    public static readonly Counter<long> ActionSkipped = Meter.CreateCounter<long>("assistant_action_skipped");
    public static readonly Counter<long> ActionFailed = Meter.CreateCounter<long>("assistant_action_failed");
    public static readonly Counter<long> ActionExpired = Meter.CreateCounter<long>("assistant_action_expired");
    public static readonly Counter<long> ActionRevalidationFailed = Meter.CreateCounter<long>("assistant_action_revalidation_failed");
    public static readonly Histogram<long> ActionLatencyMs = Meter.CreateHistogram<long>("assistant_action_latency_ms", unit: "ms");

    // Correlation observability (no client/user/key/amount tags — bounded enums only).
    public static readonly Counter<long> CorrelationCount = Meter.CreateCounter<long>("assistant_correlation_count");
    /// <summary>
    /// Timed the same way as the other latency histograms, by passing a start timestamp to
    /// ElapsedMs.
    /// </summary>
    public static readonly Histogram<long> CorrelationLatencyMs = Meter.CreateHistogram<long>("assistant_correlation_latency_ms", unit: "ms");
    /// <summary>
    /// As a counter, strength can only be told apart through the tags on each addition, not through
    /// the amount added.
    /// </summary>
    public static readonly Counter<long> CorrelationStrength = Meter.CreateCounter<long>("assistant_correlation_strength");
    public static readonly Histogram<long> CorrelationCandidates = Meter.CreateHistogram<long>("assistant_correlation_candidates");

    // Provider-assisted intent understanding. Only bounded enums for tags — never the raw
    // text/suggestion/input/reference.
    public static readonly Counter<long> IntentResolution = Meter.CreateCounter<long>("assistant_intent_resolution"); // {action}
    /// <summary>
    /// The trailing brace notes give the tag key that each addition is expected to carry.
    /// </summary>
    public static readonly Counter<long> IntentProvider = Meter.CreateCounter<long>("assistant_intent_provider");     // {kind}
    public static readonly Counter<long> IntentInvalidOutput = Meter.CreateCounter<long>("assistant_intent_invalid_output"); // {reason}
    public static readonly Histogram<long> IntentProviderLatencyMs = Meter.CreateHistogram<long>("assistant_intent_provider_latency_ms", unit: "ms");
    /// <summary>
    /// The added amount is the provider's reported token count, so the counter sums tokens across
    /// calls rather than counting calls.
    /// </summary>
    public static readonly Counter<long> IntentInputTokens = Meter.CreateCounter<long>("assistant_intent_input_tokens");   // when reported
    public static readonly Counter<long> IntentOutputTokens = Meter.CreateCounter<long>("assistant_intent_output_tokens"); // when reported

    // Tagged-Knowledge Assistant Rule Integration (AKG). Bounded tags only — never a rule key,
    // class/notation value, citation, or law text.
    public static readonly Counter<long> KnowledgeLookup = Meter.CreateCounter<long>("assistant_knowledge_lookup");        // {scope}
    /// <summary>
    /// The no-match and conflict counters are split by domain and by reason tags respectively.
    /// </summary>
    public static readonly Counter<long> KnowledgeNoMatch = Meter.CreateCounter<long>("assistant_knowledge_no_match");      // {domain}
    public static readonly Counter<long> KnowledgeConflict = Meter.CreateCounter<long>("assistant_knowledge_conflict");    // {reason}

    // Persisted conversation + grounded follow-ups. Tags are bounded enums only — never a
    // user/client/firm id, prompt, or message content.
    public static readonly Counter<long> ConversationCreated = Meter.CreateCounter<long>("assistant_conversation_created");
    public static readonly Counter<long> ConversationResumed = Meter.CreateCounter<long>("assistant_conversation_resumed");
    /// <summary>
    /// Tagged by role, so user and assistant messages form separate series under one instrument
    /// name.
    /// </summary>
    public static readonly Counter<long> MessageCreated = Meter.CreateCounter<long>("assistant_message_created");                                  // {role}
    /// <summary>
    /// The instrument name has no _ms suffix, unlike other latency instruments; the unit argument
    /// alone marks it as milliseconds.
    /// </summary>
    public static readonly Histogram<long> ConversationLoadLatencyMs = Meter.CreateHistogram<long>("assistant_conversation_load_latency", unit: "ms");
    /// <summary>
    /// Records how many earlier turns were used for one request; it sits beside the truncation
    /// counter for requests whose history was cut.
    /// </summary>
    public static readonly Histogram<long> HistoryTurnsUsed = Meter.CreateHistogram<long>("assistant_history_turns_used");
    public static readonly Counter<long> HistoryTruncated = Meter.CreateCounter<long>("assistant_history_truncated");
    public static readonly Counter<long> ConversationAccessDenied = Meter.CreateCounter<long>("assistant_conversation_access_denied");

    // Read-only history queries.
    public static readonly Counter<long> HistoryReadCount = Meter.CreateCounter<long>("assistant_history_read_count");
    /// <summary>
    /// Records the number of periods a history query looked back over, one value per query.
    /// </summary>
    public static readonly Histogram<long> HistoryLookbackPeriods = Meter.CreateHistogram<long>("assistant_history_lookback_periods");
    public static readonly Histogram<long> HistoryLatencyMs = Meter.CreateHistogram<long>("assistant_history_latency", unit: "ms");
    public static readonly Counter<long> HistoryPartial = Meter.CreateCounter<long>("assistant_history_partial");
    /// <summary>
    /// Records how many facts one history read produced, so empty results show up as zero-valued
    /// recordings.
    /// </summary>
    public static readonly Histogram<long> HistoryFactsCount = Meter.CreateHistogram<long>("assistant_history_facts_count");

    /// <summary>Whole milliseconds since a <see cref="Stopwatch.GetTimestamp"/> value.</summary>
    public static long ElapsedMs(long startTimestamp) => (long)Stopwatch.GetElapsedTime(startTimestamp).TotalMilliseconds;
}
