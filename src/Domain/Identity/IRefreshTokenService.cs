using PririVel.Domain.Tenancy;

namespace PririVel.Domain.Identity;

/// <summary>
/// A stored token keeps only its hash, and tokens in one family share FamilyId.
/// </summary>
public sealed record RefreshTokenRecord(
	Guid Id,
	Guid FamilyId,
	string UserId,
	string TokenHash,
	string? DeviceLabel,
	DateTimeOffset CreatedUtc,
	DateTimeOffset ExpiresUtc,
	DateTimeOffset AbsoluteExpiresUtc,
	DateTimeOffset? RotatedUtc,
	DateTimeOffset? RevokedUtc);

public sealed record IssuedRefreshToken(
	string Token,
	DateTimeOffset ExpiresUtc);

public sealed record RefreshTokenRotation(
	RefreshTokenRotationOutcome Outcome,
	string? UserId,
	string? Email,
	IssuedRefreshToken? Next)
{
	/// <summary>
	/// Shared failure result with no user, email or next token, so callers check Outcome before
	/// reading the nullable fields.
	/// </summary>
	public static RefreshTokenRotation Invalid { get; } =
		new(RefreshTokenRotationOutcome.Invalid, null, null, null);
}

/// <summary>
/// Data needed by domain account-deletion policy without exposing HTTP DTOs
/// or persistence types to the domain layer.
/// </summary>
public sealed record AccountDeletionMembership(
	string TenantId,
	string TenantName,
	TenantUserRole Role,
	TenantClosureState ClosureState,
	int OtherActiveOwnerCount)
{
	/// <summary>
	/// Counts both owner and superowner as owners, so removal rules treat either role as one that
	/// needs another active owner to remain.
	/// </summary>
	public bool IsOwnerOrAbove => Role is TenantUserRole.owner or TenantUserRole.superowner;
}

/// <summary>
/// Loosely coupled tenant summary surfaced to the identity owner during
/// account-deletion planning.
/// </summary>
public sealed record AccountDeletionTenant(
	string TenantId,
	string Name,
	TenantUserRole Role);
