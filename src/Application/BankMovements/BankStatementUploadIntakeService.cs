using System.IO;
using System.Security.Cryptography;
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Persistence;
using PririVel.Application.Tenancy;
using PririVel.Common.Files;
using PririVel.Domain.BankMovements;
using PririVel.Domain.Billing;
using Microsoft.Extensions.Logging;

namespace PririVel.Application.BankMovements;

/// <summary>
/// Intake entry use case for the bank statement upload feature.
/// Owns the complete validate-quota-save-enqueue pipeline behind the upload endpoint so the endpoint
/// itself stays a thin HTTP adapter.
///
/// Pipeline (in order — earliest rejection wins):
/// 1. Empty file → <see cref="BankStatementUploadIntakeStatus.RejectedEmptyFile"/>. Guard against a
///    zero-byte POST that still carries a valid filename/content-type.
/// 2. Hard size cap on the raw bytes (25 MB).
/// 3. Magic-byte detection → allowed-format and extension/content-type coherence validation
///    (<see cref="FileSignatureValidator.Validate"/>).
/// 4. Plan-limit gating: with a meter wired, the meter context is resolved here and the reservation
///    happens in step 7; without one, <see cref="TenantQuotaService.CheckBankStatementUploadAsync"/>
///    runs the daily-limit check.
/// 5. SHA-256 content hash, then a tenant-scoped duplicate lookup
///    (<see cref="IBankStatementUploadRepository.GetLatestNonFailedByTenantAndContentSha256Async"/>) for
///    the earliest user-friendly rejection.
/// 6. Durable save via <see cref="ILocalFileStorageService.SaveAsync"/>.
/// 7. Atomic commit under an explicit <see cref="IUnitOfWork"/> transaction: first the quota
///    reservation (meter or daily slot), then the enqueue insert. If the insert hits the duplicate-content
///    constraint, the whole commit rolls back (no quota usage, no queue row), the freshly stored file is
///    compensated away, and the caller receives a user-friendly duplicate rejection.
///
/// Failure handling:
/// <list type="bullet">
///   <item>File save fails outright (throws) before the transaction opens → no DB state to unwind, the
///   exception propagates to the caller.</item>
///   <item>Commit fails (duplicate, DB outage, ...) → best-effort compensation deletes the
///   already-persisted file so a rejected/failed intake does not leak orphan storage. The compensation
///   never throws over the outer failure mode.</item>
/// </list>
///
/// Scope note — <see cref="IUnitOfWork"/> has no nesting/savepoint support, so this use case must OWN
/// its own transaction and must be called before any transaction opens. A call while a transaction is
/// already active is rejected fail-fast with an <see cref="InvalidOperationException"/>.
/// </summary>
public sealed class BankStatementUploadIntakeService
{
    /// <summary>25 MB in bytes — the raw-byte hard cap.</summary>
    public const long MaxFileSizeBytes = 25L * 1024 * 1024;

    /// <summary>
    /// Maps each magic-byte format to its canonical content type and accepted extensions; JPEG
    /// takes both ".jpg" and ".jpeg". Adding a format here widens what the validator accepts.
    /// </summary>
    private static readonly IReadOnlyDictionary<DetectedFileFormat, AllowedFormatSpec> AllowedFormats =
        new Dictionary<DetectedFileFormat, AllowedFormatSpec>
        {
            [DetectedFileFormat.Pdf] = AllowedFormatSpec.Create("application/pdf", ".pdf"),
            [DetectedFileFormat.Png] = AllowedFormatSpec.Create("image/png", ".png"),
            [DetectedFileFormat.Jpeg] = AllowedFormatSpec.Create("image/jpeg", ".jpg", ".jpeg")
        };

    private readonly TenantQuotaService _quota;
    private readonly IBankStatementUploadRepository _uploads;
    private readonly ILocalFileStorageService _fileStorage;
    private readonly IUnitOfWork _uow;
    private readonly ILogger<BankStatementUploadIntakeService> _logger;

    /// <summary>
    /// Optional; when null the flat daily quota path is used instead of meter reservation.
    /// </summary>
    private readonly IBankStatementMeter? _meter;

    public BankStatementUploadIntakeService(
        TenantQuotaService quota,
        IBankStatementUploadRepository uploads,
        ILocalFileStorageService fileStorage,
        IUnitOfWork uow,
        ILogger<BankStatementUploadIntakeService> logger,
        IBankStatementMeter? meter = null)
    {
        _meter = meter;
        _quota = quota;
        _uploads = uploads;
        _fileStorage = fileStorage;
        _uow = uow;
        _logger = logger;
    }

