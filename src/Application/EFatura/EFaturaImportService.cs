/*
 * Imports an uploaded e-Fatura CSV for one tenant. It first runs cheap file checks: size,
 * extension and content type. It then rejects a file whose SHA-256 content hash was already
 * imported, parses the file into accepted and rejected rows, and saves the raw file to storage.
 * The import, its rows and any delegated provenance are then written in a single transaction. If
 * the transaction fails, it rolls back and the stored file is deleted as compensation. The method
 * needs a unit of work with no open transaction, because it begins and commits its own.
 */
using System.Security.Cryptography;
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Persistence;
using PririVel.Common.EFatura;
using PririVel.Domain.EFatura;
using Microsoft.Extensions.Logging;

namespace PririVel.Application.EFatura;

public sealed class EFaturaImportService
{
    /// <summary>
    /// 10 MiB, or 10,485,760 bytes.
    /// </summary>
    public const long MaxFileSizeBytes = 10L * 1024 * 1024;

    private readonly IEFaturaRepository _repository;
    private readonly ILocalFileStorageService _fileStorage;
    private readonly IUnitOfWork _uow;
    private readonly IEFaturaImportDelegatedProvenanceRepository? _delegatedProvenance;
    private readonly ILogger<EFaturaImportService> _logger;

    public EFaturaImportService(
        IEFaturaRepository repository,
        ILocalFileStorageService fileStorage,
        IUnitOfWork uow,
        ILogger<EFaturaImportService> logger,
        IEFaturaImportDelegatedProvenanceRepository? delegatedProvenance = null)
    {
        _repository = repository;
        _fileStorage = fileStorage;
        _uow = uow;
        _logger = logger;
        _delegatedProvenance = delegatedProvenance;
    }

    public async Task<EFaturaImportOutcome> ImportAsync(EFaturaImportRequest request, CancellationToken ct)
    {
        // This check runs before any file is saved, so throwing here leaves nothing to clean up.
        if (_uow.Transaction is not null)
        {
            throw new InvalidOperationException(
                "EFaturaImportService.ImportAsync cannot run inside an ambient transaction: IUnitOfWork does " +
                "not support nested transactions/savepoints, so this use case must own its own transaction. " +
                "Call it with a IUnitOfWork scope that has no transaction already open.");
        }

        if (request.Content.Length == 0)
        {
            return EFaturaImportOutcome.Rejected(EFaturaImportOutcomeStatus.InvalidFile, "O ficheiro enviado está vazio.");
        }

        if (request.Content.Length > MaxFileSizeBytes)
        {
            return EFaturaImportOutcome.Rejected(
                EFaturaImportOutcomeStatus.InvalidFile,
                $"O ficheiro excede o limite de {MaxFileSizeBytes / (1024 * 1024)} MB.");
        }

        // GetFileName drops any directory part of the client-supplied name, so "dir/x.csv" is
        // stored and checked as "x.csv".
        var originalName = Path.GetFileName(request.OriginalFileName);
        if (!string.Equals(Path.GetExtension(originalName), ".csv", StringComparison.OrdinalIgnoreCase))
        {
            return EFaturaImportOutcome.Rejected(EFaturaImportOutcomeStatus.InvalidFile, "Apenas ficheiros .csv são aceites.");
        }

        // A blank declared content type skips this check, so the extension alone decides.
        if (!string.IsNullOrWhiteSpace(request.DeclaredContentType) && !IsAcceptableCsvContentType(request.DeclaredContentType))
        {
            return EFaturaImportOutcome.Rejected(
                EFaturaImportOutcomeStatus.InvalidFile,
                "O tipo de conteúdo declarado não corresponde a um ficheiro CSV.");
        }

        // The hash covers the whole stream from position 0, and the stream position is restored
        // afterwards. The duplicate check is scoped per tenant and runs before parsing, so
        // re-uploading an identical file costs no parse.
        var contentSha256 = await ComputeSha256HexAsync(request.Content, ct);
        var existing = await _repository.GetByTenantAndContentSha256Async(request.TenantId, contentSha256, ct);
        if (existing is not null)
        {
            return EFaturaImportOutcome.Rejected(EFaturaImportOutcomeStatus.DuplicateFile, "Este ficheiro já foi importado para esta entidade.");
        }

        EFaturaCsvParseResult parseResult;
        try
        {
            // Only file-level problems throw here and become InvalidFile. Row-level problems come
            // back in parseResult.Failures and are stored as rejected rows.
            parseResult = EFaturaCsvParser.Parse(request.Content, ct);
        }
        catch (EFaturaCsvFileException ex)
        {
            _logger.LogWarning(
                "e-Fatura import rejected at file level. TenantId={TenantId} ErrorCode={ErrorCode}",
                request.TenantId, ex.ErrorCode);
            return EFaturaImportOutcome.Rejected(EFaturaImportOutcomeStatus.InvalidFile, ex.Message);
        }

        // importId is used to tag every row, both accepted and rejected, before anything is
        // written.
        var importId = Guid.NewGuid();
        var acceptedRows = parseResult.Rows
            .Select(row => EFaturaRowNormalizer.Normalize(row, importId, request.TenantId))
            .ToList();
        // Rejected rows keep their row number and error, with an empty JSON object in place of the
        // raw row.
        var rejectedRows = parseResult.Failures.Select(failure => new EFaturaImportRow
        {
            TenantId = request.TenantId,
            ImportId = importId,
            RowNumber = failure.RowNumber,
            ParseStatus = EFaturaRowParseStatus.rejected,
            ErrorCode = failure.ErrorCode.ToString(),
            ErrorMessageSafe = failure.SafeMessage,
            RawRowJson = "{}",
            CreatedUtc = DateTime.UtcNow
        });

        var allRows = acceptedRows.Concat(rejectedRows).OrderBy(r => r.RowNumber).ToList();
        // The accepted count is based on each row's final ParseStatus after normalization, not on
        // which list the row came from.
        var acceptedCount = allRows.Count(r => r.ParseStatus == EFaturaRowParseStatus.accepted);
        var rejectedCount = allRows.Count - acceptedCount;

        // Parsing and hashing moved the stream position, so it is rewound before saving. The file
        // is saved before the transaction begins, which is why every failure path below deletes
        // it.
        request.Content.Position = 0;
        var (_, _, _, relativePath) = await _fileStorage.SaveAsync(
            request.TenantId, request.UserId, originalName, request.Content, ct);

        // Status mapping: no rejected rows gives completed (including a file with zero rows), all
        // rows rejected gives failed, and a mix gives partial. This differs from the outcome,
        // which reports PartiallyImported whenever any row is rejected.
        var import = new EFaturaImport
        {
            TenantId = request.TenantId,
            ImportedByUserId = request.UserId,
            OriginalFileName = originalName,
            ContentSha256 = contentSha256,
            SourceFileRelativePath = relativePath,
            Status = rejectedCount == 0
                ? EFaturaImportStatus.completed
                : acceptedCount == 0
                    ? EFaturaImportStatus.failed
                    : EFaturaImportStatus.@partial,
            RowCount = allRows.Count,
            AcceptedRowCount = acceptedCount,
            RejectedRowCount = rejectedCount
        };

        await _uow.BeginAsync(ct);
        EFaturaImport inserted;
        try
        {
            inserted = await _repository.InsertImportWithRowsAsync(import, allRows, ct);
            // Provenance is written only for delegated imports. A missing repository throws inside
            // the transaction, which rolls back the import and removes the saved file.
            if (!string.IsNullOrWhiteSpace(request.AccountingRelationshipId))
            {
                if (_delegatedProvenance is null)
                    throw new InvalidOperationException(
                        "Delegated e-Fatura import provenance is not configured.");
                await _delegatedProvenance.CreateAsync(
                    inserted.Id!.Value,
                    request.AccountingRelationshipId,
                    request.UserId,
                    ct);
            }
            await _uow.CommitAsync(ct);
        }
        catch (EFaturaImportDuplicateContentException)
        {
            // A duplicate raised while writing gets the same DuplicateFile outcome as the earlier
            // hash check, after rollback and file cleanup.
            await _uow.RollbackAsync(ct);
            await TryCompensateStorageAsync(relativePath, request.TenantId, request.UserId, ct);
            return EFaturaImportOutcome.Rejected(EFaturaImportOutcomeStatus.DuplicateFile, "Este ficheiro já foi importado para esta entidade.");
        }
        catch
        {
            // Any other failure is rethrown unchanged, but only after the rollback and the storage
            // cleanup.
            await _uow.RollbackAsync(ct);
            await TryCompensateStorageAsync(relativePath, request.TenantId, request.UserId, ct);
            throw;
        }

        _logger.LogInformation(
            "e-Fatura import completed. TenantId={TenantId} ImportId={ImportId} RowCount={RowCount} " +
            "AcceptedRowCount={AcceptedRowCount} RejectedRowCount={RejectedRowCount}",
            request.TenantId, inserted.Id, allRows.Count, acceptedCount, rejectedCount);

        // The returned id comes from the inserted import record.
        return EFaturaImportOutcome.Imported(inserted.Id!.Value.ToString(), allRows.Count, acceptedCount, rejectedCount);
    }

