namespace PririVel.Options;

/// <summary>
/// Bindable terms of an accounting firm without a live subscription, used while the catalogue holds
/// no free plan.
/// </summary>
public sealed class AccountingFreePlanOptions
{
    public int MaxInternalUsers { get; set; }
    public int MaxActiveClients { get; set; }
    public int MonthlyIngestionCredits { get; set; }
    public int ReprocessCredits { get; set; }
}
