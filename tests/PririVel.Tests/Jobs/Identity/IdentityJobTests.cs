/*
 * Integration tests for the identity services, with every call made through Scenario's WithAsync
 * or DoAsync on a service provider. Sent e-mails and the tokens in their links are read back
 * through the fixture and the scenario. Each test creates its own users with fresh addresses, so
 * tests share no accounts. The tests cover the confirmation gate on password sign-in, the
 * registration risk policy, Google sign-in, refresh-token rotation and revocation, confirmation
 * and welcome e-mails, password reset, account deletion with reauthentication, and the
 * upload-ticket lifecycle.
 */
using Microsoft.Extensions.DependencyInjection;
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Persistence;
using PririVel.Application.Identity;
using PririVel.Domain.Google;
using PririVel.Domain.Identity;
using PririVel.Domain.Security;
using PririVel.Domain.Uploads;
using PririVel.Tests.App;
using PririVel.Tests.Database;

namespace PririVel.Tests.Jobs.Identity;

/// <summary>Sign-up and sign-in, refresh tokens, e-mail confirmation and welcome,
/// password reset, account deletion, upload tickets.</summary>
[Collection(DatabaseCollection.Name)]
public sealed class IdentityJobTests(AppFixture app)
{
    private readonly Scenario _scenario = new(app);
    private static readonly CancellationToken Ct = CancellationToken.None;

    [Fact]
    public async Task SignUpNeedsAConfirmedEmailThenSignsInAndCompletesOnboarding()
    {
        var email = Scenario.NewEmail();
        // The result is a tuple of success, a value this test ignores, and the new user's id.
        var (ok, _, userId) = await _scenario.WithAsync(sp => sp.GetRequiredService<AuthCoreService>().RegisterAsync(email, Scenario.Password, "+351912345678", Ct));
        Assert.True(ok);
        // A correct password is still refused until the address is confirmed, with this exact
        // reason text.
        Assert.Equal((false, "Email not confirmed"), await _scenario.WithAsync(sp => sp.GetRequiredService<AuthCoreService>().LoginWithPasswordAsync(email, Scenario.Password, Ct)));

        // Sends the confirmation e-mail. LinkTokenTo then takes the token from the link in the
        // last message to that address.
        await _scenario.DoAsync(sp => sp.GetRequiredService<EmailConfirmationService>().RequestConfirmationAsync(userId!, email, "https://app.example.pt", Ct));
        Assert.Equal(userId, await _scenario.WithAsync(sp => sp.GetRequiredService<EmailConfirmationService>().ConfirmAsync(_scenario.LinkTokenTo(email), Ct)));

        Assert.Equal((false, "Password invalida"), await _scenario.WithAsync(sp => sp.GetRequiredService<AuthCoreService>().LoginWithPasswordAsync(email, "wrong", Ct)));
        // Sign-in with the address in upper case succeeds, so the lookup ignores case.
        Assert.Equal((true, (string?)null), await _scenario.WithAsync(sp => sp.GetRequiredService<AuthCoreService>().LoginWithPasswordAsync(email.ToUpperInvariant(), Scenario.Password, Ct)));
        // Registering the same address again fails, even with a different password.
        Assert.False((await _scenario.WithAsync(sp => sp.GetRequiredService<AuthCoreService>().RegisterAsync(email, "Outra-Passw0rd", "", Ct))).Success);

        // The four positional flags are compared as a whole result; after onboarding, the
        // OnboardingDone flag turns true below.
        Assert.Equal(EmailCheckResult.Exists(true, false, true, false), await _scenario.WithAsync(sp => sp.GetRequiredService<AuthCoreService>().CheckEmailAsync(email, Ct)));
        // The name is passed with surrounding spaces, and GetExistingAsync returns it trimmed.
        await _scenario.DoAsync(sp => sp.GetRequiredService<OnboardingService>().CompleteAsync(userId!, " Ana Silva ", "123456789", "+351912345678", "", Ct));
        Assert.Equal(("Ana Silva", "123456789"), await _scenario.WithAsync(async sp =>
        {
            var (name, nif, _) = await sp.GetRequiredService<OnboardingService>().GetExistingAsync(userId!, Ct);
            return (name, nif);
        }));
        Assert.True((await _scenario.WithAsync(sp => sp.GetRequiredService<AuthCoreService>().CheckEmailAsync(email, Ct))).OnboardingDone);
        // A fresh, never-registered address gives the NotExists result.
        Assert.Equal(EmailCheckResult.NotExists(), await _scenario.WithAsync(sp => sp.GetRequiredService<AuthCoreService>().CheckEmailAsync(Scenario.NewEmail(), Ct)));
    }

