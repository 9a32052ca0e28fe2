namespace PririVel.Domain.Invoices;

/// <summary>Tenant-scoped document evidence search input.</summary>
public sealed record DocumentEvidenceSearchCriteria(
    string TenantId,
    DocumentEvidenceSelectors Selectors,
    DocumentEvidenceTier Tier,
    int Limit);
