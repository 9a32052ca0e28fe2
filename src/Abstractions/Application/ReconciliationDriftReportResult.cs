using PririVel.Domain.Invoices;

namespace PririVel.Abstractions.Application;

/// <summary>
/// Result of an audit-only drift scan over fiscal reconciliation data; marks whether
/// the scan was skipped by its feature flag.
/// </summary>
public sealed class ReconciliationDriftReportResult
{
    /// <summary>
    /// When true the scan did not run, so a null Report means skipped rather than clean.
    /// </summary>
    public bool SkippedByFeatureFlag { get; set; }
    public ReconciliationDriftReport? Report { get; set; }
}
