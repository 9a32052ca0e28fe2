/*
 * Takes one uploaded invoice file and turns it into an InvoiceFile row in the existing processing
 * pipeline, or returns a Rejected result naming the reason. Cheap checks run first, before
 * anything is written: size, format signature against extension and declared type, and image
 * header. Next come either the tenant quota pre-check or, for accounting-sponsored uploads, a
 * content-hash duplicate check. The file is then saved to storage, and one unit-of-work
 * transaction inserts the row, any delegated provenance and the quota or sponsored consumption,
 * committing only if consumption is granted. Every exit after the save that is not an acceptance
 * tries to delete the stored file.
 */
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Persistence;
using PririVel.Application.Tenancy;
using PririVel.Application.Billing;
using PririVel.Common.Files;
using PririVel.Domain.Billing;
using PririVel.Domain.Invoices;
using PririVel.Domain.Tenancy;
using Microsoft.Extensions.Logging;
using System.IO;

namespace PririVel.Application.Invoices;

/// <summary>
/// Provides a UI-independent upload ingestion. Validates the file, checks the
/// tenant quota, persists the file to local storage and creates the invoice file row for
/// the existing invoice processing pipeline.
/// </summary>
public sealed class InvoiceUploadIngestionService
{
    /// <summary>Maximum accepted file size (15 MB).</summary>
    public const long MaxFileSizeBytes = 15 * 1024 * 1024;

    /// <summary>Formatos de documento fiscal aceites, com extensões e Content-Types canónicos.</summary>
    private static readonly IReadOnlyDictionary<DetectedFileFormat, AllowedFormatSpec> AllowedFormats =
        new Dictionary<DetectedFileFormat, AllowedFormatSpec>
        {
            [DetectedFileFormat.Pdf] = AllowedFormatSpec.Create("application/pdf", ".pdf"),
            [DetectedFileFormat.Jpeg] = AllowedFormatSpec.Create("image/jpeg", ".jpg", ".jpeg"),
            [DetectedFileFormat.Png] = AllowedFormatSpec.Create("image/png", ".png")
        };

    /// <summary>
    /// Used twice: a preliminary limit check before the file is saved, then the binding atomic
    /// registration inside the transaction.
    /// </summary>
    private readonly TenantQuotaService _quota;
    private readonly IInvoiceManagementRepository _invoices;
    private readonly ILocalFileStorageService _fileStorage;
    private readonly IUnitOfWork _uow;
    /// <summary>
    /// The next four dependencies are optional. Provenance is needed only for delegated requests,
    /// and processing plus usage only for sponsored ones; a missing one is reported by throwing
    /// inside the transaction. Without the resolver no upload counts as sponsored.
    /// </summary>
    private readonly IDocumentDelegatedProvenanceRepository? _delegatedProvenance;
    private readonly AccountingProcessingService? _accountingProcessing;
    private readonly ITenantUsageRepository? _usage;
    private readonly CompanyExperienceContextResolver? _experienceContext;
    private readonly ILogger<InvoiceUploadIngestionService> _logger;

    /// <summary>
    /// Shared by the pre-storage duplicate check and the re-check made under the hash lock.
    /// </summary>
    private const string DuplicateMessage = "Este documento já foi submetido.";

    /// <summary>
    /// The optional parameters default to null, so hosts without accounting features can still
    /// construct the service.
    /// </summary>
    public InvoiceUploadIngestionService(
        TenantQuotaService quota,
        IInvoiceManagementRepository invoices,
        ILocalFileStorageService fileStorage,
        IUnitOfWork uow,
        ILogger<InvoiceUploadIngestionService> logger,
        IDocumentDelegatedProvenanceRepository? delegatedProvenance = null,
        AccountingProcessingService? accountingProcessing = null,
        ITenantUsageRepository? usage = null,
        CompanyExperienceContextResolver? experienceContext = null)
    {
        _quota = quota;
        _invoices = invoices;
        _fileStorage = fileStorage;
        _uow = uow;
        _logger = logger;
        _delegatedProvenance = delegatedProvenance;
        _accountingProcessing = accountingProcessing;
        _usage = usage;
        _experienceContext = experienceContext;
    }

