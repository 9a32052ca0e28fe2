/*
 * Runs one background job that turns a preparing export batch into a single ZIP artifact.
 * ExecuteAsync validates the job context and batch state, re-checks the requester's DocumentsRead
 * grant, loads PDF sources for the batch items, and streams each readable PDF into an archive
 * written through the storage's atomic writer, under a key that includes the lease token. Items
 * whose source is missing, not ready or not a PDF are recorded as unavailable instead of failing
 * the job. The finished artifact is published through the repository with the job id and lease
 * token. Failures go through FailBatchAsync, which closes the batch and removes its storage prefix
 * only when the failure is terminal.
 */
using System.IO.Compression;
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Jobs;
using PririVel.Abstractions.Persistence;
using PririVel.Application.Invoices;
using PririVel.Domain.Exports;
using PririVel.Domain.Invoices;
using PririVel.Domain.Jobs;
using PririVel.Domain.Tenancy;
using PririVel.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace PririVel.Application.Exports;

/// <summary>
/// Builds the selection ZIP in the background: resolve each PDF
/// without per-file publication, stream entries into a lease-specific artifact, publish
/// atomically, and close exactly once. Never retries a publish whose lease was lost.
/// </summary>
public sealed class CreateZipDocumentsProcessor : IJobProcessor
{
    public const string JobType = "create_zip_documents";
    public const int PayloadVersion = 1;

    private readonly IDocumentExportRepository _exports;
    private readonly IAccountingRelationshipRepository _relationships;
    private readonly IExportArtifactStorage _storage;
    private readonly DocumentPdfService _pdfs;
    private readonly BackgroundJobsOptions _options;
    private readonly ILogger? _logger;

    public CreateZipDocumentsProcessor(
        IDocumentExportRepository exports,
        IAccountingRelationshipRepository relationships,
        IExportArtifactStorage storage,
        DocumentPdfService pdfs,
        IOptions<BackgroundJobsOptions> options,
        ILogger<CreateZipDocumentsProcessor>? logger = null)
    {
        _exports = exports;
        _relationships = relationships;
        _storage = storage;
        _pdfs = pdfs;
        _options = options.Value;
        _logger = logger;
    }

    /// <summary>
    /// Declares JobType with PayloadVersion as the single entry in its version set.
    /// </summary>
    public JobProcessorDescriptor Descriptor { get; } = new(JobType, new HashSet<int> { PayloadVersion });

