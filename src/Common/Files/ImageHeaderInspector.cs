/*
 * Inspects PNG and JPEG bytes in memory and reports dimensions plus a status, without decoding
 * pixels. InspectPng validates the signature and IHDR chunk, applies the pixel limit, and rejects
 * header values outside the PNG rules. It then keeps only the 8-bit encodings
 * IsConvertiblePngEncoding accepts. With verifyStructure it also walks every chunk and checks CRCs
 * through the shared CrcTable, while InspectJpegDimensions walks marker segments until it finds a
 * frame header.
 */
using System.Buffers.Binary;

namespace PririVel.Common.Files;

public readonly record struct ImageInspection(
    ImageInspectionStatus Status,
    int Width,
    int Height,
    string? Reason = null)
{
    public bool IsValid => Status == ImageInspectionStatus.Valid;
}

public static class ImageHeaderInspector
{
    private static readonly byte[] PngSignature =
        [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    /// <summary>
    /// Signature (8) + IHDR length and type (8) + IHDR data (13) + CRC (4) = 33 bytes.
    /// </summary>
    private const int PngHeaderLength = 33;

    public static ImageInspection InspectPng(ReadOnlySpan<byte> d, bool verifyStructure)
    {
        if (d.Length < PngHeaderLength ||
            !d[..8].SequenceEqual(PngSignature) ||
            !d.Slice(12, 4).SequenceEqual("IHDR"u8) ||
            BinaryPrimitives.ReadUInt32BigEndian(d.Slice(8, 4)) != 13)
        {
            return Malformed("Ficheiro não é um PNG válido.");
        }

        // Width and height are the first two big-endian IHDR fields; values above int.MaxValue are
        // rejected so the casts below cannot go negative.
        uint w = BinaryPrimitives.ReadUInt32BigEndian(d.Slice(16, 4));
        uint h = BinaryPrimitives.ReadUInt32BigEndian(d.Slice(20, 4));
        if (w == 0 || h == 0 || w > int.MaxValue || h > int.MaxValue)
            return Malformed("PNG sem dimensões válidas.");

        int width = (int)w;
        int height = (int)h;
        // Multiplied as long so large sizes cannot overflow, e.g. 50000 × 50000 = 2,500,000,000.
        // This runs before the remaining IHDR checks, so an oversized image with a bad header
        // reports ExceedsPixelLimit.
        if ((long)width * height > ImageLimits.MaxPngPixels)
            return new ImageInspection(ImageInspectionStatus.ExceedsPixelLimit, width, height,
                "Imagem excede o limite de pixels suportado.");

        // Bytes 24 to 28 are bit depth, colour type, compression, filter and interlace method;
        // compression and filter must be 0 and interlace 0 or 1.
        byte bitDepth = d[24];
        byte colorType = d[25];
        bool headerOk = colorType switch
        {
            0 => bitDepth is 1 or 2 or 4 or 8 or 16,
            3 => bitDepth is 1 or 2 or 4 or 8,
            2 or 4 or 6 => bitDepth is 8 or 16,
            _ => false
        };
        if (!headerOk || d[26] != 0 || d[27] != 0 || d[28] > 1)
            return Malformed("Cabeçalho PNG inválido.");

        if (!IsConvertiblePngEncoding(colorType, bitDepth, d[28] == 1))
        {
            return new ImageInspection(
                ImageInspectionStatus.UnsupportedEncoding,
                width,
                height,
                "Codificação PNG não suportada (16 bits por canal, tons de cinza abaixo de 8 bits, paletas abaixo de 8 bits ou tons de cinza entrelaçado).");
        }

        if (verifyStructure && !HasValidChunkStructure(d, colorType))
            return Malformed("PNG corrompido ou incompleto.");

        return new ImageInspection(ImageInspectionStatus.Valid, width, height);
    }

    /// <summary>
    /// Only 8-bit channels pass, and grayscale must also be non-interlaced; e.g. colour type 6 at
    /// depth 16 returns false.
    /// </summary>
    public static bool IsConvertiblePngEncoding(byte colorType, byte bitDepth, bool interlaced)
    {
        return colorType switch
        {
            0 => bitDepth == 8 && !interlaced,
            2 => bitDepth == 8,
            3 => bitDepth == 8,
            4 or 6 => bitDepth == 8,
            _ => false
        };
    }

    public static ImageInspection InspectJpegDimensions(ReadOnlySpan<byte> d)
    {
        int p = 2;
        // Starts after the two-byte start marker. A segment is 0xFF, a marker byte, then a
        // big-endian length that counts itself but not the marker.
        while (d.Length >= 4 && p + 3 < d.Length)
        {
            if (d[p] != 0xFF) { p++; continue; }
            byte m = d[p + 1];
            if (m == 0xFF) { p++; continue; }
            // These markers have no length field, so only the two marker bytes are skipped.
            if (m is 0x00 or 0x01 || (m >= 0xD0 && m <= 0xD7)) { p += 2; continue; }
            if (m is 0xD9 or 0xDA) break;

            int len = (d[p + 2] << 8) | d[p + 3];
            if (len < 2 || p + 2 + len > d.Length)
                break;

            // Frame header markers, excluding C4, C8 and CC, which share the range; after the
            // length comes one precision byte, then height and width. len >= 8 together with the
            // bounds check keeps p + 8 inside the span.
            if (m is >= 0xC0 and <= 0xCF and not (0xC4 or 0xC8 or 0xCC) && len >= 8)
            {
                int h = (d[p + 5] << 8) | d[p + 6];
                int w = (d[p + 7] << 8) | d[p + 8];
                if (h > 0 && w > 0 && (long)w * h > ImageLimits.MaxJpegPixels)
                    return new ImageInspection(ImageInspectionStatus.ExceedsPixelLimit, w, h,
                        "Imagem excede o limite de pixels suportado.");
                return new ImageInspection(ImageInspectionStatus.Valid, w, h);
            }

            p += 2 + len;
        }
        // Reaching scan data, end of image, a bad length or the end of input without a frame
        // header yields Valid with zero dimensions.
        return new ImageInspection(ImageInspectionStatus.Valid, 0, 0);
    }

    /// <summary>
    /// Each chunk is length (4), type (4), data and CRC (4), hence the 12-byte overhead. Succeeds
    /// only on reaching IEND after at least one IDAT, plus PLTE for colour type 3; running out of
    /// bytes returns false.
    /// </summary>
    private static bool HasValidChunkStructure(ReadOnlySpan<byte> d, byte colorType)
    {
        int p = 8;
        bool seenPlte = false;
        bool seenIdat = false;
        while (p + 12 <= d.Length)
        {
            uint len = BinaryPrimitives.ReadUInt32BigEndian(d.Slice(p, 4));
            if (len > int.MaxValue || p + 12 + (long)len > d.Length)
                return false;
            var type = d.Slice(p + 4, 4);
            var data = d.Slice(p + 8, (int)len);
            // CRCs are verified only for critical chunks, whose type's first byte has bit 0x20
            // clear; other chunks are skipped unchecked.
            if ((type[0] & 0x20) == 0)
            {
                uint crcStored = BinaryPrimitives.ReadUInt32BigEndian(d.Slice(p + 8 + (int)len, 4));
                if (Crc32(type, data) != crcStored)
                    return false;
            }
            if (type.SequenceEqual("PLTE"u8)) seenPlte = true;
            else if (type.SequenceEqual("IDAT"u8)) seenIdat = true;
            else if (type.SequenceEqual("IEND"u8))
                return seenIdat && (colorType != 3 || seenPlte);
            p += 12 + (int)len;
        }
        return false;
    }

    private static readonly uint[] CrcTable = BuildCrcTable();

    /// <summary>
    /// Standard reflected CRC-32 table, as used for PNG chunk CRCs.
    /// </summary>
    private static uint[] BuildCrcTable()
    {
        var table = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            uint c = n;
            for (int k = 0; k < 8; k++)
                c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            table[n] = c;
        }
        return table;
    }

    /// <summary>
    /// The CRC covers chunk type and data but not the length field; it starts from all ones and is
    /// inverted at the end.
    /// </summary>
    private static uint Crc32(ReadOnlySpan<byte> type, ReadOnlySpan<byte> data)
    {
        uint crc = 0xFFFFFFFFu;
        foreach (byte b in type) crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        foreach (byte b in data) crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc ^ 0xFFFFFFFFu;
    }

    private static ImageInspection Malformed(string reason)
        => new(ImageInspectionStatus.Malformed, 0, 0, reason);
}
