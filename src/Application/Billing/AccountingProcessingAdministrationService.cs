/*
 * Lets an accounting tenant's owner or administrator set the monthly ingestion credit limit for
 * one client relationship. Funding the firm's own pool through CreditPoolAsync is refused by
 * throwing. To configure an allowance, the service validates the limit, checks the actor's role,
 * reduces the date to a year-month key and asks the repository to apply the update. The
 * repository's boolean result decides whether the call succeeds or throws.
 */
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Tenancy;

namespace PririVel.Application.Billing;

/// <summary>
/// Accounting-firm administration of sponsored processing.
/// </summary>
public sealed class AccountingProcessingAdministrationService(
    ITenantRepository tenants,
    IAccountingProcessingAdministrationRepository repository)
{
    private readonly ITenantRepository _tenants = tenants;
    private readonly IAccountingProcessingAdministrationRepository _repository = repository;

    /// <summary>
    /// Always refused: a firm cannot fund its own pool.
    /// </summary>
    [Obsolete("A firm cannot fund its own pool. Capacity comes from its subscription or from a platform administrator.")]
    public Task CreditPoolAsync(
        string actorUserId,
        string accountingTenantId,
        int ingestionCredits,
        int reprocessCredits,
        CancellationToken ct)
        => throw new InvalidOperationException(
            "A firm cannot credit its own processing pool.");

    public async Task ConfigureMonthlyIngestionAllowanceAsync(
        string actorUserId,
        string accountingTenantId,
        string accountingRelationshipId,
        DateOnly month,
        int ingestionCreditLimit,
        CancellationToken ct)
    {
        // Negative limits are rejected before the role check or any repository call. Zero is
        // accepted and sets an empty allowance.
        if (ingestionCreditLimit < 0)
            throw new ArgumentOutOfRangeException(nameof(ingestionCreditLimit));
        await RequireAdministratorAsync(actorUserId, accountingTenantId, ct);
        // Only year and month survive, so the 1st and the 28th of the same month produce the same
        // key and address the same allowance row.
        var yearMonth = $"{month:yyyy-MM}";
        var updated = await _repository.SetMonthlyIngestionAllowanceAsync(
            accountingRelationshipId,
            accountingTenantId,
            yearMonth,
            ingestionCreditLimit,
            ct);
        // False covers two causes: the relationship is not this firm's active one, or existing
        // consumption is above the new limit. The repository does not say which, so the message
        // names both.
        if (!updated)
            throw new InvalidOperationException(
                "The active accounting relationship does not belong to this firm or its existing consumption exceeds the requested allowance.");
    }

    private async Task RequireAdministratorAsync(
        string actorUserId, string accountingTenantId, CancellationToken ct)
    {
        var role = await _tenants.GetUserRoleAsync(accountingTenantId, actorUserId, ct);
        // This is the same owner-or-admin rule used by the other billing services, with its own
        // message.
        if (role is not (TenantUserRole.owner or TenantUserRole.admin))
            throw new UnauthorizedAccessException(
                "Only an accounting tenant owner or administrator can configure sponsored processing.");
    }
}
