/*
 * Returns one page of a client tenant's activity, filtered by type and optional time range, for a
 * user of an accounting tenant. The portfolio service is asked for the matching active client
 * first, and the activity repository is queried only when that lookup yields a client with a
 * tenant id.
 */
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Tenancy;

namespace PririVel.Application.Tenancy;

public sealed class AccountingClientActivityService
{
    private readonly AccountingPortfolioService _portfolio;
    private readonly IAccountingClientActivityRepository _activity;

    public AccountingClientActivityService(AccountingPortfolioService portfolio, IAccountingClientActivityRepository activity)
    {
        _portfolio = portfolio;
        _activity = activity;
    }

    public async Task<AccountingClientActivityPage?> ListAsync(
        string accountingTenantId,
        string actorUserId,
        string clientTenantId,
        IReadOnlyList<AccountingClientActivityType> types,
        DateTimeOffset? fromUtc,
        DateTimeOffset? toUtc,
        int page,
        int pageSize,
        CancellationToken ct)
    {
        var client = await _portfolio.GetActiveClientAsync(accountingTenantId, clientTenantId, actorUserId, ct);
        // Both a missing client and one without a tenant id make the method return null before any
        // repository query.
        if (client?.ClientTenantId is null)
            return null;

        // The filter takes the clientTenantId argument as given, and passes types, time bounds and
        // paging values through unchanged.
        return await _activity.ListAsync(
            new AccountingClientActivityFilter
            {
                TenantId = clientTenantId,
                Types = types,
                FromUtc = fromUtc,
                ToUtc = toUtc,
                Page = page,
                PageSize = pageSize,
            },
            ct);
    }
}
