namespace PririVel.Domain.Metering;

/// <summary>
/// Where a usage event happened.
///
/// <para><b>Channels — four, not five.</b> The Postgres CHECK constraint
/// <c>usage_event.channel IN ('web','accountant','app','api')</c> has no <c>desktop</c>, and the
/// endpoints that record events return 400 on any value outside that set. Every value these
/// writers send must be one of <see cref="Normalize"/>'s four, so a desktop shell event lands
/// under <c>app</c> with only its <c>platform</c> naming the shell. Do not add <c>desktop</c>
/// here: that would break the INSERT.</para>
///
/// <para>Channels are deliberately slugs rather than the help system's <c>Audience</c> or
/// <c>AccessTier</c>. They must be both: short enough to round-trip through an <c>aud_channel</c>
/// URL parameter, and closed — a free-form value would let a caller stamp arbitrary text
/// into an event that the org filter is supposed to know.</para>
/// </summary>
public static class UsageChannels
{
    public const string Web = "web";
    public const string Accountant = "accountant";
    public const string App = "app";
    public const string Api = "api";

    /// <summary>
    /// The canonical lower-case channel, or <c>null</c> when <paramref name="channel"/> is not one
    /// of the four Postgres accepts. Callers turn null into a 400; there is no silent default,
    /// because defaulting an unknown value to <c>app</c> would hide a client bug as real traffic.
    /// </summary>
    public static string Normalize(string channel)
    {
        // A null channel stays null through the null-conditional chain and is rejected. " Web "
        // trims and lower-cases to "web" and is accepted.
        var canonical = channel?.Trim().ToLowerInvariant();
        // The pattern compares against the constants, so only these four exact strings come back.
        // Anything else, including an empty string, maps to null.
        return canonical is Web or Accountant or App or Api ? canonical : null;
    }
}

/// <summary>
/// The slug vocabulary of the surface a page view was on.
///
/// Page-view events carry a surface chosen from a small list, and reports slice along that list.
///
/// Lengths are enforced here — the stored surface column is <c>VARCHAR(48)</c>, so an
/// unbounded value would surface as a 500 from the write path rather than a 400.
/// </summary>
public static partial class UsageAreas
{
    /// <summary>The width of the stored surface column. A longer slug resolves to null.</summary>
    public const int MaxLength = 48;

    /// <summary>
    /// Canonical slug shape: a lower-case letter followed by up to 47 lower-case letters, digits
    /// or hyphens.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^[a-z][a-z0-9-]{0,47}$")]
    private static partial System.Text.RegularExpressions.Regex Slug();

    /// <summary>
    /// Digit runs of five or more. Long numeric strings — an org id, a user id — must not survive
    /// as an area.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"[0-9]{5,}")]
    private static partial System.Text.RegularExpressions.Regex LongDigits();

    /// <summary>
    /// Lower-cases <paramref name="area"/> and returns it when it is a bounded, non-numeric slug;
    /// <c>null</c> otherwise. Null means "do not record", so a bad value does not fail a write
    /// that the page depends on.
    /// </summary>
    public static string Normalize(string area)
    {
        // Trimming happens before the slug test, so a padded value can still fit the 48-character
        // pattern.
        var canonical = area?.Trim().ToLowerInvariant();
        // The slug pattern already caps the length at 48 and requires a leading letter. The digit
        // check then drops values such as "org-12345", while "tax-2024" survives with only four
        // digits in a row.
        return canonical is null || !Slug().IsMatch(canonical) || LongDigits().IsMatch(canonical)
            ? null
            : canonical;
    }
}
