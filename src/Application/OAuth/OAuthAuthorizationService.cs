using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.OAuth;
using PririVel.Options;
using Microsoft.Extensions.Options;

namespace PririVel.Application.OAuth;

/// <summary>
/// Authorization-request intake, consent inspection and approve/deny decisions.
/// </summary>
public sealed class OAuthAuthorizationService : IOAuthAuthorizationService
{
    /// <summary>Upper bound on a caller-supplied <c>state</c>, which is echoed back verbatim in the redirect.</summary>
    private const int MaxStateLength = 1024;

    private readonly IUnitOfWork _uow;
    private readonly IOAuthClientRepository _clients;
    private readonly IOAuthGrantRepository _grants;
    private readonly IOAuthTokenRepository _tokens;
    private readonly OAuthAuthorizationServerOptions _options;
    private readonly TimeProvider _clock;

    public OAuthAuthorizationService(
        IUnitOfWork uow,
        IOAuthClientRepository clients,
        IOAuthGrantRepository grants,
        IOAuthTokenRepository tokens,
        IOptions<OAuthAuthorizationServerOptions> options,
        TimeProvider? clock = null)
    {
        _uow = uow;
        _clients = clients;
        _grants = grants;
        _tokens = tokens;
        _options = options.Value;
        // Without an injected clock the system clock is used, so tests can pin "now" by passing a
        // TimeProvider.
        _clock = clock ?? TimeProvider.System;
    }

    /// <inheritdoc />
    public async Task<OAuthAuthorizationStart> BeginAuthorizationAsync(OAuthAuthorizationInput input, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(input);
        var now = _clock.GetUtcNow();

        // The client must exist and be usable: this method is where expired CIMD metadata is stopped.
        var client = string.IsNullOrWhiteSpace(input.ClientId) ? null : await _clients.GetAsync(input.ClientId, ct);
        // A null client also fails this check, so the dereferences of client below only run with a
        // loaded record. Only active CIMD clients with unexpired metadata get past here;
        // confidential clients cannot start a request through this method.
        if (!OAuthClientService.IsUsableCimd(client, now))
        {
            return OAuthAuthorizationStart.Failed(OAuthAuthorizationStartOutcome.InvalidClient);
        }

        // The redirect URI must be an EXACT registered value.
        if (string.IsNullOrEmpty(input.RedirectUri) || !OAuthRedirectUri.IsRegistered(client!.RedirectUris, input.RedirectUri))
        {
            return OAuthAuthorizationStart.Failed(OAuthAuthorizationStartOutcome.InvalidRedirectUri);
        }

        // The resource must be a configured resource in a known namespace; anything else is an invalid target.
        var resource = _options.Resources.FirstOrDefault(
            r => !string.IsNullOrEmpty(input.Resource) && string.Equals(r.Resource, input.Resource, StringComparison.Ordinal));
        // An empty input.Resource makes the predicate false for every entry, so it lands here as
        // InvalidTarget rather than matching a resource.
        if (resource is null || !OAuthScopes.IsKnownNamespace(resource.Namespace))
        {
            return OAuthAuthorizationStart.Failed(OAuthAuthorizationStartOutcome.InvalidTarget);
        }

        // Scopes are validated against the resource's namespace.
        var scopes = OAuthScopes.Normalize(input.Scopes ?? Array.Empty<string>());
        if (!OAuthScopes.AreValidFor(resource.Namespace, scopes))
        {
            return OAuthAuthorizationStart.Failed(OAuthAuthorizationStartOutcome.InvalidScope);
        }

        // PKCE S256 is mandatory.
        if (!string.Equals(input.CodeChallengeMethod, "S256", StringComparison.Ordinal)
            || !OAuthPkce.IsValidChallenge(input.CodeChallenge)
            || input.State?.Length > MaxStateLength)
        {
            return OAuthAuthorizationStart.Failed(OAuthAuthorizationStartOutcome.InvalidRequest);
        }

        // Stored as "pending" with a fixed lifetime, e.g. RequestTtlMinutes = 10 at 12:00 gives an
        // expiry of 12:10.
        var request = new OAuthAuthorizationRequestRecord(
            Guid.NewGuid(),
            client!.ClientId,
            input.RedirectUri,
            resource.Resource,
            scopes,
            input.CodeChallenge!,
            input.State,
            "pending",
            null,
            now,
            now.AddMinutes(_options.RequestTtlMinutes),
            null);

        // The insert runs before the purge, and the purge cutoff is in the past. With
        // RequestRetentionHours = 24, only requests created more than a day ago are removed, so
        // the new row is untouched.
        await _grants.InsertRequestAsync(request, ct);

        // Opportunistic sweep so the table stays bounded without a background worker.
        await _grants.PurgeRequestsAsync(now.AddHours(-_options.RequestRetentionHours), ct);

        return new OAuthAuthorizationStart(OAuthAuthorizationStartOutcome.Created, request.Id, request.ExpiresUtc, resource.Namespace);
    }

