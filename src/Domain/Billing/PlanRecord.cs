/*
 * Holds the built-in default plan list, a deprecated static wrapper over it, and conversions
 * between the plan catalog enums and their lowercase database strings. The conversions are not
 * equally strict: audience conversions throw on unknown input, while visibility, status and
 * version-status parsing fall back to a default value.
 */
namespace PririVel.Domain.Billing;

internal static class BillingPlanDefaults
{
    public static IReadOnlyList<PlanInfo> All { get; } =
    [
        new PlanInfo("free", "Free", 0m, 15, 15, 0,0,1,1,1,1,100, "Entry tier with minimal quota"),
        new PlanInfo("essential", "Essential", 9m, 40, 40, 0,0,1,1,1,2,1000, "Core features and baseline limits"),
        new PlanInfo("professional", "Professional", 19m, 100, 100, 1,1,3,3,3,3,5000, "Higher volume and more users"),
        new PlanInfo("advanced", "Enterprise", 39m, 300, 300, 2,2,10,10,10,5,10000, "Max capacity with throttling near month-end"),
    ];
}

/// <summary>
/// Backward-compatible static helper for the default billing plans.
/// </summary>
[Obsolete("PlanCatalog is deprecated. Configure BillingPlansOptions in the host app and use IPlanPolicyProvider.")]
public static class PlanCatalog
{
    [Obsolete("PlanCatalog is deprecated. Configure BillingPlansOptions in the host app and use IPlanPolicyProvider.")]
    public static IReadOnlyList<PlanInfo> All => BillingPlanDefaults.All;

    /// <summary>
    /// Matches the key case-insensitively, so "FREE" finds the "free" plan; First throws
    /// InvalidOperationException when no plan has the key.
    /// </summary>
    [Obsolete("PlanCatalog is deprecated. Configure BillingPlansOptions in the host app and use IPlanPolicyProvider.")]
    public static PlanInfo Get(string key) => All.First(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase));
}

/* ------------------------- Catalog enums & helpers ------------------------- */

public static class PlanCatalogEnums
{
    /// <summary>
    /// Only the two audiences shown have a database string; any other enum value throws.
    /// </summary>
    public static string ToDb(this PlanAudience value) => value switch
    {
        PlanAudience.AccountingFirm => "accounting_firm",
        PlanAudience.EntrepreneurDirect => "entrepreneur_direct",
        _ => throw new ArgumentOutOfRangeException(nameof(value)),
    };

    public static PlanAudience ParseAudience(string value) => value switch
    {
        "accounting_firm" => PlanAudience.AccountingFirm,
        "entrepreneur_direct" => PlanAudience.EntrepreneurDirect,
        _ => throw new ArgumentOutOfRangeException(nameof(value), value, "Unknown plan audience."),
    };

    /// <summary>
    /// Callers must check the return value, because audience still holds AccountingFirm after a
    /// failed parse.
    /// </summary>
    public static bool TryParseAudience(string value, out PlanAudience audience)
    {
        // An out parameter must be assigned before any return, so the false path gets this
        // placeholder.
        audience = PlanAudience.AccountingFirm;
        // The check is case-sensitive and accepts exactly the strings ParseAudience accepts, so
        // the call below cannot throw.
        if (value is not ("accounting_firm" or "entrepreneur_direct"))
        {
            return false;
        }

        audience = ParseAudience(value);
        return true;
    }

    /// <summary>
    /// Every value other than Public is written as "restricted".
    /// </summary>
    public static string ToDb(this PlanVisibility value) => value switch
    {
        PlanVisibility.Public => "public",
        _ => "restricted",
    };

    /// <summary>
    /// Any string other than "restricted", including null or a different casing, reads back as
    /// Public.
    /// </summary>
    public static PlanVisibility ParseVisibility(string value) => value switch
    {
        "restricted" => PlanVisibility.Restricted,
        _ => PlanVisibility.Public,
    };

    public static string ToDb(this PlanStatus value) => value switch
    {
        PlanStatus.Active => "active",
        _ => "retired",
    };

    /// <summary>
    /// Unknown strings read back as Active rather than failing.
    /// </summary>
    public static PlanStatus ParseStatus(string value) => value switch
    {
        "retired" => PlanStatus.Retired,
        _ => PlanStatus.Active,
    };

    public static string ToDb(this PlanVersionStatus value) => value switch
    {
        PlanVersionStatus.Draft => "draft",
        PlanVersionStatus.Published => "published",
        _ => "archived",
    };

    /// <summary>
    /// Unknown strings read back as Draft, whereas ToDb writes every non-Draft, non-Published value
    /// as "archived".
    /// </summary>
    public static PlanVersionStatus ParseVersionStatus(string value) => value switch
    {
        "published" => PlanVersionStatus.Published,
        "archived" => PlanVersionStatus.Archived,
        _ => PlanVersionStatus.Draft,
    };
}

/* ----------------------- Catalog record types ------------------------ */

public sealed record PlanRecord(
    Guid Id,
    PlanAudience Audience,
    string Code,
    string Name,
    string Description,
    PlanVisibility Visibility,
    PlanStatus Status,
    DateTimeOffset CreatedUtc,
    DateTimeOffset UpdatedUtc);
