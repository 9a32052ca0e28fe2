namespace PririVel.Domain.Delivery;

/// <summary>
/// Filter of the company-scoped webhook event log; null or blank criteria do not filter. Page is
/// one-based.
/// </summary>
public sealed class WebhookEventLogFilter
{
    public Guid CompanyId { get; set; }
    public DateTimeOffset? From { get; set; }
    public DateTimeOffset? To { get; set; }
    public string? EventName { get; set; }
    public Guid? EntityId { get; set; }
    public string? Status { get; set; }
    /// <summary>true = only failed messages (neither delivered nor in flight).</summary>
    public bool ErrorsOnly { get; set; }
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 25;
}

public sealed class WebhookEventLogPage
{
    public IReadOnlyList<WebhookEventLogRow> Items { get; set; } = [];
    public int TotalCount { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
}

/// <summary>
/// One outbox message with its latest attempt; the attempt columns are null before the first
/// attempt.
/// </summary>
public sealed class WebhookEventLogRow
{
    public Guid MessageId { get; set; }
    public string EventName { get; set; } = string.Empty;
    public Guid EntityId { get; set; }
    public string EntityType { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string? EndpointUrl { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? LastAttemptAt { get; set; }
    public DateTimeOffset? DeliveredAt { get; set; }
    public int AttemptCount { get; set; }
    public int? LastHttpStatusCode { get; set; }
    public string? LastErrorMessage { get; set; }
    public bool ReplayAvailable { get; set; }
    public bool ReplayUsed { get; set; }
}

public sealed class WebhookReplayRequest
{
    public Guid MessageId { get; set; }
    public Guid CompanyId { get; set; }
    public string RequestedByUserId { get; set; } = string.Empty;
}

/// <summary>
/// Accepted replays carry no reason; a denial carries the block reason.
/// </summary>
public sealed class WebhookReplayResult
{
    public bool Accepted { get; init; }
    public string? DenialReason { get; init; }

    public static WebhookReplayResult Ok() => new() { Accepted = true };

    public static WebhookReplayResult Denied(string reason) => new() { Accepted = false, DenialReason = reason };
}