    /// <summary>
    /// Expected refusals come back as Rejected results with a status; an ambient transaction or
    /// missing configuration throws instead. Success returns the new invoice id and its status
    /// name.
    /// </summary>
    public async Task<InvoiceUploadIngestionResult> IngestAsync(
        InvoiceUploadIngestionRequest request, CancellationToken ct)
    {
        // Precondição: IUnitOfWork não suporta transações aninhadas/savepoints. Falhar explicitamente
        // se já houver uma transação ambiente aberta evita que o commit interior confirme uma unidade
        // de trabalho exterior por engano.
        if (_uow.Transaction != null)
        {
            // Thrown before any validation or write, so nothing needs compensating.
            throw new InvalidOperationException(
                "InvoiceUploadIngestionService.IngestAsync cannot run inside an ambient transaction: " +
                $"{nameof(IUnitOfWork)} does not support nested transactions/savepoints, so this " +
                "use case must own its own transaction. Call it with a IUnitOfWork scope that has " +
                "no transaction already open.");
        }

        // Declared here so the isSponsored expression below can assign it while it resolves.
        CompanyExperienceContext? experienceContext = null;
        if (request.Content.Length == 0)
        {
            return InvoiceUploadIngestionResult.Rejected(
                InvoiceUploadIngestionStatus.RejectedEmptyFile,
                "O ficheiro enviado está vazio.");
        }

        // The limit is 15 * 1024 * 1024 = 15,728,640 bytes. A file of exactly that size passes,
        // one byte more is rejected, and the message shows 15 MB.
        if (request.Content.Length > MaxFileSizeBytes)
        {
            return InvoiceUploadIngestionResult.Rejected(
                InvoiceUploadIngestionStatus.RejectedFileTooLarge,
                $"O ficheiro excede o limite de {MaxFileSizeBytes / (1024 * 1024)} MB.");
        }

        // Keeps only the last path segment of the client-supplied name, e.g. "a/b/x.pdf" becomes
        // "x.pdf". That name is stored on the row and passed to storage.
        var originalName = Path.GetFileName(request.OriginalFileName);

        // Detection reads the content bytes. Validate then checks the detected format against the
        // file name's extension and the declared content type, using the AllowedFormats table.
        var detected = await FileSignatureValidator.DetectAsync(request.Content, ct);
        var validation = FileSignatureValidator.Validate(
            detected, originalName, request.DeclaredContentType, AllowedFormats);

        if (!validation.IsValid)
        {
            return InvoiceUploadIngestionResult.Rejected(
                InvoiceUploadIngestionStatus.RejectedInvalidFormat,
                "Apenas ficheiros PDF, JPEG ou PNG, com conteúdo, extensão e tipo declarado " +
                "compatíveis entre si, são aceites para documentos fiscais.");
        }

        // Set whenever validation succeeds. It is used only to decide delivery-PDF eligibility.
        var canonicalContentType = validation.CanonicalContentType!;

        // Rejeição explícita e barata (só header; nunca descodifica o bitmap) de ficheiros de
        // imagem inconsistentes ou acima do limite de resolução. O PDF não tem uma dimensão única
        // equivalente, pelo que não é inspecionado aqui.
        var imageRejection = await InspectImageAsync(detected, request.Content, ct);
        // Null means the image header is acceptable or the file is not an image.
        if (imageRejection is not null)
        {
            return imageRejection;
        }

        // Any non-blank relationship id makes the upload delegated, whether or not it is also
        // sponsored.
        var isDelegated = !string.IsNullOrWhiteSpace(request.AccountingRelationshipId);
        // Sponsored requires every condition, evaluated left to right: the upload is delegated, an
        // accounting tenant id is given, and the resolver exists. The resolved mode must also be
        // AccountingSponsored, and its relationship and provider tenant ids must equal the
        // request's. A mismatch, such as a different relationship id, leaves the upload delegated
        // but charged to the tenant's own quota.
        var isSponsored = isDelegated
            && !string.IsNullOrWhiteSpace(request.AccountingTenantId)
            && _experienceContext is not null
            && (experienceContext = await _experienceContext.ResolveAsync(request.TenantId, ct)) is { Mode: CompanyCommercialMode.AccountingSponsored }
            && experienceContext.AccountingRelationshipId == request.AccountingRelationshipId
            && experienceContext.ProviderTenantId == request.AccountingTenantId;
        // Only sponsored uploads get a hash, and it is stored as ContentSha256, so other rows
        // carry null and take part in no duplicate check.
        string? sponsoredContentHash = null;
        if (isSponsored)
        {
            // Resolvido antes de guardar o ficheiro para rejeitar documentos duplicados sem escrita.
            sponsoredContentHash = await ComputeSha256HexAsync(request.Content, ct);
            // Unlocked first check so that a known duplicate is refused before any file is
            // written. The check is repeated under a lock inside the transaction.
            if (await _invoices.ExistsByContentHashAsync(request.TenantId, sponsoredContentHash, ct))
            {
                return InvoiceUploadIngestionResult.Rejected(
                    InvoiceUploadIngestionStatus.RejectedDuplicateContent,
                    DuplicateMessage);
            }
        }

        // Quota é verificada antes de gravar o ficheiro (verificação preliminar/barata).
        var quotaResult = isSponsored ? null : await _quota.CheckInvoiceIngestionAsync(
            request.TenantId, request.UserId, invoiceCount: 1, ct);

        // Sponsored uploads skip this check, leaving quotaResult null. Only HardLimitExceeded
        // rejects here; any other status proceeds, and the atomic registration later makes the
        // binding decision.
        if (quotaResult is not null && quotaResult.Status == QuotaEvaluationStatus.HardLimitExceeded)
        {
            return InvoiceUploadIngestionResult.Rejected(
                InvoiceUploadIngestionStatus.RejectedQuotaExceeded,
                isSponsored
                    ? "A allowance mensal do cliente ou o pool da contabilidade está esgotado."
                    : "Limite de ingestão de documentos atingido para o plano atual.");
        }

        // From here on, every non-accepted exit must delete the saved file. Item1 is stored as
        // both DriveFileId and CurrentFileName, Item2 as the URL, and Item4 is the path stored on
        // the row and used for deletion.
        var saved = await _fileStorage.SaveAsync(
            request.TenantId, request.UserId, originalName, request.Content, ct);

        // One timestamp feeds DriveCreatedUtc, DetectedUtc and StatusUpdatedUtc, the last with a
        // zero offset because the value is UTC.
        var now = DateTime.UtcNow;
        var invoice = new InvoiceFile
        {
            Id = Guid.NewGuid(),
            TenantId = request.TenantId,
            UserId = request.UserId,
            DriveFileId = saved.Item1,
            DriveFolderId = null,
            Source = InvoiceFileSource.upload,
            FileUrl = saved.Item2,
            FileLocalPath = saved.Item4,
            OriginalFileName = originalName,
            CurrentFileName = saved.Item1,
            DriveCreatedUtc = now,
            DetectedUtc = now,
            Status = InvoiceFileStatus.file_available,
            StatusUpdatedUtc = new DateTimeOffset(now, TimeSpan.Zero),
            ReprocessCount = 0,
            ContentSha256 = sponsoredContentHash
        };
        // "pending" marks the row for delivery-PDF generation when the upload source and the
        // canonical content type are eligible; otherwise it stays null.
        invoice.DeliveryPdfStatus = DeliveryPdfPolicy.IsEligible(invoice.Source, canonicalContentType)
            ? "pending"
            : null;

        // Begun only after the storage write. The precondition at the top guarantees this call
        // owns the transaction it commits or rolls back.
        await _uow.BeginAsync(ct);

        // These flags carry the outcome out of the try block, so compensation and the result
        // happen after the transaction has ended.
        var duplicate = false;
        var quotaGranted = false;

        try
        {
            if (sponsoredContentHash is not null)
            {
                // The existence re-check runs after taking the repository lock for this tenant and
                // hash, so concurrent sponsored uploads of the same bytes are checked again inside
                // the transaction.
                await _invoices.LockContentHashAsync(request.TenantId, sponsoredContentHash, ct);
                if (await _invoices.ExistsByContentHashAsync(request.TenantId, sponsoredContentHash, ct))
                {
                    duplicate = true;
                }
            }
            if (duplicate)
            {
                // Nothing has been inserted at this point; the rollback just ends the transaction
                // before the file is compensated below.
                await _uow.RollbackAsync(ct);
            }
            else
            {
                // Inserted first so the invoice id exists before the provenance row and the
                // consumption reference are written.
                await _invoices.InsertAsync(invoice, ct);

                if (isDelegated)
                {
                    // Throwing here lands in the catch block, which rolls back, deletes the saved
                    // file and rethrows.
                    if (_delegatedProvenance is null)
                        throw new InvalidOperationException("Delegated document provenance is not configured.");
                    await _delegatedProvenance.CreateAsync(
                        invoice.Id!.Value, request.AccountingRelationshipId!, request.UserId!, ct);
                }

                // Patrocínio grava documento + consumo na mesma transação.
                if (isSponsored)
                {
                    if (_accountingProcessing is null || _usage is null || string.IsNullOrWhiteSpace(request.AccountingTenantId))
                        throw new InvalidOperationException("Sponsored processing is not configured.");
                    // Consumes one unit from the accounting side, referenced by the new invoice id
                    // as text.
                    SponsoredProcessingConsumptionResult consumption = await _accountingProcessing.TryConsumeIngestionAsync(
                        request.AccountingRelationshipId!, request.AccountingTenantId!, 1, invoice.Id!.Value.ToString(), ct);
                    // The tenant's usage counter is incremented only on successful consumption,
                    // under a UTC year-month key in yyyy-MM form.
                    quotaGranted = consumption.Success;
                    if (quotaGranted)
                        await _usage.IncrementIngestionAsync(
                            request.TenantId, $"{DateTime.UtcNow:yyyy-MM}", 1, ct);
                }
                else
                {
                    // This can refuse even when the preliminary check passed, for example when
                    // concurrent uploads used up the remaining allowance in between.
                    quotaGranted = await _quota.TryRegisterInvoiceIngestionAtomicAsync(
                        request.TenantId, request.UserId, 1, ct);
                }
                // Commit happens only on a grant; a refusal rolls back the insert and any
                // provenance row.
                if (quotaGranted)
                {
                    await _uow.CommitAsync(ct);
                }
                else
                {
                    await _uow.RollbackAsync(ct);
                    // Desfaz o INSERT (e qualquer proveniência delegada); o ficheiro é compensado abaixo.
                }
            }
        }
        catch
        {
            // Any exception rolls back, tries to delete the stored file, then rethrows the
            // original exception unchanged.
            await _uow.RollbackAsync(ct);
            await TryCompensateStorageAsync(saved.Item4, request.TenantId, request.UserId, ct);
            throw;
        }

        if (duplicate)
        {
            // Runs after the transaction has ended, because the row was never written.
            await TryCompensateStorageAsync(saved.Item4, request.TenantId, request.UserId, ct);
            return InvoiceUploadIngestionResult.Rejected(
                InvoiceUploadIngestionStatus.RejectedDuplicateContent, DuplicateMessage);
        }

        if (!quotaGranted)
        {
            await TryCompensateStorageAsync(saved.Item4, request.TenantId, request.UserId, ct);
            return InvoiceUploadIngestionResult.Rejected(
                InvoiceUploadIngestionStatus.RejectedQuotaExceeded,
                isSponsored
                    ? "A allowance mensal do cliente ou o pool da contabilidade está esgotado."
                    : $"Limite de ingestão de documentos atingido ({quotaResult!.HardLimit} por mês).");
        }

        // The status is file_available as text, the state the invoice was inserted with.
        return InvoiceUploadIngestionResult.Accepted(
            invoice.Id!.Value.ToString(), invoice.Status.ToString());
    }

