/*
 * Decides password sign-in, Google sign-in, registration and email-status outcomes for a user
 * found by email, using the user, credential and profile repositories. Each public method starts
 * with GetByEmailAsync and branches on whether the user exists, is disabled, has a confirmed
 * email, has a password or has finished onboarding. Password sign-in runs these checks in a fixed
 * order and validates the password last. Google sign-in may create the user and confirm its email,
 * and registration stores BCrypt hashes.
 */
using PririVel.Abstractions.Persistence;
using BCrypt.Net;
using PririVel.Domain.Google;
using PririVel.Domain.Identity;
using PririVel.Common.Text;

namespace PririVel.Application.Identity;

public sealed class AuthCoreService
{
    private readonly IUserRepository _users;
    private readonly IUserCredentialRepository _credentials;
    private readonly IUserProfileRepository _profiles;

    public AuthCoreService(
        IUserRepository users,
        IUserCredentialRepository credentials,
        IUserProfileRepository profiles)
    {
        _users = users;
        _credentials = credentials;
        _profiles = profiles;
    }

    /// <summary>
    /// Wraps AuthenticateWithPasswordAsync and drops the user, returning only the outcome and its
    /// message.
    /// </summary>
    public async Task<(bool Success, string? Message)> LoginWithPasswordAsync(
        string email, string password, CancellationToken ct)
    {
        var (success, message, _) = await AuthenticateWithPasswordAsync(email, password, ct);
        return (success, message);
    }

    public async Task<(bool Success, string? Message, AppUser? User)> AuthenticateWithPasswordAsync(
        string email, string password, CancellationToken ct)
    {
        var user = await _users.GetByEmailAsync(email, ct);
        if (user is null)
            return (false, "Utilizador nao encontrado", null);
        // The disabled and unconfirmed checks come before the password check, so such accounts get
        // their own message whatever password was sent, and the credential store is not queried
        // for them.
        if (user.DisabledUtc is not null)
            return (false, "Conta desativada", null);
        if (user.EmailConfirmedUtc is null)
            return (false, "Email not confirmed", null);

        var passwordOk = await _credentials.ValidatePasswordAsync(user.Id, password, ct);
        if (!passwordOk)
            return (false, "Password invalida", null);

        // Message is null only on success, and only this path returns a user.
        return (true, null, user);
    }

    public async Task<LoginWithGoogleResult> LoginWithGoogleAsync(
        string email, string googleSub, GoogleOAuthToken token, CancellationToken ct)
    {
        var user = await _users.GetByEmailAsync(email, ct);
        if (user is null)
        {
            // An unknown email becomes a new account only when Google supplied a refresh token;
            // without one the caller is asked to get consent again and nothing is created.
            if (string.IsNullOrWhiteSpace(token.RefreshToken))
                return LoginWithGoogleResult.RequiresReconsentResult();

            // The new user is stamped as email-confirmed at creation and has no password or
            // profile, so this path always ends in RequiresOnboarding.
            user = new AppUser
            {
                Id = Guid.NewGuid().ToString(),
                Email = email,
                EmailConfirmedUtc = DateTimeOffset.UtcNow,
            };
            await _users.CreateAsync(user, ct);
            // The token is bound to the user by setting a property on the caller's object; it is
            // not saved here.
            token.UserId = user.Id;
            return LoginWithGoogleResult.RequiresOnboardingResult(user.Id);
        }

        // This is set before the disabled check, so the token carries the user id even when the
        // result is Blocked.
        token.UserId = user.Id;

        if (user.DisabledUtc is not null)
            return LoginWithGoogleResult.BlockedResult("Conta desativada");

        // A Google sign-in confirms a previously unconfirmed email, both on the loaded user and in
        // the repository.
        if (user.EmailConfirmedUtc is null)
        {
            user.EmailConfirmedUtc = DateTimeOffset.UtcNow;
            await _users.MarkEmailConfirmedAsync(user.Id, ct);
        }

        var onboardingDone = await _profiles.IsOnboardingCompleteAsync(user.Id, ct);
        if (!onboardingDone)
            return LoginWithGoogleResult.RequiresOnboardingResult(user.Id);

        return LoginWithGoogleResult.SuccessResult(user.Id);
    }

    public async Task<(bool Success, string? Message, string? UserId)> RegisterAsync(
        string email, string password, string phone, CancellationToken ct)
    {
        var existing = await _users.GetByEmailAsync(email, ct);
        if (existing is not null)
        {
            // An existing email can be claimed here only when it has neither a password nor a
            // confirmed email; the password and profile are then written onto that existing id
            // instead of creating a new user.
            var hasPassword = await _credentials.HasPasswordAsync(existing.Id, ct);
            if (hasPassword || existing.EmailConfirmedUtc is not null)
                return (false, "E-mail already in use. Recover your password.", null);

            var hash = BCrypt.Net.BCrypt.HashPassword(password);
            await _credentials.UpsertAsync(existing.Id, hash, ct);
            await _profiles.UpsertAsync(new UserProfile
            {
                UserId = existing.Id,
                Phone = phone,
                CountryCode = "PT",
            }, ct);
            return (true, null, existing.Id);
        }

        // The new user has no EmailConfirmedUtc, so AuthenticateWithPasswordAsync refuses it until
        // the email is confirmed.
        var userId = Guid.NewGuid().ToString();
        await _users.CreateAsync(new AppUser { Id = userId, Email = email }, ct);

        var newHash = BCrypt.Net.BCrypt.HashPassword(password);
        await _credentials.UpsertAsync(userId, newHash, ct);
        await _profiles.UpsertAsync(new UserProfile
        {
            UserId = userId,
            Phone = phone,
            CountryCode = "PT",
        }, ct);

        return (true, null, userId);
    }

    public async Task<EmailCheckResult> CheckEmailAsync(string email, CancellationToken ct)
    {
        var user = await _users.GetByEmailAsync(email, ct);
        if (user is null)
            return EmailCheckResult.NotExists();
        var hasPassword = await _credentials.HasPasswordAsync(user.Id, ct);
        // Unlike password sign-in, a disabled account is not cut short: all four flags are
        // reported together.
        var onboardingDone = await _profiles.IsOnboardingCompleteAsync(user.Id, ct);
        var emailConfirmed = user.EmailConfirmedUtc is not null;
        return EmailCheckResult.Exists(hasPassword, onboardingDone, emailConfirmed, user.DisabledUtc is not null);
    }
}
