/*
 * Runs one claimed document through two short transactions with unscoped work between them. The
 * first transaction claims the attempt. The file is then read from the first source available and
 * refused for size, format or a byte-identical copy. The extractor's JSON is mapped and refused
 * for document type or a business-key duplicate. A Drive file may be renamed, and the data and its
 * lines are saved in a second transaction. Status changes between the two go straight to the
 * repository, outside any InTransactionAsync scope. Refusals end in FailAsync, while an extraction
 * error releases the claim instead.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Google.Apis.Drive.v3;
using Microsoft.Extensions.Logging;
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Persistence;
using PririVel.Application.Metering;
using PririVel.Common.Files;
using PririVel.Domain.Drive;
using PririVel.Domain.Invoices;
using PririVel.Domain.Metering;

namespace PririVel.Application.Invoices;

/// <summary>
/// Processes one document: claims the attempt, reads the file (stored copy, Drive or URL),
/// checks it, extracts it, renames a Drive file to the standard name and persists the extraction
/// with its lines. A refused file fails with one of the DocumentFailureMessages prefixes. The usage of
/// each extraction call, successful or failed, is recorded against the document and its attempt.
/// </summary>
public sealed class InvoiceProcessor : IInvoiceProcessor
{
    /// <summary>Same cap as the reprocess listing, which stops at attempt_count 3.</summary>
    public const int MaxAttempts = 3;
    /// <summary>
    /// Passed with MaxAttempts to TryBeginAttemptAsync; how it bounds an earlier claim is decided
    /// by the repository.
    /// </summary>
    public const int StaleMinutes = 15;
    /// <summary>
    /// 15 × 1024 × 1024 = 15,728,640 bytes; RefuseFile refuses only sizes above this, so a file of
    /// exactly that size passes.
    /// </summary>
    public const long MaxFileSizeBytes = 15 * 1024 * 1024;
    public const string ExtractionOperation = "invoice_extraction";

    /// <summary>
    /// Matched case-insensitively, so "IMAGE/PNG" is accepted. These are the three formats
    /// DownloadAsync can detect from a stored copy's signature.
    /// </summary>
    private static readonly HashSet<string> SupportedMimeTypes =
        new(StringComparer.OrdinalIgnoreCase) { "application/pdf", "image/jpeg", "image/png" };

    private readonly IInvoiceRepository _invoices;
    private readonly IDriveFileDownloader _driveFiles;
    private readonly IHttpFileDownloader _httpFiles;
    private readonly ILocalFileStorageService _storage;
    private readonly IInvoiceExtractor _extractor;
    private readonly IInvoiceRenamer _renamer;
    private readonly IUnitOfWork _uow;
    private readonly IGeminiUsageRecorder _usage;
    private readonly ILogger<InvoiceProcessor>? _logger;

    public InvoiceProcessor(
        IInvoiceRepository invoices,
        IDriveFileDownloader driveFiles,
        IHttpFileDownloader httpFiles,
        ILocalFileStorageService storage,
        IInvoiceExtractor extractor,
        IInvoiceRenamer renamer,
        IUnitOfWork uow,
        IGeminiUsageRecorder usage,
        ILogger<InvoiceProcessor>? logger = null)
    {
        _invoices = invoices;
        _driveFiles = driveFiles;
        _httpFiles = httpFiles;
        _storage = storage;
        _extractor = extractor;
        _renamer = renamer;
        _uow = uow;
        _usage = usage;
        _logger = logger;
    }

    /// <summary>
    /// A refused claim leaves the document untouched. A refused file fails at once; an extraction
    /// error hands the claim back uncharged, so the document is retried automatically; any other
    /// error retries until the attempt cap and then fails. The drive argument is used only for a
    /// Drive-sourced document.
    /// </summary>
    public async Task<InvoiceProcessResult> ProcessAsync(DriveService drive, InvoiceReprocessable candidate, CancellationToken ct)
    {
        // DriveFileId is the document key in every repository call, even for a stored-copy or URL
        // document.
        var (tenantId, userId, fileId) = (candidate.TenantId, candidate.UserId, candidate.DriveFileId);
        // The claim commits in its own transaction before the slow download and extraction. A
        // failing claim is rolled back and its exception leaves ProcessAsync, because it sits
        // outside the try below.
        var gate = await InTransactionAsync(() => _invoices.TryBeginAttemptAsync(
            tenantId, userId, fileId, candidate.OriginalFileName, MaxAttempts, StaleMinutes, ct), ct);
        // A null Status in the result tells InvoiceProcessingTask not to count the document.
        if (!gate.CanProcess)
            return new InvoiceProcessResult(null, gate.Id, null, gate.Status);

        try
        {
            // DownloadAsync throws FileNotFoundException when there is no source. The outer catch
            // handles it like any other error, so the document is retried until the cap.
            var file = await DownloadAsync(drive, candidate, ct);
            await _invoices.UpdateStatusAsync(tenantId, userId, fileId, InvoiceFileStatus.downloaded, null, ct);

            // The null-coalescing operator skips the hash lookup whenever RefuseFile already
            // refused the file.
            var refusal = RefuseFile(file) ?? await FindDuplicateByHashAsync(candidate, file.Content, ct);
            if (refusal is not null)
                return await FailAsync(candidate, gate, refusal, ct);

            InvoiceExtractionResult extraction;
            // The inner try keeps extractor failures apart from the outer catch, so they release
            // the claim instead of counting toward the cap. The caller gets the generic
            // AiProviderUnavailable message, while the stored reason carries ex.Message.
            try
            {
                extraction = await _extractor.ExtractInvoiceAsync(file.Content, file.FileName, file.MimeType, ct, candidate.TenantNif);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A failed call can still carry usage in GeminiUsageCapturedException; it is
                // recorded before the release, so spending is not lost.
                if (ex is GeminiUsageCapturedException captured)
                    await RecordUsageAsync(candidate, gate, captured.Usage, ct);
                _logger?.LogWarning(ex, "Invoice extraction failed. Tenant={TenantId} File={FileId}", tenantId, fileId);
                await _invoices.ReleaseAttemptAsync(tenantId, userId, fileId, DocumentFailureMessages.ProviderUnavailable(ex.Message), ct);
                return new InvoiceProcessResult(InvoiceFileStatus.detected, gate.Id, DocumentFailureMessages.AiProviderUnavailable);
            }

            // Usage is recorded only when the extractor reports it.
            if (extraction.Usage is not null)
                await RecordUsageAsync(candidate, gate, extraction.Usage, ct);
            var json = extraction.ExtractedJson;

            InvoiceFile normalized;
            try
            {
                // Only a JsonException is refused as non-JSON. Any other mapper exception reaches
                // the outer catch and is retried.
                normalized = InvoiceExtractionJsonMapper.Map(fileId, file.FileName, json);
            }
            catch (JsonException)
            {
                return await FailAsync(candidate, gate, DocumentFailureMessages.NonJsonPrefix, ct);
            }

            // The type check runs first, so a bank statement or an untyped document never queries
            // for business duplicates.
            refusal = RefuseDocType(normalized.DocType)
                ?? await FindDuplicateByBusinessKeyAsync(candidate, normalized, ct);
            if (refusal is not null)
                return await FailAsync(candidate, gate, refusal, ct);

            // The new name is built from the raw JSON. The ordinal comparison means a name
            // differing only in case still triggers a rename.
            if (candidate.IsDriveSource)
            {
                var newName = await _renamer.BuildNewNameAsync(json, file.FileName, ct);
                if (!string.Equals(newName, file.FileName, StringComparison.Ordinal))
                {
                    await _renamer.RenameAsync(drive, fileId, newName, ct);
                    await _invoices.UpdateStatusAsync(tenantId, userId, fileId, InvoiceFileStatus.renamed, null, ct);
                }
            }

            // The extraction, its lines and the persisted mark commit together; a failure in any
            // of them rolls all three back and rethrows into the outer catch.
            await InTransactionAsync(async () =>
            {
                await _invoices.SaveExtractionAsync(tenantId, userId, fileId, normalized, ct);
                await _invoices.SaveLinesAsync(tenantId, userId, fileId, normalized.Lines, ct);
                await _invoices.MarkPersistedAsync(tenantId, userId, fileId, ct);
                return true;
            }, ct);
            return new InvoiceProcessResult(InvoiceFileStatus.persisted, gate.Id);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // AttemptCount is the count the claim returned. With MaxAttempts 3, a failure on
            // attempt 2 sets the document back to detected with the message, and a failure on
            // attempt 3 fails it for good.
            _logger?.LogWarning(ex, "Invoice processing failed. Tenant={TenantId} File={FileId} Attempt={Attempt}", tenantId, fileId, gate.AttemptCount);
            if (gate.AttemptCount >= MaxAttempts)
                return await FailAsync(candidate, gate, ex.Message, ct);

            await _invoices.UpdateStatusAsync(tenantId, userId, fileId, InvoiceFileStatus.detected, ex.Message, ct);
            return new InvoiceProcessResult(InvoiceFileStatus.detected, gate.Id, ex.Message);
        }
    }

    /// <summary>
    /// The stored copy is read first, then Drive for a Drive-sourced file, then the file URL.
    /// </summary>
    private async Task<DriveDownloadedFile> DownloadAsync(DriveService drive, InvoiceReprocessable candidate, CancellationToken ct)
    {
        // The stored path is turned into a relative path before it is resolved. When it cannot be
        // resolved, reading falls through to Drive or the URL.
        if (!string.IsNullOrWhiteSpace(candidate.FileLocalPath)
            && _storage.TryResolve(StoredFilePath.ToRelative(candidate.FileLocalPath), out var fullPath))
        {
            var bytes = await File.ReadAllBytesAsync(fullPath, ct);
            // The MIME type comes from the file's signature, not its name. An unknown signature
            // becomes application/octet-stream, which RefuseFile then refuses as unsupported.
            var mime = await FileSignatureValidator.DetectAsync(new MemoryStream(bytes), ct) switch
            {
                DetectedFileFormat.Pdf => "application/pdf",
                DetectedFileFormat.Jpeg => "image/jpeg",
                DetectedFileFormat.Png => "image/png",
                _ => "application/octet-stream",
            };
            return new DriveDownloadedFile(candidate.DriveFileId, candidate.OriginalFileName, mime, null, bytes);
        }

        if (candidate.IsDriveSource)
            return await _driveFiles.DownloadFileAsync(drive, candidate.DriveFileId, ct);

        if (!string.IsNullOrWhiteSpace(candidate.FileUrl))
            return await _httpFiles.DownloadFileAsync(candidate.FileUrl, candidate.DriveFileId, candidate.OriginalFileName, ct);

        throw new FileNotFoundException($"No stored copy, Drive file or URL for document {candidate.DriveFileId}.");
    }

    /// <summary>
    /// Size and format checks on the file read. The MIME type may carry parameters, as in
    /// "application/pdf; charset=binary"; only the type itself is compared.
    /// </summary>
    private static string? RefuseFile(DriveDownloadedFile file)
    {
        // The length checks run before the MIME check, so an empty PDF is refused as empty.
        if (file.Content.Length == 0)
            return DocumentFailureMessages.EmptyFilePrefix;
        if (file.Content.Length > MaxFileSizeBytes)
            return $"{DocumentFailureMessages.FileTooLargePrefix}: {file.Content.Length} bytes";
        var mime = file.MimeType.Split(';')[0].Trim();
        return SupportedMimeTypes.Contains(mime) ? null : $"{DocumentFailureMessages.UnsupportedMimePrefix} {mime}";
    }

    /// <summary>
    /// Invoices, receipts and credit notes are accepted; a bank statement belongs to the statement
    /// flow, and anything else, or no type at all, is not a fiscal document.
    /// </summary>
    private static string? RefuseDocType(InvoiceDocType? docType) => docType switch
    {
        InvoiceDocType.fatura or InvoiceDocType.recibo or InvoiceDocType.nota_credito => null,
        InvoiceDocType.extrato => DocumentFailureMessages.BankStatementPrefix,
        _ => $"{DocumentFailureMessages.UnsupportedDocTypePrefix}: {docType?.ToString() ?? "unknown"}",
    };

    private async Task<string?> FindDuplicateByHashAsync(InvoiceReprocessable candidate, byte[] content, CancellationToken ct)
    {
        // Lowercase hex of SHA-256: 64 characters for any content.
        var hash = Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant();
        var existing = await _invoices.FindByContentHashAsync(candidate.TenantId, candidate.UserId, hash, ct);
        // A match on the candidate's own DriveFileId is not a duplicate, so reprocessing a
        // document does not refuse it against itself.
        return existing is not null && existing.DriveFileId != candidate.DriveFileId
            ? $"{DocumentFailureMessages.DuplicateByHashPrefix}: {existing.Id}"
            : null;
    }

    private async Task<string?> FindDuplicateByBusinessKeyAsync(InvoiceReprocessable candidate, InvoiceFile normalized, CancellationToken ct)
    {
        // Any document the repository returns for this number, ATCUD, supplier, total and date
        // refuses the candidate, and the refusal names that document's id.
        var existing = await _invoices.FindSemanticDuplicateAsync(
            candidate.TenantId, candidate.UserId, candidate.DriveFileId, normalized.InvoiceNumber, normalized.Atcud,
            normalized.SupplierNif, normalized.SupplierName, normalized.TotalAmount, normalized.IssueDate, ct);
        return existing is null ? null : $"{DocumentFailureMessages.DuplicateByBusinessKeyPrefix}: {existing.Id}";
    }

    /// <summary>
    /// gate.Id is read with the null-forgiving operator; every call comes after CanProcess was
    /// true.
    /// </summary>
    private Task RecordUsageAsync(InvoiceReprocessable candidate, InvoiceAttemptGate gate, GeminiUsageSnapshot usage, CancellationToken ct) =>
        _usage.RecordAsync(candidate.TenantId, gate.Id!.Value, ExtractionOperation, gate.AttemptCount, usage, ct);

    /// <summary>
    /// Only writes the failed status and message; the claim is not released and nothing is rolled
    /// back.
    /// </summary>
    private async Task<InvoiceProcessResult> FailAsync(InvoiceReprocessable candidate, InvoiceAttemptGate gate, string message, CancellationToken ct)
    {
        await _invoices.UpdateStatusAsync(candidate.TenantId, candidate.UserId, candidate.DriveFileId, InvoiceFileStatus.failed, message, ct);
        return new InvoiceProcessResult(InvoiceFileStatus.failed, gate.Id, message);
    }

    /// <summary>
    /// Commits only if the work completes. Any exception, including cancellation or a failing
    /// commit, triggers RollbackAsync, and throw; rethrows the original exception with its stack.
    /// </summary>
    private async Task<T> InTransactionAsync<T>(Func<Task<T>> work, CancellationToken ct)
    {
        await _uow.BeginAsync(ct);
        try
        {
            var result = await work();
            await _uow.CommitAsync(ct);
            return result;
        }
        catch
        {
            await _uow.RollbackAsync(ct);
            throw;
        }
    }
}
