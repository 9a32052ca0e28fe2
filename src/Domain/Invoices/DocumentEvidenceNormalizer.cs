using System.Linq;

namespace PririVel.Domain.Invoices;

/// <summary>NIF/ATCUD/<c>invoice_number</c> normalization to the same shape as
/// <c>regexp_replace(lower(x),'[^[:alnum:]]','','g')</c>, using <c>char.IsLetterOrDigit</c>;
/// all-punct/whitespace → null. <see cref="Nif"/> additionally strips one leading
/// 2-letter country prefix when the value has at least 10 alphanumerics and the rest are digits.</summary>
public static class DocumentEvidenceNormalizer
{
    public static string? Nif(string? value)
    {
        var alnum = AlphanumericOnly(value);
        if (alnum is null)
        {
            return null;
        }

        // A leading two-letter prefix is dropped only when the rest is all digits, so "PT 123 456
        // 789" becomes "123456789", while a 9-digit value or mixed letters stay as they are.
        if (alnum.Length >= 10 && char.IsLetter(alnum[0]) && char.IsLetter(alnum[1]) &&
            alnum[2..].All(char.IsDigit))
        {
            alnum = alnum[2..];
        }

        return alnum;
    }

    public static string? Atcud(string? value) => AlphanumericOnly(value);

    public static string? InvoiceNumber(string? value) => AlphanumericOnly(value);

    /// <remarks>Null guard — SQL <c>regexp_replace(lower(NULL),…)</c> is NULL.</remarks>
    private static string? AlphanumericOnly(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Letters are lowercased with the invariant culture, so "FT A/12" and "ft-a12" give the
        // same key "fta12".
        var chars = value.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray();
        // Input made only of punctuation or spaces gives null rather than an empty key, so such
        // values never match one another.
        return chars.Length == 0 ? null : new string(chars);
    }
}
