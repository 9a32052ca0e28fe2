using PririVel.Abstractions.Persistence;

namespace PririVel.Application.Tenancy;

/// <summary>
/// One client's processing consumption inside a month window for the firm's
/// portfolio dashboard — the client's own counters, not a share of the firm's.
/// </summary>
/// <param name="ClientName"><c>null</c> when the client tenant can't be resolved
/// (deleted, or not found) — the relationship and its usage row may still exist.</param>
public record ClientProcessingUsage(
    string ClientTenantId,
    string? ClientName,
    string AccountingRelationshipId,
    int Consumed,
    int Limit,
    string? UnavailableReason = null);
