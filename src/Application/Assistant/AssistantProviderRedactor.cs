using System.Text.RegularExpressions;

namespace PririVel.Application.Assistant;

/// <summary>
/// Defence-in-depth redaction for free text sent toward the provider. Emails, IBAN-shaped
/// tokens and long numeric runs are replaced with stable placeholders. Redaction is
/// best-effort — it reduces leakage, it is not a security boundary that must guarantee that
/// nothing sensitive can appear.
/// </summary>
public static class AssistantProviderRedactor
{
    /// <summary>
    /// This runs first, so digits in an address become [email] before the number pattern can split
    /// it.
    /// </summary>
    private static readonly Regex Email = new(
        @"[\p{L}\p{N}._%+\-]+@[\p{L}\p{N}.\-]+\.[\p{L}]{2,}",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // IBAN is two letters + two digits + up to ~30 more alphanumerics, usually grouped in
    // fours. This targets the IBAN shape without matching ordinary words or short numbers.
    private static readonly Regex Iban = new(
        @"\b[A-Za-z]{2}\d{2}(?:\s?[A-Za-z0-9]{2,4}){3,8}\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// This needs at least nine digits, each optionally followed by a single space, dot or hyphen.
    /// "123.456.789" is masked; an eight-digit run is not. The lookarounds stop it matching inside
    /// a longer digit run.
    /// </summary>
    private static readonly Regex LongNumber = new(
        @"(?<!\d)(?:\d[\s.\-]?){8,}\d(?!\d)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Returns <paramref name="text"/> with emails, IBANs and long numbers masked.</summary>
    public static string? Redact(string? text)
    {
        // Null and empty input are returned unchanged.
        if (string.IsNullOrEmpty(text)) return text;
        var redacted = Email.Replace(text, "[email]");
        // IBANs are masked before long numbers so their digits become [iban] rather than being
        // partly replaced with [número].
        redacted = Iban.Replace(redacted, "[iban]");
        return LongNumber.Replace(redacted, "[número]");
    }
}
