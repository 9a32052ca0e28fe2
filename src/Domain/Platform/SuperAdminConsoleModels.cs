/*
 * Immutable records for firm verification requests, platform audit entries and firm listing
 * queries, which compare by value.
 */
namespace PririVel.Domain.Platform;

/// <summary>
/// Claimed and recorded member numbers are separate fields, and the decider, decision time,
/// evidence and reason fields are nullable.
/// </summary>
public sealed record AccountingFirmVerification(
    Guid Id,
    string AccountingTenantId,
    AccountingFirmVerificationStatus Status,
    string ClaimedMemberNumber,
    string MemberNumber,
    string RequestedByUserId,
    DateTimeOffset RequestedUtc,
    string? DecidedByUserId,
    DateTimeOffset? DecidedUtc,
    string? EvidenceNote,
    string? DecisionReason);

public sealed record PlatformAuditEvent(
    Guid Id,
    string ActorUserId,
    string Action,
    string TargetType,
    string TargetId,
    DateTimeOffset OccurredUtc,
    string MetadataJson);

/// <summary>
/// With no arguments, Search and both status filters are null, Skip is 0 and Take is 25.
/// </summary>
public sealed record PlatformFirmQuery(
    string? Search = null,
    string? VerificationStatus = null,
    string? SubscriptionStatus = null,
    int Skip = 0,
    int Take = 25);
