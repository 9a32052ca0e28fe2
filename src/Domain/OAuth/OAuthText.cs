namespace PririVel.Domain.OAuth;

using System;
using System.Linq;

/// <summary>
/// Pure, side-effect-free string rules for the OAuth admin UI: sanitising an
/// application's free-text display name at admin intake and vetting a redirect URI before it is
/// rendered as a link. Kept in the shared library so the rules are testable without the web host
/// and the admin-app call sites agree.
///
/// A registered display name gets its own zero-width/format and angle-bracket scrub.
/// </summary>
public static class OAuthText
{
    /// <summary>
    /// The documented display-name limit. A long value is truncated rather than rejected.
    /// </summary>
    public const int DisplayNameMaxLength = 80;

    /// <summary>
    /// One length cap serves both redirect and metadata links. Unlike the display name, a longer
    /// link is rejected outright, never truncated.
    /// </summary>
    private const int RedirectUriMaxLength = 2048;

    /// <summary>
    /// Redirect-URI schemes that must never be stored/rendered as a link. javascript/data/file
    /// smuggle code into a link; the rest are non-redirect transports with no business on an
    /// OAuth client's callback list, and <c>blob:</c> mints a browser-local access path.
    /// </summary>
    private static readonly string[] ForbiddenSchemes =
        ["javascript", "data", "file", "vbscript", "blob", "about", "ftp", "ws", "wss"];

    /// <summary>
    /// Normalise a raw display-name field into a safe plain-text name: drop control, format,
    /// line/paragraph separator, private-use and unassigned code points (the "hidden text" the
    /// accountant registering the client must not inherit from an upstream mistake), strip angle
    /// brackets, collapse whitespace runs, trim, and cap the length. Returns <c>string.Empty</c>
    /// for a null/blank input.
    /// </summary>
    public static string SanitizeDisplayName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // Capacity is the input length. Each kept rune is appended once and a whitespace run
        // becomes at most one space, so the output never grows past it.
        var sb = new System.Text.StringBuilder(value.Length);
        var pendingSpace = false;
        // Iterating by rune keeps a surrogate pair together, so a character outside the basic
        // plane is judged by its own category rather than as two surrogate halves.
        foreach (var rune in value.EnumerateRunes())
        {
            var category = System.Text.Rune.GetUnicodeCategory(rune);

            // Control characters, line/paragraph separators, zero-width / format controls
            // (category Cf), surrogates, private-use and code points the Unicode database does
            // not assign at all.
            if (category is System.Globalization.UnicodeCategory.LineSeparator
                         or System.Globalization.UnicodeCategory.ParagraphSeparator
                         or System.Globalization.UnicodeCategory.Control
                         or System.Globalization.UnicodeCategory.Format
                         or System.Globalization.UnicodeCategory.Surrogate
                         or System.Globalization.UnicodeCategory.PrivateUse
                         or System.Globalization.UnicodeCategory.OtherNotAssigned)
            {
                continue;
            }

            // Angle brackets: the name renders inside an Html.Encode()'d anchor body, so brackets
            // are never needed and are the one thing that could forge structure anyway.
            if (rune.Value is '<' or '>')
            {
                continue;
            }

            // Collapse every remaining whitespace run (space, NBSP, ideographic space) to one
            // plain space.
            if (System.Text.Rune.IsWhiteSpace(rune) || category == System.Globalization.UnicodeCategory.SpaceSeparator)
            {
                if (!pendingSpace && sb.Length > 0)
                {
                    sb.Append(' ');
                }
                pendingSpace = true;
                continue;
            }

            // Reaching here resets the run, so the next whitespace can emit a space again.
            sb.Append(rune.ToString());
            pendingSpace = false;
        }

        var result = sb.ToString().Trim();
        // The cut leaves exactly 80 chars, then TrimEnd drops a space that landed at the cut, so
        // the result can be shorter than the limit.
        return result.Length > DisplayNameMaxLength
            ? result[..DisplayNameMaxLength].TrimEnd()
            : result;
    }

    /// <summary>
    /// True when <paramref name="value"/> is safe to store as, and render as a link target from,
    /// an OAuth redirect URI: a non-blank absolute URI bounded in length with no embedded
    /// credentials, fragment, or control/whitespace characters, and not a script/data-bearing
    /// scheme. Plain http is accepted only for a loopback host.
    /// </summary>
    public static bool IsAcceptableRedirectUri(string value)
    {
        // Cheap string checks run before parsing, so whitespace or control characters the parser
        // might escape or tolerate never reach it.
        if (string.IsNullOrEmpty(value)
            || value.Length > RedirectUriMaxLength
            || value.Any(char.IsControl)
            || value.Any(char.IsWhiteSpace))
        {
            return false;
        }

        if (!System.Uri.TryCreate(value, System.UriKind.Absolute, out var uri)
            || value.Contains('#')
            || !string.IsNullOrEmpty(uri.UserInfo))
        {
            return false;
        }

        var scheme = uri.Scheme.ToLowerInvariant();

        // Deny-listed schemes are rejected outright. The check is on the normalised lower-case
        // scheme, so `JavaScript:` is caught as well.
        if (ForbiddenSchemes.Contains(scheme, StringComparer.Ordinal))
        {
            return false;
        }

        // https needs a host, plain http only for loopback; any other (e.g. private-use app)
        // scheme is accepted.
        return scheme switch
        {
            "https" => uri.Host.Length > 0,
            "http" => uri.IsLoopback,
            _ => true,
        };
    }

    /// <summary>
    /// True when <paramref name="value"/> is a safe, absolute https URL to a client metadata
    /// document: bounded in length, with no fragment, control/whitespace characters or embedded
    /// credentials, with a host and a path beyond the root.
    /// </summary>
    public static bool IsAcceptableClientMetadataUrl(string value)
    {
        if (string.IsNullOrEmpty(value) || value.Length > RedirectUriMaxLength || value.Contains('#'))
        {
            return false;
        }

        // Each character is tested once for either control or whitespace, matching the redirect
        // check's rule.
        if (value.Any(c => char.IsControl(c) || char.IsWhiteSpace(c)))
        {
            return false;
        }

        // The scheme must be exactly https. Plain http is refused here even for loopback, unlike
        // redirect URIs.
        if (!System.Uri.TryCreate(value, System.UriKind.Absolute, out var uri)
            || uri.Scheme != System.Uri.UriSchemeHttps
            || !string.IsNullOrEmpty(uri.UserInfo)
            || string.IsNullOrEmpty(uri.Host))
        {
            return false;
        }

        return uri.AbsolutePath.Length > 1;
    }
}
