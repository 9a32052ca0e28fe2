/*
 * Image inspection verdicts, per-format pixel ceilings and stored file kinds.
 */
namespace PririVel.Common.Files;

public enum ImageInspectionStatus
{
    Valid = 0,
    Malformed = 1,
    ExceedsPixelLimit = 2,
    UnsupportedEncoding = 3,
}

public static class ImageLimits
{
    /// <summary>
    /// For example, 12,000 by 10,000 pixels reaches this JPEG ceiling exactly.
    /// </summary>
    public const long MaxJpegPixels = 120_000_000L;
    /// <summary>
    /// For example, 5,000 by 5,000 pixels equals this PNG ceiling.
    /// </summary>
    public const long MaxPngPixels = 25_000_000L;
}

public enum StoredFileKind
{
    Unknown = 0,
    Pdf = 1,
    Jpeg = 2,
    Png = 3,
}
