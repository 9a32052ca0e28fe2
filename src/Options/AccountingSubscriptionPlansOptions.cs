namespace PririVel.Options;

/// <summary>
/// Bindable accounting-firm plans, used until a plan version has been published in the catalogue.
/// </summary>
public sealed class AccountingSubscriptionPlansOptions
{
    public List<AccountingSubscriptionPlanOption> Plans { get; set; } = new();
}

/// <summary>
/// One accounting-firm plan. A null cap means no limit; VersionId is set only for a plan read from
/// the catalogue.
/// </summary>
public sealed class AccountingSubscriptionPlanOption
{
    public string Key { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string StripePriceId { get; set; } = string.Empty;
    public int MonthlyIngestionCredits { get; set; }
    public int MonthlyReprocessCredits { get; set; }
    public int? MaxActiveClients { get; set; }
    public int? MaxInternalUsers { get; set; }
    public int? MaxClientUsers { get; set; }
    public int? MonthlyBankImports { get; set; }
    public int? MonthlyBankLines { get; set; }
    public decimal? PriceAmount { get; set; }
    public string? Currency { get; set; }
    public Guid? VersionId { get; set; }
    public int Version { get; set; }

    /// <summary>
    /// A plan is sold only with a provider price id.
    /// </summary>
    public bool IsPurchasable => !string.IsNullOrWhiteSpace(StripePriceId);
}
