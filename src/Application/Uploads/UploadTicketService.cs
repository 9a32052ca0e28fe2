/*
 * Issues, claims and finishes upload tickets whose plaintext secret goes back to the caller once,
 * while the stored record keeps only its hash. A ticket is meant to move from issue to claim, then
 * to either complete or release; complete and release succeed only with the lease token the claim
 * returned. Describe, status and revoke only read or change existing records, and status and
 * revoke are scoped to the owning user. Every method reads time from the shared clock and limits
 * from the shared options.
 */
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Persistence;
using PririVel.Application.OAuth;
using PririVel.Domain.Uploads;
using PririVel.Options;
using Microsoft.Extensions.Options;

namespace PririVel.Application.Uploads;

/// <summary>
/// One-time, secret, tenant-scoped upload tickets.
///
/// Issuing is authenticated and tenant-bound. It runs in one transaction that
/// locks the caller identity, counts the user's pending tickets, and inserts,
/// or rejects at the cap. Consuming looks the <c>fru_</c> secret up by its hash
/// and claims the ticket with a lease.
/// </summary>
public sealed class UploadTicketService : IUploadTicketService
{
    /// <summary>
    /// ClaimAsync and DescribeAsync check this prefix with an ordinal comparison and reject strings
    /// without it before any hashing or repository lookup.
    /// </summary>
    public const string SecretPrefix = "fru_";
    /// <summary>
    /// Longer strings cannot be issued secrets and are rejected early, which also bounds the input
    /// passed to hashing.
    /// </summary>
    private const int MaxSecretLength = 128;

    private readonly IUploadTicketRepository _tickets;
    private readonly IUnitOfWork _uow;
    private readonly UploadTicketOptions _options;
    private readonly TimeProvider _clock;

    public UploadTicketService(
        IUploadTicketRepository tickets,
        IUnitOfWork uow,
        IOptions<UploadTicketOptions> options,
        TimeProvider? clock = null)
    {
        _tickets = tickets;
        _uow = uow;
        _options = options.Value;
        // With no clock injected, the system clock is used.
        _clock = clock ?? TimeProvider.System;
    }

    public async Task<UploadTicketIssueResult> IssueAsync(
        string userId, string tenantId, string kind, bool delegated, CancellationToken ct)
    {
        // Bad input returns Invalid before a transaction is opened, so nothing needs rolling back.
        if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(tenantId)
            || !UploadTicketKinds.IsValid(kind))
            return new UploadTicketIssueResult(UploadTicketIssueOutcome.Invalid, null);

        var now = _clock.GetUtcNow();
        // Only the hash of this value goes into the record; the plaintext leaves this method
        // solely inside the IssuedUploadTicket result.
        var secret = SecretPrefix + OAuthSecrets.NewSecret();
        var ticket = new UploadTicketRecord(
            Guid.NewGuid(),
            OAuthSecrets.Hash(secret),
            userId,
            tenantId,
            kind,
            delegated,
            "issued",
            MaxBytesFor(kind),
            now,
            now.AddSeconds(_options.TtlSeconds),
            null,
            null,
            null,
            null,
            null,
            null);

        await _uow.BeginAsync(ct);
        try
        {
            // Serialise this user's issuance so the count + insert cannot race.
            await _tickets.LockUserAsync(userId, ct);

            // The pending count uses the same now as the new ticket, and the cap is hit at
            // equality: with a cap of 5 and 5 pending, the sixth request is refused.
            if (await _tickets.CountPendingAsync(userId, now, ct) >= _options.MaxPendingPerUser)
            {
                await _uow.RollbackAsync(ct);
                return new UploadTicketIssueResult(UploadTicketIssueOutcome.TooManyPending, null);
            }

            await _tickets.InsertAsync(ticket, ct);
            await _uow.CommitAsync(ct);
        }
        catch
        {
            // Any failure inside the transaction is rolled back and rethrown, so callers see the
            // original exception.
            await _uow.RollbackAsync(ct);
            throw;
        }

