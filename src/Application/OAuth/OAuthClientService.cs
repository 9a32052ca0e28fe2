using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.OAuth;

namespace PririVel.Application.OAuth;

/// <summary>
/// Client identification, authentication and CIMD metadata caching. Confidential clients authenticate with a shared secret;
/// CIMD clients are identified by their metadata URL.
/// </summary>
public sealed class OAuthClientService : IOAuthClientService
{
    /// <summary>Caps the number of redirect URIs accepted from client metadata; this also bounds the cost of the exact-match
    /// comparison.</summary>
    private const int MaxRedirectUris = 10;

    private readonly IOAuthClientRepository _clients;
    private readonly TimeProvider _clock;

    public OAuthClientService(IOAuthClientRepository clients, TimeProvider? clock = null)
    {
        _clients = clients;
        _clock = clock ?? TimeProvider.System;
    }

    /// <inheritdoc />
    public async Task<OAuthClientRecord?> AuthenticateConfidentialAsync(string? clientId, string? secret, CancellationToken ct)
    {
        // A blank id or empty secret is rejected before any repository call.
        if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrEmpty(secret))
        {
            return null;
        }

        var client = await _clients.GetAsync(clientId, ct);

        // Every stored hash is compared in constant time; the rejection path is the same for an unknown client, a rotated-out
        // secret and a wrong secret.
        var candidate = OAuthSecrets.Hash(secret);
        var matched = false;
        // The loop has no early exit, so timing does not reveal which stored hash matched. An
        // unknown client iterates an empty list and falls through to the same null result.
        foreach (var stored in client?.SecretHashes ?? Array.Empty<string>())
        {
            matched |= OAuthSecrets.HashesEqual(candidate, stored);
        }

        // Kind and status are checked only after the comparison, so inactive or non-confidential
        // clients take the same path as a wrong secret.
        return client is not null && client.Kind == "confidential" && client.Status == "active" && matched
            ? client
            : null;
    }

    /// <inheritdoc />
    public async Task<OAuthClientRecord?> GetCimdClientAsync(string? clientId, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(clientId))
        {
            return null;
        }

        var client = await _clients.GetAsync(clientId, ct);

        // Only active CIMD clients with unexpired metadata are returned.
        return IsUsableCimd(client, _clock.GetUtcNow()) ? client : null;
    }

    /// <inheritdoc />
    public async Task<OAuthCimdCacheOutcome> CacheCimdMetadataAsync(OAuthCimdMetadata metadata, CancellationToken ct)
    {
        // Enforce the invariants the rest of the service relies on: an acceptable URL identifier, a bounded non-empty
        // exact-match set, acceptable redirect URIs, and a usable freshness window.
        var redirectUris = metadata.RedirectUris.Distinct(StringComparer.Ordinal).ToList();
        if (!OAuthText.IsAcceptableClientMetadataUrl(metadata.ClientId)
            || redirectUris.Count is 0 or > MaxRedirectUris
            || !redirectUris.All(OAuthText.IsAcceptableRedirectUri)
            || metadata.ExpiresUtc <= metadata.FetchedUtc)
        {
            return OAuthCimdCacheOutcome.Rejected;
        }

        var displayName = OAuthText.SanitizeDisplayName(metadata.DisplayName);
        if (displayName.Length == 0)
        {
            // ClientId has already passed the URL check above, so its host is available as a
            // fallback name.
            displayName = new Uri(metadata.ClientId).Host;
        }

        var client = new OAuthClientRecord(
            metadata.ClientId,
            "cimd",
            displayName,
            metadata.ClientId,
            redirectUris,
            Array.Empty<string>(),
            "active",
            metadata.FetchedUtc,
            metadata.ExpiresUtc);

        // A false result from the upsert means the identifier belongs to a row that the upsert
        // would not overwrite.
        return await _clients.UpsertCimdAsync(client, ct) ? OAuthCimdCacheOutcome.Cached : OAuthCimdCacheOutcome.IdentifierTaken;
    }

    /// <summary>True when a CIMD row may be used at <paramref name="now"/> for authorization starts, consent and metadata
    /// redirect registration.</summary>
    internal static bool IsUsableCimd(OAuthClientRecord? client, DateTimeOffset now)
        => client is not null && client.Kind == "cimd" && client.Status == "active"
           && client.MetadataExpiresUtc is { } expires && expires > now;
}
