namespace PririVel.Application.Tenancy;

/// <summary>
/// Client totals of an accountant's portfolio, by work state.
/// </summary>
public sealed record PortfolioClientCounts(int Total, int Active, int Pending, int Other);
