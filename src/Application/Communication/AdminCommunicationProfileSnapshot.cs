namespace PririVel.Application.Communication;

/// <summary>
/// Company profile snapshot used by admin batch/single communication resolver logic.
/// </summary>
public sealed class AdminCommunicationProfileSnapshot
{
    /// <summary>
    /// The string properties have no defaults and are null until they are assigned.
    /// </summary>
    public string Name { get; set; }

    public string SelectedPlan { get; set; }

    public int CompaniesCount { get; set; }

    public int TotalInvoices { get; set; }

    public int TotalReceipts { get; set; }

    public DateTimeOffset? LastLoginUtc { get; set; }

    public DateTimeOffset? LastProcessedUtc { get; set; }
}
