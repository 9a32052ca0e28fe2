using PririVel.Domain.Metering;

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

/// <summary>
/// One client's user-activity row plus that client's display details, for the
/// firm-wide "who's using the product" report.
/// </summary>
public record ClientUserActivity(
    string ClientTenantId,
    string ClientName,
    string AccountingRelationshipId,
    UserUsageRow Usage);

/// <summary>
/// Per-user activity across every active portfolio client for a
/// period: who is actively using the product, over how many
/// clients. Distinct from portfolio-wide <em>processing</em> usage —
/// this answers "who", not "how much".
/// </summary>
public record PortfolioUserActivity(
    PortfolioUserActivityOutcome Outcome,
    int ClientCount,
    int ClientsWithActivity,
    IReadOnlyList<ClientUserActivity> Rows,
    bool Truncated);
