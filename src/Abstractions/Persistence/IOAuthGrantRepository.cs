using PririVel.Domain.OAuth;

namespace PririVel.Abstractions.Persistence;

/// <summary>
/// Persistence for OAuth authorization requests and grants.
///
/// Token-hash contract: the repository and every caller handle SHA-256 hashes
/// only — never raw authorization codes, access tokens or refresh tokens.
/// Hashing happens in Application services.
/// </summary>
public interface IOAuthGrantRepository
{
    // ------------------------------------------------------------------
    // Eligibility & requests
    // ------------------------------------------------------------------

    /// <summary>
    /// True when the user owns a non-deleted AI package for the namespace.
    /// Drives the consent policy: an ineligible user gets a consent screen
    /// without "Always allow".
    /// </summary>
    Task<bool> IsEligibleAsync(string userId, string ns, CancellationToken ct);

    /// <summary>
    /// Persists a new authorization request; only requests that are still pending and not expired
    /// are returned by FindPendingRequestAsync, ClaimPendingRequestAsync and DecideRequestAsync.
    /// The hashing contract applies, so any code value inside the record is already hashed.
    /// </summary>
    Task InsertRequestAsync(OAuthAuthorizationRequestRecord request, CancellationToken ct);

    /// <summary>Pending request that did not expire yet, or null.</summary>
    Task<OAuthAuthorizationRequestRecord?> FindPendingRequestAsync(Guid requestId, DateTimeOffset nowUtc, CancellationToken ct);

    /// <summary>
    /// Claims the request for the user who just opened it. The first user to
    /// open the one-time <c>request_id</c> owns it; a later open by a
    /// different user (another session or browser) returns null. Returning the
    /// same row (idempotent) when the requesting user already owns it is not
    /// the storage's concern — the Application service decides what a winning
    /// claim means.
    /// </summary>
    /// <remarks>
    /// The default implementation rejects rather than pretending to bind, so a
    /// storage that does not bind requests fails loudly.
    /// </remarks>
    Task<OAuthAuthorizationRequestRecord?> ClaimPendingRequestAsync(Guid requestId, string userId, DateTimeOffset nowUtc, CancellationToken ct)
        => throw new NotSupportedException(
            $"{GetType().Name} must implement ClaimPendingRequestAsync: an authorization request has to be bound to the first user who opens it.");

    /// <summary>
    /// Atomically transitions pending → approved/denied, binding the user.
    /// Returns the decided request, or null when it was no longer pending
    /// (already decided, expired or purged) so the caller cannot decide twice.
    /// </summary>
    Task<OAuthAuthorizationRequestRecord?> DecideRequestAsync(Guid requestId, string userId, string status, DateTimeOffset nowUtc, CancellationToken ct);

    /// <summary>
    /// Deletes pending requests whose expiry passed before <paramref name="expiredBeforeUtc"/>.
    /// </summary>
    Task<int> PurgeRequestsAsync(DateTimeOffset expiredBeforeUtc, CancellationToken ct);

    // ------------------------------------------------------------------
    // Grants
    // ------------------------------------------------------------------

    /// <summary>
    /// Serializes grant creation per (user, client, resource) with a
    /// transaction-scoped advisory lock (released automatically at commit or
    /// rollback). Call it inside the transaction that decides a request and
    /// before looking up an equivalent grant, so two concurrent first-time
    /// approvals cannot both insert a grant — that would tear a one-time code
    /// out from under a parallel approval.
    /// </summary>
    Task LockUserClientResourceAsync(string userId, string clientId, string resource, CancellationToken ct);

    /// <summary>
    /// The single active grant for (user, client, resource) that covers
    /// <paramref name="normalizedScopes"/> (superset match), or null.
    /// </summary>
    Task<OAuthGrantRecord?> FindActiveEquivalentAsync(string userId, string clientId, string resource, string[] normalizedScopes, CancellationToken ct);

    /// <summary>
    /// Inserts the grant found missing by FindActiveEquivalentAsync. Call it inside the same
    /// transaction that holds LockUserClientResourceAsync, or two concurrent approvals can each
    /// insert a grant for the same user, client and resource.
    /// </summary>
    Task InsertGrantAsync(OAuthGrantRecord grant, CancellationToken ct);

    /// <summary>Grant row by id (any state), or null.</summary>
    Task<OAuthGrantRecord?> GetAsync(Guid grantId, CancellationToken ct);

    /// <summary>
    /// The grant when it is still usable: not revoked and not expired. Used by
    /// transport to attach an OAuth token to a tool call (then checking
    /// environment and scopes); never returns a revoked or expired grant.
    /// </summary>
    Task<OAuthGrantRecord?> FindUsableAsync(Guid grantId, CancellationToken ct);

    /// <summary>True when the grant can still be used: not revoked, not expired.</summary>
    Task<bool> IsUsableAsync(Guid grantId, CancellationToken ct);

    /// <summary>
    /// Refreshes last_used_at, but only when the previous value is null or
    /// older than <paramref name="minInterval"/> (batch updates, not per call).
    /// </summary>
    Task TouchLastUsedAsync(Guid grantId, DateTimeOffset nowUtc, TimeSpan minInterval, CancellationToken ct);

    /// <summary>
    /// Active (not revoked, not expired) grants of a user, newest first, with
    /// client details for "Connected AI apps".
    /// </summary>
    Task<IReadOnlyList<OAuthGrantSummary>> ListActiveForUserAsync(string userId, CancellationToken ct);

    /// <summary>
    /// Revokes one grant and its token pairs, scoped to the owner and client.
    /// Returns false when the grant is not an active grant of that client and
    /// user. (Tenant revocation reuses this method with the tenant owner's user
    /// id as <paramref name="ownerUserId"/> — a grant is per user, not per
    /// tenant.)
    /// </summary>
    Task<bool> RevokeAsync(Guid grantId, string ownerUserId, string clientId, string reason, DateTimeOffset nowUtc, CancellationToken ct);

    /// <summary>Revokes every grant of the user and its token pairs.</summary>
    Task<int> RevokeAllForUserAsync(string userId, string reason, DateTimeOffset nowUtc, CancellationToken ct);

    /// <summary>
    /// Grant id owning a refresh token hash, or null. Used by the refresh
    /// route to find which grant to revoke on refresh-token reuse, without
    /// touching the grant's tokens in the forbidden access/refresh branch.
    /// </summary>
    Task<Guid?> FindGrantIdByRefreshTokenAsync(string tokenHash, CancellationToken ct);
}
