/*
 * Manages a firm's catalogue of client plans and the plan assignments tied to accounting
 * relationships. An assignment is inserted with a snapshot of the plan. A plan change can
 * therefore be made by ending the open assignment and inserting a new one, rather than by editing
 * the assignment in place.
 */
using PririVel.Domain.Billing;

namespace PririVel.Abstractions.Persistence;

/// <summary>
/// Catálogo de planos do TCA por cliente + atribuições contratuais.
/// </summary>
public interface IAccountingClientPlanRepository
{
    Task<IReadOnlyList<AccountingClientPlan>> ListAsync(string accountingTenantId, CancellationToken ct);
    Task<AccountingClientPlan?> GetAsync(string accountingTenantId, Guid planId, CancellationToken ct);
    Task<AccountingClientPlan> CreateAsync(string accountingTenantId, AccountingClientPlanTerms terms, CancellationToken ct);
    /// <summary>
    /// There is no delete. Deactivation goes through this update via isActive, and the result is a
    /// bool where CreateAsync returns the plan.
    /// </summary>
    Task<bool> UpdateAsync(string accountingTenantId, Guid planId, AccountingClientPlanTerms terms, bool isActive, CancellationToken ct);

    Task<IReadOnlyList<AccountingClientPlanAssignment>> ListOpenAssignmentsAsync(string accountingTenantId, CancellationToken ct);
    /// <summary>
    /// A relationship is looked up for a single open assignment, returning null when none is found.
    /// </summary>
    Task<AccountingClientPlanAssignment?> GetOpenAssignmentAsync(string accountingTenantId, string accountingRelationshipId, CancellationToken ct);

    /// <summary>Encerra a atribuição aberta.</summary>
    Task<bool> EndOpenAssignmentAsync(string accountingTenantId, string accountingRelationshipId, string endedByUserId, CancellationToken ct);

    /// <summary>Insere a atribuição com o snapshot dos termos.</summary>
    Task InsertAssignmentAsync(string accountingTenantId, string accountingRelationshipId, AccountingClientPlan planSnapshot, string assignedByUserId, CancellationToken ct);
}