    public async Task<BankStatementUploadIntakeResult> IntakeAsync(
        BankStatementUploadIntakeRequest request,
        CancellationToken ct)
    {
        // Fail fast before any work, because BeginAsync below cannot nest inside an already open
        // transaction.
        if (_uow.Transaction is not null)
        {
            throw new InvalidOperationException(
                "BankStatementUploadIntakeService.IntakeAsync cannot run inside an ambient transaction: IUnitOfWork does not support nested transactions/savepoints, so this use case must own its own transaction. Call it with a IUnitOfWork scope that has no transaction already open.");
        }

        // 1. Empty file guard — a zero-byte upload is rejected even if the filename/content-type parse
        // as valid.
        if (request.Content.Length == 0)
        {
            return BankStatementUploadIntakeResult.Rejected(
                BankStatementUploadIntakeStatus.RejectedEmptyFile,
                "O ficheiro enviado está vazio.");
        }

        // 2. Hard size cap — raw bytes only.
        if (request.Content.Length > MaxFileSizeBytes)
        {
            return BankStatementUploadIntakeResult.Rejected(
                BankStatementUploadIntakeStatus.RejectedFileTooLarge,
                $"O ficheiro excede o limite de {MaxFileSizeBytes / (1024 * 1024)} MB.");
        }

        // Strips any directory part of the client-supplied name so only the bare file name reaches
        // validation and storage.
        var originalName = Path.GetFileName(request.OriginalFileName);

        // 3. Magic bytes + extension/content-type coherence.
        var detection = FileSignatureValidator.Validate(
            await FileSignatureValidator.DetectAsync(request.Content, ct),
            originalName,
            request.DeclaredContentType,
            AllowedFormats);

        if (!detection.IsValid)
        {
            return BankStatementUploadIntakeResult.Rejected(
                BankStatementUploadIntakeStatus.RejectedInvalidFormat,
                "Apenas ficheiros PDF, PNG ou JPEG, com conteúdo, extensão e tipo declarado compatíveis entre si, são aceites para extratos bancários.");
        }

        // Safe to dereference only because IsValid was checked above.
        var canonicalContentType = detection.CanonicalContentType!;

        // 4. Plan-limit gating. With the meter wired, the limit is enforced by the reservation inside
        // the transaction (step 7). Without a meter, the flat daily check runs here.
        var meterContext = _meter is null
            ? null
            : await _meter.ResolveAsync(request.TenantId, ct);

        BankStatementUploadQuotaResult? quotaResult = null;
        // A null meter context means either no meter is wired or the meter resolved nothing for
        // this tenant; both fall back to the daily check.
        if (meterContext is null)
        {
            quotaResult = await _quota.CheckBankStatementUploadAsync(
                request.TenantId, request.UserId, request.RequesterRole, 1, ct);

            // Only a hard limit rejects here; any other status continues, and the slot is still
            // reserved atomically in step 7.
            if (quotaResult.Status == QuotaEvaluationStatus.HardLimitExceeded)
            {
                return BankStatementUploadIntakeResult.Rejected(
                    BankStatementUploadIntakeStatus.RejectedQuotaExceeded,
                    $"Limite diário de importações de extrato atingido ({quotaResult.DailyImportLimit} por dia).");
            }
        }

        // 5. SHA-256 over the raw bytes.
        var contentSha256 = await ComputeSha256HexAsync(request.Content, ct);

        // Earliest friendly rejection for the common non-racing duplicate. The race window is closed by
        // the atomic insert under the transaction below (duplicate → rollback + compensation),
        // not by this lookup.
        var existingUpload = await _uploads.GetLatestNonFailedByTenantAndContentSha256Async(
            request.TenantId, contentSha256, ct);

        // Only non-failed uploads count, so a previously failed upload of the same bytes can be
        // resubmitted.
        if (existingUpload is not null)
        {
            return BankStatementUploadIntakeResult.Rejected(
                BankStatementUploadIntakeStatus.RejectedDuplicateContent,
                $"Este ficheiro já foi submetido (estado atual: {existingUpload.Status}).");
        }

        // 6. Durable file save — now, so the stored paths are available for the commit below.
        var (relativePath, publicUrl, _, localAbsolutePath) =
            await _fileStorage.SaveAsync(request.TenantId, request.UserId, originalName, request.Content, ct);

        // 7. Atomic quota reservation + enqueue under one short caller-owned transaction (explicit
        // IUnitOfWork). The reservation runs first, then the insert, then one commit.
        await _uow.BeginAsync(ct);

        BankStatementUploadFile enqueued;
        try
        {
            if (meterContext is not null)
            {
                // Quota reservation through the meter, inside the transaction.
                var denial = await _meter.ReserveImportAsync(meterContext, ct);
                // Any denial other than None rolls back and deletes the stored file, so a denied
                // upload leaves no row and no storage.
                if (denial != BankStatementMeterDenial.None)
                {
                    await _uow.RollbackAsync(ct);
                    // Runs after the rollback so cleanup does not depend on the aborted
                    // transaction.
                    await TryCompensateStorageAsync(localAbsolutePath, request.TenantId, request.UserId, ct);

                    // The denial code is returned to the caller alongside the message so clients
                    // can tell client quota from other meter denials.
                    var code = BankStatementMeterCodes.For(denial);
                    return BankStatementUploadIntakeResult.Rejected(
                        BankStatementUploadIntakeStatus.RejectedQuotaExceeded,
                        denial == BankStatementMeterDenial.ClientQuotaReached
                            ? "A quota mensal de extratos do seu plano foi atingida."
                            : "Neste momento não é possível importar mais extratos. Contacte a sua contabilidade.",
                        code);
                }
            }
            else if (!await _uploads.TryReserveDailyImportSlotAsync(
                request.TenantId,
                quotaResult!.Bypassed ? int.MaxValue : quotaResult.DailyImportLimit,
                ct))
            {
                // The reservation failed, which can happen if a concurrent request took the last
                // slot after the check in step 4; rollback and storage cleanup mirror the meter
                // path.
                await _uow.RollbackAsync(ct);
                await TryCompensateStorageAsync(localAbsolutePath, request.TenantId, request.UserId, ct);

                return BankStatementUploadIntakeResult.Rejected(
                    BankStatementUploadIntakeStatus.RejectedQuotaExceeded,
                    $"Limite diário de importações de extrato atingido ({quotaResult.DailyImportLimit} por dia).");
            }

            // Enqueue must come after the reservation so a unique-constraint failure here also
            // rolls back the quota usage.
            enqueued = await _uploads.EnqueueAsync(
                new BankStatementUploadFile
                {
                    TenantId = request.TenantId,
                    UserId = request.UserId,
                    SourceType = "upload",
                    SourceId = relativePath,
                    OriginalFileName = originalName,
                    FileUrl = publicUrl,
                    FileLocalPath = localAbsolutePath,
                    MimeType = canonicalContentType,
                    ContentSha256 = contentSha256,
                    Status = BankStatementUploadStatus.pending,
                    // Tenant that consumed the meter and the metered period start (both null without a meter).
                    MeteredFirmTenantId = meterContext?.FirmTenantId,
                    MeteredPeriodStartUtc = meterContext?.PeriodStartUtc is { } p
                        ? new DateTimeOffset(DateTime.SpecifyKind(p, DateTimeKind.Utc))
                        : null
                },
                ct);

            // Commit is the last step in the try so that any failure before it reaches a catch
            // that rolls back.
            await _uow.CommitAsync(ct);
        }
        catch (BankStatementUploadDuplicateContentException uniqueViolation)
        {
            // The transaction is still open: the failed INSERT aborted Postgres's transaction, so it must
            // be rolled back to keep the connection usable for the compensation/later calls. Rolling back
            // also discards the quota reservation above — the duplicate wasted no quota.
            await _uow.RollbackAsync(ct);
            // Passes the local absolute path, not the relative one, as the file to delete.
            await TryCompensateStorageAsync(localAbsolutePath, request.TenantId, request.UserId, ct);

            return BankStatementUploadIntakeResult.Rejected(
                BankStatementUploadIntakeStatus.RejectedDuplicateContent,
                $"Este ficheiro já foi submetido (estado atual: {uniqueViolation.ExistingStatus}).");
        }
        catch
        {
            // Any other failure, including cancellation, unwinds the transaction and the stored
            // file, then rethrows the original exception.
            await _uow.RollbackAsync(ct);
            await TryCompensateStorageAsync(localAbsolutePath, request.TenantId, request.UserId, ct);
            throw;
        }

        // Id is set by EnqueueAsync; the result returns it as a string together with the current
        // status.
        return BankStatementUploadIntakeResult.Accepted(
            enqueued.Id!.Value.ToString(),
            enqueued.Status.ToString());
    }

