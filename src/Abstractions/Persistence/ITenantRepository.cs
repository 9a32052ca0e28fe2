using PririVel.Domain.Tenancy;

namespace PririVel.Abstractions.Persistence;

/// <summary>
/// Tenant lookup by user + profile update, plus create-tenant, count limit,
/// search.
/// </summary>
public interface ITenantRepository
{
    /// <summary>
    /// Tenants of a user (ITenantUserRepository::UserBelongsToTenant provides
    /// the per-tenant guard; this is the list side).
    /// </summary>
    Task<IReadOnlyList<Tenant>> ListForUserAsync(string userId, CancellationToken ct);

    /// <summary>Loads a tenant by Id (null if not found).</summary>
    Task<Tenant?> GetByIdAsync(string tenantId, CancellationToken ct);

    /// <summary>
    /// Updates tenant identity + acting-software fields (NIF/VAT, company
    /// identity, address, softwareId/softwareVersion).
    /// </summary>
    Task UpdateAsync(
        string tenantId,
        string name,
        string nif,
        string companyName,
        string businessName,
        string address,
        string postalCode,
        string city,
        string countryCode,
        string softwareCertificationNumber,
        string softwareId,
        string softwareVersion,
        CancellationToken ct);

    /// <summary>
    /// Creates a tenant. Needed by /CreateTenant for
    /// taxpayer accounts. The caller may then call
    /// <see cref="ITenantUserRepository.AddAsync"/> to link it to the
    /// owner user and reserve the quota. The tenant is a data container for
    /// the acting taxpayer; paid ownership, provider customers and
    /// subscriptions live in the accounting-tenant layer.
    /// </summary>
    Task CreateAsync(Tenant tenant, CancellationToken ct);

    /// <summary>
    /// Counts the tenants of a user. Used to enforce the free tenant NIF
    /// limit in /CreateTenant.
    /// </summary>
    Task<int> CountForUserAsync(string userId, CancellationToken ct);

    /// <summary>
    /// Inserts a membership row for (tenantId, userId) with the given role.
    /// Used by /CreateTenant after creating the tenant. ON CONFLICT
    /// (tenant_id, user_id) DO NOTHING.
    /// </summary>
    Task AddUserAsync(string tenantId, string userId, TenantUserRole role, CancellationToken ct);

    /// <summary>
    /// Returns the role of the user in the tenant, or null if they are
    /// not a member. Used by the /TrackTrialUsage access guard.
    /// </summary>
    Task<TenantUserRole?> GetUserRoleAsync(string tenantId, string userId, CancellationToken ct);

    /// <summary>
    /// Tenants of a user together with their own role. Implementations should
    /// use one query instead of <c>ListForUserAsync</c> followed by
    /// <c>GetUserRoleAsync</c> per tenant: the transport layer calls this to
    /// derive the stripped-env authority of management tools, and a per-tenant
    /// role lookup is an N+1 on every JSON-RPC call. Empty when the user has no
    /// tenants.
    /// </summary>
    async Task<IReadOnlyList<TenantMembership>> ListForUserWithRoleAsync(string userId, CancellationToken ct)
    {
        // This is the N+1 fallback: one role query per tenant. Production stores should override
        // it with a single joined query.
        var tenants = await ListForUserAsync(userId, ct);

        var memberships = new List<TenantMembership>(tenants.Count);
        foreach (var tenant in tenants)
        {
            // Argument order is (tenantId, userId). ITenantUserRepository.GetUserRoleAsync takes
            // them the other way round.
            var role = await GetUserRoleAsync(tenant.Id, userId, ct);
            // Drops a tenant whose membership disappeared between the two queries, so the result
            // never contains a tenant without a role.
            if (role is { } present)
            {
                memberships.Add(new TenantMembership { Tenant = tenant, Role = present });
            }
        }

        return memberships;
    }

    /// <summary>
    /// All tenants whose Id is in <paramref name="tenantIds"/>. Empty when no
    /// tenants match. Used by /ListTenants to fan out tenant records
    /// from one cached credential verification. Unknown Ids are silently
    /// ignored.
    /// </summary>
    async Task<IReadOnlyList<Tenant>> ListByIdsAsync(IReadOnlyCollection<string> tenantIds, CancellationToken ct)
    {
        // Capacity is only a hint. Duplicate ids in tenantIds are not collapsed and yield the same
        // tenant twice.
        var result = new List<Tenant>(tenantIds.Count);
        foreach (var id in tenantIds)
        {
            // One lookup per id. An empty collection makes no calls and returns an empty list.
            var tenant = await GetByIdAsync(id, ct);
            if (tenant != null)
            {
                // Unknown ids are skipped, so the result can be shorter than the input and does
                // not say which ids were missing.
                result.Add(tenant);
            }
        }

        return result;
    }

    /// <summary>
    /// Tenants whose <c>name</c> matches <paramref name="query"/> (ILIKE
    /// '%query%'). Returns at most <paramref name="limit"/> rows of
    /// (tenantId, tenantName). Used by /SearchTenants.
    /// </summary>
    Task<IReadOnlyList<(string TenantId, string Name)>> SearchByNameAsync(string query, int limit, CancellationToken ct);

    /// <summary>
    /// Reports whether any other (non-deleted) tenant already uses the given
    /// NIF. Used by /UpdateTenant to reject duplicate identifiers.
    /// </summary>
    Task<bool> ExistsByNifAsync(string nif, string excludeTenantId, CancellationToken ct);

    /// <summary>
    /// Gets the first tenant with the given NIF, or <c>null</c> when none
    /// exists. Used by the signed P12 /CreateTenant path to detect the
    /// certificate/NIF binding, so the generated record id is the tenant id
    /// instead of the certificate fingerprint.
    /// </summary>
    Task<Tenant?> GetByNifAsync(string nif, CancellationToken ct)
        => throw new NotSupportedException($"{GetType().Name} does not implement GetByNifAsync.");
}
