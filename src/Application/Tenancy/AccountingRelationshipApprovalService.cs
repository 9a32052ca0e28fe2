using PririVel.Abstractions.Persistence;
using PririVel.Domain.Tenancy;

namespace PririVel.Application.Tenancy;

/// <summary>
/// Drives the discovery → approval flow of an accounting relationship: a client tenant's
/// managers list relationships awaiting their approval, and approve or reject them. The
/// authorization is from the client's side — only those who manage the client tenant can act.
/// </summary>
public sealed class AccountingRelationshipApprovalService
{
    /// <summary>
    /// Groups the capacity guard, status change and capability grant, or the revoke and its
    /// sponsorship ending, into a single commit.
    /// </summary>
    private readonly IUnitOfWork _uow;
    private readonly ITenantRepository _tenants;
    private readonly IAccountingRelationshipRepository _relationships;
    private readonly IAccountingFirmCapacityGuard _firmCapacity;
    /// <summary>
    /// Both optional dependencies may be null: a missing verification repository leaves firms
    /// unverified, while a missing sponsorship repository makes RevokeAsync throw
    /// NotSupportedException for active relationships.
    /// </summary>
    private readonly IAccountingFirmVerificationRepository? _verification;
    private readonly IAccountingSponsorshipRepository? _sponsorships;

    public AccountingRelationshipApprovalService(
        IUnitOfWork uow,
        ITenantRepository tenants,
        IAccountingRelationshipRepository relationships,
        IAccountingFirmCapacityGuard firmCapacity,
        // Optional, for the verified-firm badge on the discovery lists — null leaves the
        // badge off (never falsely asserted).
        IAccountingFirmVerificationRepository? verification = null,
        IAccountingSponsorshipRepository? sponsorships = null)
    {
        _uow = uow;
        _tenants = tenants;
        _relationships = relationships;
        _firmCapacity = firmCapacity;
        _verification = verification;
        _sponsorships = sponsorships;
    }

    /// <summary>The client-side queue: pending requests from firms to access the tenants the given
    /// user manages.</summary>
    public Task<IReadOnlyList<AccountingRelationship>> ListPendingForApproverAsync(string userId, CancellationToken ct)
        => _relationships.ListPendingForApproverAsync(userId, ct);

    /// <summary>The active relationships a client tenant has with its accounting firms; visible only
    /// to the client tenant's managers.</summary>
    public async Task<IReadOnlyList<AccountingRelationship>> ListActiveForClientAsync(
        string clientTenantId, string actorUserId, CancellationToken ct)
    {
        // Viewer, or no role at all (null), fails this pattern; Owner, Admin and Manager all pass,
        // despite the message naming only owners and administrators.
        var role = await _tenants.GetUserRoleAsync(clientTenantId, actorUserId, ct);
        if (role is not (TenantUserRole.owner or TenantUserRole.admin or TenantUserRole.manager))
            throw new UnauthorizedAccessException("Only an owner or administrator of the client tenant can view its accounting relationships.");
        return await _relationships.ListActiveForClientAsync(clientTenantId, ct);
    }

    /// <summary>Pending relationships plus the requesting firm's identity: the relationship ids
    /// are random, so the firm's name/NIF — and whether it's verified — are how a client
    /// recognises the firm before approving.</summary>
    public async Task<IReadOnlyList<AccountingRelationshipDetail>> ListPendingDetailsForApproverAsync(
        string userId, CancellationToken ct)
    {
        // No role check here: the repository query itself is keyed by the approving user, so it
        // only returns requests for tenants that user manages.
        var pending = await _relationships.ListPendingForApproverAsync(userId, ct);
        return await WithFirmIdentityAsync(pending, ct);
    }

    /// <summary>Active relationships plus the firm's identity.</summary>
    public async Task<IReadOnlyList<AccountingRelationshipDetail>> ListActiveDetailsForClientAsync(
        string clientTenantId, string actorUserId, CancellationToken ct)
    {
        // Goes through the authorized method so the role check applies before any firm identity is
        // loaded.
        var active = await ListActiveForClientAsync(clientTenantId, actorUserId, ct);
        return await WithFirmIdentityAsync(active, ct);
    }

