/*
 * Checks a PDF byte array for emptiness, a caller-given size limit, the %PDF- signature, and
 * whether PdfSharp can parse it with at least one page. The outcome comes back as a result value,
 * not an exception.
 */
using PririVel.Abstractions.Application;
using PdfSharp.Pdf.IO;

namespace PririVel.Infrastructure.Pdf;

public sealed class PdfArtifactVerifier : IPdfArtifactVerifier
{
    /// <summary>
    /// The checks run from cheapest to most costly, and any parse exception becomes an Invalid
    /// result. Unlike the converter's Validate, any page count of one or more passes.
    /// </summary>
    public PdfArtifactVerification Verify(byte[] pdf, int maxBytes)
    {
        if (pdf is null || pdf.Length == 0)
        {
            return PdfArtifactVerification.Invalid("O ficheiro PDF está vazio.");
        }

        if (pdf.Length > maxBytes)
        {
            return PdfArtifactVerification.Invalid("O ficheiro PDF excede o tamanho máximo permitido.");
        }

        if (pdf.Length < 5 || !pdf.AsSpan(0, 5).SequenceEqual("%PDF-"u8))
        {
            return PdfArtifactVerification.Invalid("O ficheiro não tem assinatura PDF.");
        }

        try
        {
            using var stream = new MemoryStream(pdf, writable: false);
            using var document = PdfReader.Open(stream, PdfDocumentOpenMode.ReadOnly);
            return document.PageCount >= 1
                ? PdfArtifactVerification.Valid
                : PdfArtifactVerification.Invalid("O PDF não tem páginas.");
        }
        catch (Exception)
        {
            return PdfArtifactVerification.Invalid("A estrutura do PDF não pôde ser lida.");
        }
    }
}
