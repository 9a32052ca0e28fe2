using PririVel.Domain.Knowledge;

namespace PririVel.Domain.Platform;

/// <summary>
/// Summary of a platform user, with the platform role and the number of
/// tenants the user belongs to.
/// </summary>
public sealed record PlatformUserSummary(
    string Id,
    string Email,
    string Name,
    bool EmailConfirmed,
    DateTimeOffset? DisabledUtc,
    DateTimeOffset CreatedUtc,
    int TenantCount,
    string PlatformRole);

/// <summary>
/// One tenant membership of a platform user.
/// </summary>
public sealed record PlatformUserMembership(
    string TenantId,
    string TenantName,
    string Role);

/// <summary>
/// Detail envelope returned for a single platform user — the summary plus the
/// user's tenant memberships.
/// </summary>
public sealed record PlatformUserDetail(
    PlatformUserSummary Summary,
    IReadOnlyList<PlatformUserMembership> Memberships);

/// <summary>
/// Generic page windowing wrapper for the cross-tenant directory endpoints.
/// </summary>
public sealed record PlatformPage<T>(
    IReadOnlyList<T> Items,
    int Total,
    int Skip,
    int Take);

/// <summary>
/// Query contract for the cross-tenant Knowledge library list.
/// <see cref="Domain"/>, <see cref="Active"/>, <see cref="Verified"/>
/// are optional facets.
/// </summary>
public sealed record PlatformKnowledgeQuery(
    string? Search = null,
    KnowledgeDomain? Domain = null,
    bool? Active = null,
    bool? Verified = null,
    int Skip = 0,
    int Take = 25);
