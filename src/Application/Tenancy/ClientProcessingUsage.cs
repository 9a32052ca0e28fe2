namespace PririVel.Application.Tenancy;

/// <summary>
/// One client's processing usage over one calendar month: how much of the
/// month's limit it consumed — the client's own counters, not a share of the firm's.
/// </summary>
/// <param name="ClientTenantId">The client's tenant id.</param>
/// <param name="ClientName">Client legal or display name; <c>null</c> when the client tenant can't be resolved
/// (deleted, or not found) — the relationship and its usage row may still exist.</param>
/// <param name="RelationshipId">Id of the relationship linking the client to the firm.</param>
/// <param name="Consumed">Processing consumed over the month.</param>
/// <param name="Limit">The limit the figure is measured against.</param>
public sealed record ClientProcessingUsage(
    string ClientTenantId,
    string? ClientName,
    string RelationshipId,
    int Consumed,
    int Limit,
    string? UnavailableReason = null);
