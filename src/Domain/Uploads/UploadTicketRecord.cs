/*
 * Immutable records describe upload tickets: the stored form keeps only a hash of the secret plus
 * optional lease and completion fields, while the issue and claim results pair an outcome with an
 * optional ticket.
 */
namespace PririVel.Domain.Uploads;

public sealed record UploadTicketRecord(
    Guid Id,
    string SecretHash,
    string UserId,
    string TenantId,
    string Kind,
    bool Delegated,
    string Status,
    int MaxBytes,
    DateTimeOffset CreatedUtc,
    DateTimeOffset ExpiresUtc,
    Guid? LeaseToken,
    DateTimeOffset? LeaseExpiresUtc,
    string? Fingerprint,
    string? ResourceId,
    string? TechnicalStatus,
    DateTimeOffset? CompletedUtc);

public sealed record IssuedUploadTicket(
    Guid Id,
    string Secret,
    DateTimeOffset ExpiresUtc,
    int MaxBytes);

public sealed record UploadTicketIssueResult(
    UploadTicketIssueOutcome Outcome,
    IssuedUploadTicket? Ticket);

/// <summary>
/// Ticket is nullable but LeaseToken is not, so a claim always carries some Guid.
/// </summary>
public sealed record UploadTicketClaim(
    UploadTicketClaimOutcome Outcome,
    UploadTicketRecord? Ticket,
    Guid LeaseToken);