    /// <summary>
    /// One business-domain address is allowed, and one without an @ is refused as an invalid
    /// format.
    /// </summary>
    [Theory]
    [InlineData("ana.silva@empresa.pt", true, RegistrationRiskReason.AllowedBusinessDomain)]
    [InlineData("sem-arroba.pt", false, RegistrationRiskReason.InvalidEmailFormat)]
    public async Task RegistrationRiskChecksTheAddress(string email, bool allowed, RegistrationRiskReason reason)
    {
        var decision = await _scenario.WithAsync(sp => sp.GetRequiredService<IRegistrationRiskPolicyService>().EvaluateAsync(email, Ct));
        Assert.Equal((allowed, reason), (decision.Allowed, decision.Reason));
    }

    /// <summary>
    /// The library takes a Google identity that its caller has verified (Google's ID token check
    /// needs Google's servers): what runs here is the account side of the sign-in.
    /// </summary>
    [Fact]
    public async Task GoogleSignInCreatesTheAccountOnlyWithARefreshTokenAndSignsInAnOnboardedUser()
    {
        var email = Scenario.NewEmail();
        // Every call uses the same subject "google-sub" and a token that holds only the refresh
        // token under test.
        Task<LoginWithGoogleResult> Login(string address, string refresh) => _scenario.WithAsync(sp =>
            sp.GetRequiredService<AuthCoreService>().LoginWithGoogleAsync(address, "google-sub", new GoogleOAuthToken { RefreshToken = refresh }, Ct));

        // For an unknown address with no refresh token, reconsent is required, and the account
        // comes into being only on the next call, which carries a refresh token.
        Assert.True((await Login(email, "")).RequiresReconsent);
        var created = await Login(email, "1//refresh");
        Assert.True(created.RequiresOnboarding);
        // An account created through Google counts as having a confirmed e-mail.
        Assert.True((await _scenario.WithAsync(sp => sp.GetRequiredService<AuthCoreService>().CheckEmailAsync(email, Ct))).EmailConfirmed);

        var (userId, passwordUserEmail) = await _scenario.NewUserAsync();
        await _scenario.DoAsync(sp => sp.GetRequiredService<OnboardingService>().CompleteAsync(userId, "Rui", "123456789", "+351912345678", "", Ct));
        // An existing password user who has finished onboarding signs in with Google even with an
        // empty refresh token, and gets plain success for their id.
        Assert.Equal(LoginWithGoogleResult.SuccessResult(userId), await Login(passwordUserEmail, ""));
    }

