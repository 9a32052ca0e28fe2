/*
 * Issues and redeems email confirmation tokens. RequestConfirmationAsync invalidates the user's
 * earlier tokens, stores a fresh one that expires 24 hours after the injected clock's time, and
 * emails a link carrying it. ConfirmAsync looks up a still-valid token, marks the user's email
 * confirmed and then marks the token consumed.
 */
using System.Security.Cryptography;

using PririVel.Abstractions.Persistence;
using PririVel.Abstractions.Application;

namespace PririVel.Application.Identity;

public sealed class EmailConfirmationService
{
    private readonly IEmailConfirmationRepository _repo;
    private readonly IUserRepository _users;
    private readonly IEmailSender _emailSender;
    private readonly Func<DateTimeOffset> _utcNowProvider;

    public EmailConfirmationService(
        IEmailConfirmationRepository repo,
        IUserRepository users,
        IEmailSender emailSender,
        Func<DateTimeOffset>? utcNowProvider = null)
    {
        _repo = repo;
        _users = users;
        _emailSender = emailSender;
        // Falls back to the system UTC time when no clock is passed; the clock is used only to
        // compute expiry.
        _utcNowProvider = utcNowProvider ?? (() => DateTimeOffset.UtcNow);
    }

    public async Task RequestConfirmationAsync(string userId, string email, string appBaseUrl, CancellationToken ct)
    {
        // A blank email is ignored without error, while a blank base URL throws before any token
        // is stored.
        if (string.IsNullOrWhiteSpace(email)) return;
        if (string.IsNullOrWhiteSpace(appBaseUrl))
            throw new InvalidOperationException("App base URL is required for email confirmation link.");

        var token = GenerateToken();
        var expires = _utcNowProvider().AddHours(24);
        // Earlier tokens are invalidated before the new one is created, so only the newest emailed
        // link is meant to redeem.
        await _repo.InvalidateAllAsync(userId, ct);
        await _repo.CreateAsync(userId, token, expires, ct);

        // Trimming the trailing slash avoids a double slash before the path.
        var link = $"{appBaseUrl.TrimEnd('/')}/confirm-email?token={Uri.EscapeDataString(token)}";
        var subject = "Confirm your email address";
        var body = $"<p>Hello,</p>\n<p>Please confirm your email address to activate your account.</p>\n<p><a href=\"{link}\">Confirm email</a></p>\n<p>This link expires in 24 hours.</p>";
        await _emailSender.SendAsync(email, subject, body, ct);
    }

    public async Task<string?> ConfirmAsync(string token, CancellationToken ct)
    {
        var confirmation = await _repo.GetValidAsync(token, ct);
        // Unknown, expired and consumed tokens all return null and change nothing.
        if (confirmation is null) return null;

        await _users.MarkEmailConfirmedAsync(confirmation.UserId, ct);
        await _repo.MarkConsumedAsync(confirmation.Id, ct);
        return confirmation.UserId;
    }

    /// <summary>
    /// 48 random bytes give exactly 64 Base64 characters; swapping '+' and '/' for '-' and '_' and
    /// dropping '=' makes the token safe in a URL.
    /// </summary>
    private static string GenerateToken() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(48))
            .Replace("+", "-")
            .Replace("/", "_")
            .Replace("=", string.Empty);
}
