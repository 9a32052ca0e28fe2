/*
 * Tests the two steps of upload checking. DetectAsync reads the leading bytes of a stream to name
 * its format. Validate then compares that format, the file name's extension and the declared
 * content type against a table of allowed formats, returning a rejection code when one does not
 * fit.
 */
using PririVel.Common.Files;

namespace PririVel.Tests.Documents;

public class FileSignatureValidatorTests
{
    /// <summary>
    /// Png is not in this table even though DetectAsync can recognize it, which is what produces
    /// the unsupported_format case below.
    /// </summary>
    private static readonly Dictionary<DetectedFileFormat, AllowedFormatSpec> Allowed = new()
    {
        [DetectedFileFormat.Pdf] = AllowedFormatSpec.Create("application/pdf", ".pdf"),
        [DetectedFileFormat.Jpeg] = AllowedFormatSpec.Create("image/jpeg", ".jpg", ".jpeg"),
    };

    /// <summary>
    /// The last row holds only the first three bytes of the Pdf row, which is too short to count as
    /// Pdf and gives Unknown.
    /// </summary>
    [Theory]
    [InlineData(new byte[] { 0x25, 0x50, 0x44, 0x46, 0x2D, 0x31 }, DetectedFileFormat.Pdf)]
    [InlineData(new byte[] { 0xFF, 0xD8, 0xFF, 0xE0 }, DetectedFileFormat.Jpeg)]
    [InlineData(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, DetectedFileFormat.Png)]
    [InlineData(new byte[] { 0x25, 0x50, 0x44 }, DetectedFileFormat.Unknown)]
    public async Task DetectsTheFormatFromMagicBytesAndKeepsThePosition(byte[] header, DetectedFileFormat expected)
    {
        using var stream = new MemoryStream(header);
        // Detection still finds the signature from position 1 and leaves the position at 1, so it
        // must read from the start of the stream and then restore the caller's position.
        stream.Position = 1;

        Assert.Equal(expected, await FileSignatureValidator.DetectAsync(stream, CancellationToken.None));
        Assert.Equal(1, stream.Position);
    }

    /// <summary>
    /// The extension match ignores case (.PDF), image/jpg is accepted for Jpeg, and
    /// application/octet-stream is accepted as the declared type of a Pdf. A wrong extension or a
    /// conflicting type gives extension_mismatch or mime_mismatch.
    /// </summary>
    [Theory]
    [InlineData(DetectedFileFormat.Pdf, "fatura.PDF", "application/pdf", null)]
    [InlineData(DetectedFileFormat.Jpeg, "foto.jpeg", "image/jpg", null)]
    [InlineData(DetectedFileFormat.Pdf, "fatura.pdf", "application/octet-stream", null)]
    [InlineData(DetectedFileFormat.Png, "imagem.png", "image/png", "unsupported_format")]
    [InlineData(DetectedFileFormat.Pdf, "fatura.jpg", "application/pdf", "extension_mismatch")]
    [InlineData(DetectedFileFormat.Pdf, "fatura.pdf", "image/jpg", "mime_mismatch")]
    public void ChecksFormatExtensionAndDeclaredType(DetectedFileFormat format, string name, string contentType, string? rejection)
    {
        var result = FileSignatureValidator.Validate(format, name, contentType, Allowed);

        Assert.Equal(rejection is null, result.IsValid);
        Assert.Equal(rejection, result.RejectionReason);
    }
}
