namespace PririVel.Application.Tenancy;

/// <summary>
/// Internal to this assembly and separate from EFaturaRecordState. Matched is 0 in both, but
/// Requested is 1 here while RequestOpen is 2 there.
/// </summary>
internal enum EFaturaPendingState
{
    Matched = 0,
    Requested = 1,
    Exempt = 2,
    Missing = 3,
}

public enum PortfolioUserActivityOutcome
{
    Ok = 0,
    NotPermitted = 1,
    NotConfigured = 2,
}