    private static bool IsAcceptableCsvContentType(string declaredContentType)
    {
        // Only the media type before any ';' is compared, so "text/csv; charset=utf-8" is
        // accepted.
        var baseType = declaredContentType.Split(';')[0].Trim();
        return baseType.Equals("text/csv", StringComparison.OrdinalIgnoreCase)
            || baseType.Equals("application/vnd.ms-excel", StringComparison.OrdinalIgnoreCase)
            || baseType.Equals("text/plain", StringComparison.OrdinalIgnoreCase)
            || baseType.Equals("application/octet-stream", StringComparison.OrdinalIgnoreCase);
    }

    private static async Task<string> ComputeSha256HexAsync(Stream content, CancellationToken ct)
    {
        var originalPosition = content.Position;
        content.Position = 0;
        try
        {
            var hash = await SHA256.HashDataAsync(content, ct);
            // The hash is returned as 64 lowercase hex characters, which is the form compared
            // against stored imports.
            return Convert.ToHexString(hash).ToLowerInvariant();
        }
        finally
        {
            // The finally block restores the position even when hashing throws or is cancelled.
            content.Position = originalPosition;
        }
    }

    /// <summary>
    /// Best-effort compensation: the DB transaction has already rolled back,
    /// so a failure to remove the orphaned file must not mask the domain
    /// outcome being returned to the caller. Logged and swallowed.
    /// </summary>
    private async Task TryCompensateStorageAsync(string relativePath, string tenantId, string userId, CancellationToken ct)
    {
        try
        {
            var deleted = await _fileStorage.DeleteAsync(relativePath, ct);
            // DeleteAsync returning false means the file was not found. That case is only logged
            // as a warning, unlike an exception, which is logged as an error.
            if (!deleted)
            {
                _logger.LogWarning(
                    "e-Fatura import compensation could not find the file to delete. TenantId={TenantId} UserId={UserId} RelativePath={RelativePath}",
                    tenantId, userId, relativePath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "e-Fatura import storage compensation failed. TenantId={TenantId} UserId={UserId} RelativePath={RelativePath}",
                tenantId, userId, relativePath);
        }
    }
}
