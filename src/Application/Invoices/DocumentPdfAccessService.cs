/*
 * Decides, per request and without converting anything, whether a document's delivery PDF can be
 * streamed now. OpenAsync looks up the document's source row and picks by stored extension. An
 * original PDF is opened directly. For an image, the derived PDF's recorded status is mapped to an
 * access status and a short reason code. Open resolves the path, rejects files of the wrong size
 * or without a "%PDF-" header, and returns the open stream rewound to zero. The caller then owns
 * that stream and must dispose it.
 */
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Persistence;
using PririVel.Common.Files;

namespace PririVel.Application.Invoices;

/// <summary>Decisão de acesso ao artefacto de entrega.</summary>
public sealed record DocumentPdfAccess(
    DocumentPdfAccessStatus Status,
    string Reason,
    Stream? Content = null,
    bool IsDerived = false);

/// <summary>
/// Resolve o PDF de entrega sem converter durante o pedido.
/// O PDF é validado e devolvido como stream; imagens usam o PDF derivado já gerado.
/// </summary>
public sealed class DocumentPdfAccessService(
    IDeliveryPdfRepository repository,
    ILocalFileStorageService storage)
{
    /// <summary>
    /// 32 MiB, i.e. 33,554,432 bytes.
    /// </summary>
    public const long MaxPdfBytes = 32L * 1024 * 1024;

    public async Task<DocumentPdfAccess> OpenAsync(
        string tenantId,
        Guid documentId,
        CancellationToken ct)
    {
        // Only the first row is used; no row means source_missing.
        var source = (await repository.ListPdfSourcesAsync(tenantId, [documentId], ct)).FirstOrDefault();
        if (source is null)
            return new(DocumentPdfAccessStatus.Unavailable, "source_missing");

        var relative = StoredFilePath.ToRelative(source.FileLocalPath);
        // An empty stored path is reported the same way as a missing row.
        if (relative.Length == 0)
            return new(DocumentPdfAccessStatus.Unavailable, "source_missing");

        var extension = Path.GetExtension(relative).ToLowerInvariant();
        // The extension is compared in lower case, so "A.PDF" is served as an original. Images
        // depend on the derived status, and any status other than the four handled, including
        // null, reports not_queued.
        return extension switch
        {
            ".pdf" => Open(relative, derived: false),
            ".jpg" or ".jpeg" or ".png" => source.DeliveryPdfStatus switch
            {
                "ready" when !string.IsNullOrWhiteSpace(source.DeliveryPdfPath) =>
                    Open(source.DeliveryPdfPath, derived: true),
                "ready" => new(DocumentPdfAccessStatus.Unavailable, "invalid_artifact"),
                "pending" => new(DocumentPdfAccessStatus.NotReady, "pending"),
                "failed" => new(DocumentPdfAccessStatus.ConversionFailed, "failed"),
                _ => new(DocumentPdfAccessStatus.NotReady, "not_queued")
            },
            _ => new(DocumentPdfAccessStatus.Unavailable, "unsupported_format")
        };
    }

    private DocumentPdfAccess Open(string? relativePath, bool derived)
    {
        // A path that does not resolve, or a file that no longer exists, gives source_missing.
        if (!storage.TryResolve(relativePath, out var path) || !File.Exists(path))
            return new(DocumentPdfAccessStatus.Unavailable, "source_missing");

        FileStream stream;
        try
        {
            stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                81920,
                FileOptions.Asynchronous | FileOptions.SequentialScan);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new(DocumentPdfAccessStatus.Unavailable, "source_missing");
        }

        try
        {
            // Files of 5 bytes or fewer cannot hold more than the header and are rejected, as are
            // files over MaxPdfBytes.
            if (stream.Length <= 5 || stream.Length > MaxPdfBytes)
            {
                stream.Dispose();
                return new(DocumentPdfAccessStatus.Unavailable, "invalid_artifact");
            }
            Span<byte> header = stackalloc byte[5];
            // A single Read returning fewer than 5 bytes is treated as invalid rather than read
            // again.
            if (stream.Read(header) != 5 || !header.SequenceEqual("%PDF-"u8))
            {
                stream.Dispose();
                return new(DocumentPdfAccessStatus.Unavailable, "invalid_artifact");
            }
            // Rewound so the caller receives the whole file, header included.
            stream.Position = 0;
            return new(DocumentPdfAccessStatus.Ready, "ready", stream, derived);
        }
        catch
        {
            // The stream is disposed before rethrowing, so an unexpected error does not leave the
            // file handle open.
            stream.Dispose();
            throw;
        }
    }
}
