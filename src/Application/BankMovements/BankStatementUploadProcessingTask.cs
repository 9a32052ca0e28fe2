/*
 * Drains bank statement uploads in batches of up to 20 per run. Each candidate is claimed with
 * TryBeginProcessingAsync, and a refused claim is skipped. A claimed upload's stored file is read
 * and sent to the extractor together with the tenant's tax number and classification history. If
 * the mapped result is not a statement, the upload is discarded. Metering, ingestion and marking
 * the upload processed share one transaction opened here, which the ingestion service joins
 * without committing. A failure other than cancellation is stored on the upload, and the batch
 * moves on.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Jobs;
using PririVel.Abstractions.Persistence;
using PririVel.Common.Files;
using PririVel.Domain.BankMovements;
using PririVel.Domain.Invoices;

namespace PririVel.Application.BankMovements;

/// <summary>
/// Works the bank statement upload queue that <see cref="BankStatementUploadIntakeService"/> fills:
/// reads each claimed upload's stored file, extracts it, post-processes its lines, settles the
/// meter, ingests the statement and marks the upload processed, all of the last three in one
/// transaction. A file that is not a bank statement is discarded; a failure is recorded on the
/// upload, which a later run retries until MaxProcessingAttempts (a capacity refusal stores its
/// terminal code, so it is not retried).
/// </summary>
public sealed class BankStatementUploadProcessingTask : IJobMaintenanceTask
{
    /// <summary>
    /// Maximum number of candidate uploads listed per run.
    /// </summary>
    private const int BatchSize = 20;
    /// <summary>
    /// Minute count handed to TryBeginProcessingAsync together with the attempt limit.
    /// </summary>
    private const int StaleMinutes = 15;

    private readonly IBankStatementUploadRepository _uploads;
    private readonly ILocalFileStorageService _storage;
    private readonly ITenantRepository _tenants;
    private readonly IBankStatementImportRepository _imports;
    private readonly IBankStatementExtractor _extractor;
    private readonly IBankStatementExtractionPostProcessor _postProcessor;
    private readonly IBankStatementMeter _meter;
    private readonly IBankStatementIngestionService _ingestion;
    private readonly IUnitOfWork _uow;
    /// <summary>
    /// Optional; without it, failures are still stored on the upload but not logged.
    /// </summary>
    private readonly ILogger<BankStatementUploadProcessingTask>? _logger;

    public BankStatementUploadProcessingTask(
        IBankStatementUploadRepository uploads,
        ILocalFileStorageService storage,
        ITenantRepository tenants,
        IBankStatementImportRepository imports,
        IBankStatementExtractor extractor,
        IBankStatementExtractionPostProcessor postProcessor,
        IBankStatementMeter meter,
        IBankStatementIngestionService ingestion,
        IUnitOfWork uow,
        ILogger<BankStatementUploadProcessingTask>? logger = null)
    {
        _uploads = uploads;
        _storage = storage;
        _tenants = tenants;
        _imports = imports;
        _extractor = extractor;
        _postProcessor = postProcessor;
        _meter = meter;
        _ingestion = ingestion;
        _uow = uow;
        _logger = logger;
    }

    public string Name => "bank_statement_uploads";

    /// <summary>Returns how many uploads became imports.</summary>
    public async Task<int> RunAsync(CancellationToken cancellationToken)
    {
        var imported = 0;
        foreach (var upload in await _uploads.ListProcessCandidatesAsync(BatchSize, BankStatementUploadFile.MaxProcessingAttempts, cancellationToken))
        {
            var uploadId = upload.Id!.Value;
            // Each listed upload must still be claimed before work starts; a refused claim is
            // skipped and not counted.
            if (!await _uploads.TryBeginProcessingAsync(uploadId, BankStatementUploadFile.MaxProcessingAttempts, StaleMinutes, cancellationToken))
                continue;

            try
            {
                // A discarded upload returns false, so it is not counted as imported.
                if (await ProcessAsync(upload, uploadId, cancellationToken))
                    imported++;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger?.LogWarning(ex, "Bank statement upload failed. Tenant={TenantId} Upload={UploadId}", upload.TenantId, uploadId);
                // Cancellation escapes and ends the run; any other exception stores its message on
                // the upload, outside the rolled-back transaction, and the next upload is tried.
                await _uploads.MarkFailedAsync(upload.TenantId, uploadId, ex.Message, cancellationToken);
            }
        }

        return imported;
    }

    private async Task<bool> ProcessAsync(BankStatementUploadFile upload, Guid uploadId, CancellationToken ct)
    {
        // A missing or unresolvable file throws here and ends up recorded as the upload's failure.
        if (!_storage.TryResolve(StoredFilePath.ToRelative(upload.FileLocalPath ?? string.Empty), out var fullPath))
            throw new FileNotFoundException("O ficheiro do extrato não está disponível.");

        var content = await File.ReadAllBytesAsync(fullPath, ct);
        var fileName = upload.OriginalFileName ?? Path.GetFileName(fullPath);
        // A tenant that is not found leaves the tax number passed to the extractor empty.
        var tenant = await _tenants.GetByIdAsync(upload.TenantId, ct);
        // The tenant's own classification history guides the extractor's categories.
        var context = await _imports.GetAutoClassificationContextAsync(upload.TenantId, 200, 20, 30, ct);
        // The MIME type defaults to PDF, and the classification context is handed over as a
        // serialized JSON string.
        var json = await _extractor.ExtractBankStatementJsonAsync(
            content, fileName, upload.MimeType ?? "application/pdf", ct, tenant?.Nif ?? string.Empty, JsonSerializer.Serialize(context));
        var extracted = InvoiceExtractionJsonMapper.Map(upload.SourceId, fileName, json);
        // Discarding happens before any transaction, so nothing is metered or ingested for a file
        // that is not a statement.
        if (extracted.DocType != InvoiceDocType.extrato)
        {
            await _uploads.MarkDiscardedAsync(upload.TenantId, uploadId, null, ct);
            return false;
        }

        var processed = await _postProcessor.ProcessAsync(upload.TenantId, extracted.Lines, ct);

        // Opened here, so the ingestion service sees an existing transaction and leaves the commit
        // to this method.
        await _uow.BeginAsync(ct);
        try
        {
            // The meter is settled with OutputLines, while ingestion receives Lines; both come
            // from the same post-processing result.
            await _meter.SettleLinesAsync(upload.TenantId, uploadId, processed.OutputLines, ct);
            // If the source was already ingested, IngestAsync returns the existing import id and
            // the upload is still marked processed against it.
            var result = await _ingestion.IngestAsync(new BankStatementIngestionRequest
            {
                TenantId = upload.TenantId,
                UserId = upload.UserId,
                SourceType = upload.SourceType,
                SourceId = upload.SourceId,
                OriginalFileName = upload.OriginalFileName,
                Currency = extracted.Currency ?? upload.Currency,
                StatementKind = BankStatementKind.BankStatement,
                RawJson = json,
                Lines = processed.Lines.Select(l => new BankStatementIngestionLine
                {
                    LineNo = l.LineNo,
                    Description = l.Description,
                    Origin = l.Origin,
                    MovType = l.MovType,
                    MovDate = l.MovDate,
                    AmountDate = l.AmountDate,
                    Amount = l.Amount,
                    AccountBalance = l.AccountBalance,
                    RawJson = l.RawJson,
                }).ToList(),
            }, ct);
            await _uploads.MarkProcessedAsync(upload.TenantId, uploadId, result.ImportId, ct);
            await _uow.CommitAsync(ct);
        }
        catch
        {
            // Rolling back also undoes the meter settlement; the rethrow reaches RunAsync, which
            // marks the upload failed.
            await _uow.RollbackAsync(ct);
            throw;
        }

        return true;
    }
}