    /// <summary>
    /// Hash opaco do conteúdo para deduplicação por tenant, calculado antes de qualquer escrita de
    /// ficheiro.
    /// </summary>
    private static async Task<string> ComputeSha256HexAsync(Stream content, CancellationToken ct)
    {
        // The caller's position is saved and restored. Hashing starts at 0, so the whole content
        // is covered wherever the stream was positioned. The result is 64 lowercase hex
        // characters.
        var originalPosition = content.Position;
        content.Position = 0;
        try
        {
            var hash = await System.Security.Cryptography.SHA256.HashDataAsync(content, ct);
            return Convert.ToHexString(hash).ToLowerInvariant();
        }
        finally
        {
            content.Position = originalPosition;
        }
    }

    /// <summary>
    /// Lê header bytes (só os dimensionais — SOF/IHDR — nunca o bitmap descodificado) e rejeita
    /// ficheiros de imagem inconsistentes ou acima do limite, antes de qualquer escrita em
    /// storage. PDF não é inspecionado.
    /// </summary>
    private static async Task<InvoiceUploadIngestionResult?> InspectImageAsync(
        DetectedFileFormat format, Stream content, CancellationToken ct)
    {
        // PDFs, and any other format, are not inspected.
        if (format is not (DetectedFileFormat.Jpeg or DetectedFileFormat.Png))
        {
            return null;
        }

        // The whole content is read into memory; earlier size checks cap it at 15 MB. The position
        // is restored even if the read fails.
        var originalPosition = content.Position;
        byte[] bytes;
        try
        {
            content.Position = 0;
            bytes = new byte[content.Length];
            // Throws if the stream yields fewer bytes than its reported Length.
            await content.ReadExactlyAsync(bytes.AsMemory(), ct);
        }
        finally
        {
            content.Position = originalPosition;
        }

        // PNG and JPEG use separate header inspectors, chosen by the detected format.
        var inspection = format == DetectedFileFormat.Png
            ? ImageHeaderInspector.InspectPng(bytes, true)
            : ImageHeaderInspector.InspectJpegDimensions(bytes);
        if (inspection.IsValid)
        {
            return null;
        }

        // All three outcomes share the RejectedInvalidFormat status and differ only in message.
        // Any status other than pixel limit or unsupported encoding is reported as a corrupt or
        // incomplete file.
        return inspection.Status switch
        {
            ImageInspectionStatus.ExceedsPixelLimit => InvoiceUploadIngestionResult.Rejected(
                InvoiceUploadIngestionStatus.RejectedInvalidFormat,
                "A imagem excede a resolução máxima suportada para documentos fiscais."),
            ImageInspectionStatus.UnsupportedEncoding => InvoiceUploadIngestionResult.Rejected(
                InvoiceUploadIngestionStatus.RejectedInvalidFormat,
                "Este PNG usa uma codificação não suportada (16 bits por canal, tons de cinza "
                + "abaixo de 8 bits, paletas abaixo de 8 bits ou tons de cinza entrelaçado). "
                + "Exporte-o como PNG de 8 bits ou JPEG."),
            _ => InvoiceUploadIngestionResult.Rejected(
                InvoiceUploadIngestionStatus.RejectedInvalidFormat,
                "O ficheiro de imagem está corrompido ou incompleto.")
        };
    }

    /// <summary>
    /// Compensação: apaga o ficheiro guardado. Falhas são registadas e não propagadas.
    /// </summary>
    private async Task TryCompensateStorageAsync(string relativePath, string tenantId, string userId, CancellationToken ct)
    {
        // Never throws, so the rejection or the original exception still reaches the caller even
        // if the delete fails.
        try
        {
            var deleted = await _fileStorage.DeleteAsync(relativePath, ct);
            // A false return is logged as a warning only, since there may be no file left to
            // remove.
            if (!deleted)
            {
                _logger.LogWarning(
                    "Invoice upload compensation could not find the file to delete. TenantId={TenantId} UserId={UserId} RelativePath={RelativePath}",
                    tenantId, userId, relativePath);
            }
        }
        catch (Exception ex)
        {
            // Exceptions from storage are logged with tenant, user and path, and then dropped.
            _logger.LogError(ex,
                "Invoice upload storage compensation failed. TenantId={TenantId} UserId={UserId} RelativePath={RelativePath}",
                tenantId, userId, relativePath);
        }
    }
}
