/*
 * Sends a one-time HTML welcome email that links to company registration. The sent flag is checked
 * first and set only after SendAsync returns, so a failed send leaves the flag unset and a later
 * call tries again. If marking fails after a successful send, a later call sends the email again.
 * A user with no email is skipped without being marked.
 */
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Persistence;
using Microsoft.Extensions.Configuration;
using System.Net;

namespace PririVel.Application.Identity;

public sealed class WelcomeEmailService
{
    private readonly IUserRepository _users;
    private readonly IUserProfileRepository _profiles;
    private readonly IEmailSender _emailSender;
    private readonly IConfiguration _configuration;

    public WelcomeEmailService(
        IUserRepository users,
        IUserProfileRepository profiles,
        IEmailSender emailSender,
        IConfiguration configuration)
    {
        _users = users;
        _profiles = profiles;
        _emailSender = emailSender;
        _configuration = configuration;
    }

    public async Task SendIfNeededAsync(string userId, CancellationToken ct)
    {
        if (await _profiles.HasWelcomeEmailSentAsync(userId, ct))
            return;

        var user = await _users.GetByIdAsync(userId, ct);
        var email = user?.Email;
        if (string.IsNullOrWhiteSpace(email))
            return;

        // PublicBaseUrl takes priority over BaseUrl. When neither is set, the link becomes the
        // relative path /tenant/create.
        var baseUrl = _configuration["App:PublicBaseUrl"] ?? _configuration["App:BaseUrl"] ?? string.Empty;
        // Trimming the trailing slash means a base ending in "/" still gives a single slash before
        // tenant/create.
        var href = string.IsNullOrWhiteSpace(baseUrl)
            ? "/tenant/create"
            : baseUrl.TrimEnd('/') + "/tenant/create";

        const string subject = "Welcome to Fiscal Records";
        // In a $$ raw string, interpolation needs double braces, so single braces in the HTML stay
        // literal.
        var body = $$"""
<p>Hello{{ResolveNameSuffix(user?.Name)}}! A warm welcome from Fiscal Records.</p>
<p>With our platform, you can:</p>
<ul>
  <li>scan invoices using your mobile phone camera;</li>
  <li>upload files;</li>
  <li>share documents via Google Drive;</li>
  <li>organize expenses and transactions;</li>
  <li>reconcile with your bank statement;</li>
  <li>track dashboards and export reports.</li>
</ul>
<p>To start submitting invoices, there is just one step left: register your company.</p>
<p><a href="{{href}}">Register your company now</a></p>
<p>If you need anything, we are here for you.</p>
""";

        await _emailSender.SendAsync(email, subject, body, ct);
        // The flag is set only after the send returns without throwing.
        await _profiles.MarkWelcomeEmailSentAsync(userId, ct);
    }

    private static string ResolveNameSuffix(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return string.Empty;

        // The user's name is HTML-encoded because it is placed directly into the HTML body.
        return ", " + WebUtility.HtmlEncode(name.Trim());
    }
}
