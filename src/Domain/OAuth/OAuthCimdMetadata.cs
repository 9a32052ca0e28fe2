/*
 * Client metadata with display name, redirect URIs, fetch time and expiry time.
 */
namespace PririVel.Domain.OAuth;

public sealed record OAuthCimdMetadata(
    string ClientId,
    string? DisplayName,
    IReadOnlyList<string> RedirectUris,
    DateTimeOffset FetchedUtc,
    DateTimeOffset ExpiresUtc);
