/*
 * Runs the Google OAuth authorization code flow for Drive access. BuildConsentUrl makes the URL
 * the user is sent to. After consent, Google sends a code to the redirect URI, and
 * UpsertTokenFromCodeAsync exchanges it for tokens and stores them under the given tenant and
 * user. Both methods read the client id and redirect URI from configuration, and the redirect URI
 * must be the same in both, because Google rejects an exchange whose redirect URI differs.
 */
using System.Net.Http.Json;
using System.Text.Json;
using PririVel.Abstractions.Persistence;
using Microsoft.Extensions.Configuration;
using PririVel.Domain.Google;

namespace PririVel.Application.Google;

public sealed class DriveOAuthService
{
    /// <summary>
    /// The drive.file scope limits access to files the app creates or the user opens with it.
    /// </summary>
    private const string DriveScope = "https://www.googleapis.com/auth/drive.file";
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IConfiguration _config;
    private readonly IGoogleOAuthTokenRepository _tokens;

    public DriveOAuthService(
        IHttpClientFactory httpClientFactory,
        IConfiguration config,
        IGoogleOAuthTokenRepository tokens)
    {
        _httpClientFactory = httpClientFactory;
        _config = config;
        _tokens = tokens;
    }

    public string BuildConsentUrl(string state)
    {
        // A missing setting throws at once instead of producing a broken URL.
        var clientId = _config["Google:ClientId"] ?? throw new InvalidOperationException("Google:ClientId missing");
        var redirectUri = _config["Google:Drive:RedirectUri"] ?? throw new InvalidOperationException("Google:Drive:RedirectUri missing");
        // access_type=offline requests a refresh token, and prompt=consent forces the consent
        // screen so a refresh token is issued again on repeat grants. The state value is sent back
        // unchanged to the redirect for the caller to check.
        return
            "https://accounts.google.com/o/oauth2/v2/auth?response_type=code&client_id=" + Uri.EscapeDataString(clientId) +
            "&redirect_uri=" + Uri.EscapeDataString(redirectUri) +
            "&scope=" + Uri.EscapeDataString(DriveScope) +
            "&access_type=offline&prompt=consent&state=" + Uri.EscapeDataString(state);
    }

    public async Task UpsertTokenFromCodeAsync(string tenantId, string userId, string code, CancellationToken ct)
    {
        var clientId = _config["Google:ClientId"] ?? throw new InvalidOperationException("Google:ClientId missing");
        var clientSecret = _config["Google:ClientSecret"] ?? throw new InvalidOperationException("Google:ClientSecret missing");
        var redirectUri = _config["Google:Drive:RedirectUri"] ?? throw new InvalidOperationException("Google:Drive:RedirectUri missing");

        var http = _httpClientFactory.CreateClient();
        using var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["code"] = code,
            ["client_id"] = clientId,
            ["client_secret"] = clientSecret,
            ["redirect_uri"] = redirectUri,
            ["grant_type"] = "authorization_code"
        });

        // The token endpoint can be overridden in configuration; otherwise Google's public
        // endpoint is used.
        var resp = await http.PostAsync(_config["Google:TokenEndpoint"] ?? "https://oauth2.googleapis.com/token", form, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException($"Google token exchange failed: {(int)resp.StatusCode} {body}");

        // GetProperty throws if access_token is absent. The optional fields fall back to null, or
        // to 3600 seconds for expiry.
        var doc = JsonDocument.Parse(body).RootElement;
        var accessToken = doc.GetProperty("access_token").GetString() ?? string.Empty;
        var refreshToken = doc.TryGetProperty("refresh_token", out var rt) ? rt.GetString() : null;
        var tokenType = doc.TryGetProperty("token_type", out var tt) ? tt.GetString() : null;
        var expiresIn = doc.TryGetProperty("expires_in", out var ei) ? ei.GetInt32() : 3600;
        // The stored expiry is one minute early, so the token counts as expired before Google
        // rejects it. For example, expires_in 3600 is stored as 3540 seconds from now.
        var expiresAt = DateTimeOffset.UtcNow.AddSeconds(expiresIn - 60);

        // A missing refresh token is stored as an empty string.
        await _tokens.UpsertAsync(new GoogleOAuthToken
        {
            TenantId = tenantId,
            UserId = userId,
            AccessToken = accessToken,
            RefreshToken = refreshToken ?? string.Empty,
            TokenType = tokenType,
            AccessTokenExpiresAtUtc = expiresAt
        }, ct);
    }
}
