using System.Collections.Generic;

namespace PririVel.Domain.OAuth;

/// <summary>
/// Redirect URI validation (RFC 8252 §7.3, via RFC 9700). The security control is exact match (string
/// comparison). The single exception: an http loopback URI may differ in port between registration and
/// request, because native apps bind an ephemeral port.
/// </summary>
public static class OAuthRedirectUri
{
    // RFC 8252 §7.3: loopback only, over plain http, host as an IP literal (never "localhost"), any port.
    private const string HttpPrefix = "http://";

    private static readonly string[] LoopbackLiterals = { "127.0.0.1", "[::1]" };

    /// <summary>
    /// True when <paramref name="requested"/> is registered — by exact match, or, for http loopback URIs only,
    /// by any-port match.
    /// </summary>
    public static bool IsRegistered(IEnumerable<string> registered, string requested)
    {
        ArgumentNullException.ThrowIfNull(registered);
        // An empty request never matches, even if an empty entry is registered.
        if (string.IsNullOrEmpty(requested)) return false;

        foreach (string candidate in registered)
            if (Matches(candidate, requested))
                return true;
        return false;
    }

    /// <summary>Registered-vs-requested match: ordinal equality first, then the loopback any-port rule.</summary>
    public static bool Matches(string registered, string requested)
    {
        if (string.IsNullOrEmpty(registered) || string.IsNullOrEmpty(requested)) return false;

        // Ordinal, so scheme or host case differences are not treated as equal.
        if (string.Equals(registered, requested, StringComparison.Ordinal))
            return true;

        // Both sides must be loopback with the same literal host and the same path and query; only
        // the port may differ, and a URI without a port matches one with a port.
        return TryParseLoopback(registered, out (string Host, string Tail) r)
               && TryParseLoopback(requested, out (string Host, string Tail) q)
               && string.Equals(r.Host, q.Host, StringComparison.Ordinal)
               && string.Equals(r.Tail, q.Tail, StringComparison.Ordinal);
    }

    /// <summary>
    /// Parses <c>http://&lt;loopback&gt;[:port]&lt;tail&gt;</c> where tail is the path/query. Rejects anything
    /// that is not plain http loopback: https, '#', backslash, whitespace / control characters, hostnames,
    /// and malformed ports.
    /// </summary>
    private static bool TryParseLoopback(string value, out (string Host, string Tail) parts)
    {
        parts = default;
        if (!value.StartsWith(HttpPrefix, StringComparison.Ordinal)) return false;

        // Neither a fragment nor '\' is accepted in a loopback redirect URI.
        if (value.Contains('#') || value.Contains('\\')) return false;

        foreach (char ch in value)
            if (char.IsControl(ch) || char.IsWhiteSpace(ch)) return false;

        var rest = value.AsSpan(HttpPrefix.Length);
        int split = rest.IndexOfAny('/', '?');
        ReadOnlySpan<char> authority = split < 0 ? rest : rest[..split];
        string tail = split < 0 ? string.Empty : rest[split..].ToString();

        string? host = null;
        foreach (string literal in LoopbackLiterals)
        {
            // A prefix match, so anything after the literal must be a valid port suffix or the URI
            // is rejected, as in "127.0.0.1.example".
            if (!authority.StartsWith(literal, StringComparison.Ordinal)) continue;
            host = literal;
            var portPart = authority[literal.Length..];
            // A bare host with no port is accepted.
            if (!portPart.IsEmpty && !IsValidPortSuffix(portPart)) return false;
            break;
        }

        // Only the first matching literal is used, and the two literals cannot both be prefixes.
        if (host is null) return false;
        parts = (host, tail);
        return true;
    }

    private static bool IsValidPortSuffix(ReadOnlySpan<char> tail)
    {
        // Two to six characters is ':' plus one to five digits; a leading zero is rejected, so
        // ":0" and ":080" fail.
        if (tail.Length is < 2 or > 6 || tail[0] != ':' || tail[1] == '0') return false;

        int port = 0;
        foreach (char ch in tail[1..])
        {
            if (ch is < '0' or > '9') return false;
            port = port * 10 + (ch - '0');
        }

        // Five digits can reach 99999, so the range check rejects ports such as 70000.
        return port is >= 1 and <= 65535;
    }
}