    /// <summary>
    /// Best-effort cleanup of a just-persisted file during a rejected/failed intake. Never throws over
    /// the caller's primary (outer) failure path — a compensation failure is logged, not propagated.
    /// </summary>
    private async Task TryCompensateStorageAsync(string? relativePath, string tenantId, string userId, CancellationToken ct)
    {
        try
        {
            var deleted = await _fileStorage.DeleteAsync(relativePath, ct);
            if (!deleted)
            {
                _logger.LogWarning(
                    "Bank statement upload compensation could not find the file to delete. TenantId={TenantId} UserId={UserId} RelativePath={RelativePath}",
                    tenantId,
                    userId,
                    relativePath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Bank statement upload storage compensation failed. TenantId={TenantId} UserId={UserId} RelativePath={RelativePath}",
                tenantId,
                userId,
                relativePath);
        }
    }

    /// <summary>
    /// Hashes from position 0 regardless of the current position, and restores it afterwards so
    /// later readers see the stream as they found it. Requires a seekable stream.
    /// </summary>
    private static async Task<string> ComputeSha256HexAsync(Stream content, CancellationToken ct)
    {
        var originalPosition = content.Position;
        content.Position = 0;

        try
        {
            var hashBytes = await SHA256.HashDataAsync(content, ct);
            // Lowercase hex, 64 characters, so the value compares equal to hashes stored by the
            // duplicate lookup.
            return Convert.ToHexString(hashBytes).ToLowerInvariant();
        }
        finally
        {
            content.Position = originalPosition;
        }
    }
}
