/*
 * Records one accounting sponsorship tied to a relationship id, between a firm and a client
 * tenant, noting who requested, approved and decided it, and when it was requested, scheduled and
 * ended.
 */
namespace PririVel.Domain.Tenancy;

public sealed class AccountingSponsorship
{
    public required string Id { get; init; }
    public required string AccountingRelationshipId { get; init; }
    public required string AccountingTenantId { get; init; }
    public required string ClientTenantId { get; init; }
    public AccountingSponsorshipStatus Status { get; init; }
    public required string RequestedByUserId { get; init; }
    public string? ApprovedByUserId { get; init; }
    public DateTimeOffset RequestedUtc { get; init; }
    public DateTimeOffset? ScheduledForUtc { get; init; }
    public DateTimeOffset? EndedUtc { get; init; }
    public string? DecidedByUserId { get; init; }
}

public static class AccountingSponsorshipPolicy
{
    /// <summary>
    /// Sponsorship proposals stay valid for 30 days.
    /// </summary>
    public static readonly TimeSpan ProposalValidity = TimeSpan.FromDays(30);
}