    [Fact]
    public async Task RefreshTokensRotateOnceAndAReplayAfterTheGraceRevokesTheFamily()
    {
        var (userId, email) = await _scenario.NewUserAsync();
        // The device label is passed with spaces around it.
        var first = await _scenario.WithAsync(sp => sp.GetRequiredService<RefreshTokenService>().IssueAsync(userId, "  Telemóvel  ", Ct));
        var rotated = await _scenario.WithAsync(sp => sp.GetRequiredService<RefreshTokenService>().RotateAsync(first.Token, Ct));
        Assert.Equal((RefreshTokenRotationOutcome.Rotated, userId, email), (rotated.Outcome, rotated.UserId, rotated.Email));

        // Within the grace a replay is refused without a verdict; past it, the family is revoked.
        Assert.Equal(RefreshTokenRotationOutcome.Invalid, (await _scenario.WithAsync(sp => sp.GetRequiredService<RefreshTokenService>().RotateAsync(first.Token, Ct))).Outcome);
        // The same service built with a clock one minute ahead sees the replay as past the grace,
        // which revokes the whole family.
        var later = await _scenario.WithAsync(sp => ActivatorUtilities.CreateInstance<RefreshTokenService>(sp, new ShiftedClock(TimeSpan.FromMinutes(1))).RotateAsync(first.Token, Ct));
        Assert.Equal(RefreshTokenRotationOutcome.Invalid, later.Outcome);
        // The successor issued by the first rotation is now refused too, which shows the family
        // was revoked.
        Assert.Equal(RefreshTokenRotationOutcome.Invalid, (await _scenario.WithAsync(sp => sp.GetRequiredService<RefreshTokenService>().RotateAsync(rotated.Next!.Token, Ct))).Outcome);

        // A separately issued token is revoked directly, and after that it can no longer rotate.
        var other = await _scenario.WithAsync(sp => sp.GetRequiredService<RefreshTokenService>().IssueAsync(userId, null, Ct));
        await _scenario.DoAsync(sp => sp.GetRequiredService<RefreshTokenService>().RevokeAsync(other.Token, Ct));
        Assert.Equal(RefreshTokenRotationOutcome.Invalid, (await _scenario.WithAsync(sp => sp.GetRequiredService<RefreshTokenService>().RotateAsync(other.Token, Ct))).Outcome);
        // An unknown token returns the whole Invalid value, not just an Invalid outcome.
        Assert.Equal(RefreshTokenRotation.Invalid, await _scenario.WithAsync(sp => sp.GetRequiredService<RefreshTokenService>().RotateAsync("unknown", Ct)));
    }

    [Fact]
    public async Task ConfirmationReachesPostmarkOnceUsableAndTheWelcomeEmailGoesOnce()
    {
        var email = Scenario.NewEmail();
        var (_, _, userId) = await _scenario.WithAsync(sp => sp.GetRequiredService<AuthCoreService>().RegisterAsync(email, Scenario.Password, "", Ct));
        // The base URL ends in a slash, and the link below has only one slash before
        // confirm-email.
        await _scenario.DoAsync(sp => sp.GetRequiredService<EmailConfirmationService>().RequestConfirmationAsync(userId!, email, "https://app.example.pt/", Ct));

        var message = app.LastEmailTo(email)!;
        Assert.Equal("Confirm your email address", message["Subject"]!.GetValue<string>());
        Assert.Contains("https://app.example.pt/confirm-email?token=", message["HtmlBody"]!.GetValue<string>());
        var token = _scenario.LinkTokenTo(email);
        Assert.Equal(userId, await _scenario.WithAsync(sp => sp.GetRequiredService<EmailConfirmationService>().ConfirmAsync(token, Ct)));
        // A second use of the same token returns null, so confirmation tokens work only once.
        Assert.Null(await _scenario.WithAsync(sp => sp.GetRequiredService<EmailConfirmationService>().ConfirmAsync(token, Ct)));

        await _scenario.DoAsync(sp => sp.GetRequiredService<WelcomeEmailService>().SendIfNeededAsync(userId!, Ct));
        // A second call sends nothing, so the welcome e-mail appears exactly once.
        await _scenario.DoAsync(sp => sp.GetRequiredService<WelcomeEmailService>().SendIfNeededAsync(userId!, Ct));
        Assert.Single(_scenario.EmailsTo(email), m => m["Subject"]!.GetValue<string>() == "Welcome to Fiscal Records");
    }

