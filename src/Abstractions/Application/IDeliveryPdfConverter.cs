using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace PririVel.Abstractions.Application
{
    /// <summary>
    /// Converts WhatsApp image attachments into deterministic PDFs for the delivery
    /// segregation pipeline. Implementations must never invoke Tesseract, OpenAI, or
    /// any network-bound OCR surface — downstream OCR workers own that step
    /// asynchronously.
    /// </summary>
    public interface IDeliveryPdfConverter
    {
        /// <summary>
        /// JPEG-only conversion entry. <see cref="ConvertImageAsync"/> delegates here
        /// for the JPEG content type.
        /// </summary>
        Task ConvertJpegAsync(
            Stream jpeg,
            Stream pdfDestination,
            CancellationToken ct);

        /// <summary>
        /// Converts an attachment of <paramref name="contentType"/> into a valid PDF
        /// written to <paramref name="pdfDestination"/>. Implementations surface a
        /// <see cref="DeliveryPdfConversionException"/> with
        /// <see cref="DeliveryPdfConversionException.IsPermanent"/> set when the
        /// caller should NOT retry (unsupported codec, decode error).
        /// </summary>
        public Task ConvertImageAsync(
            Stream image,
            string contentType,
            Stream pdfDestination,
            CancellationToken ct)
        {
            // Default: only JPEG conversion is supported. Implementations that support
            // additional image codecs override this method; implementations that
            // only provide ConvertJpegAsync still get a clear "unsupported"
            // failure for non-JPEG attachments instead of a silent corruption.
            if (!string.Equals(contentType, "image/jpeg", StringComparison.OrdinalIgnoreCase))
            {
                // Marked permanent so the caller dead-letters on the first attempt instead of
                // retrying a codec that can never succeed.
                throw new DeliveryPdfConversionException(
                    $"Formato de imagem não suportado para PDF.",
                    isPermanent: true);
            }
            // The content type match ignores case, so "IMAGE/JPEG" also reaches the JPEG path.
            return ConvertJpegAsync(image, pdfDestination, ct);
        }
    }

    /// <summary>
    /// Exception surfaced by the delivery PDF conversion pipeline. The
    /// <see cref="IsPermanent"/> flag distinguishes transient infrastructure failures
    /// (retryable) from permanent unsupported-attachment failures (dead-letter on
    /// the first attempt).
    /// </summary>
    public sealed class DeliveryPdfConversionException : Exception
    {
        /// <summary>
        /// isPermanent has no default, so every throw site must decide between retryable and
        /// dead-letter.
        /// </summary>
        public DeliveryPdfConversionException(
            string message,
            bool isPermanent,
            Exception? inner = null)
            : base(message, inner)
        {
            // Fixed at construction; the retry decision cannot change after the exception is
            // thrown.
            IsPermanent = isPermanent;
        }

        public bool IsPermanent { get; }
    }
}
