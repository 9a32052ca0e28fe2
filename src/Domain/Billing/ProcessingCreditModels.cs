using System;

namespace PririVel.Domain.Billing;

/// <summary>
/// Read-side view of one processing credit grant, carrying tenant, user and granter details
/// alongside the counts.
/// </summary>
public sealed class ProcessingCreditGrantSummary
{
    public Guid Id { get; set; }
    public Guid PackageDefinitionId { get; set; }
    public string PackageName { get; set; } = string.Empty;
    public string PackageKey { get; set; } = string.Empty;
    public string TenantId { get; set; } = string.Empty;
    public string? TenantName { get; set; }
    /// <summary>
    /// Null user fields fit a grant that is not tied to a single user; TargetType records which
    /// kind of target it has.
    /// </summary>
    public string? UserId { get; set; }
    public string? UserEmail { get; set; }
    public ProcessingCreditTargetType TargetType { get; set; }
    public ProcessingCreditSource Source { get; set; }
    public int InitialIngestionCredits { get; set; }
    public int InitialReprocessCredits { get; set; }
    /// <summary>
    /// Remaining counts start from the initial values and are drawn down as credits are used;
    /// nothing here keeps them within range.
    /// </summary>
    public int RemainingIngestionCredits { get; set; }
    public int RemainingReprocessCredits { get; set; }
    public string? GrantedByUserId { get; set; }
    public string? GrantedByUserEmail { get; set; }
    public string? ExternalReference { get; set; }
    /// <summary>
    /// Offsets keep the grant window comparable across time zones.
    /// </summary>
    public DateTimeOffset GrantedUtc { get; set; }
    public DateTimeOffset ExpiresUtc { get; set; }
}

/// <summary>
/// Same shape as the processing grant, but counts extra user slots and has no user target.
/// </summary>
public sealed class UserCapacityCreditGrantSummary
{
    public Guid Id { get; set; }
    public Guid PackageDefinitionId { get; set; }
    public string PackageName { get; set; } = string.Empty;
    public string PackageKey { get; set; } = string.Empty;
    public string TenantId { get; set; } = string.Empty;
    public string? TenantName { get; set; }
    public UserCapacityCreditSource Source { get; set; }
    public int InitialAdditionalUserSlots { get; set; }
    public int RemainingAdditionalUserSlots { get; set; }
    public string? GrantedByUserId { get; set; }
    public string? GrantedByUserEmail { get; set; }
    public string? ExternalReference { get; set; }
    public DateTimeOffset GrantedUtc { get; set; }
    public DateTimeOffset ExpiresUtc { get; set; }
}

/// <summary>
/// Same shape again, counting extra tenant slots a tenant may create.
/// </summary>
public sealed class TenantCreationCreditGrantSummary
{
    public Guid Id { get; set; }
    public Guid PackageDefinitionId { get; set; }
    public string PackageName { get; set; } = string.Empty;
    public string PackageKey { get; set; } = string.Empty;
    public string TenantId { get; set; } = string.Empty;
    public string? TenantName { get; set; }
    public TenantCreationCreditSource Source { get; set; }
    public int InitialAdditionalTenantSlots { get; set; }
    public int RemainingAdditionalTenantSlots { get; set; }
    public string? GrantedByUserId { get; set; }
    public string? GrantedByUserEmail { get; set; }
    public string? ExternalReference { get; set; }
    public DateTimeOffset GrantedUtc { get; set; }
    public DateTimeOffset ExpiresUtc { get; set; }
}
