/*
 * Holds the data shapes for three credit families: processing credits split into ingestion and
 * reprocess, extra user slots, and extra tenant slots. Each family has a package definition, a
 * grant carrying initial and remaining counts with grant and expiry times, a consumption row
 * pointing back at its grant through GrantId, a balance record and a consume-result record. The
 * summary classes repeat a grant's fields and add names and emails for display. Only tenant
 * creation has an allocation type, tying a created tenant to a grant. No type here contains logic;
 * all are property bags or positional records.
 */
using System;

namespace PririVel.Domain.Billing;

/// <summary>
/// Carries every field of ProcessingCreditGrant plus PackageName, PackageKey, TenantName, UserEmail
/// and GrantedByUserEmail, so a list of grants can be shown without looking up packages, tenants or
/// users again.
/// </summary>
public sealed class ProcessingCreditGrantSummary
{
    public Guid Id { get; set; }
    public Guid PackageDefinitionId { get; set; }
    /// <summary>
    /// Non-nullable strings start as string.Empty, so a freshly built summary holds no null here
    /// even before it is filled.
    /// </summary>
    public string PackageName { get; set; } = string.Empty;
    public string PackageKey { get; set; } = string.Empty;
    public string TenantId { get; set; } = string.Empty;
    public string? TenantName { get; set; }
    public string? UserId { get; set; }
    public string? UserEmail { get; set; }
    public ProcessingCreditTargetType TargetType { get; set; }
    public ProcessingCreditSource Source { get; set; }
    public int InitialIngestionCredits { get; set; }
    public int InitialReprocessCredits { get; set; }
    public int RemainingIngestionCredits { get; set; }
    public int RemainingReprocessCredits { get; set; }
    public string? GrantedByUserId { get; set; }
    public string? GrantedByUserEmail { get; set; }
    public string? ExternalReference { get; set; }
    public DateTimeOffset GrantedUtc { get; set; }
    public DateTimeOffset ExpiresUtc { get; set; }
}

/// <summary>
/// Same fields as UserCapacityCreditGrant with package, tenant and granter names added; unlike the
/// processing summary it has no user or target fields, because that grant has none either.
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
/// Tenant-slot counterpart of the summaries above, built on the fields of
/// TenantCreationCreditGrant.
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

