using PririVel.Domain.EFatura;

namespace PririVel.Abstractions.Persistence;

/// <summary>
/// Requests for documents that are still missing for a tax-portal row.
/// </summary>
public interface IEFaturaDocumentRequestRepository
{
    Task<EFaturaDocumentRequest> CreateAsync(EFaturaDocumentRequest request, CancellationToken ct);
    /// <summary>
    /// Returns only an open request; null means the row has none, even if closed requests exist.
    /// </summary>
    Task<EFaturaDocumentRequest?> GetOpenByRowAsync(string tenantId, Guid rowId, CancellationToken ct);
    /// <summary>
    /// Lookup a single delivery request by id. Tenant-scoped: returns null when the request belongs
    /// to a different tenant, so callers can treat cross-tenant lookups as 404 instead of 403.
    /// </summary>
    Task<EFaturaDocumentRequest?> GetByIdAsync(string tenantId, Guid requestId, CancellationToken ct)
        => throw new NotSupportedException($"{GetType().Name} does not implement GetByIdAsync.");
    /// <summary>
    /// Lists all pending e-Fatura delivery requests for the tenant, with the row's session +
    /// last-known NIF/CPE metadata so the client can pre-fill a new session form without
    /// having to re-upload XLS files. Includes requests from any session in the tenant
    /// (including archived ones) since the source row stays available.
    /// </summary>
    Task<IReadOnlyList<EFaturaDocumentRequestItem>> ListOpenAsync(string tenantId, CancellationToken ct);
    /// <summary>
    /// Atomically claims the reminder slot for a still-open delivery request. The repo issues a SQL
    /// UPDATE gated on `SentUtc IS NULL OR SentUtc < notBefore` and RETURNING the resulting row,
    /// so the request must already be open AND within the 24h window in a single round-trip.
    /// </summary>
    /// <param name="notBefore">Threshold below which the reminder is considered already-sent.</param>
    /// <param name="sentUtc">Value to write as the new SentUtc when the claim succeeds.</param>
    Task<bool> TryClaimReminderAsync(string tenantId, Guid requestId, DateTimeOffset notBefore, DateTimeOffset sentUtc, CancellationToken ct)
        => throw new NotSupportedException($"{GetType().Name} does not implement TryClaimReminderAsync.");
    /// <summary>
    /// Releases a reminder claim when the subsequent SendGrid call failed — restores the request to
    /// its previous SentUtc so the next user request can claim it again.
    /// </summary>
    Task<bool> ReleaseReminderClaimAsync(string tenantId, Guid requestId, DateTimeOffset claimedSentUtc, DateTimeOffset? previousSentUtc, CancellationToken ct)
        => throw new NotSupportedException($"{GetType().Name} does not implement ReleaseReminderClaimAsync.");

    /// <summary>
    /// Closes the row's open request and records the document and match that satisfied it; false
    /// means no open request was left to resolve.
    /// </summary>
    Task<bool> ResolveOpenForMatchAsync(string tenantId, Guid rowId, Guid documentFileId, Guid matchId, CancellationToken ct);
}
