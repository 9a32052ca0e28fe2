/*
 * Declares storage for OAuth client records: lookup by client id, and a Cimd upsert that returns a
 * bool.
 */
using PririVel.Domain.OAuth;

namespace PririVel.Abstractions.Persistence;

public interface IOAuthClientRepository
{
    Task<OAuthClientRecord?> GetAsync(string clientId, CancellationToken ct);
    Task<bool> UpsertCimdAsync(OAuthClientRecord client, CancellationToken ct);
}
