using PririVel.Domain.Metering;

namespace PririVel.Abstractions.Persistence;

/// <summary>
/// Users' shared event-based activity. One row per
/// (user, tenant, channel) session: the first event opens it, an event more than
/// <c>session_gap</c> after the last one starts a new session, and a login always
/// starts a new one. Reads expose the working interval (first -> last event), never a
/// session duration, and nothing mutates an already closed session — it stays historical
/// evidence of what that login did, even after the owner later edits its area.
/// </summary>
public interface IUserUsageRepository
{
    /// <summary>
    /// Records one event: folds it into the open session for this (user, tenant,
    /// channel) when it arrives within <paramref name="sessionGap"/> after that
    /// session's last event, opens a new one otherwise — also always on a login.
    /// </summary>
    Task TouchAsync(string userId, string channel, DateTimeOffset nowUtc, bool isLogin, string? area, TimeSpan sessionGap, CancellationToken ct);

    /// <summary>
    /// Lists the sessions of the users acting on <paramref name="tenantIds"/> within the
    /// half-open window, servicing every one of those tenants in one read: a business
    /// tenant, and the customer tenants of the firm when the viewer is one
    /// (owner, admin member or accountant). It always excludes the viewer's own team and
    /// every member of <paramref name="excludeMembersOfTenantId"/> — a firm's own people,
    /// who share the visible tenants. Ordered newest activity first.
    /// </summary>
    Task<IReadOnlyList<UserUsageRow>> ListForTenantsAsync(
        IReadOnlyCollection<string> tenantIds,
        string excludeMembersOfTenantId,
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc,
        int limit,
        CancellationToken ct);

    /// <summary>
    /// Deletes sessions whose last activity is older than <paramref name="cutoffUtc"/>.
    /// Bounded per run so a first sweep over historical data cannot hold one statement
    /// long enough to block the web side.
    /// </summary>
    Task<int> PurgeAsync(DateTimeOffset cutoffUtc, int maxSessions, CancellationToken ct);
}
