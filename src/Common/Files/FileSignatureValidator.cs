namespace PririVel.Common.Files;

/// <summary>
/// Validates uploaded file content against magic-byte signatures rather than
/// trusting client-provided MIME type or filename extension.
/// </summary>
public enum DetectedFileFormat
{
    /// <summary>Content does not match any known magic-byte signature.</summary>
    Unknown = 0,

    /// <summary>PDF: starts with <c>%PDF-</c>.</summary>
    Pdf,

    /// <summary>JPEG: starts with FF D8 FF.</summary>
    Jpeg,

    /// <summary>PNG: starts with 89 50 4E 47 0D 0A 1A 0A.</summary>
    Png,
}

/// <summary>Outcome of validating an uploaded file for one allowed-format spec.</summary>
public sealed class FileValidationResult
{
    /// <summary>True when the file passes extension, MIME, and magic-byte checks.</summary>
    public required bool IsValid { get; init; }

    /// <summary>Format detected from magic bytes (<see cref="DetectedFileFormat.Unknown"/> when none match).</summary>
    public required DetectedFileFormat DetectedFormat { get; init; }

    /// <summary>Canonical content type to persist when <see cref="IsValid"/> is true.</summary>
    public string? CanonicalContentType { get; init; }

    /// <summary>Machine-readable rejection code when invalid (e.g. extension_mismatch).</summary>
    public string? RejectionReason { get; init; }

    /// <summary>
    /// Leaves RejectionReason null.
    /// </summary>
    public static FileValidationResult Valid(DetectedFileFormat format, string canonicalContentType) =>
        new()
        {
            IsValid = true,
            DetectedFormat = format,
            CanonicalContentType = canonicalContentType,
        };

    /// <summary>
    /// Leaves CanonicalContentType null, so callers must check IsValid before persisting a type.
    /// </summary>
    public static FileValidationResult Invalid(DetectedFileFormat detectedFormat, string reason) =>
        new()
        {
            IsValid = false,
            DetectedFormat = detectedFormat,
            RejectionReason = reason,
        };
}

/// <summary>
/// Describes which extensions and canonical content type are allowed for one detected format.
/// </summary>
public sealed class AllowedFormatSpec
{
    /// <summary>File extensions (with leading dot, case-insensitive) allowed for this format.</summary>
    public required IReadOnlySet<string> Extensions { get; init; }

    /// <summary>Content type to store when the upload is accepted.</summary>
    public required string CanonicalContentType { get; init; }

    /// <summary>
    /// Duplicate extensions that differ only in case collapse into one entry.
    /// </summary>
    public static AllowedFormatSpec Create(string canonicalContentType, params string[] extensions) =>
        new()
        {
            Extensions = extensions.ToHashSet(StringComparer.OrdinalIgnoreCase),
            CanonicalContentType = canonicalContentType,
        };
}

/// <summary>
/// Detects file format by reading magic bytes from a stream.
/// Never trusts filename extension or client-provided content type alone.
/// `image/jpg` is accepted as a declared alias for JPEG detected content.
/// </summary>
public static class FileSignatureValidator
{
    /// <summary>
    /// Sized to the longest signature (PNG), so one read covers every format checked below.
    /// </summary>
    private const int MaxSignatureLength = 8;

