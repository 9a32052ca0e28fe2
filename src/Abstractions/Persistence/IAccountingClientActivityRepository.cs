/*
 * Returns one page of accounting client activity matching a filter.
 */
using PririVel.Domain.Tenancy;

namespace PririVel.Abstractions.Persistence;

public interface IAccountingClientActivityRepository
{
    Task<AccountingClientActivityPage> ListAsync(AccountingClientActivityFilter filter, CancellationToken ct);
}
