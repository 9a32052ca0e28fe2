namespace PririVel.Domain.Tenancy;

/// <summary>
/// Records that a writer acted on a corporate document on behalf of the owner's
/// accounting firm, under an active delegation. Absence means the write needed
/// no delegation (a normal member of the corporate tenant).
/// </summary>
public sealed class DocumentDelegatedProvenance
{
    /// <summary>
    /// Names the relationship whose delegation allowed the write.
    /// </summary>
    public required string AccountingRelationshipId { get; init; }
    public required string ActorUserId { get; init; }

    /// <summary>
    /// Denormalised display name of the actor at the time of the write. It outlives
    /// the access grant: the actor's firm can later revoke them, and provenance
    /// still needs to name who acted. Null where the audit event wasn't supplied one.
    /// </summary>
    public string? ActorName { get; init; }

    /// <summary>Denormalised contact email of the actor — same rationale as <see cref="ActorName"/>.</summary>
    public string? ActorEmail { get; init; }

    /// <summary>
    /// Set when the provenance is recorded; required, unlike the optional actor name and email.
    /// </summary>
    public required DateTimeOffset CreatedUtc { get; init; }
}
