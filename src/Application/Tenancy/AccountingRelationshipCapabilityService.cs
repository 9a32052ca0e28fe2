/*
 * Authorizes and applies per-relationship capability grants for a firm's plain employees, on top
 * of two injected repositories. Every public method checks that the actor holds an owner, admin or
 * superowner role in the accounting tenant before it reads or writes any grant. Single-item
 * methods then load the relationship and require it to belong to that tenant and be active. The
 * batch methods validate the id list first, load the actor's active portfolio and the target's
 * current grants once, and then mark each item Failed, Skipped or Succeeded in input order. Item
 * errors other than cancellation are logged and reported rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Tenancy;
using Microsoft.Extensions.Logging;

namespace PririVel.Application.Tenancy;

/// <summary>
/// Portfolio-scoped capability grants. A firm owner/admin grants or revokes an
/// explicit AccountingCapability bitmask for a plain employee on any active
/// relationship that belongs to the firm. Delegated client-user management can
/// only be granted when the client has authorized it on the relationship.
/// </summary>
public sealed class AccountingRelationshipCapabilityService
{
    private readonly IAccountingRelationshipRepository _relationships;
    private readonly ITenantUserRepository _tenantUsers;
    /// <summary>
    /// Optional; when it is null, RunItemAsync still turns failed items into results but logs
    /// nothing.
    /// </summary>
    private readonly ILogger<AccountingRelationshipCapabilityService>? _logger;

    /// <summary>The employee-manageable accounting capabilities (document read + write).</summary>
    public const AccountingCapability AssignmentCapabilities =
        AccountingCapability.DocumentsRead | AccountingCapability.DocumentsWrite;

    public AccountingRelationshipCapabilityService(
        IAccountingRelationshipRepository relationships,
        ITenantUserRepository tenantUsers,
        ILogger<AccountingRelationshipCapabilityService>? logger = null)
    {
        _relationships = relationships;
        _tenantUsers = tenantUsers;
        _logger = logger;
    }

    public async Task<IReadOnlyList<(string UserId, AccountingCapability Capabilities)>> ListForRelationshipAsync(
        string actorUserId, string accountingTenantId, string relationshipId, CancellationToken ct)
    {
        // Role check runs before the relationship lookup, so a non-admin gets
        // UnauthorizedAccessException even for an id that does not exist.
        await RequireFirmAdminAsync(actorUserId, accountingTenantId, ct);
        var rel = await RequireOwnActiveRelationshipAsync(accountingTenantId, relationshipId, ct);
        // Queries by the loaded entity's Id rather than the caller's string, after tenant and
        // status have been checked.
        return await _relationships.ListUserCapabilitiesForRelationshipAsync(rel.Id, ct);
    }

    /// <summary>
    /// Read-only: an employee's accounting-capability grants across every active
    /// relationship in the portfolio. Shares <see cref="ListForRelationshipAsync"/>'s
    /// caller gate.
    /// </summary>
    public async Task<IReadOnlyList<(string RelationshipId, AccountingCapability Capabilities)>> ListForEmployeeAsync(
        string actorUserId, string accountingTenantId, string targetUserId, CancellationToken ct)
    {
        await RequireFirmAdminAsync(actorUserId, accountingTenantId, ct);
        // Rejects targets who are not members or who hold any role other than user, owners and
        // admins included.
        await RequireTargetIsPlainEmployeeAsync(accountingTenantId, targetUserId, ct);
        return await _relationships.ListCapabilitiesForUserInActiveRelationshipsAsync(
            accountingTenantId, targetUserId, ct);
    }

    public async Task GrantAsync(
        string actorUserId, string accountingTenantId, string relationshipId,
        string targetUserId, AccountingCapability capabilities, CancellationToken ct)
    {
        // Rejected before any repository call, so an empty mask never reaches a grant.
        if (capabilities == AccountingCapability.None)
            throw new ArgumentException("At least one capability is required to grant access.", nameof(capabilities));
        // Ordinal comparison: ids that differ only in letter case count as different users here.
        if (string.Equals(actorUserId, targetUserId, StringComparison.Ordinal))
            throw new InvalidOperationException("An employee cannot assign client access to themselves.");
        await RequireFirmAdminAsync(actorUserId, accountingTenantId, ct);
        await RequireTargetIsPlainEmployeeAsync(accountingTenantId, targetUserId, ct);
        var rel = await RequireOwnActiveRelationshipAsync(accountingTenantId, relationshipId, ct);
        // Blocks only when the ClientUserManagement bit is requested and the client's mask lacks
        // it. Example: requesting DocumentsRead | ClientUserManagement when the client granted
        // only DocumentsRead throws, while requesting DocumentsRead alone passes without
        // consulting the client's mask.
        if ((capabilities & AccountingCapability.ClientUserManagement) == AccountingCapability.ClientUserManagement
            && (rel.ClientGrantedCapabilities & AccountingCapability.ClientUserManagement) != AccountingCapability.ClientUserManagement)
        {
            throw new InvalidOperationException(
                "The client has not authorized delegated client-user management on this relationship. "
                + "The firm cannot self-grant this capability.");
        }
        // The mask is passed exactly as given; other bits are not intersected with the client's
        // grants.
        await _relationships.GrantUserCapabilityAsync(rel.Id, targetUserId, capabilities, ct);
    }

    /// <summary>
    /// Additive batch grant: each relationship gets the employee's existing
    /// capabilities plus document read/write. Existing capabilities are never
    /// narrowed, already-complete memberships are skipped, and failures are isolated.
    /// </summary>
    public async Task<IReadOnlyList<AccountingBatchItemResult>> AssignBatchAsync(
        string actorUserId, string accountingTenantId, string targetUserId,
        IReadOnlyList<string> relationshipIds, CancellationToken ct)
    {
        // Normalization runs before the self-assignment and role checks, so a malformed list fails
        // with ArgumentException without any lookup.
        var ids = NormalizeBatchIds(relationshipIds, maxItems: AccountingBatchLimits.MaxItems);
        if (string.Equals(actorUserId, targetUserId, StringComparison.Ordinal))
            throw new InvalidOperationException("An employee cannot assign client access to themselves.");
        await RequireFirmAdminAsync(actorUserId, accountingTenantId, ct);
        await RequireTargetIsPlainEmployeeAsync(accountingTenantId, targetUserId, ct);
        // Loaded once per batch; ids outside this set cannot be told apart as foreign, inactive or
        // unknown, and all report not_available.
        var active = await LoadActiveRelationshipsAsync(accountingTenantId, actorUserId, ct);
        // Built once so each item is classified without another query; keys compare ordinally,
        // like the normalized ids.
        var existing = (await _relationships.ListCapabilitiesForUserInActiveRelationshipsAsync(
            accountingTenantId, targetUserId, ct)).ToDictionary(x => x.RelationshipId, x => x.Capabilities, StringComparer.Ordinal);
        var results = new List<AccountingBatchItemResult>(ids.Count);
        foreach (var id in ids)
        {
            if (!active.Contains(id))
            {
                results.Add(new AccountingBatchItemResult(id, AccountingBatchItemStatus.Failed, "not_available"));
                continue;
            }
            // A relationship with no existing grant counts as None.
            var current = existing.GetValueOrDefault(id, AccountingCapability.None);
            // Skips only when both document bits are already present. Example: current =
            // DocumentsRead gives DocumentsRead after masking, which is not equal to
            // AssignmentCapabilities, so the item is granted.
            if ((current & AssignmentCapabilities) == AssignmentCapabilities)
            {
                results.Add(new AccountingBatchItemResult(id, AccountingBatchItemStatus.Skipped, "already_assigned"));
                continue;
            }
            // Items are awaited one after another; a failure on one becomes its own result and
            // later items still run.
            results.Add(await RunItemAsync(id, async () =>
            {
                // OR-ing with current keeps any bits the employee already had, such as
                // ClientUserManagement, so the batch never narrows a grant.
                await _relationships.GrantUserCapabilityAsync(id, targetUserId, current | AssignmentCapabilities, ct);
                return new AccountingBatchItemResult(id, AccountingBatchItemStatus.Succeeded);
            }, ct));
        }
        return results;
    }

    /// <summary>
    /// Batch unassignment: the opposite idempotent operation, so a
    /// retried partial failure reports already-removed memberships as skipped.
    /// </summary>
    public async Task<IReadOnlyList<AccountingBatchItemResult>> UnassignBatchAsync(
        string actorUserId, string accountingTenantId, string targetUserId,
        IReadOnlyList<string> relationshipIds, CancellationToken ct)
    {
        // Unassignment checks only the actor's role; the target's role and identity are not
        // checked.
        var ids = NormalizeBatchIds(relationshipIds, maxItems: AccountingBatchLimits.MaxItems);
        await RequireFirmAdminAsync(actorUserId, accountingTenantId, ct);
        var active = await LoadActiveRelationshipsAsync(accountingTenantId, actorUserId, ct);
        // Only membership matters here, so the grants are reduced to a set of relationship ids.
        var existing = (await _relationships.ListCapabilitiesForUserInActiveRelationshipsAsync(
            accountingTenantId, targetUserId, ct)).Select(x => x.RelationshipId).ToHashSet(StringComparer.Ordinal);
        var results = new List<AccountingBatchItemResult>(ids.Count);
        foreach (var id in ids)
        {
            if (!active.Contains(id))
            {
                results.Add(new AccountingBatchItemResult(id, AccountingBatchItemStatus.Failed, "not_available"));
                continue;
            }
            // Reporting a missing grant as Skipped lets a retried batch succeed without errors for
            // items already removed.
            if (!existing.Contains(id))
            {
                results.Add(new AccountingBatchItemResult(id, AccountingBatchItemStatus.Skipped, "not_assigned"));
                continue;
            }
            results.Add(await RunItemAsync(id, async () =>
            {
                // No mask is passed; the revoke is keyed by relationship and user only.
                await _relationships.RevokeUserCapabilityAsync(id, targetUserId, ct);
                return new AccountingBatchItemResult(id, AccountingBatchItemStatus.Succeeded);
            }, ct));
        }
        return results;
    }

    /// <summary>
    /// Count and blank checks run on the raw list before trimming and deduplication. Example: ["
    /// a", "a ", "b"] counts as 3 against maxItems and returns ["a", "b"]; ["a", " "] throws.
    /// </summary>
    internal static IReadOnlyList<string> NormalizeBatchIds(IReadOnlyList<string> ids, int maxItems)
    {
        if (ids == null || ids.Count == 0)
            throw new ArgumentException("At least one item is required.", nameof(ids));
        if (ids.Count > maxItems)
            throw new ArgumentException($"A batch accepts at most {maxItems} items.", nameof(ids));
        if (ids.Any(string.IsNullOrWhiteSpace))
            throw new ArgumentException("Batch items must not be empty.", nameof(ids));
        return ids.Select(id => id.Trim()).Distinct(StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Filters the actor's portfolio again by status and tenant, so rows from another tenant or in
    /// another status never enter the set.
    /// </summary>
    private async Task<HashSet<string>> LoadActiveRelationshipsAsync(
        string accountingTenantId, string actorUserId, CancellationToken ct)
    {
        var rows = await _relationships.ListPortfolioForActorAsync(accountingTenantId, actorUserId, ct);
        return rows
            .Where(r => r.Status == AccountingRelationshipStatus.Active
                        && string.Equals(r.AccountingTenantId, accountingTenantId, StringComparison.Ordinal))
            .Select(r => r.Id)
            .ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// The ct parameter is not used inside; cancellation comes only from the delegate's own calls.
    /// </summary>
    private async Task<AccountingBatchItemResult> RunItemAsync(
        string id, Func<Task<AccountingBatchItemResult>> run, CancellationToken ct)
    {
        try
        {
            return await run();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger?.LogError(ex, "Batch assignment item {RelationshipId} failed.", id);
            return new AccountingBatchItemResult(id, AccountingBatchItemStatus.Failed, "unexpected_error");
        }
    }

    public async Task RevokeAsync(
        string actorUserId, string accountingTenantId, string relationshipId,
        string targetUserId, CancellationToken ct)
    {
        // Checks the actor and the relationship, then revokes using the loaded entity's Id.
        await RequireFirmAdminAsync(actorUserId, accountingTenantId, ct);
        var rel = await RequireOwnActiveRelationshipAsync(accountingTenantId, relationshipId, ct);
        await _relationships.RevokeUserCapabilityAsync(rel.Id, targetUserId, ct);
    }

    private async Task RequireFirmAdminAsync(string actorUserId, string accountingTenantId, CancellationToken ct)
    {
        // A null role means the actor is not a member of the tenant, and it is rejected like any
        // non-admin role.
        var role = await _tenantUsers.GetUserRoleAsync(actorUserId, accountingTenantId, ct);
        if (role is null || !IsFirmAdmin(role))
            throw new UnauthorizedAccessException("Actor is not an owner/admin of the accounting firm.");
    }

    private async Task RequireTargetIsPlainEmployeeAsync(string accountingTenantId, string targetUserId, CancellationToken ct)
    {
        // Role is read within the same accounting tenant, so membership in another tenant does not
        // count.
        var role = await _tenantUsers.GetUserRoleAsync(targetUserId, accountingTenantId, ct);
        if (role is null)
            throw new InvalidOperationException("Target user is not a member of this accounting firm.");
        // Compares with the enum member name ignoring case, so "User" and "user" both pass.
        if (!string.Equals(role, TenantUserRole.user.ToString(), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Only a plain-employee (user role) member can receive a per-client capability grant.");
    }

    private async Task<AccountingRelationship> RequireOwnActiveRelationshipAsync(
        string accountingTenantId, string relationshipId, CancellationToken ct)
    {
        // Missing, foreign-tenant and inactive relationships all produce the same not-found
        // message, which does not reveal that the id exists elsewhere.
        var rel = await _relationships.GetByIdAsync(relationshipId, ct);
        if (rel is null || !string.Equals(rel.AccountingTenantId, accountingTenantId, StringComparison.Ordinal)
            || rel.Status != AccountingRelationshipStatus.Active)
        {
            throw new InvalidOperationException("Accounting relationship not found.");
        }
        return rel;
    }

    /// <summary>
    /// Matches the role string case-insensitively against three enum names; any other role,
    /// including user, returns false.
    /// </summary>
    private static bool IsFirmAdmin(string role)
        => string.Equals(role, TenantUserRole.owner.ToString(), StringComparison.OrdinalIgnoreCase)
           || string.Equals(role, TenantUserRole.admin.ToString(), StringComparison.OrdinalIgnoreCase)
           || string.Equals(role, TenantUserRole.superowner.ToString(), StringComparison.OrdinalIgnoreCase);
}
