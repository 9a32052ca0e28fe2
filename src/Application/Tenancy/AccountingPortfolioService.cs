using PririVel.Abstractions.Persistence;
using PririVel.Domain.Tenancy;

namespace PririVel.Application.Tenancy;

/// <summary>
/// One client of an accounting firm, with the client's identity resolved when
/// the relationship is active (active relationships always resolve to a real
/// tenant — see <see cref="IAccountingRelationshipRepository"/>).
/// </summary>
public record AccountingPortfolioClient(
    string RelationshipId,
    AccountingRelationshipStatus Status,
    string? ClientTenantId,
    string? Name,
    string? Nif);

/// <summary>
/// Firm-side listing of client tenants and access guards on
/// <see cref="AccountingRelationship"/>. Client identity is resolved through
/// the existing tenant repository; this service owns which relationships are
/// visible and what they permit.
/// </summary>
public class AccountingPortfolioService
{
    private readonly IAccountingRelationshipRepository _relationships;
    private readonly ITenantRepository _tenants;

    public AccountingPortfolioService(
        IAccountingRelationshipRepository relationships,
        ITenantRepository tenants)
    {
        _relationships = relationships;
        _tenants = tenants;
    }

    /// <summary>
    /// The firm's portfolio for one member (null <paramref name="actorUserId"/>
    /// for API-key callers). Includes pending/ended relationships so the portal
    /// can explain why a client is no longer reachable.
    /// </summary>
    public virtual async Task<IReadOnlyList<AccountingPortfolioClient>> ListAsync(
        string accountingTenantId, string? actorUserId, CancellationToken ct)
    {
        // A null actor passes straight through to the repository, which decides what an API-key
        // caller may see.
        var relationships = await _relationships.ListPortfolioForActorAsync(accountingTenantId, actorUserId, ct);
        var clientIds = relationships
            .Where(r => r.Status == AccountingRelationshipStatus.Active)
            .Select(r => r.ClientTenantId).Distinct().ToList();
        // ToDictionary throws on duplicate tenant ids, so ListByIdsAsync must return each tenant
        // once.
        var tenants = (await _tenants.ListByIdsAsync(clientIds, ct)).ToDictionary(t => t.Id);

        var list = new List<AccountingPortfolioClient>(relationships.Count);
        foreach (var r in relationships)
        {
            if (r.Status != AccountingRelationshipStatus.Active)
            {
                // Non-active relationships stay visible but carry no client identity, so the firm
                // cannot read a client's details after the relationship ends.
                list.Add(new AccountingPortfolioClient(r.Id, r.Status, null, null, null));
                continue;
            }
            // An active relationship whose tenant can't be found is silently left out of the list
            // rather than returned with null fields.
            if (tenants.TryGetValue(r.ClientTenantId, out var t))
            {
                list.Add(new AccountingPortfolioClient(r.Id, r.Status, t.Id, t.Name, t.Nif));
            }
        }
        return list;
    }

    /// <summary>
    /// The active client binding that permits reading this client's documents,
    /// or <c>null</c> when the relationship does not grant that access. This is the
    /// guard every accounting document operation reuses — see
    /// <see cref="AccountingRelationship"/> on why it says "access", not
    /// "delegation".
    /// </summary>
    public virtual async Task<AccountingPortfolioClient?> GetActiveClientAsync(
        string accountingTenantId, string clientTenantId, string? actorUserId, CancellationToken ct)
    {
        var relationship = await _relationships.FindActiveForActorAsync(
            actorUserId, clientTenantId, AccountingCapability.DocumentsRead, ct);
        // The relationship must belong to the requesting firm, since the lookup is by actor and
        // client only; without this check, a member of two firms could reach a client through the
        // wrong firm.
        if (relationship is null || relationship.AccountingTenantId != accountingTenantId)
        {
            return null;
        }

        var client = await _tenants.GetByIdAsync(clientTenantId, ct);
        // A relationship that passes but whose tenant has been deleted still yields null.
        return client is null
            ? null
            : new AccountingPortfolioClient(relationship.Id, relationship.Status, client.Id, client.Name, client.Nif);
    }

    /// <summary>
    /// Variant for non-read delegated operations, which need a specific
    /// capability. Prefer <see cref="GetActiveClientAsync(string, string, string?, CancellationToken)"/>
    /// for read paths.
    /// </summary>
    public virtual async Task<AccountingPortfolioClient?> GetActiveClientAsync(
        string accountingTenantId, string clientTenantId, string? actorUserId, AccountingCapability capability,
        CancellationToken ct)
    {
        var relationship = await _relationships.FindActiveForActorAsync(
            actorUserId, clientTenantId, capability, ct);
        // This firm check has the same role as in the read overload; here it applies to the
        // capability the caller asked for.
        if (relationship is null || relationship.AccountingTenantId != accountingTenantId)
        {
            return null;
        }

        var client = await _tenants.GetByIdAsync(clientTenantId, ct);
        return client is null
            ? null
            : new AccountingPortfolioClient(relationship.Id, relationship.Status, client.Id, client.Name, client.Nif);
    }
}