    private static readonly byte[] PdfSignature = "%PDF-"u8.ToArray();
    private static readonly byte[] JpegSignature = [0xFF, 0xD8, 0xFF];
    private static readonly byte[] PngSignature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    /// <summary>
    /// Reads the first <see cref="MaxSignatureLength"/> bytes of the stream and returns the detected format.
    /// The stream position is restored after detection (requires <see cref="Stream.CanSeek"/>).
    /// </summary>
    /// <exception cref="NotSupportedException">Thrown when the stream is not seekable.</exception>
    public static async Task<DetectedFileFormat> DetectAsync(Stream content, CancellationToken ct)
    {
        // Position has to be reset to 0 and restored afterwards, which a forward-only stream
        // cannot do.
        if (!content.CanSeek)
        {
            throw new NotSupportedException("FileSignatureValidator requires a seekable stream.");
        }

        // The caller's position is saved and restored in the finally block, so the caller can read
        // or store the stream from where it was, even when the read throws or is cancelled.
        var originalPosition = content.Position;
        try
        {
            // The signature is always read from the start of the content, whatever the stream's
            // current position.
            content.Position = 0;
            var buffer = new byte[MaxSignatureLength];
            var totalRead = 0;

            // ReadAsync may return fewer bytes than asked, so keep reading until the buffer is
            // full or the stream ends. An empty stream gives zero bytes and ends as Unknown.
            while (totalRead < buffer.Length)
            {
                var read = await content.ReadAsync(buffer.AsMemory(totalRead, buffer.Length - totalRead), ct);
                if (read == 0)
                {
                    break;
                }

                totalRead += read;
            }

            // Only the bytes actually read are passed on. A file shorter than a signature cannot
            // match it.
            return Detect(buffer.AsSpan(0, totalRead));
        }
        finally
        {
            content.Position = originalPosition;
        }
    }

    /// <summary>
    /// Checks extension, MIME (when provided), and detected format against allowed specs.
    /// `image/jpg` is accepted only when JPEG signature is detected.
    /// </summary>
    public static FileValidationResult Validate(
        DetectedFileFormat detectedFormat,
        string fileName,
        string? declaredContentType,
        IReadOnlyDictionary<DetectedFileFormat, AllowedFormatSpec> allowedFormats)
    {
        // Checks run in this order: format, then extension, then MIME. The first failure decides
        // the rejection code.
        if (!allowedFormats.TryGetValue(detectedFormat, out var allowedSpec))
        {
            return FileValidationResult.Invalid(detectedFormat, "unsupported_format");
        }

        // Path.GetExtension keeps the leading dot, so spec extensions must include it. A name with
        // no extension yields an empty string and is rejected unless the spec lists one.
        var extension = Path.GetExtension(fileName).ToLowerInvariant();
        if (!allowedSpec.Extensions.Contains(extension))
        {
            return FileValidationResult.Invalid(detectedFormat, "extension_mismatch");
        }

        var isJpgDeclaredAlias =
            detectedFormat == DetectedFileFormat.Jpeg &&
            declaredContentType is not null &&
            string.Equals(declaredContentType, "image/jpg", StringComparison.OrdinalIgnoreCase);

        // A null or blank declared type skips this check. The generic octet-stream type is
        // tolerated because it says nothing about the format.
        if (!string.IsNullOrWhiteSpace(declaredContentType) &&
            !isJpgDeclaredAlias &&
            !string.Equals(declaredContentType, allowedSpec.CanonicalContentType, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(declaredContentType, "application/octet-stream", StringComparison.OrdinalIgnoreCase))
        {
            return FileValidationResult.Invalid(detectedFormat, "mime_mismatch");
        }

        // The canonical type is returned, never the declared one, so an "image/jpg" upload is
        // stored under the spec's JPEG type.
        return FileValidationResult.Valid(detectedFormat, allowedSpec.CanonicalContentType);
    }

    private static DetectedFileFormat Detect(ReadOnlySpan<byte> header)
    {
        // The three signatures begin with different bytes, so the check order does not change the
        // result.
        if (StartsWith(header, PdfSignature))
        {
            return DetectedFileFormat.Pdf;
        }

        if (StartsWith(header, JpegSignature))
        {
            return DetectedFileFormat.Jpeg;
        }

        if (StartsWith(header, PngSignature))
        {
            return DetectedFileFormat.Png;
        }

        return DetectedFileFormat.Unknown;
    }

    private static bool StartsWith(ReadOnlySpan<byte> header, ReadOnlySpan<byte> signature) =>
        header.Length >= signature.Length && header[..signature.Length].SequenceEqual(signature);
}
