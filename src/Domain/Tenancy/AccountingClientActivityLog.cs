/*
 * Describes a query over one client tenant's activity log. The filter narrows entries by type and
 * time window and picks a page, and the page carries the items found plus a total.
 */
namespace PririVel.Domain.Tenancy;

public sealed record AccountingClientActivityItem(
    Guid Id,
    AccountingClientActivityType Type,
    DateTimeOffset OccurredUtc,
    string? ActorUserId,
    string? ActorName,
    string? ActorEmail,
    string Context,
    Guid? DocumentFileId,
    Guid? EFaturaImportId,
    Guid? EFaturaRecordId);

public sealed class AccountingClientActivityFilter
{
    public required string TenantId { get; init; }
    public IReadOnlyList<AccountingClientActivityType>? Types { get; init; }
    public DateTimeOffset? FromUtc { get; init; }
    public DateTimeOffset? ToUtc { get; init; }
    /// <summary>
    /// Page starts at 1 and PageSize at 25 when the caller sets neither.
    /// </summary>
    public int Page { get; init; } = 1;
    public int PageSize { get; init; } = 25;
}

public sealed class AccountingClientActivityPage
{
    /// <summary>
    /// Defaults to an empty array, so a page built without items enumerates as empty rather than
    /// null.
    /// </summary>
    public IReadOnlyList<AccountingClientActivityItem> Items { get; init; } = Array.Empty<AccountingClientActivityItem>();
    public int Total { get; init; }
}