    public async Task<JobExecutionResult> ExecuteAsync(JobExecutionContext context, CancellationToken cancellationToken)
    {
        // A missing ContextId, or a tenant id that the key helper rejects as a path segment, ends
        // the job permanently before any repository access.
        if (context.ContextId is not { } batchId || !DocumentExportStorageKeys.IsSafeTenantSegment(context.TenantId))
            return Permanent("invalid_export_context");

        var batch = await _exports.GetBatchAsync(batchId, context.TenantId, cancellationToken);
        if (batch is null)
            return Permanent("invalid_export_context");
        // A batch already marked ready reports success, with the batch id as result reference,
        // only while its artifact key still exists in storage. Otherwise the job fails permanently
        // and the batch is left unchanged.
        if (batch.Status == "ready")
            return batch.ArtifactKey is not null && _storage.ArtifactExists(batch.ArtifactKey)
                ? new JobExecutionResult(JobOutcome.Succeeded, ResultReference: batch.Id.ToString("D"))
                : Permanent("artifact_missing");
        // Any status other than ready or preparing also ends the job permanently without writing
        // to the batch.
        if (batch.Status != "preparing")
            return Permanent("export_not_active");

        // The worker re-checks what the accountant can still see; nothing copied at request time.
        var grant = await _relationships.FindActiveForActorAsync(
            batch.RequestedByUserId, batch.TenantId, AccountingCapability.DocumentsRead, cancellationToken);
        // A missing grant closes the batch as a non-retryable failure, which also deletes its
        // storage prefix.
        if (grant is null)
            return await FailBatchAsync(context, batch, "access_revoked", retryable: false, cancellationToken);

        var items = await _exports.ListItemsAsync(batch.Id, cancellationToken);
        // Unlike the earlier invalid-context checks, an empty item list closes the batch through
        // FailBatchAsync.
        if (items.Count == 0)
            return await FailBatchAsync(context, batch, "invalid_export_context", retryable: false, cancellationToken);

        // Sources are loaded once for all document file ids. An item whose id is absent from the
        // returned map keeps the status "missing" below.
        var pdfSources = await _pdfs.LoadAsync(batch.TenantId, items.Select(i => i.DocumentFileId).ToArray(), cancellationToken);
        // The lease token in the key gives each lease of the same job its own artifact path. Only
        // the key passed to TryPublishAsync is recorded on the batch.
        var key = DocumentExportStorageKeys.Artifact(batch.TenantId, batch.Id, context.LeaseToken);
        // Holds item ids, not document ids, of entries left out of the archive. The list is stored
        // by TryPublishAsync.
        var unavailable = new List<Guid>();
        (string Sha256, long SizeBytes) artifact;
        try
        {
            // With the local storage shown, an exception from this callback leaves no file at key:
            // the move is skipped and the temp file is deleted.
            artifact = await _storage.WriteArtifactAtomicAsync(key, async (output, ct) =>
            {
                // Reset so that the list describes only the entries of this write.
                unavailable.Clear();
                // leaveOpen keeps the storage's stream usable after the archive is disposed at the
                // end of the callback. That disposal writes the ZIP directory before the storage
                // flushes, hashes and moves the file.
                using var zip = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true);
                for (var i = 0; i < items.Count; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    var item = items[i];
                    Stream? source = null;

                    var resolutionStatus = "missing";
                    if (pdfSources.TryGetValue(item.DocumentFileId, out var pdfSource))
                    {
                        var resolution = await _pdfs.ResolveAsync(pdfSource, ct);
                        resolutionStatus = resolution.Status.ToString();
                        // A conversion still in progress aborts the whole archive. The catch below
                        // turns it into a retryable failure.
                        if (resolution.Status == DocumentPdfResolutionStatus.InProgress)
                            throw new PdfConversionPendingException();
                        // A ready PDF is opened only if its relative path lies inside the batch
                        // tenant. Other statuses or paths leave source null. OpenReadArtifact also
                        // returns null for a path outside the root or a file that does not exist.
                        if (resolution.Status == DocumentPdfResolutionStatus.Ready &&
                            DocumentExportStorageKeys.IsInsideTenant(resolution.RelativePath, batch.TenantId))
                        {
                            source = _storage.OpenReadArtifact(resolution.RelativePath!);
                        }
                    }

                    // The using captures the stream here, so the stream is still disposed when
                    // source is set to null below for a non-PDF.
                    using (source)
                    {
                        // Only real PDFs enter a selection export. A missing or unreadable
                        // source counts as unavailable.
                        if (source is not null && !await StartsWithPdfSignatureAsync(source, ct))
                        {
                            resolutionStatus = "NotPdf";
                            source = null;
                        }
                        if (source is null)
                        {
                            unavailable.Add(item.Id);
                            _logger?.LogWarning(
                                "Export item unavailable. ExportId={ExportId} DocumentId={DocumentId} ResolutionStatus={ResolutionStatus}",
                                batch.Id, item.DocumentFileId, resolutionStatus);
                        }
                        else
                        {
                            // Each entry is opened, filled and disposed before the next
                            // CreateEntry, since a create-mode archive allows only one open entry
                            // at a time.
                            var entry = zip.CreateEntry(item.EntryName, CompressionLevel.Fastest);
                            await using var entryStream = entry.Open();
                            await source.CopyToAsync(entryStream, 81920, ct);
                        }

                        // Progress counts every processed item, whether it was archived or is
                        // unavailable. For example, the count is 3 of 5 after the third item.
                        await context.Progress.ReportAsync(i + 1, items.Count, ct);
                    }
                }
            }, cancellationToken);
        }
        catch (PdfConversionPendingException)
        {
            // Pending conversion is retryable, but FailBatchAsync still closes the batch once
            // Attempt reaches MaxAttempts.
            return await FailBatchAsync(context, batch, "pdf_conversion_pending", retryable: true, cancellationToken);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Storage I/O and permission errors are retryable. Any other exception propagates to
            // the caller.
            return await FailBatchAsync(context, batch, "storage_unavailable", retryable: true, cancellationToken);
        }

