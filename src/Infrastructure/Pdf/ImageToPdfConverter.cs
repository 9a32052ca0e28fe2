/*
 * Turns one JPEG or PNG into a single-page PDF whose page shape matches the image, with its long
 * side 842 points. Input is read fully into memory, capped at MaxInputBytes, and its header is
 * checked: JpegInspector walks JPEG markers and reads the EXIF orientation, and a separate
 * inspector checks PNG. The PDF is built in a MemoryStream, and Validate reopens it to confirm a
 * %PDF- header and exactly one page before it is copied to the destination. Failures surface as
 * DeliveryPdfConversionException, and cancellation passes through unwrapped.
 */
using System.Buffers.Binary;
using PririVel.Abstractions.Application;
using PririVel.Common.Files;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace PririVel.Infrastructure.Pdf;

public sealed class ImageToPdfConverter : IDeliveryPdfConverter
{
    /// <summary>
    /// 20 MiB, or 20,971,520 bytes.
    /// </summary>
    internal const int MaxInputBytes = 20 * 1024 * 1024;
    private const double LongSidePoints = 842; // A4 long side at 72 dpi

    public async Task ConvertJpegAsync(Stream jpeg, Stream pdfDestination, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        byte[] data;
        try
        {
            data = await ReadBoundedAsync(jpeg, ct).ConfigureAwait(false);
        }
        catch (IOException exception)
        {
            // Read failures are the only ones raised with false as the second argument.
            throw new DeliveryPdfConversionException("Não foi possível ler o ficheiro original.", false, exception);
        }

        var info = JpegInspector.Inspect(data);
        // The cast to long keeps the product from overflowing int: 50000 × 50000 is 2.5 billion.
        if ((long)info.Width * info.Height > ImageLimits.MaxJpegPixels)
        {
            throw new DeliveryPdfConversionException("Imagem excede o limite de pixels suportado.", true);
        }

        ct.ThrowIfCancellationRequested();
        using var output = new MemoryStream(data.Length + 4096);
        try
        {
            using var document = new PdfDocument();
            var page = document.AddPage();
            // 3000×4000 gives a 631.5 × 842 page, and 4000×3000 gives 842 × 631.5. A square image
            // takes the landscape branch and gives 842 × 842.
            var portrait = info.Width < info.Height;
            var pageWidth = portrait ? LongSidePoints * info.Width / info.Height : LongSidePoints;
            var pageHeight = portrait ? LongSidePoints : LongSidePoints * info.Height / info.Width;
            page.Width = XUnit.FromPoint(pageWidth);
            page.Height = XUnit.FromPoint(pageHeight);
            // Orientations 3 and 4 map to 180°, 5 and 6 to 90°, and 7 and 8 to 270°. Values 1 and
            // 2, and any other, leave the page unrotated. The image itself is drawn in its stored
            // orientation.
            page.Rotate = info.ExifOrientation switch
            {
                3 or 4 => 180,
                5 or 6 => 90,
                7 or 8 => 270,
                _ => 0,
            };
            using (var graphics = XGraphics.FromPdfPage(page))
            using (var jpegStream = new MemoryStream(data, writable: false))
            using (var xImage = XImage.FromStream(jpegStream))
            {
                // The page has the image's aspect ratio, so filling the whole page does not
                // distort the image.
                graphics.DrawImage(xImage, 0, 0, pageWidth, pageHeight);
            }

            document.Save(output, closeStream: false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException and not DeliveryPdfConversionException)
        {
            throw new DeliveryPdfConversionException("Falha ao construir o PDF a partir do JPEG.", true, exception);
        }
        // Validate moves the position, so it is reset before the copy.
        Validate(output);
        output.Position = 0;
        await output.CopyToAsync(pdfDestination, 81920, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The content type is compared case-insensitively without trimming, so a value carrying
    /// parameters, such as a charset suffix, falls to the unsupported branch.
    /// </summary>
    public Task ConvertImageAsync(Stream image, string contentType, Stream pdfDestination, CancellationToken ct) =>
        contentType.ToLowerInvariant() switch
        {
            "image/jpeg" or "image/jpg" => ConvertJpegAsync(image, pdfDestination, ct),
            "image/png" => ConvertPngAsync(image, pdfDestination, ct),
            _ => throw new DeliveryPdfConversionException("Formato de imagem não suportado para PDF.", true)
        };

    public async Task ConvertPngAsync(Stream png, Stream pdfDestination, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        byte[] data;
        try
        {
            data = await ReadBoundedAsync(png, ct).ConfigureAwait(false);
        }
        catch (IOException exception)
        {
            throw new DeliveryPdfConversionException("Não foi possível ler o ficheiro original.", false, exception);
        }

        var inspection = ImageHeaderInspector.InspectPng(data, false);
        if (!inspection.IsValid)
        {
            // The inspector's Reason becomes the exception message.
            throw new DeliveryPdfConversionException(inspection.Reason, true);
        }

        var width = inspection.Width;
        var height = inspection.Height;

        using var output = new MemoryStream(data.Length + 4096);
        try
        {
            using var document = new PdfDocument();
            var page = document.AddPage();
            // Whatever the names say, longSide ends up as the page width and shortSide as the page
            // height. 1000×500 gives 842 × 421, and 500×1000 gives 421 × 842.
            var portrait = width >= height;
            var longSide = width >= height ? LongSidePoints : LongSidePoints * width / height;
            var shortSide = portrait ? LongSidePoints * height / width : LongSidePoints;
            page.Width = XUnit.FromPoint(longSide);
            page.Height = XUnit.FromPoint(shortSide);
            using var graphics = XGraphics.FromPdfPage(page);
            using var pngStream = new System.IO.MemoryStream(data, false);
            using var xImage = XImage.FromStream(pngStream);
            // White is painted first so that transparent parts of the PNG show white.
            graphics.DrawRectangle(XBrushes.White, 0, 0, longSide, shortSide);
            graphics.DrawImage(xImage, 0, 0, longSide, shortSide);

            document.Save(output, closeStream: false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException and not DeliveryPdfConversionException)
        {
            throw new DeliveryPdfConversionException("Falha ao construir o PDF a partir do PNG.", true, exception);
        }

        Validate(output);
        output.Position = 0;
        await output.CopyToAsync(pdfDestination, 81920, ct).ConfigureAwait(false);
    }


    /// <summary>
    /// The byte check comes before parsing. The first catch rethrows this method's own exceptions
    /// so the general catch does not wrap them a second time.
    /// </summary>
    private static void Validate(MemoryStream pdf)
    {
        pdf.Position = 0;
        Span<byte> header = stackalloc byte[5];
        if (pdf.Read(header) != 5 || !header.SequenceEqual("%PDF-"u8))
        {
            throw new DeliveryPdfConversionException("PDF gerado sem cabeçalho válido.", true);
        }

        try
        {
            pdf.Position = 0;
            using var document = PdfReader.Open(pdf, PdfDocumentOpenMode.ReadOnly);
            if (document.PageCount != 1)
            {
                throw new DeliveryPdfConversionException("PDF gerado com número de páginas inesperado.", true);
            }
        }
        catch (DeliveryPdfConversionException)
        {
            throw;
        }
        catch (Exception exception)
        {
            throw new DeliveryPdfConversionException("PDF gerado não pôde ser validado.", true, exception);
        }
    }

    /// <summary>
    /// A seekable stream is sized from Length minus Position and rejected before any read. A short
    /// stream then fails in ReadExactlyAsync with EndOfStreamException, an IOException that the
    /// callers wrap. A non-seekable stream is read in 80 KiB chunks, and the running total is
    /// checked before each append, so the chunk that crosses the limit fails.
    /// </summary>
    private static async Task<byte[]> ReadBoundedAsync(Stream source, CancellationToken ct)
    {
        if (source.CanSeek)
        {
            var remaining = source.Length - source.Position;
            if (remaining > MaxInputBytes)
            {
                throw new DeliveryPdfConversionException("Ficheiro excede o tamanho máximo suportado.", true);
            }

            var exact = new byte[remaining];
            await source.ReadExactlyAsync(exact, ct).ConfigureAwait(false);
            return exact;
        }

        using var ms = new MemoryStream();
        var buffer = new byte[81920];
        int read;
        while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            if (ms.Length + read > MaxInputBytes)
            {
                throw new DeliveryPdfConversionException("Ficheiro excede o tamanho máximo suportado.", true);
            }
            ms.Write(buffer, 0, read);
        }
        return ms.ToArray();
    }
}

internal readonly record struct JpegInfo(int Width, int Height, int Components, int ExifOrientation);

/// <summary>
/// Walks JPEG marker segments from SOI up to SOS or EOI, taking the frame dimensions and the EXIF
/// orientation.
/// </summary>
internal static class JpegInspector
{
    public static JpegInfo Inspect(ReadOnlySpan<byte> d)
    {
        // The file must start with the SOI marker FF D8.
        if (d.Length < 4 || d[0] != 0xFF || d[1] != 0xD8)
            throw Invalid("Ficheiro não é um JPEG válido.");
        // Trailing zero padding is skipped, so a file ending FF D9 00 00 still counts as complete.
        int end = d.Length;
        while (end > 2 && d[end - 1] == 0x00)
            end--;
        if (end < 4 || d[end - 2] != 0xFF || d[end - 1] != 0xD9)
            throw Invalid("JPEG truncado ou incompleto.");

        int w = 0, h = 0, c = 0, orientation = 1;
        int i = 2;
        while (i + 3 < d.Length)
        {
            // Bytes outside a marker are skipped, and a run of FF fill bytes is skipped one byte
            // at a time.
            if (d[i] != 0xFF)
            {
                i++;
                continue;
            }
            byte m = d[i + 1];
            if (m == 0xFF)
            {
                i++;
                continue;
            }
            // These markers carry no length field, so only the two marker bytes are skipped.
            if (m == 0x00 || m == 0x01 || (m >= 0xD0 && m <= 0xD7))
            {
                i += 2;
                continue;
            }
            if (m == 0xD9)
                break;
            // The big-endian length counts its own two bytes, so the payload is len − 2 bytes
            // starting at i + 4.
            int len = (d[i + 2] << 8) | d[i + 3];
            if (len < 2 || i + 2 + len > d.Length)
                throw Invalid("JPEG com segmento inválido.");
            var segment = d.Slice(i + 4, len - 2);
            // Entropy-coded data follows SOS, so the scan stops there, and the frame header has to
            // appear before it.
            if (m == 0xDA)
                break;
            if (IsStartOfFrame(m) && segment.Length >= 6)
            {
                // SOF layout: a precision byte, then 16-bit height, 16-bit width and the component
                // count. If there are several SOF segments, the last one wins.
                h = segment[1] << 8 | segment[2];
                w = segment[3] << 8 | segment[4];
                c = segment[5];
            }
            else if (m == 0xE1 && segment.Length > 14 &&
                     segment[0] == 'E' && segment[1] == 'x' && segment[2] == 'i' &&
                     segment[3] == 'f' && segment[4] == 0 && segment[5] == 0)
            {
                // TIFF data starts after the six-byte Exif header. If the tag cannot be read,
                // orientation keeps its value, which starts at 1.
                orientation = ReadOrientation(segment[6..]) ?? orientation;
            }

            i += 2 + len;
        }

        if (w <= 0 || h <= 0)
            throw Invalid("JPEG sem dimensões válidas.");
        // Only 1 or 3 components are accepted, so 4-component JPEGs are rejected.
        if (c != 1 && c != 3)
            throw Invalid("Espaço de cor JPEG não suportado (apenas cinza ou RGB/YCbCr).");
        return new(w, h, c, orientation);
    }

    /// <summary>
    /// C4, C8 and CC fall inside the SOF range but are not frame headers.
    /// </summary>
    private static bool IsStartOfFrame(byte m) => m is >= 0xC0 and <= 0xCF and not (0xC4 or 0xC8 or 0xCC);

    /// <summary>
    /// II means little-endian and MM means big-endian. The 32-bit value at offset 4 points to the
    /// first IFD, whose 12-byte entries hold a tag, type, count and value. Tag 0x0112 is
    /// Orientation, read as a 16-bit value at offset 8 of its entry. Out-of-range or missing data
    /// returns null.
    /// </summary>
    private static int? ReadOrientation(ReadOnlySpan<byte> t)
    {
        if (t.Length < 8)
            return null;
        bool le;
        if (t[0] == 'I' && t[1] == 'I') le = true;
        else if (t[0] == 'M' && t[1] == 'M') le = false;
        else return null;
        long ifd = U32(t, 4, le);
        // Offsets below 8 would point back into the TIFF header.
        if (ifd < 8 || ifd + 2 > t.Length)
            return null;
        int count = U16(t, (int)ifd, le);
        for (int n = 0; n < count; n++)
        {
            int entry = (int)ifd + 2 + n * 12;
            if (entry + 12 > t.Length)
                return null;
            if (U16(t, entry, le) == 0x0112)
            {
                int value = U16(t, entry + 8, le);
                if (value < 1 || value > 8)
                    return null;
                return value;
            }
        }

        return null;
    }


    private static ushort U16(ReadOnlySpan<byte> t, int o, bool le) =>
        le ? (ushort)(t[o] | t[o + 1] << 8) : (ushort)(t[o] << 8 | t[o + 1]);

    private static uint U32(ReadOnlySpan<byte> t, int o, bool le) => le
        ? (uint)t[o] | (uint)t[o + 1] << 8 | (uint)t[o + 2] << 16 | (uint)t[o + 3] << 24
        : (uint)t[o] << 24 | (uint)t[o + 1] << 16 | (uint)t[o + 2] << 8 | t[o + 3];

    private static DeliveryPdfConversionException Invalid(string message) => new(message, true);
}
