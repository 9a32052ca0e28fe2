using PririVel.Domain.Platform;

namespace PririVel.Abstractions.Persistence;

/// <summary>Append-only sibling of <see cref="IAuditRepository"/> — never
/// derives from it (the tenant table has four FKs and no cross-tenant
/// participant shape fits its columns). Insert-only surface: no
/// Update/Delete, enforced again by trigger in Postgres.</summary>
public interface IPlatformAuditRepository
{
    /// <summary>
    /// The only write surface; there is no update or delete, so a wrong event is corrected by
    /// appending another, never by editing.
    /// </summary>
    Task AppendAsync(PlatformAuditEvent auditEvent, CancellationToken ct);

    /// <summary>Most-recent-first slice; action and actor are APPLICATION
    /// CONSTANTS passed by the service, never raw request input.</summary>
    Task<(IReadOnlyList<PlatformAuditEvent> Items, int Total)> ListAsync(
        string action, string actorUserId, int skip, int take, CancellationToken ct);
}
