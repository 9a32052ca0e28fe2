/*
 * Checks OAuthPkce: Verify accepts a verifier only when its S256 transform equals the challenge
 * exactly, and IsValidVerifier enforces the length and character rules for verifiers.
 */
using PririVel.Domain.OAuth;

namespace PririVel.Tests.Identity;

public class OAuthPkceTests
{
    // RFC 7636, appendix B.
    private const string Verifier = "dBjftJeZ4CVP-mB92K27uhbUJU1p1r_wW1gFWFOEjXk";
    private const string Challenge = "E9Melhoa2OwvFrEMTJguCHaoeK1t8URWbuGJSstw-cM";

    /// <summary>
    /// Changing the last character of either side fails, a verifier that is too short fails, and
    /// the correct challenge with an = appended is rejected, so padding is not tolerated.
    /// </summary>
    [Theory]
    [InlineData(Verifier, Challenge, true)]
    [InlineData(Verifier, "E9Melhoa2OwvFrEMTJguCHaoeK1t8URWbuGJSstw-cN", false)]
    [InlineData("dBjftJeZ4CVP-mB92K27uhbUJU1p1r_wW1gFWFOEjXl", Challenge, false)]
    [InlineData("tooShort", Challenge, false)]
    [InlineData(Verifier, "E9Melhoa2OwvFrEMTJguCHaoeK1t8URWbuGJSstw-cM=", false)]
    public void VerifiesTheS256Challenge(string verifier, string challenge, bool expected)
    {
        Assert.Equal(expected, OAuthPkce.Verify(verifier, challenge));
    }

    /// <summary>
    /// Only letters, digits and - . _ ~ are allowed, with a length between 43 and 128. A space
    /// fails, a single character fails, and the long row of a's is past the upper bound.
    /// </summary>
    [Theory]
    [InlineData(Verifier, true)]
    [InlineData("abc.def~ghi-jkl_mno0123456789ABCDEFGHIJKLMNOPQ", true)]
    [InlineData("has space in it 0123456789012345678901234567890", false)]
    [InlineData("a", false)]
    [InlineData("aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa", false)]
    public void AcceptsOnlyUnreservedVerifiersOf43To128Characters(string verifier, bool expected)
    {
        Assert.Equal(expected, OAuthPkce.IsValidVerifier(verifier));
    }
}
