/*
 * Links a client tenant to an accounting firm inside one unit of work. The actor's role is checked
 * and the NIF normalized before the transaction opens. The NIF lookup then chooses between two
 * branches. An unknown NIF creates a new client with an active relationship, a sponsorship and the
 * user-management grant. A known NIF gets only a pending relationship, which needs the client's
 * consent. A separate backfill adds the user-management grant to existing ownerless clients.
 */
using PririVel.Abstractions.Persistence;
using PririVel.Common.Text;
using PririVel.Domain.Tenancy;
using Npgsql;
using System.Data.Common;

namespace PririVel.Application.Tenancy;

/// <summary>
/// Creates a client tenant and an active accounting relationship for an authorized accounting tenant actor.
/// </summary>
public sealed class ManagedClientService
{
    /// <summary>
    /// Unit of work wrapping all writes in CreateAsync: Begin before the first read, Commit on
    /// success, and Rollback on any exception.
    /// </summary>
    private readonly IUnitOfWork _uow;
    private readonly ITenantRepository _tenants;
    private readonly IAccountingRelationshipRepository _relationships;
    private readonly IAccountingSponsorshipRepository _sponsorships;
    private readonly IAccountingFirmCapacityGuard _firmCapacity;
    /// <summary>
    /// Optional; when null, pending relationships are created without sending an access request
    /// notification.
    /// </summary>
    private readonly AccountingClientNotificationService? _notifications;

    public ManagedClientService(
        IUnitOfWork uow,
        ITenantRepository tenants,
        IAccountingRelationshipRepository relationships,
        IAccountingSponsorshipRepository sponsorships,
        IAccountingFirmCapacityGuard firmCapacity,
        AccountingClientNotificationService? notifications = null)
    {
        _notifications = notifications;
        _uow = uow;
        _tenants = tenants;
        _relationships = relationships;
        _sponsorships = sponsorships;
        _firmCapacity = firmCapacity;
    }