    [Fact]
    public async Task PasswordResetSetsTheNewPasswordOnceAndEndsTheSessions()
    {
        var (userId, email) = await _scenario.NewUserAsync();
        // A session issued before the reset. The reset ends it, as the rotation check further down
        // shows.
        var session = await _scenario.WithAsync(sp => sp.GetRequiredService<RefreshTokenService>().IssueAsync(userId, null, Ct));
        await _scenario.DoAsync(sp => sp.GetRequiredService<PasswordResetService>().RequestResetAsync(email, "https://app.example.pt", Ct));
        Assert.Equal("Reset your password", app.LastEmailTo(email)!["Subject"]!.GetValue<string>());
        var token = _scenario.LinkTokenTo(email);

        Assert.True(await _scenario.WithAsync(sp => sp.GetRequiredService<PasswordResetService>().ResetPasswordAsync(token, "N0va-Passw0rd!", Ct)));
        // The reset token is spent after one use, so a second password cannot be set with it.
        Assert.False(await _scenario.WithAsync(sp => sp.GetRequiredService<PasswordResetService>().ResetPasswordAsync(token, "Outra-Passw0rd!", Ct)));
        Assert.False((await _scenario.WithAsync(sp => sp.GetRequiredService<AuthCoreService>().LoginWithPasswordAsync(email, Scenario.Password, Ct))).Success);
        Assert.True((await _scenario.WithAsync(sp => sp.GetRequiredService<AuthCoreService>().LoginWithPasswordAsync(email, "N0va-Passw0rd!", Ct))).Success);
        // Any refresh token issued before the reset no longer rotates.
        Assert.Equal(RefreshTokenRotationOutcome.Invalid, (await _scenario.WithAsync(sp => sp.GetRequiredService<RefreshTokenService>().RotateAsync(session.Token, Ct))).Outcome);

        // An unknown address sends nothing and tells nothing.
        var unknown = Scenario.NewEmail();
        await _scenario.DoAsync(sp => sp.GetRequiredService<PasswordResetService>().RequestResetAsync(unknown, "https://app.example.pt", Ct));
        // No e-mail is sent to an address that has no account.
        Assert.Empty(_scenario.EmailsTo(unknown));
    }

    [Fact]
    public async Task AccountDeletionNeedsReauthenticationAndIsBlockedForASoleOwner()
    {
        var (ownerId, _) = await _scenario.NewUserAsync();
        var tenantId = await _scenario.NewCompanyAsync(ownerId);
        var preview = await _scenario.WithAsync(sp => sp.GetRequiredService<UserAccountDeletionService>().GetPreviewAsync(ownerId, Ct));
        // The creator of a tenant is its sole owner, so the preview forbids deletion and names
        // that tenant as blocking.
        Assert.False(preview.CanDelete);
        Assert.Equal(tenantId, Assert.Single(preview.BlockingTenants).TenantId);
        var reauth = await _scenario.WithAsync(sp => sp.GetRequiredService<PasswordClosureReauthentication>().IssueAsync(ownerId, Scenario.Password, Ct));
        // Even with a valid reauthentication from the right password, deleting a sole owner throws
        // the blocked exception.
        await Assert.ThrowsAsync<UserAccountDeletionBlockedException>(() => _scenario.DoAsync(sp => sp.GetRequiredService<UserAccountDeletionService>().DeleteAsync(ownerId, reauth, Ct)));

        var (userId, email) = await _scenario.NewUserAsync();
        Assert.True((await _scenario.WithAsync(sp => sp.GetRequiredService<UserAccountDeletionService>().GetPreviewAsync(userId, Ct))).CanDelete);
        // A reauthentication value that was never issued is refused with
        // UnauthorizedAccessException.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => _scenario.DoAsync(sp => sp.GetRequiredService<UserAccountDeletionService>().DeleteAsync(userId, "guessed", Ct)));
        // A wrong password issues no reauthentication and returns null.
        Assert.Null(await _scenario.WithAsync(sp => sp.GetRequiredService<PasswordClosureReauthentication>().IssueAsync(userId, "wrong", Ct)));
        reauth = await _scenario.WithAsync(sp => sp.GetRequiredService<PasswordClosureReauthentication>().IssueAsync(userId, Scenario.Password, Ct));
        await _scenario.DoAsync(sp => sp.GetRequiredService<UserAccountDeletionService>().DeleteAsync(userId, reauth, Ct));

        // After deletion the address no longer finds a user, and a preview for the old id throws
        // KeyNotFoundException.
        Assert.Null(await _scenario.WithAsync(sp => sp.GetRequiredService<IUserRepository>().GetByEmailAsync(email, Ct)));
        await Assert.ThrowsAsync<KeyNotFoundException>(() => _scenario.WithAsync(sp => sp.GetRequiredService<UserAccountDeletionService>().GetPreviewAsync(userId, Ct)));
    }

