namespace PririVel.Domain.Metering;

/// <summary>
/// How the Gemini usage metering row was sourced. Persisted in the
/// <c>gemini_usage_source</c> Postgres enum (migration 078); never renumber or
/// remove a value, only append.
/// </summary>
public enum GeminiUsageSource
{
    /// <summary>
    /// Counted from Gemini response metadata: SDK
    /// <c>Tokens.MatchingTokenCount</c> for the model, falling back to the
    /// counter's CountTokens for the slug when absent.
    /// </summary>
    ProviderReported,

    /// <summary>
    /// Local fallback approximation — never set by the adapter; used when
    /// provider-reported usage is not required and no token count could be
    /// derived.
    /// </summary>
    Estimated,
}
