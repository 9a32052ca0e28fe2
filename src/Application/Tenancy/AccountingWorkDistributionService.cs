/*
 * Builds a read-only snapshot of how an accounting firm's active clients are covered by its users,
 * for firm owners, admins and superowners. GetOverviewAsync checks the caller's role first, then
 * loads the client portfolio, capability grants and user roster, and joins them in memory. The
 * results are per-client assignee lists, the clients with nobody assigned, and per-employee client
 * counts. A user counts as assigned only through a grant carrying DocumentsRead. Nothing is
 * written.
 */
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Tenancy;

namespace PririVel.Application.Tenancy;

public sealed record AccountingWorkDistributionOverview(
    IReadOnlyList<AccountingClientAssignment> Clients,
    IReadOnlyList<AccountingClientAssignment> UnassignedClients,
    IReadOnlyList<AccountingEmployeeWorkload> EmployeeWorkloads);

/// <summary>
/// AssignedEmployeeNames is sorted alphabetically on its own, so its order need not match
/// AssignedEmployeeUserIds.
/// </summary>
public sealed record AccountingClientAssignment(
    string RelationshipId,
    string ClientTenantId,
    string ClientName,
    string Nif,
    IReadOnlyList<string> AssignedEmployeeUserIds,
    IReadOnlyList<string> AssignedEmployeeNames);

/// <summary>
/// AssignedClientCount counts only active clients.
/// </summary>
public sealed record AccountingEmployeeWorkload(
    string UserId,
    string EmployeeName,
    int AssignedClientCount);

/// <summary>
/// Read-only operational distribution of active accountant logins across active clients.
/// Owner/admin/superowner only. No mutation.
/// </summary>
public sealed class AccountingWorkDistributionService
{
    private readonly IAccountingRelationshipRepository _relationships;
    private readonly ITenantUserRepository _tenantUsers;
    private readonly AccountingPortfolioService _portfolio;

    public AccountingWorkDistributionService(
        IAccountingRelationshipRepository relationships,
        ITenantUserRepository tenantUsers,
        AccountingPortfolioService portfolio)
    {
        _relationships = relationships;
        _tenantUsers = tenantUsers;
        _portfolio = portfolio;
    }

    public async Task<AccountingWorkDistributionOverview> GetOverviewAsync(
        string accountingTenantId, string actorUserId, CancellationToken ct)
    {
        var role = await _tenantUsers.GetUserRoleAsync(actorUserId, accountingTenantId, ct);
        // A caller with no role in this tenant is rejected the same way as one with a non-admin
        // role.
        if (role is null || !IsFirmAdmin(role))
            throw new UnauthorizedAccessException(
                "Only an owner/admin/superowner of the accounting firm can view operational work distribution.");

        var clients = await _portfolio.ListAsync(accountingTenantId, actorUserId, ct);
        var grants = await _relationships.ListCapabilityGrantsForAccountingTenantAsync(accountingTenantId, ct);
        var roster = await _tenantUsers.ListByTenantWithUserAsync(accountingTenantId, ct);

        // The display name falls back from Item3 to Item2 to the user id; a UserId repeated in the
        // roster makes ToDictionary throw.
        var employeeDisplayNames = roster.ToDictionary(
            e => e.Item1.UserId,
            e => e.Item3 ?? e.Item2 ?? e.Item1.UserId);

        // The mask test needs every DocumentsRead bit, so a grant with DocumentsRead plus other
        // capabilities counts, and one without it is ignored; grants are grouped by relationship
        // id (Item1) into lists of user ids (Item2).
        var assignedUserIdsByRelationship = grants
            .Where(g => (g.Item3 & AccountingCapability.DocumentsRead) == AccountingCapability.DocumentsRead)
            .GroupBy(g => g.Item1)
            .ToDictionary(
                group => group.Key,
                group => group.Select(g => g.Item2).ToList());

        // Portfolio entries with any status other than Active are left out of every list.
        var activeClients = clients
            .Where(c => c.Status == AccountingRelationshipStatus.Active)
            .ToList();

        var clientAssignments = activeClients
            .Select(client =>
            {
                // A relationship with no qualifying grant gets an empty list, which places that
                // client in the unassigned list.
                var assignedIds = assignedUserIdsByRelationship.TryGetValue(client.RelationshipId, out var ids)
                    ? ids
                    : [];
                var assignedNames = assignedIds
                    .Select(id => employeeDisplayNames.TryGetValue(id, out var name) ? name : id)
                    .OrderBy(n => n)
                    .ToList();
                return new AccountingClientAssignment(
                    client.RelationshipId,
                    client.ClientTenantId,
                    client.Name,
                    client.Nif,
                    assignedIds,
                    assignedNames);
            })
            .OrderBy(c => c.ClientName)
            .ToList();

        var unassignedClients = clientAssignments
            .Where(c => c.AssignedEmployeeUserIds.Count == 0)
            .ToList();

        // Only users with the plain user role get a workload row, even if owners or admins hold
        // grants; users with no clients still appear with a count of 0. Rows are ordered busiest
        // first, with ties broken by name.
        var employeeWorkloads = roster
            .Where(e => e.Item1.Role == TenantUserRole.user)
            .Select(e => e.Item1.UserId)
            .Distinct()
            .Select(userId => new AccountingEmployeeWorkload(
                userId,
                employeeDisplayNames.TryGetValue(userId, out var name) ? name : userId,
                clientAssignments.Count(c => c.AssignedEmployeeUserIds.Contains(userId))))
            .OrderByDescending(w => w.AssignedClientCount)
            .ThenBy(w => w.EmployeeName)
            .ToList();

        return new AccountingWorkDistributionOverview(
            clientAssignments,
            unassignedClients,
            employeeWorkloads);
    }

    /// <summary>
    /// Role text is compared to the enum names ignoring case, so "Owner" and "owner" both pass.
    /// </summary>
    private static bool IsFirmAdmin(string role) =>
        role.Equals(TenantUserRole.owner.ToString(), StringComparison.OrdinalIgnoreCase)
        || role.Equals(TenantUserRole.admin.ToString(), StringComparison.OrdinalIgnoreCase)
        || role.Equals(TenantUserRole.superowner.ToString(), StringComparison.OrdinalIgnoreCase);
}
