/*
 * Decides whether a Google access token must be refreshed before it is used.
 */
using System;
using PririVel.Domain.Google;

namespace PririVel.Google.OAuth;

public static class GoogleOAuthTokenPolicy
{
    public static bool IsExpired(GoogleOAuthToken token, int skewSeconds = 15)
    {
        if (token is null)
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(token.AccessToken))
        {
            return true;
        }

        if (token.AccessTokenExpiresAtUtc is null)
        {
            return false;
        }

        // Expiring within the skew counts as expired: with the default of 15, a token that has 10
        // seconds left is treated as expired.
        return token.AccessTokenExpiresAtUtc.Value <= DateTimeOffset.UtcNow.AddSeconds(skewSeconds);
    }
}