    // Enriches each relationship with its firm's identity; a row without a resolvable firm keeps a
    // null identity rather than being dropped.
    private async Task<IReadOnlyList<AccountingRelationshipDetail>> WithFirmIdentityAsync(
        IReadOnlyList<AccountingRelationship> relationships, CancellationToken ct)
    {
        // Empty input returns without querying tenants or the verification repository.
        if (relationships.Count == 0)
            return Array.Empty<AccountingRelationshipDetail>();
        // Distinct firm ids keep the batch lookup small; ToDictionary would throw if the
        // repository returned the same tenant id twice.
        var firms = (await _tenants
                .ListByIdsAsync(relationships.Select(r => r.AccountingTenantId).Distinct().ToList(), ct))
            .ToDictionary(t => t.Id);
        // Memoise the per-firm badge lookup: a firm often holds several of the user's relationships.
        var verified = new Dictionary<string, bool>();
        var result = new List<AccountingRelationshipDetail>(relationships.Count);
        foreach (var relationship in relationships)
        {
            // A relationship whose firm tenant is not returned by the lookup is still listed, with
            // a null identity, so the list count always matches the input.
            if (!firms.TryGetValue(relationship.AccountingTenantId, out var firm))
            {
                result.Add(new AccountingRelationshipDetail(relationship, null));
                continue;
            }
            // A firm's verification is looked up at most once per call; without a verification
            // repository every firm reads as unverified rather than raising an error.
            if (!verified.TryGetValue(firm.Id, out var isVerified))
                verified[firm.Id] = isVerified = _verification is not null
                    && await _verification.IsVerifiedAsync(firm.Id, ct);
            // The company name is shown only when it adds something beyond the tenant name.
            var displayName = string.IsNullOrWhiteSpace(firm.CompanyName)
                || string.Equals(firm.CompanyName, firm.Name, StringComparison.OrdinalIgnoreCase)
                ? null : firm.CompanyName;
            result.Add(new AccountingRelationshipDetail(relationship,
                new AccountingFirmIdentity(firm.Name, displayName, firm.Nif, firm.EntityType,
                    firm.City, firm.CountryCode, isVerified)));
        }
        return result;
    }

    /// <summary>Approves a pending relationship: the owning client tenant's manager activates it.</summary>
    public Task<AccountingRelationship> ApproveAsync(string relationshipId, string clientTenantId, string actorUserId, CancellationToken ct)
        => TransitionAsync(relationshipId, clientTenantId, actorUserId, AccountingRelationshipStatus.Active, ct);

    /// <summary>Rejects a pending relationship: the owning client tenant's manager declines it.</summary>
    public Task<AccountingRelationship> RejectAsync(string relationshipId, string clientTenantId, string actorUserId, CancellationToken ct)
        => TransitionAsync(relationshipId, clientTenantId, actorUserId, AccountingRelationshipStatus.Rejected, ct);

    /// <summary>The client's manager grants (or revokes) delegated client-user management for an
    /// active relationship: <see cref="AccountingCapability.ClientUserManagement"/> is set as the
    /// client-granted capability of the relationship.</summary>
    public async Task SetClientUserManagementGrantAsync(
        string relationshipId, string clientTenantId, string actorUserId, bool grant, CancellationToken ct)
    {
        var role = await _tenants.GetUserRoleAsync(clientTenantId, actorUserId, ct);
        if (role is not (TenantUserRole.owner or TenantUserRole.admin or TenantUserRole.manager))
            throw new UnauthorizedAccessException("Only an owner or administrator of the client tenant can authorize delegated client-user management.");
        // Lookup is scoped to the client tenant, so a relationship id belonging to another client
        // reads as not found rather than being modified.
        var relationship = await _relationships.GetByIdForClientAsync(relationshipId, clientTenantId, ct);
        // A Pending, Rejected or Revoked relationship cannot carry a grant; only Active ones can.
        if (relationship is null || relationship.Status != AccountingRelationshipStatus.Active)
            throw new InvalidOperationException("Accounting relationship not found or not active.");
        // The flag is the client's to give or take back at any time, with no lifecycle consequence
        // (the link stays Active).
        var granted = grant ? AccountingCapability.ClientUserManagement : AccountingCapability.None;
        await _relationships.SetClientGrantedCapabilitiesAsync(relationshipId, clientTenantId, granted, ct);
    }

