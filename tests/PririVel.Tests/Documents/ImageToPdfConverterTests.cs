/*
 * Checks image-to-PDF conversion using PNGs built in memory by Png and Chunk from the PNG chunk
 * layout, so no image files are needed. A valid image becomes one page shaped to its proportions.
 * An unsupported content type or a truncated image raises a permanent
 * DeliveryPdfConversionException and leaves the output stream empty.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using PdfSharp.Pdf.IO;
using PririVel.Abstractions.Application;
using PririVel.Infrastructure.Pdf;

namespace PririVel.Tests.Documents;

public class ImageToPdfConverterTests
{
    [Fact]
    public async Task APngBecomesOneLandscapePageOfTheImageProportions()
    {
        using var pdf = new MemoryStream();

        // For 40 × 30 pixels, the page's long side is 842 points and the short side keeps the 4:3
        // ratio: 842 × 30 / 40 = 631.5, giving a landscape page.
        await new ImageToPdfConverter().ConvertImageAsync(new MemoryStream(Png(40, 30)), "image/png", pdf, CancellationToken.None);

        pdf.Position = 0;
        using var document = PdfReader.Open(pdf, PdfDocumentOpenMode.ReadOnly);
        Assert.Equal(1, document.PageCount);
        var page = document.Pages[0];
        Assert.Equal(842, page.Width.Point, 1);
        Assert.Equal(631.5, page.Height.Point, 1);
    }

    [Theory]
    [InlineData("image/gif")]
    [InlineData("image/png")]
    public async Task AnUnsupportedOrBrokenImageFailsForGoodAndWritesNothing(string contentType)
    {
        using var pdf = new MemoryStream();
        // The first 20 bytes hold the 8-byte signature and only the start of the IHDR chunk. The
        // same cut-off bytes are tried once as a gif, an unsupported type, and once as a png, a
        // broken image.
        var broken = Png(4, 3)[..20];

        var ex = await Assert.ThrowsAsync<DeliveryPdfConversionException>(() =>
            new ImageToPdfConverter().ConvertImageAsync(new MemoryStream(broken), contentType, pdf, CancellationToken.None));

        Assert.True(ex.IsPermanent);
        // An empty output shows that the converter writes nothing to the destination when it
        // fails.
        Assert.Equal(0, pdf.Length);
    }

    /// <summary>An 8-bit RGB PNG of the given size, every pixel grey.</summary>
    internal static byte[] Png(int width, int height)
    {
        // Each scanline is a filter byte of 0 followed by width × 3 colour bytes, so a row is 1 +
        // width × 3 long (121 bytes for width 40). The modulo picks out the filter byte at the
        // start of each row.
        var raw = new byte[height * (1 + width * 3)];
        for (var i = 0; i < raw.Length; i++)
            raw[i] = i % (1 + width * 3) == 0 ? (byte)0 : (byte)128;
        using var zlib = new MemoryStream();
        using (var z = new ZLibStream(zlib, CompressionLevel.Optimal, leaveOpen: true))
            z.Write(raw);

        // IHDR data is 13 bytes: big-endian width and height, then bit depth and colour type, with
        // the compression, filter and interlace bytes left at 0.
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8; // bit depth
        header[9] = 2; // RGB

        using var png = new MemoryStream();
        png.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        Chunk(png, "IHDR", header);
        Chunk(png, "IDAT", zlib.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    /// <summary>
    /// Writes one PNG chunk: a big-endian data length, the type, the data, and then a CRC computed
    /// over the type and data but not the length.
    /// </summary>
    private static void Chunk(Stream png, string type, byte[] data)
    {
        var typeBytes = System.Text.Encoding.ASCII.GetBytes(type);
        var buffer = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(buffer, data.Length);
        png.Write(buffer);
        png.Write(typeBytes);
        png.Write(data);
        // This is the bitwise CRC-32 that PNG uses. It starts from all ones, shifts each byte in
        // through the reflected polynomial eight bits at a time, and inverts the result at the
        // end.
        var crc = 0xFFFFFFFFu;
        foreach (var b in typeBytes.Concat(data))
        {
            crc ^= b;
            for (var k = 0; k < 8; k++)
                crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
        }
        BinaryPrimitives.WriteUInt32BigEndian(buffer, crc ^ 0xFFFFFFFFu);
        png.Write(buffer);
    }
}
