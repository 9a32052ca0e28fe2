/*
 * Holds the direct billing plans bound from configuration, and CreateDefault builds the fallback
 * list by copying each plan of BillingPlanDefaults.All, field by field, into a BillingPlanOption.
 * The copies get no Stripe price ids, because StripePrices keeps its fresh, blank Monthly and
 * Annual values, so by the rule on BillingPlanStripePricesOption no default plan is sold for
 * either interval.
 */
using PririVel.Domain.Billing;

namespace PririVel.Options;

/// <summary>
/// Bindable direct billing plans; an empty list means the default plans.
/// </summary>
public sealed class BillingPlansOptions
{
    /// <summary>
    /// Starts as an empty list, so a section that names no plans leaves Plans empty rather than
    /// null.
    /// </summary>
    public List<BillingPlanOption> Plans { get; set; } = new();

    /// <summary>
    /// The (int) cast keeps only the whole-euro part of each default price; any cents are dropped,
    /// toward zero.
    /// </summary>
    public static BillingPlansOptions CreateDefault() => new()
    {
        Plans = BillingPlanDefaults.All.Select(p => new BillingPlanOption
        {
            Key = p.Key,
            Label = p.Label,
            Notes = p.Notes,
            PriceEur = (int)p.PriceEur,
            InvoiceSoft = p.InvoiceSoft,
            InvoiceHard = p.InvoiceHard,
            ReprocessSoft = p.ReprocessSoft,
            ReprocessHard = p.ReprocessHard,
            UserSoft = p.UserSoft,
            UserHard = p.UserHard,
            MaxTenants = p.MaxTenants,
            BankStatementImportsPerDay = p.BankStatementImportsPerDay,
            BankStatementLinesPerImport = p.BankStatementLinesPerImport
        }).ToList()
    };
}

public sealed class BillingPlanOption
{
    public string Key { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public int PriceEur { get; set; }
    /// <summary>
    /// Never null after construction; CreateDefault leaves it with both ids blank.
    /// </summary>
    public BillingPlanStripePricesOption StripePrices { get; set; } = new();
    public int InvoiceSoft { get; set; }
    public int InvoiceHard { get; set; }
    public int ReprocessSoft { get; set; }
    public int ReprocessHard { get; set; }
    public int UserSoft { get; set; }
    public int UserHard { get; set; }
    public int MaxTenants { get; set; }
    public int BankStatementImportsPerDay { get; set; }
    public int BankStatementLinesPerImport { get; set; }
}

/// <summary>
/// Stripe price ids of a plan; a blank id means the plan is not sold for that interval.
/// </summary>
public sealed class BillingPlanStripePricesOption
{
    public string Monthly { get; set; } = string.Empty;
    public string Annual { get; set; } = string.Empty;
}
