/*
 * Integration tests of the OAuth authorization server. Public clients are registered by caching
 * their client id metadata document. Authorization requests use S256 PKCE and go through a consent
 * decision, then code redemption, refresh rotation and grant checks for token exchange.
 * Confidential clients authenticate with a hashed shared secret. NewClientAsync caches metadata
 * for a fresh HTTPS client id. BeginAsync starts a request with the fixed Resource, a challenge
 * derived from the verifier, and state "xyz". The same verifier, redirect, client id and resource
 * must be repeated when the code is redeemed.
 */
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using PririVel.Abstractions.Application;
using PririVel.Application.OAuth;
using PririVel.Domain.OAuth;
using PririVel.Tests.App;
using PririVel.Tests.Database;

namespace PririVel.Tests.Jobs.Identity;

/// <summary>The OAuth authorization server, from the client's metadata to the grant's revocation.</summary>
[Collection(DatabaseCollection.Name)]
public sealed class OAuthJobTests(AppFixture app)
{
    /// <summary>
    /// The same resource goes into the authorization request, the code redemption and the exchange
    /// checks.
    /// </summary>
    private const string Resource = "https://mcp.pririvel.test/entrepreneur";
    private readonly Scenario _scenario = new(app);
    private static readonly CancellationToken Ct = CancellationToken.None;

    /// <summary>
    /// PKCE S256 challenge: the SHA-256 of the ASCII verifier in base64url, with '+' and '/'
    /// replaced by '-' and '_' and the '=' padding removed.
    /// </summary>
    private static string Challenge(string verifier) =>
        Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private async Task<(string ClientId, string Redirect)> NewClientAsync()
    {
        // A fresh id per call keeps cached metadata from colliding between tests. The redirect is
        // the same origin with /callback as its path.
        var clientId = $"https://client-{Guid.NewGuid():N}.example/oauth/metadata.json";
        var redirect = clientId.Replace("/oauth/metadata.json", "/callback");
        var now = DateTimeOffset.UtcNow;
        // The metadata is cached with a validity of one hour from now.
        Assert.Equal(OAuthCimdCacheOutcome.Cached, await _scenario.WithAsync(sp => sp.GetRequiredService<IOAuthClientService>()
            .CacheCimdMetadataAsync(new OAuthCimdMetadata(clientId, "Cliente MCP", [redirect], now, now.AddHours(1)), Ct)));
        return (clientId, redirect);
    }

    private Task<OAuthAuthorizationStart> BeginAsync(string clientId, string redirect, string verifier, params string[] scopes) =>
        _scenario.WithAsync(sp => sp.GetRequiredService<IOAuthAuthorizationService>().BeginAuthorizationAsync(
            new OAuthAuthorizationInput(clientId, redirect, Resource, scopes, Challenge(verifier), "S256", "xyz"), Ct));

    [Fact]
    public async Task AnApprovedRequestGivesACodeThatIsExchangedOnceForRotatingRefreshTokens()
    {
        var (userId, _) = await _scenario.NewUserAsync();
        // Creating a company for the user makes them eligible to approve, as UserIsEligible
        // confirms below.
        await _scenario.NewCompanyAsync(userId);
        var (clientId, redirect) = await NewClientAsync();
        var verifier = OAuthSecrets.NewSecret() + "-verifier";

        var start = await BeginAsync(clientId, redirect, verifier, "entrepreneur:documents:read", "entrepreneur:bank:read");
        Assert.Equal(OAuthAuthorizationStartOutcome.Created, start.Outcome);
        var consent = await _scenario.WithAsync(sp => sp.GetRequiredService<IOAuthAuthorizationService>().GetPendingRequestForUserAsync(start.RequestId!.Value, userId, Ct));
        Assert.Equal(("Cliente MCP", true), (consent!.ClientDisplayName, consent.UserIsEligible));
        var decision = await _scenario.WithAsync(sp => sp.GetRequiredService<IOAuthAuthorizationService>().DecideAsync(start.RequestId!.Value, userId, true, Ct));
        Assert.Equal(OAuthDecisionOutcome.Approved, decision.Outcome);
        // The approval redirect carries the code, the state "xyz" echoed back, and the issuer in
        // iss.
        var query = HttpUtility.ParseQueryString(new Uri(decision.RedirectUrl!).Query);
        Assert.Equal(("xyz", "https://auth.pririvel.test"), (query["state"], query["iss"]));

        var issued = await _scenario.WithAsync(sp => sp.GetRequiredService<IOAuthTokenService>().RedeemAuthorizationCodeAsync(
            new OAuthCodeRedemption(query["code"]!, verifier, redirect, clientId, Resource), Ct));
        Assert.Equal((OAuthTokenOutcome.Issued, userId, decision.GrantId), (issued.Outcome, issued.UserId, issued.GrantId));
        // Each rotation returns a refresh token different from the one it replaces.
        var rotated = await _scenario.WithAsync(sp => sp.GetRequiredService<IOAuthTokenService>().RotateRefreshTokenAsync(new OAuthRefreshRequest(issued.RefreshToken!, clientId, null), Ct));
        Assert.Equal(OAuthTokenOutcome.Issued, rotated.Outcome);
        Assert.NotEqual(issued.RefreshToken, rotated.RefreshToken);

        // An exchange may narrow to a subset of the granted scopes; a scope that was never
        // granted, such as bank:upload, gives InvalidScope.
        var exchange = await _scenario.WithAsync(sp => sp.GetRequiredService<IOAuthTokenService>().ValidateGrantForExchangeAsync(issued.GrantId!.Value, Resource, ["entrepreneur:bank:read"], Ct));
        Assert.Equal((OAuthExchangeOutcome.Valid, "entrepreneur:bank:read"), (exchange.Outcome, Assert.Single(exchange.Scopes)));
        Assert.Equal(OAuthExchangeOutcome.InvalidScope, (await _scenario.WithAsync(sp => sp.GetRequiredService<IOAuthTokenService>()
            .ValidateGrantForExchangeAsync(issued.GrantId!.Value, Resource, ["entrepreneur:bank:upload"], Ct))).Outcome);
        Assert.Equal(issued.GrantId, Assert.Single(await _scenario.WithAsync(sp => sp.GetRequiredService<IOAuthGrantService>().ListForUserAsync(userId, Ct))).GrantId);

        // A replayed code is refused and takes the grant with it.
        Assert.Equal(OAuthTokenOutcome.InvalidGrant, (await _scenario.WithAsync(sp => sp.GetRequiredService<IOAuthTokenService>().RedeemAuthorizationCodeAsync(
            new OAuthCodeRedemption(query["code"]!, verifier, redirect, clientId, Resource), Ct))).Outcome);
        // After the replay the grant is inactive, so even the already rotated refresh token is
        // refused.
        Assert.False(await _scenario.WithAsync(sp => sp.GetRequiredService<IOAuthTokenService>().IsGrantActiveAsync(issued.GrantId!.Value, Ct)));
        Assert.Equal(OAuthTokenOutcome.InvalidGrant, (await _scenario.WithAsync(sp => sp.GetRequiredService<IOAuthTokenService>()
            .RotateRefreshTokenAsync(new OAuthRefreshRequest(rotated.RefreshToken!, clientId, null), Ct))).Outcome);
    }

