/*
 * Company commercial mode with optional provider details; direct billing management and direct
 * processing purchases are allowed only in Direct mode.
 */
namespace PririVel.Domain.Tenancy;

public sealed record CompanyExperienceContext(
    CompanyCommercialMode Mode,
    string? ProviderTenantId = null,
    string? ProviderDisplayName = null,
    string? AccountingRelationshipId = null)
{
    public bool CanManageDirectBilling => Mode == CompanyCommercialMode.Direct;
    public bool CanPurchaseDirectProcessing => Mode == CompanyCommercialMode.Direct;
}
