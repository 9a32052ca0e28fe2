using System.Runtime.CompilerServices;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Billing;
using PririVel.Domain.Tenancy;

namespace PririVel.Application.Billing;

/// <summary>Resource limits and usage for a tenant that works as an accounting firm.</summary>
public sealed record AccountingFirmEntitlementView(
    string Plan,
    string YearMonth,
    AccountingFirmLimitsView Limits,
    AccountingFirmUsageView Usage)
{
    /// <summary>Per-resource quotas and allowances; empty by default.</summary>
    public IReadOnlyList<AccountingFirmResourceView> Resources { get; init; } =
        Array.Empty<AccountingFirmResourceView>();

    /// <summary>The period Resources refer to.</summary>
    public AccountingUsagePeriod? Period { get; init; }

    /// <summary>Code and name of the firm's assigned plan, if any.</summary>
    public AccountingFirmAssignedPlan? AssignedPlan { get; init; }
}
