/*
 * Synchronously verifies PDF bytes against a caller-supplied maximum size in bytes.
 */
namespace PririVel.Abstractions.Application
{
    public interface IPdfArtifactVerifier
    {
        PdfArtifactVerification Verify(byte[] pdf, int maxBytes);
    }
}
