/*
 * Checks PortugueseNifValidator.IsValid: nine digits with a correct modulo-11 check digit, where a
 * PT prefix and spaces are accepted.
 */
using PririVel.Common.Text;

namespace PririVel.Tests.Common;

public class PortugueseNifValidatorTests
{
    [Theory]
    [InlineData("123456789", true)]
    [InlineData("PT 123 456 789", true)]
    [InlineData("123456780", false)]
    [InlineData("12345678", false)]
    [InlineData("", false)]
    public void ChecksTheModulo11Digit(string nif, bool valid)
    {
        Assert.Equal(valid, PortugueseNifValidator.IsValid(nif));
    }
}
