/*
 * Resolves, during a request, which stored file to serve as a document's PDF, converting an image
 * on demand when no delivery PDF exists yet. ResolveAsync sniffs the original's content and
 * returns a valid original PDF directly. For a JPEG or PNG, it reuses a valid ready delivery PDF
 * or tries to claim the document for conversion. If another process holds the claim, it polls the
 * source row until that work is ready or failed, then gives up with InProgress. ConvertAsync
 * writes atomically and records the result through the same MarkReadyAsync and MarkFailedAsync
 * calls the batch materializer uses.
 */
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Persistence;
using PririVel.Common.Files;
using PririVel.Domain.Invoices;
using Microsoft.Extensions.Logging;

namespace PririVel.Application.Invoices;

public sealed class DocumentPdfService(
    IDeliveryPdfRepository repository,
    ILocalFileStorageService originals,
    IDeliveryPdfStorage pdfStorage,
    IDeliveryPdfConverter converter,
    ILogger<DocumentPdfService> logger,
    IPdfArtifactVerifier? verifier = null)
{
    /// <summary>
    /// Used both as the claim limit and as the threshold for reporting a final ConversionFailed.
    /// </summary>
    public const int MaxAttempts = 5;
    private const int StaleClaimMinutes = 10;
    private static readonly TimeSpan WaitStep = TimeSpan.FromMilliseconds(750);
    /// <summary>
    /// Polling budget: the check below returns once step reaches 20, after 20 delays of 750 ms,
    /// about 15 s plus repository time.
    /// </summary>
    private const int WaitSteps = 20;
    /// <summary>
    /// 50 MiB; larger than the 32 MiB cap DocumentPdfAccessService applies.
    /// </summary>
    private const int MaxPdfBytes = 50 * 1024 * 1024;

    public async Task<IReadOnlyDictionary<Guid, DocumentPdfSource>> LoadAsync(
        string tenantId,
        IReadOnlyCollection<Guid> ids,
        CancellationToken ct)
    {
        var rows = await repository.ListPdfSourcesAsync(tenantId, ids, ct);
        // ToDictionary throws if the repository returns two rows with the same DocumentFileId.
        return rows.ToDictionary(s => s.DocumentFileId);
    }

    public async Task<DocumentPdfResolution> ResolveAsync(
        DocumentPdfSource source,
        CancellationToken ct)
    {
        var stored = StoredFilePath.ToRelative(source.FileLocalPath);
        // This first TryResolve only decides whether the source exists; the absolute path is taken
        // from the second call below.
        if (stored.Length == 0 || !originals.TryResolve(stored, out _))
            return new(DocumentPdfResolutionStatus.SourceMissing);
        originals.TryResolve(stored, out var absolutePath);

        StoredFileKind kind;
        try
        {
            // The kind comes from the file's content, not its name; an IOException here is
            // reported as InProgress rather than as a failure.
            kind = await StoredFileSniffer.DetectAsync(absolutePath, ct);
        }
        catch (IOException)
        {
            return new(DocumentPdfResolutionStatus.InProgress, Reason: "Não foi possível ler o ficheiro original.");
        }

        if (kind == StoredFileKind.Pdf)
        {
            if (!await IsValidPdfAsync(stored, ct))
            {
                logger.LogWarning(
                    "Stored PDF original is not a valid PDF. DocumentId={DocumentId} SourceKind=invalid",
                    source.DocumentFileId);
                return new(DocumentPdfResolutionStatus.ConversionFailed, Reason: "O PDF original está inválido.");
            }
            return new(DocumentPdfResolutionStatus.Ready, stored, SourceKind: "original_pdf");
        }

        // The sniffed kind wins, and the extension is consulted only when the sniffer reports
        // neither JPEG nor PNG; e.g. a ".png" whose bytes sniff as JPEG gets image/jpeg.
        var contentType = kind == StoredFileKind.Jpeg
            ? "image/jpeg"
            : kind == StoredFileKind.Png
                ? "image/png"
                : Path.GetExtension(stored).ToLowerInvariant() switch
                {
                    ".jpg" or ".jpeg" => "image/jpeg",
                    ".png" => "image/png",
                    _ => null
                };
        if (contentType is null)
        {
            logger.LogWarning(
                "Stored file is neither PDF, JPEG nor PNG. DocumentId={DocumentId} SourceKind=invalid",
                source.DocumentFileId);
            return new(DocumentPdfResolutionStatus.ConversionFailed, Reason: "Formato de ficheiro não suportado para PDF.");
        }

        // An existing ready delivery PDF is served before any claim is attempted.
        var readyPath = ReadyPath(source);
        if (readyPath is not null)
            return await ReadyOrInvalidAsync(source.DocumentFileId, readyPath, "existing_delivery_pdf", ct);

        var step = 0;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            // A non-null result means this caller now owns the conversion; the value is passed on
            // as the attempt number.
            var attempt = await repository.TryClaimOnDemandAsync(
                source.DocumentFileId,
                source.TenantId,
                MaxAttempts,
                StaleClaimMinutes,
                ct);
            if (attempt is not null)
                return await ConvertAsync(source, stored, contentType, attempt.Value, ct);

            // The row is re-read on each pass to see progress made by whichever process holds the
            // claim.
            var current = (await repository.ListPdfSourcesAsync(source.TenantId, [source.DocumentFileId], ct))
                .FirstOrDefault();
            if (current is null)
                return new(DocumentPdfResolutionStatus.SourceMissing);
            readyPath = ReadyPath(current);
            if (readyPath is not null)
                return await ReadyOrInvalidAsync(source.DocumentFileId, readyPath, "existing_delivery_pdf", ct);
            // Either signal stops the wait, because no further conversion will be attempted.
            if (current.DeliveryPdfStatus == "failed" || current.DeliveryPdfAttempts >= MaxAttempts)
                return new(DocumentPdfResolutionStatus.ConversionFailed, Reason: "Não foi possível converter a imagem em PDF.");
            if (step++ >= WaitSteps)
                return new(DocumentPdfResolutionStatus.InProgress, Reason: "Conversão em curso noutro processo.");
            await Task.Delay(WaitStep, ct);
        }
    }

    private async Task<DocumentPdfResolution> ReadyOrInvalidAsync(
        Guid documentId,
        string path,
        string sourceKind,
        CancellationToken ct)
    {
        // A ready-marked file that fails validation is reported as ConversionFailed and is not
        // converted again here.
        if (await IsValidPdfAsync(path, ct))
            return new(DocumentPdfResolutionStatus.Ready, path, SourceKind: sourceKind);
        logger.LogError(
            "Delivery PDF marked ready is not a valid PDF. DocumentId={DocumentId} SourceKind=invalid",
            documentId);
        return new(DocumentPdfResolutionStatus.ConversionFailed, Reason: "O PDF de entrega está inválido.");
    }

    private async Task<bool> IsValidPdfAsync(string relativePath, CancellationToken ct)
    {
        if (!originals.TryResolve(relativePath, out var absolute))
            return false;
        try
        {
            var info = new FileInfo(absolute);
            // The size is checked before the whole file is read into memory; empty files and files
            // over 50 MiB are invalid.
            if (info.Length == 0 || info.Length > MaxPdfBytes) return false;
            var bytes = await File.ReadAllBytesAsync(absolute, ct);
            // Without a verifier, only the "%PDF-" header is checked.
            return verifier is not null
                ? verifier.Verify(bytes, MaxPdfBytes).IsValid
                : bytes.AsSpan().StartsWith("%PDF-"u8);
        }
        catch (IOException) { return false; }
    }

    /// <summary>
    /// Counts as ready only when the status is "ready", the path is non-blank and the path resolves
    /// in storage.
    /// </summary>
    private string? ReadyPath(DocumentPdfSource source) =>
        source.DeliveryPdfStatus == "ready"
            && !string.IsNullOrWhiteSpace(source.DeliveryPdfPath)
            && originals.TryResolve(source.DeliveryPdfPath, out _)
                ? source.DeliveryPdfPath
                : null;

    private async Task<DocumentPdfResolution> ConvertAsync(
        DocumentPdfSource source,
        string storedRelativePath,
        string contentType,
        int attempt,
        CancellationToken ct)
    {
        var userId = source.UserId;
        var relativePath = pdfStorage.GetRelativePath(source.TenantId, userId, source.DocumentFileId);
        try
        {
            // The result is not checked because ResolveAsync already confirmed that this stored
            // path resolves.
            originals.TryResolve(storedRelativePath, out var absolute);
            string sha256;
            await using (var original = new FileStream(absolute, FileMode.Open, FileAccess.Read,
                FileShare.Read, 81920, useAsync: true))
            {
                sha256 = await pdfStorage.WriteAtomicAsync(relativePath,
                    (destination, token) => converter.ConvertImageAsync(original, contentType, destination, token), ct);
            }
            // When the ready mark is refused, the new file is deleted, the call reports
            // SourceMissing, and a delete failure is only logged.
            if (!await repository.MarkReadyAsync(source.DocumentFileId, source.TenantId, userId, relativePath, sha256, ct))
            {
                try { await originals.DeleteAsync(relativePath, ct); }
                catch (Exception ex) { logger.LogWarning(ex, "Could not delete discarded delivery PDF. DocumentId={DocumentId}", source.DocumentFileId); }
                return new(DocumentPdfResolutionStatus.SourceMissing);
            }
            logger.LogInformation(
                "Delivery PDF created on demand. DocumentId={DocumentId} SourceKind=converted_image ConversionAttempt={Attempt}",
                source.DocumentFileId,
                attempt);
            return new(DocumentPdfResolutionStatus.Ready, relativePath, SourceKind: "converted_image");
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            var permanent = ex is DeliveryPdfConversionException { IsPermanent: true };
            var reason = ex is DeliveryPdfConversionException domain ? domain.Message : "Falha inesperada na geração do PDF.";
            // Domain failures are logged without an exception, so only unexpected errors carry a
            // stack trace.
            logger.LogError(ex is DeliveryPdfConversionException ? null : ex,
                "On-demand delivery PDF failed. DocumentId={DocumentId} Attempt={Attempt} Permanent={Permanent} Reason={Reason}",
                source.DocumentFileId,
                attempt,
                permanent,
                reason);
            // CancellationToken.None keeps the failure record from being abandoned if ct is
            // cancelled here.
            await repository.MarkFailedAsync(
                source.DocumentFileId,
                source.TenantId,
                userId,
                reason,
                permanent,
                MaxAttempts,
                CancellationToken.None);
            // For example, a non-permanent failure on attempt 2 gives InProgress with the reason,
            // while attempt 5 gives ConversionFailed.
            return permanent || attempt >= MaxAttempts
                ? new(DocumentPdfResolutionStatus.ConversionFailed, Reason: reason)
                : new(DocumentPdfResolutionStatus.InProgress, Reason: reason);
        }
    }
}
