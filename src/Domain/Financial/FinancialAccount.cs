/*
 * Account record in the financial ledger, scoped by TenantId. It defaults to euro, active and
 * reviewed. Id and the timestamps are nullable, so they can be left unset.
 */
namespace PririVel.Domain.Financial;

public sealed class FinancialAccount
{
    public Guid? Id { get; set; }
    public string TenantId { get; set; } = string.Empty;
    public FinancialAccountType Type { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Currency { get; set; } = "EUR";
    public string? ExternalRef { get; set; }
    public bool IsActive { get; set; } = true;
    public bool IsSystem { get; set; }
    public FinancialAccountReviewStatus ReviewStatus { get; set; } = FinancialAccountReviewStatus.reviewed;
    public FinancialAccountProvisioningSource ProvisioningSource { get; set; }
    public DateTimeOffset? CreatedUtc { get; set; }
    public DateTimeOffset? UpdatedUtc { get; set; }
}
