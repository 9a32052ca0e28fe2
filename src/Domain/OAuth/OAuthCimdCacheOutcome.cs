namespace PririVel.Domain.OAuth;

/// <summary>
/// The only two outcomes are Cached and Rejected; there is no partial state.
/// </summary>
public enum OAuthCimdCacheOutcome
{
    Cached,
    Rejected,
}