    [Fact]
    public async Task AnUploadTicketIsClaimedOnceLeasedAndCompleted()
    {
        var (userId, _) = await _scenario.NewUserAsync();
        var tenantId = await _scenario.NewCompanyAsync(userId);
        // The literal kind "Document" is refused as Invalid, while the UploadTicketKinds constants
        // are accepted below.
        Assert.Equal(UploadTicketIssueOutcome.Invalid, (await _scenario.WithAsync(sp => sp.GetRequiredService<IUploadTicketService>().IssueAsync(userId, tenantId, "Document", false, Ct))).Outcome);
        var issued = (await _scenario.WithAsync(sp => sp.GetRequiredService<IUploadTicketService>().IssueAsync(userId, tenantId, UploadTicketKinds.EFatura, false, Ct))).Ticket!;
        // An e-Fatura ticket allows 10 * 1024 * 1024 = 10,485,760 bytes.
        Assert.Equal(10 * 1024 * 1024, issued.MaxBytes);
        // The ticket is described by its secret, not by its id, and a fresh one reports "ready".
        Assert.Equal("ready", (await _scenario.WithAsync(sp => sp.GetRequiredService<IUploadTicketService>().DescribeAsync(issued.Secret, Ct)))!.State);

        // The first claim takes the lease and returns its lease token. While that lease is held,
        // another claim reports InProgress.
        var claim = (await _scenario.WithAsync(sp => sp.GetRequiredService<IUploadTicketService>().ClaimAsync(issued.Secret, Ct)))!;
        Assert.Equal(UploadTicketClaimOutcome.Claimed, claim.Outcome);
        Assert.Equal(UploadTicketClaimOutcome.InProgress, (await _scenario.WithAsync(sp => sp.GetRequiredService<IUploadTicketService>().ClaimAsync(issued.Secret, Ct)))!.Outcome);
        // Completion needs the lease token of the claim that holds the lease, so a random token is
        // refused.
        Assert.False(await _scenario.WithAsync(sp => sp.GetRequiredService<IUploadTicketService>().CompleteAsync(issued.Id, Guid.NewGuid(), "sha", "doc-1", "ok", Ct)));
        Assert.True(await _scenario.WithAsync(sp => sp.GetRequiredService<IUploadTicketService>().CompleteAsync(issued.Id, claim.LeaseToken, "sha", "doc-1", "ok", Ct)));
        // Once completed, a claim reports Completed instead of granting a new lease.
        Assert.Equal(UploadTicketClaimOutcome.Completed, (await _scenario.WithAsync(sp => sp.GetRequiredService<IUploadTicketService>().ClaimAsync(issued.Secret, Ct)))!.Outcome);
        var status = await _scenario.WithAsync(sp => sp.GetRequiredService<IUploadTicketService>().GetStatusAsync(issued.Id, userId, Ct));
        Assert.Equal(("completed", "doc-1"), (status!.Status, status.ResourceId));
        // Status is visible only to the user who issued the ticket; any other user id gets null.
        Assert.Null(await _scenario.WithAsync(sp => sp.GetRequiredService<IUploadTicketService>().GetStatusAsync(issued.Id, "someone-else", Ct)));

        var revoked = (await _scenario.WithAsync(sp => sp.GetRequiredService<IUploadTicketService>().IssueAsync(userId, tenantId, UploadTicketKinds.Document, false, Ct))).Ticket!;
        // A revoked ticket's secret no longer claims and reports Invalid.
        Assert.True(await _scenario.WithAsync(sp => sp.GetRequiredService<IUploadTicketService>().RevokeAsync(revoked.Id, userId, Ct)));
        Assert.Equal(UploadTicketClaimOutcome.Invalid, (await _scenario.WithAsync(sp => sp.GetRequiredService<IUploadTicketService>().ClaimAsync(revoked.Secret, Ct)))!.Outcome);
    }
}
