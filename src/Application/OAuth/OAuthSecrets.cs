using System;
using System.Security.Cryptography;
using System.Text;

namespace PririVel.Application.OAuth;

/// <summary>
/// Generation, one-way hashing and constant-time comparison of OAuth secrets (codes, tokens and client secrets). Only the
/// hash is persisted and compared, never the plaintext.
/// </summary>
public static class OAuthSecrets
{
    /// <summary>Produces a new opaque client-held secret (code, access token or refresh token). 32 bytes of CSPRNG output
    /// encoded as unpadded Base64url.</summary>
    public static string NewSecret()
        => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>One-way digest of a secret: the lowercase-hex SHA-256 of its UTF-8 bytes. This is what is persisted and what
    /// authentication and redemption compare — never the plaintext.</summary>
    public static string Hash(string secret)
        => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(secret))).ToLowerInvariant();

    /// <summary>Constant-time comparison of two hash digests, so a near-match guess leaks nothing through response time.</summary>
    public static bool HashesEqual(string left, string right)
        => System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(left), Encoding.ASCII.GetBytes(right));
}
