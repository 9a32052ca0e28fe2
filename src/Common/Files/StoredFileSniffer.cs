/*
 * Identifies a stored file as PDF, JPEG or PNG from its first bytes rather than its name.
 * DetectAsync opens the file for shared reading, reads at most HeaderLength bytes and hands them
 * to Detect. Detect matches fixed prefixes in order, and anything else, including input shorter
 * than a prefix, is Unknown.
 */
namespace PririVel.Common.Files;

public static class StoredFileSniffer
{
    public const int HeaderLength = 8;

    public static StoredFileKind Detect(ReadOnlySpan<byte> header)
    {
        if (header.StartsWith("%PDF-"u8))
            return StoredFileKind.Pdf;
        if (header.StartsWith((ReadOnlySpan<byte>)[0xFF, 0xD8, 0xFF]))
            return StoredFileKind.Jpeg;
        if (header.StartsWith((ReadOnlySpan<byte>)[0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]))
            return StoredFileKind.Png;
        return StoredFileKind.Unknown;
    }

    public static async Task<StoredFileKind> DetectAsync(string fullPath, CancellationToken ct)
    {
        await using var fs = new FileStream(
            fullPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 16,
            useAsync: true);
        var header = new byte[HeaderLength];
        int read = 0;
        // ReadAsync may return fewer bytes than requested, so the loop keeps reading until the
        // header is full or the file ends.
        while (read < header.Length)
        {
            int b = await fs.ReadAsync(header.AsMemory(read), ct);
            if (b == 0)
                break;
            read += b;
        }

        // Only the bytes actually read are passed, so a short file cannot match on the array's
        // leftover zeros.
        return Detect(header.AsSpan(0, read));
    }
}
