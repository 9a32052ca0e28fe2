/*
 * Issues one-hour password reset tokens by email and redeems them to set a new password.
 * RequestResetAsync returns quietly for unknown emails; otherwise it replaces earlier tokens with
 * a fresh one and mails a link. ResetPasswordAsync claims a valid token and stores the new BCrypt
 * hash. When a RefreshTokenService was supplied, it also revokes the user's refresh tokens. All of
 * this runs in one unit of work, which the method owns only if none is already open.
 */
using System.Security.Cryptography;

using PririVel.Abstractions.Persistence;
using PririVel.Abstractions.Application;

namespace PririVel.Application.Identity;

public sealed class PasswordResetService
{
    private readonly IUnitOfWork _uow;
    private readonly IPasswordResetRepository _repo;
    private readonly IUserRepository _users;
    private readonly IUserCredentialRepository _creds;
    private readonly IEmailSender _emailSender;
    private readonly Func<DateTimeOffset> _utcNowProvider;
    /// <summary>
    /// This is optional; when it is null, existing refresh tokens survive a password reset.
    /// </summary>
    private readonly RefreshTokenService? _refreshTokens;

    public PasswordResetService(
        IUnitOfWork uow,
        IPasswordResetRepository repo,
        IUserRepository users,
        IUserCredentialRepository creds,
        IEmailSender emailSender,
        Func<DateTimeOffset>? utcNowProvider = null,
        RefreshTokenService? refreshTokens = null)
    {
        _uow = uow;
        _repo = repo;
        _users = users;
        _creds = creds;
        _emailSender = emailSender;
        _utcNowProvider = utcNowProvider ?? (() => DateTimeOffset.UtcNow);
        _refreshTokens = refreshTokens;
    }

    public async Task RequestResetAsync(string email, string appBaseUrl, CancellationToken ct)
    {
        var user = await _users.GetByEmailAsync(email, ct);
        // Unknown emails return without error, so the caller sees the same outcome whether or not
        // the account exists.
        if (user is null) return;

        var token = GenerateToken();
        var expires = _utcNowProvider().AddHours(1);
        await _repo.InvalidateAllAsync(user.Id, ct);
        await _repo.CreateAsync(user.Id, token, expires, ct);

        // This check comes after the token is stored, so a blank base URL throws with the new
        // token already saved and earlier ones invalidated.
        if (string.IsNullOrWhiteSpace(appBaseUrl))
            throw new InvalidOperationException("App base URL is required for password reset link.");
        var link = $"{appBaseUrl.TrimEnd('/')}/reset-password?token={Uri.EscapeDataString(token)}";
        var subject = "Reset your password";
        var body = $"<p>Hello,</p>\n<p>We received a request to reset your password. Click the link below to proceed:</p>\n<p><a href=\"{link}\">Reset password</a></p>\n<p>This link expires in 1 hour. If you didn't request this, you can ignore this email.</p>";
        await _emailSender.SendAsync(email, subject, body, ct);
    }

    public async Task<bool> ResetPasswordAsync(string token, string newPassword, CancellationToken ct)
    {
        var ownsTransaction = _uow.Transaction is null;
        if (ownsTransaction) await _uow.BeginAsync(ct);
        try
        {
            // Claiming runs in the same transaction as the password write and the revocation, so a
            // later failure rolls all of them back together.
            var reset = await _repo.ClaimValidAsync(token, ct);
            if (reset is null)
            {
                // An invalid, expired or already used token returns false and leaves nothing
                // changed.
                if (ownsTransaction) await _uow.RollbackAsync(ct);
                return false;
            }
            var hash = BCrypt.Net.BCrypt.HashPassword(newPassword);
            await _creds.UpsertAsync(reset.UserId, hash, ct);
            if (_refreshTokens is not null)
                await _refreshTokens.RevokeAllForUserAsync(reset.UserId, ct);
            if (ownsTransaction) await _uow.CommitAsync(ct);
            return true;
        }
        catch
        {
            if (ownsTransaction) await _uow.RollbackAsync(ct);
            throw;
        }
    }

    /// <summary>
    /// 48 random bytes give exactly 64 Base64 characters, and the replacements make the token safe
    /// in a URL.
    /// </summary>
    private static string GenerateToken() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(48))
            .Replace("+", "-")
            .Replace("/", "_")
            .Replace("=", string.Empty);
}
