namespace PririVel.Application.Tenancy;

/// <summary>
/// Whether a cross-client user-activity read could answer, or why it couldn't.
/// </summary>
public enum PortfolioUserActivityOutcome
{
    /// <summary>
    /// Ok covers an empty result, so no rows with Ok means nobody was active, not that the data is
    /// unavailable.
    /// </summary>
    Ok,
    /// <summary>The caller isn't an owner/admin/member of the firm (e.g. a viewer) —
    /// same gate as <see cref="AccountingPortfolioInsightsService.GetProcessingUsageAsync"/>.</summary>
    NotPermitted,
    /// <summary>The metering read repository isn't registered, so this metric is
    /// genuinely unavailable rather than empty.</summary>
    NotConfigured
}
