/*
 * Checks the naming helpers for Drive folders and mirrored files: choosing the app root folder
 * name, normalizing a company NIF, and putting a new issue date into a mirrored file name.
 */
using PririVel.Application.Drive;
using PririVel.Google.Drive;

namespace PririVel.Tests.Documents;

public class DriveNamingTests
{
    /// <summary>
    /// The connection root's first segment is used unless it is the company NIF. Otherwise the
    /// fallback's first segment is used, so 501234567/2024 yields Raiz rather than 2024. Null,
    /// empty and blank inputs fall through to the next source, ending at the default name.
    /// </summary>
    [Theory]
    [InlineData("Clientes/501234567", null, "Clientes")]
    [InlineData("501234567/2024", "Raiz/x", "Raiz")]
    [InlineData(null, "  ", DriveFolderNaming.DefaultAppRootFolderName)]
    [InlineData("", "Contabilidade", "Contabilidade")]
    public void TheAppRootIsTheFirstSegmentThatIsNotTheCompanyNif(string? connectionRoot, string? fallback, string expected)
    {
        Assert.Equal(expected, DriveFolderNaming.ResolveAppRootName(connectionRoot, fallback, "501234567"));
    }

    [Fact]
    public void ACompanyFolderNeedsANif()
    {
        // Spaces and the PT prefix are dropped from the NIF, and a blank value is refused with an
        // exception rather than producing an empty folder name.
        Assert.Equal("501234567", DriveFolderNaming.NormalizeCompanyNif("PT 501 234 567"));
        Assert.Throws<InvalidOperationException>(() => DriveFolderNaming.NormalizeCompanyNif("  "));
    }

    /// <summary>
    /// Only a name that starts with a valid date different from the issue date gets a new name. A
    /// name already on that date, a name with no date, and one with month 13 all give null.
    /// </summary>
    [Theory]
    [InlineData("2024-02-28_501234567_FT-1.pdf", "2024-03-01_501234567_FT-1.pdf")]
    [InlineData("2024-03-01_501234567_FT-1.pdf", null)]
    [InlineData("fatura-marco.pdf", null)]
    [InlineData("2024-13-01_x.pdf", null)]
    public void RelocationRenamesOnlyADatedNameWithAnotherDate(string name, string? expected)
    {
        Assert.Equal(expected, DriveMirrorFileName.WithIssueDate(name, new DateTime(2024, 3, 1)));
    }
}
