namespace PririVel.Domain.OAuth;

/// <summary>
/// An OAuth client. Each client has its own row, its own credentials, and its
/// own status.
/// </summary>
/// <param name="SecretHashes">BCrypt hashes only, no plaintext.</param>
public sealed record OAuthClientRecord(string ClientId, string Kind, string DisplayName, string MetadataUrl, IReadOnlyList<string> RedirectUris, IReadOnlyList<string> SecretHashes, string Status, DateTimeOffset? MetadataFetchedUtc, DateTimeOffset? MetadataExpiresUtc);
