/*
 * Converts claimed image documents into delivery PDFs in the background and records each result in
 * the repository. ProcessBatchAsync claims up to batchSize work items, passing maxAttempts and
 * staleMinutes through to the claim. It handles the items one at a time and tallies them into a
 * DeliveryPdfBatchResult. For each item, ProcessOneAsync streams the original into the converter
 * through an atomic write, then either marks the document ready with the returned SHA-256 or marks
 * it failed with a reason and a permanence flag. Cancellation propagates instead of being recorded
 * as a failure. QueueLegacyImagesAsync separately asks the repository to enqueue older images,
 * capped by maxPending.
 */
using System.Diagnostics;
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Persistence;
using PririVel.Common.Files;
using PririVel.Domain.Invoices;
using Microsoft.Extensions.Logging;

namespace PririVel.Application.Invoices;

public sealed class DeliveryPdfMaterializationService(
    IDeliveryPdfRepository repository,
    ILocalFileStorageService originals,
    IDeliveryPdfStorage pdfStorage,
    IDeliveryPdfConverter converter,
    ILogger<DeliveryPdfMaterializationService> logger)
{
    public async Task<DeliveryPdfBatchResult> ProcessBatchAsync(
        int batchSize,
        int maxAttempts,
        int staleMinutes,
        CancellationToken ct)
    {
        // The claimed count becomes the batch total, so Total can exceed ready + retried + failed
        // only if the loop is cancelled, and then no result is returned at all.
        var items = await repository.ClaimPendingAsync(batchSize, maxAttempts, staleMinutes, ct);
        var ready = 0; var retried = 0; var failed = 0;

        foreach (var item in items)
        {
            // Checked between items, so a cancelled run stops before starting the next conversion
            // and leaves the remaining claimed items unprocessed in this call.
            ct.ThrowIfCancellationRequested();
            switch (await ProcessOneAsync(item, maxAttempts, ct))
            {
                case Outcome.Ready: ready++; break;
                case Outcome.Retry: retried++; break;
                // Covers Outcome.Failed.
                default: failed++; break;
            }
        }

        return new DeliveryPdfBatchResult(items.Count, ready, retried, failed);
    }

    public async Task<int> QueueLegacyImagesAsync(int batchSize, int maxPending, CancellationToken ct)
    {
        // A non-positive limit returns 0 without calling the repository.
        if (batchSize <= 0 || maxPending <= 0) return 0;
        var queued = await repository.QueueLegacyImagesAsync(batchSize, maxPending, ct);
        if (queued > 0)
            logger.LogInformation("Legacy images queued for delivery PDF. Count={Count}", queued);
        return queued;
    }

    private enum Outcome { Ready, Retry, Failed }

    private async Task<Outcome> ProcessOneAsync(
        DeliveryPdfWorkItem item,
        int maxAttempts,
        CancellationToken ct)
    {
        // One timestamp per item feeds ElapsedMs in every log line, success or failure.
        var started = Stopwatch.GetTimestamp();
        try
        {
            var relative = StoredFilePath.ToRelative(item.FileLocalPath);
            // A missing original is thrown as a permanent conversion error, so the catch records
            // it as failed with no retry.
            if (!originals.TryResolve(relative, out var absolutePath))
                throw new DeliveryPdfConversionException("Ficheiro original não encontrado no storage.", isPermanent: true);

            // Only ".png" (case-insensitive, e.g. "scan.PNG") maps to image/png; every other
            // extension is sent as image/jpeg.
            var contentType = Path.GetExtension(relative).ToLowerInvariant() == ".png"
                ? "image/png"
                : "image/jpeg";

            // The path depends only on tenant, user and document, so a retry writes to the same
            // location.
            var relativePath = pdfStorage.GetRelativePath(
                item.TenantId,
                item.UserId,
                item.DocumentFileId);

            string sha256;
            // The original must stay open until WriteAtomicAsync has finished running the
            // converter delegate, which reads from it; it is disposed only after that await.
            await using (var original = new FileStream(
                absolutePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 81920,
                useAsync: true))
            {
                sha256 = await pdfStorage.WriteAtomicAsync(
                    relativePath,
                    (destination, token) =>
                        converter.ConvertImageAsync(original, contentType, destination, token),
                    ct);
            }

            // A false result is handled as the document no longer being pending: the freshly
            // written PDF is deleted and the item still counts as Ready.
            var ok = await repository.MarkReadyAsync(
                item.DocumentFileId,
                item.TenantId,
                item.UserId,
                relativePath,
                sha256,
                ct);

            if (!ok)
            {
                await TryDeleteAsync(relativePath, ct);
                logger.LogInformation(
                    "Delivery PDF discarded: document no longer pending. DocumentId={DocumentId} ElapsedMs={ElapsedMs}",
                    item.DocumentFileId, ElapsedMs(started));
                return Outcome.Ready;
            }

            logger.LogInformation(
                "Delivery PDF ready. DocumentId={DocumentId} Attempt={Attempt} ElapsedMs={ElapsedMs}",
                item.DocumentFileId, item.AttemptCount, ElapsedMs(started));
            return Outcome.Ready;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Only a DeliveryPdfConversionException with IsPermanent set is permanent; any other
            // exception stays retryable until attempts run out.
            var permanent = ex is DeliveryPdfConversionException { IsPermanent: true };
            // Non-domain exceptions are stored with a fixed generic reason; their details reach
            // only the log, through the exception overload below.
            var reason = ex is DeliveryPdfConversionException
                ? ex.Message
                : "Falha inesperada na geração do PDF.";

            if (ex is DeliveryPdfConversionException)
                logger.LogError(
                    "Delivery PDF failed. DocumentId={DocumentId} Attempt={Attempt} Permanent={Permanent} Stage=convert Reason={Reason} ElapsedMs={ElapsedMs}",
                    item.DocumentFileId, item.AttemptCount, permanent, reason, ElapsedMs(started));
            else
                logger.LogError(ex,
                    "Delivery PDF failed. DocumentId={DocumentId} Attempt={Attempt} Permanent={Permanent} Stage=convert Reason={Reason} ElapsedMs={ElapsedMs}",
                    item.DocumentFileId, item.AttemptCount, permanent, reason, ElapsedMs(started));

            // CancellationToken.None keeps the failure record from being abandoned if ct is
            // cancelled at this point.
            await repository.MarkFailedAsync(
                item.DocumentFileId, item.TenantId, item.UserId,
                reason, permanent, maxAttempts, CancellationToken.None);

            // For example, with maxAttempts 5, a non-permanent failure on AttemptCount 3 gives
            // Retry, while AttemptCount 5 gives Failed.
            return permanent || item.AttemptCount >= maxAttempts
                ? Outcome.Failed
                : Outcome.Retry;
        }
    }

    /// <summary>
    /// A failed delete is only logged as a warning, so it never changes the item's outcome.
    /// </summary>
    private async Task TryDeleteAsync(string relativePath, CancellationToken ct)
    {
        try { await originals.DeleteAsync(relativePath, ct); }
        catch (Exception ex)
        {
            logger.LogWarning(ex,
                "Could not delete discarded delivery PDF. RelativePath={RelativePath}",
                relativePath);
        }
    }

    /// <summary>
    /// Whole milliseconds since the start timestamp, with the fraction truncated.
    /// </summary>
    private static long ElapsedMs(long startTimestamp) =>
        (long)Stopwatch.GetElapsedTime(startTimestamp).TotalMilliseconds;
}
