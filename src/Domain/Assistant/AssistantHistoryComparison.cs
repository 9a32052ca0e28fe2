/*
 * Comparison records pair a metric's direction with its latest, earlier and full list of points.
 */
using PririVel.Domain.Tenancy;

namespace PririVel.Domain.Assistant;

/// <summary>
/// Value may be null for a period.
/// </summary>
public sealed record AssistantHistoryPoint(AccountingHistoryPeriod Period, int? Value);

public sealed record AssistantHistoryComparison(
    AssistantHistoryMetric Metric,
    AssistantComparisonDirection Direction,
    AssistantHistoryPoint Latest,
    IReadOnlyList<AssistantHistoryPoint> Earlier,
    IReadOnlyList<AssistantHistoryPoint> Points);