        return new UploadTicketIssueResult(
            UploadTicketIssueOutcome.Issued,
            new IssuedUploadTicket(ticket.Id, secret, ticket.ExpiresUtc, ticket.MaxBytes));
    }

    /// <summary>
    /// Bounds e-invoice tickets at the 10 MiB spreadsheet ingestion ceiling.
    /// </summary>
    private int MaxBytesFor(string kind)
        => kind == "efatura"
            ? (int)Math.Min((long)_options.MaxBytes, 10L * 1024 * 1024)
            : _options.MaxBytes;

    /// <summary>
    /// The state-conditional single-use claim. A successful claim returns
    /// <see cref="UploadTicketClaimOutcome.Claimed"/> with a fresh lease token.
    /// </summary>
    public async Task<UploadTicketClaim> ClaimAsync(string secret, CancellationToken ct)
    {
        // Guid.Empty stands for no lease in every unclaimed outcome.
        var invalid = new UploadTicketClaim(UploadTicketClaimOutcome.Invalid, null, Guid.Empty);
        if (string.IsNullOrEmpty(secret) || secret.Length > MaxSecretLength
            || !secret.StartsWith(SecretPrefix, StringComparison.Ordinal))
            return invalid;

        // The hash must be computed the same way as at issue, or the lookup finds no row.
        var hash = OAuthSecrets.Hash(secret);
        var now = _clock.GetUtcNow();
        var lease = Guid.NewGuid();
        // The lease has its own expiry from LeaseSeconds, separate from the ticket's ExpiresUtc.
        var expires = now.AddSeconds(_options.LeaseSeconds);

        var claimed = await _tickets.TryClaimAsync(hash, lease, now, expires, ct);
        if (claimed is not null)
            return new UploadTicketClaim(UploadTicketClaimOutcome.Claimed, claimed, lease);

        // No claim. Distinguish the terminal states by reading the row.
        var existing = await _tickets.FindBySecretHashAsync(hash, ct);
        // Only completed returns the record, and it carries no lease. InProgress is decided by the
        // ticket's own expiry, not the lease expiry, and anything else, including a missing row,
        // is reported as Invalid.
        return existing switch
        {
            null => invalid,
            { Status: "completed" } => new UploadTicketClaim(
                UploadTicketClaimOutcome.Completed, existing, Guid.Empty),
            { Status: "consuming" } when existing.ExpiresUtc > now =>
                new UploadTicketClaim(UploadTicketClaimOutcome.InProgress, null, Guid.Empty),
            // Expired, or in any other state that could not be claimed.
            _ => invalid,
        };
    }

    public async Task<UploadTicketDescription?> DescribeAsync(string secret, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(secret) || secret.Length > MaxSecretLength
            || !secret.StartsWith(SecretPrefix, StringComparison.Ordinal))
            return null;

        var ticket = await _tickets.FindBySecretHashAsync(OAuthSecrets.Hash(secret), ct);
        if (ticket is null) return null;

        // Present the effective state a consumer would act on.
        var now = _clock.GetUtcNow();
        // For example, an issued ticket past ExpiresUtc maps to null, and so does the whole
        // result. A consuming ticket whose lease has lapsed shows as ready, while one with a live
        // lease shows as in_progress.
        var state = (ticket.Status, ticket.ExpiresUtc <= now) switch
        {
            ("completed", _) => "completed",
            ("issued", false) => "ready",
            ("consuming", false) =>
                ticket.LeaseExpiresUtc > now ? "in_progress" : "ready",
            _ => null,
        };

        return state is null ? null : new UploadTicketDescription(
            ticket.Id, ticket.TenantId, ticket.Kind, state, ticket.ExpiresUtc, ticket.MaxBytes);
    }

    public Task<bool> CompleteAsync(
        Guid ticketId, Guid leaseToken, string fingerprint, string resourceId,
        string technicalStatus, CancellationToken ct)
    {
        // Empty identifiers or blank fingerprint or resource id return false without touching the
        // repository.
        if (ticketId == Guid.Empty || leaseToken == Guid.Empty
            || string.IsNullOrWhiteSpace(fingerprint) || string.IsNullOrWhiteSpace(resourceId))
            return Task.FromResult(false);

        // A null technical status is stored as an empty string, and the completion time comes from
        // the clock.
        return _tickets.CompleteAsync(
            ticketId, leaseToken, fingerprint, resourceId, technicalStatus ?? "",
            _clock.GetUtcNow(), ct);
    }

    public Task<bool> ReleaseAsync(Guid ticketId, Guid leaseToken, CancellationToken ct)
    {
        // Without a real lease token no release is attempted.
        if (ticketId == Guid.Empty || leaseToken == Guid.Empty)
            return Task.FromResult(false);

        return _tickets.ReleaseAsync(ticketId, leaseToken, ct);
    }

    public async Task<UploadTicketStatus?> GetStatusAsync(Guid ticketId, string userId, CancellationToken ct)
    {
        // Returns null for empty input as well as for a ticket that is missing or belongs to
        // another user.
        if (ticketId == Guid.Empty || string.IsNullOrWhiteSpace(userId)) return null;
        var ticket = await _tickets.GetForOwnerAsync(ticketId, userId, ct);
        return ticket is null ? null
            : new UploadTicketStatus(
                ticket.Id, ticket.Kind, ticket.Status, ticket.ExpiresUtc,
                ticket.ResourceId, ticket.TechnicalStatus);
    }

    public Task<bool> RevokeAsync(Guid ticketId, string userId, CancellationToken ct)
    {
        // Revocation passes the user id through, so it is limited to that user's ticket.
        if (ticketId == Guid.Empty || string.IsNullOrWhiteSpace(userId))
            return Task.FromResult(false);

        return _tickets.RevokeAsync(ticketId, userId, ct);
    }

    /// <summary>
    /// With RetentionHours of 24, the cutoff passed to the repository is now minus 24 hours.
    /// </summary>
    public Task<int> PurgeExpiredAsync(CancellationToken ct)
        // Tickets are purged against a cutoff that lies the configured
        // retention before now.
        => _tickets.PurgeAsync(_clock.GetUtcNow().AddHours(-_options.RetentionHours), ct);
}