    /// <inheritdoc />
    public async Task<OAuthConsentView?> GetPendingRequestForUserAsync(Guid requestId, string userId, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(userId))
        {
            return null;
        }

        var now = _clock.GetUtcNow();

        // A miss means the request does not exist, is already resolved, or has expired.
        var request = await _grants.ClaimPendingRequestAsync(requestId, userId, now, ct);
        var resourceNamespace = request is null ? null : NamespaceOf(request.Resource);
        var client = request is null ? null : await _clients.GetAsync(request.ClientId, ct);
        // The client and redirect URI are rechecked because the client may have been disabled or
        // changed its redirect list after the request was created.
        if (request is null || resourceNamespace is null || client is null
            || client.Status != "active"
            || !OAuthRedirectUri.IsRegistered(client.RedirectUris, request.RedirectUri))
        {
            return null;
        }

        // An empty sanitized name falls back to the client id, so the consent screen never shows a
        // blank app name.
        var displayName = OAuthText.SanitizeDisplayName(client.DisplayName);

        return new OAuthConsentView(
            request.Id,
            client.ClientId,
            displayName.Length == 0 ? client.ClientId : displayName,
            request.Resource,
            resourceNamespace,
            request.Scopes,
            request.ExpiresUtc,
            await _grants.IsEligibleAsync(userId, resourceNamespace, ct));
    }

    /// <inheritdoc />
    public async Task<OAuthDecision> DecideAsync(Guid requestId, string userId, bool approve, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(userId))
        {
            return OAuthDecision.NotFound;
        }

        // The issuer is embedded in every decision redirect.
        var issuer = RequireIssuer();
        var now = _clock.GetUtcNow();

        // Claim, decision, grant and code are committed together. Every early return rolls back,
        // so a failed decision leaves no partial state behind.
        _uow.Begin();
        try
        {
            var pending = await _grants.ClaimPendingRequestAsync(requestId, userId, now, ct);
            var resourceNamespace = pending is null ? null : NamespaceOf(pending.Resource);
            var client = pending is null ? null : await _clients.GetAsync(pending.ClientId, ct);
            if (pending is null || resourceNamespace is null || client is null
                || client.Status != "active"
                || !OAuthRedirectUri.IsRegistered(client.RedirectUris, pending.RedirectUri))
            {
                _uow.Rollback();
                return OAuthDecision.NotFound;
            }

            if (approve && !await _grants.IsEligibleAsync(userId, resourceNamespace, ct))
            {
                // Eligibility is rechecked at decision time.
                _uow.Rollback();
                return OAuthDecision.NotEligible;
            }

            // Null here means the request was decided or expired between the claim and this
            // update, for example by a concurrent decision.
            var decided = await _grants.DecideRequestAsync(requestId, userId, approve ? "approved" : "denied", now, ct);
            if (decided is null)
            {
                _uow.Rollback();
                return OAuthDecision.NotFound;
            }

            if (!approve)
            {
                // A denial commits only the status change; the redirect carries access_denied and
                // never a code.
                _uow.Commit();
                return new OAuthDecision(
                    OAuthDecisionOutcome.Denied,
                    BuildRedirect(decided.RedirectUri, ("error", "access_denied"), ("state", decided.State), ("iss", issuer)),
                    null);
            }

            // Serialise this user's approvals for the same client+resource so concurrent approvals reuse one grant rather than
            // creating several equivalent ones.
            await _grants.LockUserClientResourceAsync(userId, decided.ClientId, decided.Resource, ct);

            var scopes = OAuthScopes.Normalize(decided.Scopes);
            // The lookup runs under the lock taken above. Reordering these steps would let two
            // approvals both miss and each insert a grant.
            var grant = await _grants.FindActiveEquivalentAsync(userId, decided.ClientId, decided.Resource, scopes, ct);
            if (grant is null)
            {
                grant = new OAuthGrantRecord(Guid.NewGuid(), userId, decided.ClientId, decided.Resource, scopes, "active", now, null, null, null);
                await _grants.InsertGrantAsync(grant, ct);
            }

            // The plaintext code leaves only in the redirect; only its hash is stored. With
            // CodeTtlSeconds = 60, the code is redeemable until now + 60 s.
            var code = OAuthSecrets.NewSecret();
            await _tokens.InsertCodeAsync(
                new OAuthAuthorizationCodeRecord(OAuthSecrets.Hash(code), grant.Id, decided.Id, decided.RedirectUri, decided.CodeChallenge, now, now.AddSeconds(_options.CodeTtlSeconds), null),
                ct);

            _uow.Commit();

            return new OAuthDecision(
                OAuthDecisionOutcome.Approved,
                BuildRedirect(decided.RedirectUri, ("code", code), ("state", decided.State), ("iss", issuer)),
                grant.Id);
        }
        catch
        {
            // Any exception, including cancellation, discards the whole unit of work before
            // rethrowing.
            _uow.Rollback();
            throw;
        }
    }

    /// <summary>The configured issuer, up-front: every authorization redirect embeds it, so a missing or ill-shaped value is a
    /// deployment error, not a request error.</summary>
    private string RequireIssuer()
    {
        // The issuer must be absolute with no query or fragment. https is always allowed; http is
        // allowed only for a loopback host. && binds tighter than ||, so the scheme test reads as
        // "not https and not loopback-http".
        if (!Uri.TryCreate(_options.Issuer, UriKind.Absolute, out var issuer) || issuer.Query.Length > 0
            || issuer.Fragment.Length > 0 || issuer.Scheme != Uri.UriSchemeHttps && (issuer.Scheme != Uri.UriSchemeHttp || !issuer.IsLoopback))
        {
            throw new InvalidOperationException("OAuthAuthorizationServer:Issuer must be configured with the https base URL of the Authorization Server.");
        }

        return _options.Issuer;
    }

    /// <summary>Maps a configured resource URI back to its namespace, or <c>null</c> when the resource is no longer configured
    /// (a deployment change after the request was created).</summary>
    private string? NamespaceOf(string resource)
    {
        var match = _options.Resources.FirstOrDefault(r => string.Equals(r.Resource, resource, StringComparison.Ordinal));
        return match is not null && OAuthScopes.IsKnownNamespace(match.Namespace) ? match.Namespace : null;
    }

    /// <summary>Appends the parameters to the registered URI's query, escaping every value and skipping empty ones.</summary>
    internal static string BuildRedirect(string redirectUri, params (string Name, string? Value)[] parameters)
    {
        var pairs = string.Join('&', parameters
            .Where(p => !string.IsNullOrEmpty(p.Value))
            .Select(p => p.Name + "=" + Uri.EscapeDataString(p.Value!)));

        // The separator depends on whether the registered URI already carries a query, so that
        // existing query is preserved.
        return redirectUri + (redirectUri.Contains('?') ? '&' : '?') + pairs;
    }
}
