using System.Security.Cryptography;
using System.Text;

namespace PririVel.Domain.OAuth;

public static class OAuthPkce
{
    public const string S256 = "S256";

    // RFC 7636: 43–128 unreserved characters for the verifier, the base64url of a SHA-256 digest for the challenge.
    public static bool IsValidChallenge(string? challenge)
    {
        // A SHA-256 digest is 32 bytes, which is 43 base64url characters once the padding is
        // dropped.
        return challenge is not null && challenge.Length == 43
            && challenge.All(IsBase64Url);
    }

    public static bool IsValidVerifier(string? verifier)
    {
        return verifier is not null
            && verifier.Length is >= 43 and <= 128
            && verifier.All(c => IsBase64Url(c) || c is '.' or '~');
    }

    /// <summary>
    /// Recomputes the challenge from the verifier and compares it in constant time.
    /// </summary>
    public static bool Verify(string verifier, string challenge)
    {
        if (!IsValidVerifier(verifier) || !IsValidChallenge(challenge)) return false;

        // ASCII is lossless here because the checks above admit only ASCII characters.
        byte[] digest = SHA256.HashData(Encoding.ASCII.GetBytes(verifier));
        // Turns standard base64 into unpadded base64url: 44 characters with one '=' become 43.
        string computed = Convert.ToBase64String(digest)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');

        byte[] expected = Encoding.ASCII.GetBytes(challenge);
        byte[] actual = Encoding.ASCII.GetBytes(computed);
        // Both arrays are 43 bytes after validation, so only their contents decide the result.
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }

    private static bool IsBase64Url(char c)
    {
        return c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '_';
    }
}
