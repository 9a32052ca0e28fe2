/*
 * Types for replaying many delivery messages at once: a filter picks messages by company, entity
 * and period, a preview counts those found, eligible and blocked by reason before anything is
 * sent, and a summary reports how many were dispatched and which were blocked.
 */
namespace PririVel.Domain.Delivery;

/// <summary>Filtro para seleção de candidatos a replay em lote.</summary>
public sealed class WebhookBatchReplayFilter
{
    public Guid CompanyId { get; set; }
    public Guid EntityId { get; set; }
    public DateTimeOffset PeriodStart { get; set; }
    public DateTimeOffset PeriodEnd { get; set; }
    /// <summary>true = só mensagens que falharam; false = falhas e sucessos.</summary>
    public bool ErrorsOnly { get; set; }
    public string RequestedByUserId { get; set; } = string.Empty;
}

/// <summary>Contagem e listas de pré-visualização antes de disparar o lote.</summary>
public sealed class WebhookBatchReplayPreview
{
    public int TotalFound { get; set; }
    public int TotalEligible { get; set; }
    /// <summary>
    /// The four Blocked counters split held-back messages by reason, alongside the eligible and
    /// found totals.
    /// </summary>
    public int BlockedNoSuccess { get; set; }
    public int BlockedAlreadyReplayed { get; set; }
    public int BlockedWindowExpired { get; set; }
    public int BlockedPlanNotEligible { get; set; }
    /// <summary>
    /// Both lists start empty rather than null, so callers can enumerate them without a null check.
    /// </summary>
    public IReadOnlyList<WebhookBatchReplayItem> Eligible { get; set; } = [];
    public IReadOnlyList<WebhookBatchReplayItem> Blocked { get; set; } = [];
}

public sealed class WebhookBatchReplayItem
{
    public Guid MessageId { get; set; }
    public string EventName { get; set; } = string.Empty;
    public Guid EntityId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public string? BlockReason { get; set; }
}

public sealed class WebhookBatchReplaySummary
{
    public int Dispatched { get; set; }
    public int Blocked { get; set; }
    public IReadOnlyList<WebhookBatchReplayItem> BlockedItems { get; set; } = [];
}
