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

/// <summary>
/// Outcome of a Google sign-in: exactly one of the four flags is true. UserId is set on success and
/// when onboarding is still due; Message only on a block.
/// </summary>
public sealed record LoginWithGoogleResult(
    bool Success,
    bool RequiresOnboarding,
    bool RequiresReconsent,
    bool Blocked,
    string? UserId,
    string? Message)
{
    public static LoginWithGoogleResult SuccessResult(string userId) => new(true, false, false, false, userId, null);

    public static LoginWithGoogleResult RequiresOnboardingResult(string userId) => new(false, true, false, false, userId, null);

    /// <summary>
    /// A new account needs Google's consent again when no refresh token came with the sign-in.
    /// </summary>
    public static LoginWithGoogleResult RequiresReconsentResult() => new(false, false, true, false, null, null);

    public static LoginWithGoogleResult BlockedResult(string message) => new(false, false, false, true, null, message);
}

/// <summary>
/// What the sign-in page needs to know about an email; every flag is false when no user has it.
/// </summary>
public sealed record EmailCheckResult(
    bool UserExists,
    bool HasPassword,
    bool OnboardingDone,
    bool EmailConfirmed,
    bool Disabled)
{
    public static EmailCheckResult NotExists() => new(false, false, false, false, false);

    public static EmailCheckResult Exists(bool hasPassword, bool onboardingDone, bool emailConfirmed, bool disabled)
        => new(true, hasPassword, onboardingDone, emailConfirmed, disabled);
}
