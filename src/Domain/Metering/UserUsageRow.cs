namespace PririVel.Domain.Metering;

using System;

// One ranked row of the per-user usage page: a user's logins and engagement over the viewed
// window. TenantId is carried but not shown in the table.
public sealed record UserUsageRow(
    string TenantId,
    string UserId,
    string DisplayName,
    int Logins,
    DateTimeOffset? LastLoginUtc,
    DateTimeOffset LastSeenUtc,
    int Sessions,
    long TotalSeconds,
    int PageViews);