    /// <summary>
    /// Atomically links a client tenant to an accounting tenant. Only that tenant's owner or
    /// administrator may create managed clients; partners and other memberships are rejected.
    /// </summary>
    /// <exception cref="AccountingRelationshipConflictException">
    /// The requested client already has an open relationship with any accounting tenant.
    /// </exception>
    public async Task<AccountingRelationship> CreateAsync(
        string actorUserId,
        string accountingTenantId,
        string name,
        string nif,
        TenantEntityType entityType,
        CancellationToken ct)
    {
        // The role lookup runs outside the transaction, so a rejected actor causes no Begin or
        // Rollback.
        var actorRole = await _tenants.GetUserRoleAsync(accountingTenantId, actorUserId, ct);
        // A missing membership or any role other than owner or admin fails this pattern and is
        // rejected.
        if (actorRole is not (TenantUserRole.owner or TenantUserRole.admin))
        {
            throw new UnauthorizedAccessException(
                "Only an accounting tenant owner or administrator can create managed clients.");
        }

        // Invalid NIFs throw here, before the transaction opens, so nothing needs rolling back.
        var normalizedNif = NormalizeNif(nif, entityType);

        _uow.Begin();
        try
        {
            var existing = await _tenants.GetByNifAsync(normalizedNif, ct);
            // Only a brand-new client consumes firm capacity, so the capacity check runs only when
            // no tenant has this NIF.
            if (existing is null)
            {
                await _firmCapacity.EnsureCanActivateClientAsync(accountingTenantId, ct);
            }

            AccountingRelationship relationship;

            if (existing is null)
            {
                var client = new Tenant
                {
                    Id = Guid.NewGuid().ToString(),
                    Name = name.Trim(),
                    Nif = normalizedNif,
                    EntityType = entityType
                };
                relationship = new AccountingRelationship
                {
                    Id = Guid.NewGuid().ToString(),
                    AccountingTenantId = accountingTenantId,
                    ClientTenantId = client.Id,
                    Status = AccountingRelationshipStatus.Active,
                    CreatedUtc = DateTimeOffset.UtcNow
                };
                // The tenant is inserted before the relationship that references its id.
                await _tenants.CreateAsync(client, ct);
                await _relationships.CreateAsync(relationship, ct);

                // Requested by the acting user and active at once, because the firm is creating
                // this client itself.
                var sponsorship = new AccountingSponsorship
                {
                    Id = Guid.NewGuid().ToString(),
                    AccountingRelationshipId = relationship.Id,
                    AccountingTenantId = accountingTenantId,
                    ClientTenantId = client.Id,
                    Status = AccountingSponsorshipStatus.Active,
                    RequestedByUserId = actorUserId,
                    RequestedUtc = DateTimeOffset.UtcNow
                };
                await _sponsorships.CreateAsync(sponsorship, ct);
                // The relationship is new, so ClientUserManagement is passed alone. The backfill
                // instead ORs it into the flags already granted.
                await _relationships.SetClientGrantedCapabilitiesAsync(
                    relationship.Id,
                    client.Id,
                    AccountingCapability.ClientUserManagement,
                    ct);
            }
            else
            {
                // The firm reuses an existing client record (matched by NIF), which requires that
                // client's explicit consent — never a silent re-parenting onto the firm.
                await _firmCapacity.EnsureRegisteredAsync(accountingTenantId, ct);
                // Pending rather than Active, and created without a sponsorship or capability
                // grant, until the client consents.
                relationship = new AccountingRelationship
                {
                    Id = Guid.NewGuid().ToString(),
                    AccountingTenantId = accountingTenantId,
                    ClientTenantId = existing.Id,
                    Status = AccountingRelationshipStatus.Pending,
                    CreatedUtc = DateTimeOffset.UtcNow
                };
                await _relationships.CreateAsync(relationship, ct);
            }
            _uow.Commit();
            // This runs after Commit, so a notification only goes out once the pending
            // relationship is persisted. Active relationships created for new clients send none.
            if (relationship.Status == AccountingRelationshipStatus.Pending
                && _notifications is not null)
            {
                await _notifications.NotifyAccessRequestedAsync(
                    relationship.ClientTenantId,
                    accountingTenantId,
                    ct);
            }
            return relationship;
        }
        catch (PostgresException pg) when (
            pg.SqlState == PostgresErrorCodes.UniqueViolation
            && string.Equals(
                pg.ConstraintName,
                "ux_accounting_relationships_one_open_per_client",
                StringComparison.Ordinal))
        {
            // Only a unique violation on this named constraint becomes a conflict. Other database
            // errors fall through to the general catch below.
            _uow.Rollback();
            throw new AccountingRelationshipConflictException();
        }
        catch
        {
            _uow.Rollback();
            throw;
        }
    }

    /// <summary>
    /// One-off recovery for client-user management grants: active accounting-created
    /// clients whose snapshot predates the client grant and that have no active member to
    /// administer them.
    /// </summary>
    public async Task<int> BackfillOwnerlessClientUserManagementGrantsAsync(CancellationToken ct)
    {
        // The repository picks which relationships qualify. This method only adds the flag to each
        // one, outside any unit of work.
        var clients = await _relationships.ListActiveOwnerlessClientsMissingUserManagementGrantAsync(ct);
        var granted = 0;
        foreach (var relationship in clients)
        {
            // ORing the flag keeps every capability the client already granted. For example,
            // existing flags A become A plus ClientUserManagement.
            await _relationships.SetClientGrantedCapabilitiesAsync(
                relationship.Id,
                relationship.ClientTenantId,
                relationship.ClientGrantedCapabilities | AccountingCapability.ClientUserManagement,
                ct);
            granted++;
        }

        // Counts relationships updated, one per listed item; an empty list returns 0.
        return granted;
    }

    private static string NormalizeNif(string nif, TenantEntityType entityType)
    {
        // A null NIF becomes an empty string, so null and blank input both reach the
        // ArgumentException below.
        var normalized = NifNormalizer.Normalize(nif ?? string.Empty);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            throw new ArgumentException("A valid client NIF is required.", nameof(nif));
        }

        // The entity type picks the validator: company-like NIFs for companies and person-singular
        // NIFs for self-employed. Any other entity type is rejected.
        return entityType switch
        {
            TenantEntityType.Company => PortugueseNifTypeValidator.NormalizeCompanyLikeNif(normalized),
            TenantEntityType.SelfEmployed => PortugueseNifTypeValidator.NormalizePersonSingularNif(normalized),
            _ => throw new ArgumentOutOfRangeException(nameof(entityType), entityType, null)
        };
    }
}
