/*
 * Returns, to an accounting tenant's owner or administrator, the firm's remaining credit pool
 * together with one relationship's ingestion limit and consumption for a month. After the role
 * check, the relationship must appear as Active in the actor's portfolio list before anything is
 * read. The pool is keyed by tenant, and the allowance is keyed by relationship and a year-month
 * string.
 */
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Tenancy;

namespace PririVel.Application.Billing;

public sealed record AccountingProcessingOverview(
    int RemainingIngestionCredits,
    int RemainingReprocessCredits,
    int IngestionCreditLimit,
    int ConsumedIngestionCredits);

public sealed class AccountingProcessingReadService(
    ITenantRepository tenants,
    IAccountingRelationshipRepository relationships,
    IAccountingProcessingReadRepository readRepository)
{
    private readonly ITenantRepository _tenants = tenants;
    private readonly IAccountingRelationshipRepository _relationships = relationships;
    private readonly IAccountingProcessingReadRepository _readRepository = readRepository;

    public async Task<AccountingProcessingOverview> GetAsync(
        string actorUserId,
        string accountingTenantId,
        string relationshipId,
        DateOnly month,
        CancellationToken ct)
    {
        var role = await _tenants.GetUserRoleAsync(accountingTenantId, actorUserId, ct);
        if (role is not (TenantUserRole.owner or TenantUserRole.admin))
            throw new UnauthorizedAccessException();
        // SingleOrDefault also throws if two portfolio entries share this id with Active status.
        // An entry with a matching id but another status counts as not owned.
        var ownsRelationship = (await _relationships.ListPortfolioForActorAsync(
            accountingTenantId,
            actorUserId,
            ct)).SingleOrDefault(item =>
                item.Id == relationshipId && item.Status == AccountingRelationshipStatus.Active)
            is not null;
        if (!ownsRelationship)
            throw new InvalidOperationException(
                "Active accounting relationship not found.");
        var yearMonth = $"{month:yyyy-MM}";
        // The pool is read for the whole firm, so the two remaining-credit figures are shared
        // across all its clients, not specific to this relationship.
        var pool = await _readRepository.GetPoolAsync(accountingTenantId, ct);
        var allowance = await _readRepository.GetAllowanceAsync(
            relationshipId,
            yearMonth,
            ct);
        // A month with no allowance row reports a limit of 0 and consumption of 0, which looks the
        // same as an explicit zero limit.
        return new AccountingProcessingOverview(
            pool.RemainingIngestionCredits,
            pool.RemainingReprocessCredits,
            allowance?.IngestionCreditLimit ?? 0,
            allowance?.ConsumedIngestionCredits ?? 0);
    }
}
