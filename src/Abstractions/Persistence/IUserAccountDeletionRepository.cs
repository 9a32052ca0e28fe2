using PririVel.Domain.Identity;

namespace PririVel.Abstractions.Persistence;

/// <summary>
/// Persistence for the self-service account-erasure path (GDPR art.16 / TTDSG 25).
/// Erasure deliberately lives on its OWN interface — not on
/// <see cref="IUserProfileRepository"/> or <see cref="IAuditRepository"/> — so the
/// audit repository's append-only, audit_event-only surface is never widened:
/// this one is the single cross-table writer, and the only path audit_event may
/// ever be deleted (by actor_user_id).
/// </summary>
public interface IUserAccountDeletionRepository
{
    /// <summary>
    /// The user's memberships with the organisation's operator-mode capability
    /// (accounting_tenant_accountant_type row, else tenant_feature) projected as
    /// <see cref="AccountDeletionMembership.AccountingContext"/> — the classifier and
    /// the service's confirmation gate both read THIS one projection.
    /// </summary>
    Task<IReadOnlyList<AccountDeletionMembership>> ListMembershipsAsync(string userId, CancellationToken ct);

    /// <summary>True when the account is a platform administrator.</summary>
    Task<bool> IsPlatformAdministratorAsync(string userId, CancellationToken ct);

    /// <summary>
    /// Erases the identity (one transaction, row-locked membership walk) — column
    /// scrub for never-client identity/private/attached history, full row deletion
    /// for SOLO-client organisations and every pure membership machinery
    /// (grants/tokens/factors/ops assignments), 'closed' + closed_utc for every
    /// solo closure, audit actor scrub. Org-internal knowledge survives
    /// (synthetic event log + accountant-authored progress). Transitions survive
    /// only in reduced established-and-closed-only form (three established
    /// containment constraints: non-probe factor reference BY CONSTRUCTION,
    /// closed-only parent, invalidation excluded — see
    /// user_account_deletion.cs). Probe deletion is fail-closed by a pair of
    /// classifier retry-guards. Fails closed (PlatformAuthorRowsException) when
    /// authored platform knowledge exists. ONE connection end-to-end —
    /// established reuse would fork salt/token/row-lock ownership.
    /// Returns the audit-scrubbed row count, or null when the principal is gone.
    /// </summary>
    Task<int?> EraseAsync(string userId, DateTimeOffset now, CancellationToken ct);
}
