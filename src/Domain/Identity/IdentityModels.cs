namespace PririVel.Domain.Identity;

/// <summary>
/// There is no None member. OwnsActiveTenants is 0, so a default value reads as a block.
/// </summary>
public enum UserAccountDeletionBlock
{
    OwnsActiveTenants = 0,
    PlatformAdministrator = 1,
}

public enum RefreshTokenRotationOutcome
{
    Rotated = 0,
    Invalid = 1,
}
