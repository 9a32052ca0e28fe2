namespace PririVel.Abstractions.Persistence;

/// <summary>
/// Candidate onboarding webhook occurrence for one admin-supplied batch request.
/// The repository returns only rows that already match the tenant/user/admin boundary;
/// validation uses these fields to reject ambiguous, outside, or reused evidence
/// without inferring a subscription-wide target from a single occurrence.
/// </summary>
public sealed class WebhookBatchReplayCandidate
{
    /// <summary>
    /// Identifies the webhook message. Validation uses it together with ReplayUsed to refuse
    /// evidence that was already replayed.
    /// </summary>
    public Guid MessageId { get; set; }

    public string EventName { get; set; } = string.Empty;

    public string Status { get; set; } = string.Empty;

    public Guid EntityId { get; set; }

    public DateTimeOffset CreatedAt { get; set; }

    /// <summary>
    /// Null when the occurrence never succeeded.
    /// </summary>
    public DateTimeOffset? FirstSuccessAt { get; set; }

    /// <summary>
    /// True once this occurrence has served as replay evidence, so it cannot be reused.
    /// </summary>
    public bool ReplayUsed { get; set; }
}
