namespace PririVel.Domain.Platform;

// Cross-firm, operator-facing read models. Team members are identified by
// plain UserId/email strings.

/// <summary>
/// Read model for one firm (tenant): identity, client counts, subscription,
/// pool credits and verification state.
/// </summary>
public sealed record PlatformFirmSummary(
    string TenantId,
    string Name,
    string Nif,
    int ActiveClientCount,
    int PendingClientCount,
    string SubscriptionStatus,
    string? PlanKey,
    DateTime? CurrentPeriodEndUtc,
    bool CancelAtPeriodEnd,
    int PoolRemainingIngestionCredits,
    string VerificationStatus,
    DateTimeOffset? VerificationDecidedUtc,
    string VerificationMemberNumber);

/// <summary>
/// One team member for a firm.
/// </summary>
public sealed record PlatformFirmMember(
    string UserId,
    string Email,
    string Name,
    string Role);

/// <summary>
/// Full detail for one firm: the summary plus the claimed member number, the
/// verification evidence note, the verification decision reason, and the
/// member roster.
/// </summary>
public sealed record PlatformFirmDetail(
    PlatformFirmSummary Summary,
    string ClaimedMemberNumber,
    string? VerificationEvidenceNote,
    string? VerificationDecisionReason,
    IReadOnlyList<PlatformFirmMember> Members);

/// <summary>
/// Query for the users roster. All fields optional.
/// </summary>
public sealed record PlatformUserQuery(
    string? Search = null,
    bool? Disabled = null,
    int Skip = 0,
    int Take = 25);
