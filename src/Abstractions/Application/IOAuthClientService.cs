using PririVel.Domain.OAuth;

namespace PririVel.Abstractions.Application
{
    /// <summary>
    /// There are two client kinds. Confidential clients authenticate with a secret, while public
    /// ones get invalid_client. CIMD clients resolve from a TTL cache; a null means the caller must
    /// fetch the metadata and hand it to CacheCimdMetadataAsync.
    /// </summary>
    public interface IOAuthClientService
    {
        /// <summary>
        /// Verifies the (client_id, client_secret) pair for a confidential client.
        /// Returns the registered record on success; throws
        /// <see cref="OAuthException"/> with <c>invalid_client</c> otherwise.
        /// Public clients (no secret on record) raise the same error.
        /// </summary>
        Task<OAuthClientRecord> AuthenticateConfidentialAsync(
            string clientId, string secret, CancellationToken ct);

        /// <summary>
        /// Resolves a CIMD client metadata record. Returns null when the URL
        /// has not been fetched within the TTL window — the controller then
        /// triggers an outbound HTTP fetch and calls back through
        /// <see cref="CacheCimdMetadataAsync"/>.
        /// </summary>
        Task<OAuthClientRecord?> GetCimdClientAsync(string clientId, CancellationToken ct);

        /// <summary>
        /// Persists the outcome of a CIMD probe.
        /// The record may be a real OAuth metadata document, a
        /// decode-failure attempt cache, or an explicit miss.
        /// </summary>
        Task<OAuthCimdCacheOutcome> CacheCimdMetadataAsync(
            OAuthCimdMetadata metadata,
            CancellationToken ct);
    }
}
