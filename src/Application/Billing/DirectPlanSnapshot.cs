/*
 * Builds the billing plan options for direct-sale plans from stored plans and their versions,
 * keeping only EntrepreneurDirect plans with a current version. Each such plan becomes an option,
 * but only active and public ones add their code to the offered key set. The offered key set
 * compares keys ignoring case. ToOption maps a plan and its version to the option shape, rounding
 * the price and filling absent limits with defaults.
 */
using PririVel.Domain.Billing;

namespace PririVel.Application.Billing;

/// <summary>
/// Información comercial de los planes de venta directa. Sólo se incluyen los planes
/// con versión vigente; las claves ofertadas son las de planes activos y visibles.
/// </summary>
public sealed class DirectPlanSnapshot
{
    /// <summary>
    /// Holds no plans and no offered keys, so HasPlans is false.
    /// </summary>
    public static readonly DirectPlanSnapshot Empty = new([]);

    public DirectPlanSnapshot(IReadOnlyList<PlanWithVersions> plans)
    {
        List<Options.BillingPlanOption> options = [];
        HashSet<string> offered = new(StringComparer.OrdinalIgnoreCase);

        foreach (var registration in plans.Where(p =>
            p.Plan.Audience == PlanAudience.EntrepreneurDirect))
        {
            // Plans without a current version are skipped entirely, neither listed nor offered.
            var version = registration.Current;
            if (version is null)
            {
                continue;
            }

            options.Add(ToOption(registration.Plan, version));
            // An inactive or non-public plan is still listed in Plans, but its code is not added
            // to OfferedKeys.
            if (registration.Plan.Status == PlanStatus.Active &&
                registration.Plan.Visibility == PlanVisibility.Public)
            {
                offered.Add(registration.Plan.Code);
            }
        }

        Plans = options;
        OfferedKeys = offered;
    }

    public IReadOnlyList<Options.BillingPlanOption> Plans { get; }

    public IReadOnlySet<string> OfferedKeys { get; }
    public bool HasPlans => Plans.Count > 0;

    /// <summary>
    /// PriceAmount is rounded half away from zero to whole euros, so 19.5 becomes 20 and a missing
    /// price becomes 0. Missing limits default to 0, except user_hard and max_tenants, which
    /// default to 1.
    /// </summary>
    public static Options.BillingPlanOption ToOption(PlanRecord plan, PlanVersionRecord version) => new()
    {
        Key = plan.Code,
        Label = plan.Name,
        Notes = plan.Description ?? string.Empty,
        PriceEur = (int)Math.Round(version.PriceAmount ?? 0, MidpointRounding.AwayFromZero),
        StripePrices = new Options.BillingPlanStripePricesOption
        {
            Monthly = version.StripePriceId ?? string.Empty,
            Annual = version.StripePriceIdAnnual ?? string.Empty
        },
        InvoiceSoft = version.Limit("invoice_soft") ?? 0,
        InvoiceHard = version.Limit("invoice_hard") ?? 0,
        ReprocessSoft = version.Limit("reprocess_soft") ?? 0,
        ReprocessHard = version.Limit("reprocess_hard") ?? 0,
        UserSoft = version.Limit("user_soft") ?? 0,
        UserHard = version.Limit("user_hard") ?? 1,
        MaxTenants = version.Limit("max_tenants") ?? 1,
        BankStatementImportsPerDay = version.Limit("bank_statement_imports_per_day") ?? 0,
        BankStatementLinesPerImport =
            version.Limit("bank_statement_lines_per_import") ?? 0
    };
}
