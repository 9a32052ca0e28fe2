/*
 * Classifies a NIF as a private person or a company-like entity: each check normalizes the input
 * with NifNormalizer, requires a valid check digit from PortugueseNifValidator, then tests the
 * leading digits. The Normalize methods return the digit-only NIF or throw
 * InvalidOperationException when the class does not match. NIFs whose prefix is in neither list,
 * such as those starting with 8, fail both checks.
 */
using System;
using System.Linq;

namespace PririVel.Common.Text;

/// <summary>
/// Portuguese NIF type validator aligned with ANSEE Appendix A.
/// PersonSingular: 1xs, 2xs, 3xs, 45x (unipessoal empresario individual)
/// CompanyLike: 56s, 7xs, 9xs
/// </summary>
public static class PortugueseNifTypeValidator
{
    public static bool IsPersonSingular(string nif)
    {
        var normalized = NifNormalizer.Normalize(nif);
        return PortugueseNifValidator.IsValid(normalized) && HasPersonSingularPrefix(normalized);
    }

    public static bool IsCompanyLike(string nif)
    {
        var normalized = NifNormalizer.Normalize(nif);
        return PortugueseNifValidator.IsValid(normalized) && HasCompanyLikePrefix(normalized);
    }

    public static string NormalizePersonSingularNif(string nif)
    {
        var normalized = NifNormalizer.Normalize(nif);
        // IsPersonSingular normalizes again, which leaves an already digit-only value unchanged.
        if (!IsPersonSingular(normalized))
        {
            throw new InvalidOperationException("NIF invalido para pessoa singular.");
        }

        return normalized;
    }

    public static string NormalizeCompanyLikeNif(string nif)
    {
        var normalized = NifNormalizer.Normalize(nif);
        if (!IsCompanyLike(normalized))
        {
            throw new InvalidOperationException("NIF invalido para companhia.");
        }

        return normalized;
    }

    private static bool HasPersonSingularPrefix(string nif)
    {
        // ANSEE Appendix A: pessoa singular = 1xs, 2xs, 3xs, 45x.
        if (nif.Length != 9 || !nif.All(char.IsDigit))
        {
            return false;
        }

        var first = nif[0];
        // First digit 1, 2 or 3, or the two-digit prefix 45; "123456789" qualifies.
        return first is >= '1' and <= '3' || nif.StartsWith("45", StringComparison.Ordinal);
    }

    private static bool HasCompanyLikePrefix(string nif)
    {
        // ANSEE Appendix A: companhia/empresa = 56s, 7xs, 9xs.
        if (nif.Length != 9 || !nif.All(char.IsDigit))
        {
            return false;
        }

        var first = nif[0];
        // Any NIF starting with 5 or 6 qualifies, while 7 and 9 qualify only with the listed
        // second digits, so prefixes 73, 75, 76 and 92 to 97 are rejected.
        return first is '5' or '6'
               || nif.StartsWith("70", StringComparison.Ordinal)
               || nif.StartsWith("71", StringComparison.Ordinal)
               || nif.StartsWith("72", StringComparison.Ordinal)
               || nif.StartsWith("74", StringComparison.Ordinal)
               || nif.StartsWith("77", StringComparison.Ordinal)
               || nif.StartsWith("78", StringComparison.Ordinal)
               || nif.StartsWith("79", StringComparison.Ordinal)
               || nif.StartsWith("90", StringComparison.Ordinal)
               || nif.StartsWith("91", StringComparison.Ordinal)
               || nif.StartsWith("98", StringComparison.Ordinal)
               || nif.StartsWith("99", StringComparison.Ordinal);
    }
}
