namespace PririVel.Domain.OAuth;

/// <summary>
/// Cached, Rejected (metadata fails validation) or IdentifierTaken (the client id already belongs to
/// a row the cache may not overwrite); there is no partial state.
/// </summary>
public enum OAuthCimdCacheOutcome
{
    Cached,
    Rejected,
    IdentifierTaken,
}
