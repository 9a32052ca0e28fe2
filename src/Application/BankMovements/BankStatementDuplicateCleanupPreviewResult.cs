/*
 * Request shapes for the monthly duplicate cleanup: tenant, year, month and an optional account
 * filter. The apply request adds the executing user and a dry-run flag that is on unless cleared.
 */
namespace PririVel.Application.BankMovements;

public sealed class BankStatementDuplicateCleanupPreviewRequest
{
    public string TenantId { get; set; } = string.Empty;

    public int Year { get; set; }

    public int Month { get; set; }

    public Guid? FinancialAccountId { get; set; }
}

public sealed class BankStatementDuplicateCleanupApplyRequest
{
    public string TenantId { get; set; } = string.Empty;

    public int Year { get; set; }

    public int Month { get; set; }

    public Guid? FinancialAccountId { get; set; }

    public bool DryRun { get; set; } = true;

    public string ExecutedByUserId { get; set; } = string.Empty;
}