    /// <summary>Ends an authorized accounting relationship: the client's manager revokes an active
    /// relationship and, in the same transaction, ends its open sponsorships. Idempotent —
    /// an already-revoked relationship returns without error.</summary>
    public async Task RevokeAsync(string relationshipId, string clientTenantId, string actorUserId, CancellationToken ct)
    {
        var role = await _tenants.GetUserRoleAsync(clientTenantId, actorUserId, ct);
        if (role is not (TenantUserRole.owner or TenantUserRole.admin or TenantUserRole.manager))
            throw new UnauthorizedAccessException("Only an owner or administrator of the client tenant can end an accounting relationship.");
        var relationship = await _relationships.GetByIdForClientAsync(relationshipId, clientTenantId, ct);
        if (relationship is null)
            throw new InvalidOperationException("Accounting relationship not found.");
        // An already-revoked relationship returns before the sponsorship dependency is checked, so
        // a repeat call succeeds even when no sponsorship repository is configured.
        if (relationship.Status == AccountingRelationshipStatus.Revoked)
            return; // idempotent
        // Pending and Rejected relationships cannot be ended here; only Revoked short-circuits and
        // only Active proceeds.
        if (relationship.Status != AccountingRelationshipStatus.Active)
            throw new InvalidOperationException("Only an active accounting relationship can be ended.");
        // Everything is optimistic against a concurrent client-side transition, reported as
        // "no longer active"; ending the relationship and ending its write sponsorships are one
        // step — a dead link must never keep a writable sponsorship.
        if (_sponsorships is null)
            throw new NotSupportedException("Accounting sponsorship lifecycle is not configured.");
        _uow.Begin();
        try
        {
            // The revoke is conditional on the row still being Active; if a concurrent transition
            // got there first, the throw rolls back before any sponsorship is touched.
            if (!await _relationships.TryRevokeActiveAsync(relationshipId, clientTenantId, ct))
                throw new InvalidOperationException("Accounting relationship is no longer active.");
            // Runs inside the same transaction as the revoke, so either both the relationship and
            // its open sponsorships end, or neither does.
            await _sponsorships.EndOpenForRelationshipAsync(relationshipId, DateTimeOffset.UtcNow, ct);
            _uow.Commit();
        }
        catch
        {
            _uow.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Shared by approve and reject: role check, then a scoped lookup and a Pending check, all
    /// before the transaction begins, so invalid calls never open one.
    /// </summary>
    private async Task<AccountingRelationship> TransitionAsync(
        string relationshipId, string clientTenantId, string actorUserId, AccountingRelationshipStatus newStatus, CancellationToken ct)
    {
        // Only the client tenant's managers decide. A forbidden caller is rejected
        // before any UoW transaction begins (`Begin()` is never called).
        var role = await _tenants.GetUserRoleAsync(clientTenantId, actorUserId, ct);
        if (role is not (TenantUserRole.owner or TenantUserRole.admin or TenantUserRole.manager))
            throw new UnauthorizedAccessException("Only an owner or administrator of the client tenant can approve or reject accounting relationships.");
        var relationship = await _relationships.GetByIdForClientAsync(relationshipId, clientTenantId, ct);
        if (relationship is null)
            throw new InvalidOperationException("Accounting relationship not found.");
        if (relationship.Status != AccountingRelationshipStatus.Pending)
            throw new InvalidOperationException("Only a pending accounting relationship can be approved or rejected.");

        // The firm-capacity guard, the status transition and the capability grant are one logical
        // step: the guard closes the approve-time max-clients TOCTOU — two simultaneous
        // approvals each seeing N-1 clients and both landing as N+1 — and the grant keeps the
        // status/capability pair consistent.
        _uow.Begin();
        try
        {
            // Capacity is checked only when activating; a rejection never counts against the
            // firm's client limit, so a firm at its limit can still be rejected.
            if (newStatus == AccountingRelationshipStatus.Active)
                await _firmCapacity.EnsureCanActivateClientAsync(relationship.AccountingTenantId, ct);
            // The conditional update from Pending is the real concurrency check: the earlier
            // status read can be stale, so a concurrent approve or reject that landed first makes
            // this return false, and the throw rolls back the capacity check's effects as well.
            var transitioned = await _relationships.TryTransitionFromPendingAsync(relationshipId, newStatus, ct);
            if (!transitioned)
                throw new InvalidOperationException("Accounting relationship is no longer pending.");
            // Approval always grants ClientUserManagement; the client can later withdraw it
            // through SetClientUserManagementGrantAsync without the relationship leaving Active.
            if (newStatus == AccountingRelationshipStatus.Active)
                // Approval grants the delegated client-user management capability.
                await _relationships.SetClientGrantedCapabilitiesAsync(
                    relationshipId, clientTenantId, AccountingCapability.ClientUserManagement, ct);
            _uow.Commit();
            // Built from the values read before the transition rather than re-read, so fields not
            // copied here (including granted capabilities) are left at their defaults in the
            // returned object.
            return new AccountingRelationship
            {
                Id = relationship.Id,
                AccountingTenantId = relationship.AccountingTenantId,
                ClientTenantId = relationship.ClientTenantId,
                Status = newStatus,
                CreatedUtc = relationship.CreatedUtc
            };
        }
        catch
        {
            _uow.Rollback();
            throw;
        }
    }
}