    [Fact]
    public async Task RequestsOutsideTheClientsRegistrationAreRefusedAndADenialCarriesNoCode()
    {
        var (userId, _) = await _scenario.NewUserAsync();
        await _scenario.NewCompanyAsync(userId);
        var (clientId, redirect) = await NewClientAsync();
        var verifier = OAuthSecrets.NewSecret() + "-verifier";

        // A metadata document whose client id uses plain http is rejected and not cached.
        Assert.Equal(OAuthCimdCacheOutcome.Rejected, await _scenario.WithAsync(sp => sp.GetRequiredService<IOAuthClientService>().CacheCimdMetadataAsync(
            new OAuthCimdMetadata("http://insecure.example/metadata.json", "X", ["https://insecure.example/cb"], DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddHours(1)), Ct)));
        // An unknown client, a redirect that differs from the registered one, and an accountant
        // scope are each refused before any request is created.
        Assert.Equal(OAuthAuthorizationStartOutcome.InvalidClient, (await BeginAsync("https://unknown.example/metadata.json", redirect, verifier, "entrepreneur:bank:read")).Outcome);
        Assert.Equal(OAuthAuthorizationStartOutcome.InvalidRedirectUri, (await BeginAsync(clientId, redirect + "/other", verifier, "entrepreneur:bank:read")).Outcome);
        Assert.Equal(OAuthAuthorizationStartOutcome.InvalidScope, (await BeginAsync(clientId, redirect, verifier, "accountant:clients:read")).Outcome);

        var start = await BeginAsync(clientId, redirect, verifier, "entrepreneur:bank:read");
        // Denying the request returns the redirect with error=access_denied and no code.
        var denied = await _scenario.WithAsync(sp => sp.GetRequiredService<IOAuthAuthorizationService>().DecideAsync(start.RequestId!.Value, userId, false, Ct));
        Assert.Equal(OAuthDecisionOutcome.Denied, denied.Outcome);
        Assert.Contains("error=access_denied", denied.RedirectUrl);
        Assert.DoesNotContain("code=", denied.RedirectUrl);
        // The decided request is used up, so deciding it again returns NotFound.
        Assert.Equal(OAuthDecision.NotFound, await _scenario.WithAsync(sp => sp.GetRequiredService<IOAuthAuthorizationService>().DecideAsync(start.RequestId!.Value, userId, true, Ct)));
    }

    [Fact]
    public async Task AConfidentialClientAuthenticatesWithItsSecretOnly()
    {
        // Nothing in the program registers confidential clients: an operator writes the row.
        var clientId = "confidential-" + Guid.NewGuid().ToString("N");
        // The connection is disposed before the service calls. The row stores the client's secret
        // hashes as a JSON array of OAuthSecrets.Hash values and no redirect URIs.
        await using (var connection = await app.Host.Services.GetRequiredService<NpgsqlDataSource>().OpenConnectionAsync())
            await connection.ExecuteAsync("insert into oauth_clients (client_id, kind, display_name, redirect_uris, secret_hashes, status) values (@clientId, 'confidential', 'Parceiro', '[]'::jsonb, @hashes::jsonb, 'active')",
                new { clientId, hashes = $"[\"{OAuthSecrets.Hash("s3gredo-partilhado")}\"]" });

        // The right secret returns the client; a wrong one returns null.
        Assert.Equal(clientId, (await _scenario.WithAsync(sp => sp.GetRequiredService<IOAuthClientService>().AuthenticateConfidentialAsync(clientId, "s3gredo-partilhado", Ct)))?.ClientId);
        Assert.Null(await _scenario.WithAsync(sp => sp.GetRequiredService<IOAuthClientService>().AuthenticateConfidentialAsync(clientId, "errado", Ct)));
    }
}