        // When every item is unavailable, the archive holds no entries, so it is deleted and the
        // batch fails permanently. With at least one entry, the batch is published along with the
        // unavailable ids.
        if (unavailable.Count == items.Count)
        {
            await DeleteQuietlyAsync(key);
            return await FailBatchAsync(context, batch, "no_documents_available", retryable: false, cancellationToken);
        }

        // Retention is at least one day. For example, ExportRetentionDays = 0 or -3 gives an
        // expiry of now plus 1 day.
        var expiresAt = DateTimeOffset.UtcNow.AddDays(Math.Max(1, _options.ExportRetentionDays));
        // Publishing is conditioned on the job id and lease token. A false result is treated as a
        // lost lease, so this lease's artifact is deleted and an exception is thrown instead of a
        // result being returned.
        if (!await _exports.TryPublishAsync(batch.Id, context.JobId, context.LeaseToken,
                key, artifact.Sha256, artifact.SizeBytes, unavailable, expiresAt, cancellationToken))
        {
            await DeleteQuietlyAsync(key);
            throw new JobLeaseLostException();
        }

        return new JobExecutionResult(JobOutcome.Succeeded, ResultReference: batch.Id.ToString("D"));
    }

    /// <summary>
    /// Reads exactly five bytes, looping because ReadAsync may return fewer, and a stream shorter
    /// than that is not a PDF. On a match the stream is rewound so that the copy includes the
    /// header. A non-seekable stream is rejected because it cannot be rewound.
    /// </summary>
    private static async Task<bool> StartsWithPdfSignatureAsync(Stream source, CancellationToken ct)
    {
        var header = new byte[5];
        var read = 0;
        while (read < header.Length)
        {
            var n = await source.ReadAsync(header.AsMemory(read), ct);
            if (n == 0) return false;
            read += n;
        }
        if (!"%PDF-"u8.SequenceEqual(header)) return false;
        if (!source.CanSeek) return false;
        source.Position = 0;
        return true;
    }

    private async Task<JobExecutionResult> FailBatchAsync(
        JobExecutionContext context, DocumentExportBatch batch, string code, bool retryable, CancellationToken ct)
    {
        // A failure is terminal when it is not retryable or happens on the last attempt, e.g.
        // Attempt 3 with MaxAttempts 3. An earlier retryable failure leaves the batch preparing
        // and its storage untouched.
        var terminal = !retryable || context.Attempt >= context.MaxAttempts;
        if (terminal)
        {
            // The batch is closed under the lease first. Only after that succeeds is the whole
            // batch prefix deleted.
            if (!await _exports.TryFailAsync(batch.Id, context.JobId, context.LeaseToken, code, ct))
                throw new JobLeaseLostException();
            await DeleteQuietlyAsync(DocumentExportStorageKeys.BatchPrefix(batch.TenantId, batch.Id));
        }
        // The outcome follows retryable even when terminal, so a last-attempt retryable failure
        // still reports RetryableFailure.
        return new JobExecutionResult(retryable ? JobOutcome.RetryableFailure : JobOutcome.PermanentFailure, code);
    }

    private async Task DeleteQuietlyAsync(string key)
    {
        // CancellationToken.None lets cleanup run after the job token is cancelled. I/O and
        // permission errors are swallowed, but ArgumentException from the storage's path checks is
        // not.
        try { await _storage.DeleteArtifactPrefixAsync(key, CancellationToken.None); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* swept later */ }
    }

    private static JobExecutionResult Permanent(string code) =>
        new(JobOutcome.PermanentFailure, code);

    /// <summary>
    /// Private marker exception, used to leave the write callback when a conversion is pending.
    /// </summary>
    private sealed class PdfConversionPendingException : Exception;
}