/// <summary>
/// A processing credit package as sold or granted: how many ingestion and reprocess credits one
/// grant carries, and for how many days.
/// </summary>
public sealed class ProcessingPackageDefinition
{
    public Guid Id { get; set; }
    public string Key { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public ProcessingPackageType Type { get; set; }
    /// <summary>
    /// Decimal keeps a price such as 19.99 exact, which a double could not.
    /// </summary>
    public decimal PriceEur { get; set; }
    public string? StripePriceId { get; set; }
    public int IngestionCredits { get; set; }
    public int ReprocessCredits { get; set; }
    /// <summary>
    /// A whole-day count; nothing in this type turns it into an ExpiresUtc.
    /// </summary>
    public int ValidityDays { get; set; }
    public bool IsActive { get; set; }
    public string? Notes { get; set; }
    public DateTimeOffset CreatedUtc { get; set; }
    public DateTimeOffset UpdatedUtc { get; set; }
}

/// <summary>
/// One processing credit grant with its remaining counts.
/// </summary>
public sealed class ProcessingCreditGrant
{
    public Guid Id { get; set; }
    public Guid PackageDefinitionId { get; set; }
    public string TenantId { get; set; } = string.Empty;
    public string? UserId { get; set; }
    public ProcessingCreditTargetType TargetType { get; set; }
    public ProcessingCreditSource Source { get; set; }
    public int InitialIngestionCredits { get; set; }
    public int InitialReprocessCredits { get; set; }
    /// <summary>
    /// Setters accept any int, so keeping the Remaining counts between zero and their Initial
    /// values is left to the code that changes them.
    /// </summary>
    public int RemainingIngestionCredits { get; set; }
    public int RemainingReprocessCredits { get; set; }
    public string? GrantedByUserId { get; set; }
    public string? ExternalReference { get; set; }
    public DateTimeOffset GrantedUtc { get; set; }
    public DateTimeOffset ExpiresUtc { get; set; }
}

/// <summary>
/// One append-only usage row: credits of one kind taken from one grant.
/// </summary>
public sealed class ProcessingCreditConsumption
{
    public Guid Id { get; set; }
    /// <summary>
    /// Matches the Id of the ProcessingCreditGrant the credits were drawn from.
    /// </summary>
    public Guid GrantId { get; set; }
    public string TenantId { get; set; } = string.Empty;
    public string? UserId { get; set; }
    public ProcessingCreditKind Kind { get; set; }
    public int Quantity { get; set; }
    public string Reason { get; set; } = string.Empty;
    public string? ReferenceId { get; set; }
    public DateTimeOffset ConsumedUtc { get; set; }
}

/// <summary>
/// Spendable processing credits: the totals, then the user and tenant buckets they add up from.
/// </summary>
public sealed record ProcessingCreditBalance(
    int IngestionAvailable,
    int ReprocessAvailable,
    int UserIngestionAvailable,
    int TenantIngestionAvailable,
    int UserReprocessAvailable,
    int TenantReprocessAvailable);

/// <summary>
/// Outcome of a spend: whether it went through, how much was asked and how much was taken.
/// </summary>
public sealed record ProcessingCreditConsumeResult(bool Success, int Requested, int Consumed);

/// <summary>
/// Package of additional user slots, with price, optional Stripe price id, validity length and
/// active flag laid out as in ProcessingPackageDefinition.
/// </summary>
public sealed class UserCapacityPackageDefinition
{
    public Guid Id { get; set; }
    public string Key { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public UserCapacityPackageType Type { get; set; }
    public decimal PriceEur { get; set; }
    public string? StripePriceId { get; set; }
    public int AdditionalUserSlots { get; set; }
    public int ValidityDays { get; set; }
    public bool IsActive { get; set; }
    public string? Notes { get; set; }
    public DateTimeOffset CreatedUtc { get; set; }
    public DateTimeOffset UpdatedUtc { get; set; }
}

/// <summary>
/// Held by a tenant only: there is no UserId or target type here, unlike ProcessingCreditGrant.
/// </summary>
public sealed class UserCapacityCreditGrant
{
    public Guid Id { get; set; }
    public Guid PackageDefinitionId { get; set; }
    public string TenantId { get; set; } = string.Empty;
    public UserCapacityCreditSource Source { get; set; }
    public int InitialAdditionalUserSlots { get; set; }
    public int RemainingAdditionalUserSlots { get; set; }
    public string? GrantedByUserId { get; set; }
    public string? ExternalReference { get; set; }
    public DateTimeOffset GrantedUtc { get; set; }
    public DateTimeOffset ExpiresUtc { get; set; }
}

public sealed class UserCapacityCreditConsumption
{
    public Guid Id { get; set; }
    public Guid GrantId { get; set; }
    public string TenantId { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so a slot consumption can be recorded without naming a user, even though the grant
    /// itself is tenant-wide.
    /// </summary>
    public string? UserId { get; set; }
    public int Quantity { get; set; }
    public string Reason { get; set; } = string.Empty;
    public string? ReferenceId { get; set; }
    public DateTimeOffset ConsumedUtc { get; set; }
}

/// <summary>
/// A single count of spendable user slots, with no user and tenant split as in
/// ProcessingCreditBalance.
/// </summary>
public sealed record UserCapacityCreditBalance(int Available);

/// <summary>
/// Positional record with value equality, so two results with the same Success, Requested and
/// Consumed compare equal; nothing here ties Consumed to Requested.
/// </summary>
public sealed record UserCapacityCreditConsumeResult(bool Success, int Requested, int Consumed);

public sealed class TenantCreationPackageDefinition
{
    public Guid Id { get; set; }
    public string Key { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public TenantCreationPackageType Type { get; set; }
    public decimal PriceEur { get; set; }
    public string? StripePriceId { get; set; }
    public int AdditionalTenantSlots { get; set; }
    public int ValidityDays { get; set; }
    public bool IsActive { get; set; }
    public string? Notes { get; set; }
    public DateTimeOffset CreatedUtc { get; set; }
    public DateTimeOffset UpdatedUtc { get; set; }
}

/// <summary>
/// Mirrors UserCapacityCreditGrant but counts additional tenant slots.
/// </summary>
public sealed class TenantCreationCreditGrant
{
    public Guid Id { get; set; }
    public Guid PackageDefinitionId { get; set; }
    public string TenantId { get; set; } = string.Empty;
    public TenantCreationCreditSource Source { get; set; }
    public int InitialAdditionalTenantSlots { get; set; }
    public int RemainingAdditionalTenantSlots { get; set; }
    public string? GrantedByUserId { get; set; }
    public string? ExternalReference { get; set; }
    public DateTimeOffset GrantedUtc { get; set; }
    public DateTimeOffset ExpiresUtc { get; set; }
}

public sealed class TenantCreationCreditConsumption
{
    public Guid Id { get; set; }
    public Guid GrantId { get; set; }
    public string TenantId { get; set; } = string.Empty;
    /// <summary>
    /// Kept apart from TenantId, so one row names both the tenant recorded on the consumption and
    /// the tenant that was created; defaults to string.Empty rather than null.
    /// </summary>
    public string CreatedTenantId { get; set; } = string.Empty;
    public int Quantity { get; set; }
    public string Reason { get; set; } = string.Empty;
    public string? ReferenceId { get; set; }
    public DateTimeOffset ConsumedUtc { get; set; }
}

/// <summary>
/// Links a created tenant to the grant whose slot paid for it, for the life of that grant.
/// </summary>
public sealed class TenantCreationCreditAllocation
{
    public Guid Id { get; set; }
    public Guid GrantId { get; set; }
    public string TenantId { get; set; } = string.Empty;
    public string CreatedTenantId { get; set; } = string.Empty;
    /// <summary>
    /// Grant and expiry times sit on the allocation itself, so the life of the link can be read
    /// without loading the grant.
    /// </summary>
    public DateTimeOffset GrantedUtc { get; set; }
    public DateTimeOffset ExpiresUtc { get; set; }
}

/// <summary>
/// Tenant-slot counterpart of UserCapacityCreditBalance.
/// </summary>
public sealed record TenantCreationCreditBalance(int Available);

public sealed record TenantCreationCreditConsumeResult(bool Success, int Requested, int Consumed);
