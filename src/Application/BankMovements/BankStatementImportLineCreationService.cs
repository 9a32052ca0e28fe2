/*
 * Adds one manually entered line to an existing, completed bank statement import and then posts
 * the import. CreateAndPostAsync returns a result with a SkipReason rather than throwing for
 * business rejections. It resolves the account reference, rejects lines whose source line number
 * or source signature is already taken, classifies the line and runs duplicate evaluation. The
 * insert, the import hint update and the summary refresh share one unit-of-work transaction, begun
 * here only when none is open. Posting follows that work, so a posting failure leaves the line
 * created and is reported rather than rolled back.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.BankMovements;
using PririVel.Domain.Financial;

namespace PririVel.Application.BankMovements;

/// <summary>
/// Caller input for one manual line. A zero or absent SourceLineNo means a line number is assigned;
/// the sign of Amount is ignored because only its absolute value is used.
/// </summary>
public sealed class BankStatementImportLineCreateRequest
{
    public string TenantId { get; set; } = string.Empty;
    public Guid ImportId { get; set; }
    public string? RequestedByUserId { get; set; }
    public int? SourceLineNo { get; set; }
    public DateTime? MovDate { get; set; }
    public DateTime? AmountDate { get; set; }
    public string? Description { get; set; }
    public string? Origin { get; set; }
    public string? MovType { get; set; }
    public decimal? Amount { get; set; }
    public Guid? FinancialAccountId { get; set; }
    public string? Category { get; set; }
    public string? TagsJson { get; set; }
    public string? RawJson { get; set; }
}

/// <summary>
/// Created means the line was inserted, and Posted follows the import posting run. Collision marks
/// signature or movement-key clashes, and SkipReason carries a reason code. ErrorMessage is set
/// only when posting threw.
/// </summary>
public sealed class BankStatementImportLineCreateResult
{
    public bool Created { get; set; }
    public bool Posted { get; set; }
    public bool Collision { get; set; }
    public Guid? LineId { get; set; }
    public int? LineNo { get; set; }
    public string? SkipReason { get; set; }
    public string? ErrorMessage { get; set; }
}

public sealed class BankStatementImportLineCreationService : IBankStatementImportLineCreationService
{
    private readonly IUnitOfWork _uow;
    private readonly IBankStatementImportRepository _imports;
    private readonly IFinancialAccountRepository _accounts;
    private readonly IBankStatementMovementDeduplicationService _deduplication;
    private readonly ITransactionClassificationService _classifier;
    private readonly IBankStatementFinancialPostingService _financialPosting;

    public BankStatementImportLineCreationService(
        IUnitOfWork uow,
        IBankStatementImportRepository imports,
        IFinancialAccountRepository accounts,
        IBankStatementMovementDeduplicationService deduplication,
        ITransactionClassificationService classifier,
        IBankStatementFinancialPostingService financialPosting)
    {
        _uow = uow;
        _imports = imports;
        _accounts = accounts;
        _deduplication = deduplication;
        _classifier = classifier;
        _financialPosting = financialPosting;
    }

    /// <summary>
    /// Only a blank tenant or an empty ImportId throws up front; every other rejection returns
    /// Created = false with a SkipReason. Exceptions in the insert phase roll back an owned
    /// transaction and propagate.
    /// </summary>
    public async Task<BankStatementImportLineCreateResult> CreateAndPostAsync(
        BankStatementImportLineCreateRequest request,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (string.IsNullOrWhiteSpace(request.TenantId))
        {
            throw new InvalidOperationException("TenantId is required.");
        }

        if (request.ImportId == Guid.Empty)
        {
            throw new InvalidOperationException("ImportId is required.");
        }

        var tenantId = request.TenantId.Trim();
        // The absolute amount is passed so the sign comes from the normalized movement type
        // through the deduplication policy, not from the caller. A null amount stays null and
        // later fails the required-field check.
        var normalizedMovType = BankStatementMovementDeduplicationPolicy.NormalizeMovType(request.MovType);
        var normalizedAmount = BankStatementMovementDeduplicationPolicy.NormalizeAmountSign(
            normalizedMovType,
            request.Amount is null ? null : Math.Abs(request.Amount.Value));
        // A null category is accepted and later stored as "uncategorized"; a non-null one must be
        // in the classification catalog.
        var normalizedCategory = BankMovementClassificationCategories.NormalizeCategory(request.Category);
        if (normalizedCategory is not null &&
            !BankStatementClassificationCatalog.IsAllowedCategory(normalizedCategory))
        {
            return new BankStatementImportLineCreateResult
            {
                Created = false,
                Posted = false,
                SkipReason = "invalid_category"
            };
        }

        var import = await _imports.GetByIdAsync(tenantId, request.ImportId, ct);
        if (import is null)
        {
            return new BankStatementImportLineCreateResult
            {
                Created = false,
                Posted = false,
                SkipReason = "import_not_found"
            };
        }

        if (import.Status != BankStatementImportStatus.completed)
        {
            return new BankStatementImportLineCreateResult
            {
                Created = false,
                Posted = false,
                SkipReason = "import_not_completed"
            };
        }

        FinancialAccount? selectedAccount = null;
        // The import's account hint is the default reference; an explicitly chosen account
        // overrides it below.
        var financialAccountExternalRef = string.IsNullOrWhiteSpace(import.AccountExternalRefHint)
            ? null
            : import.AccountExternalRefHint!.Trim();
        // An explicitly chosen account must exist, be active, be reviewed and have an external
        // reference. Each failure returns its own SkipReason.
        if (request.FinancialAccountId.HasValue && request.FinancialAccountId.Value != Guid.Empty)
        {
            selectedAccount = await _accounts.GetByIdAsync(
                tenantId,
                request.FinancialAccountId.Value,
                ct);
            if (selectedAccount?.Id is null ||
                selectedAccount.Id.Value == Guid.Empty)
            {
                return new BankStatementImportLineCreateResult
                {
                    Created = false,
                    Posted = false,
                    SkipReason = "account_not_found"
                };
            }

            if (!selectedAccount.IsActive ||
                selectedAccount.ReviewStatus != FinancialAccountReviewStatus.reviewed)
            {
                return new BankStatementImportLineCreateResult
                {
                    Created = false,
                    Posted = false,
                    SkipReason = "account_not_available"
                };
            }

            if (string.IsNullOrWhiteSpace(selectedAccount.ExternalRef))
            {
                return new BankStatementImportLineCreateResult
                {
                    Created = false,
                    Posted = false,
                    SkipReason = "account_external_ref_missing"
                };
            }

            financialAccountExternalRef = selectedAccount.ExternalRef.Trim();
        }

        // Without a chosen account, an import that has no hint stops here.
        if (string.IsNullOrWhiteSpace(financialAccountExternalRef))
        {
            return new BankStatementImportLineCreateResult
            {
                Created = false,
                Posted = false,
                SkipReason = "account_external_ref_missing"
            };
        }

        // Both dates, description, origin, movement type and a signed amount are required; the
        // dates are then truncated to their date part.
        if (!request.MovDate.HasValue ||
            !request.AmountDate.HasValue ||
            string.IsNullOrWhiteSpace(request.Description) ||
            string.IsNullOrWhiteSpace(request.Origin) ||
            string.IsNullOrWhiteSpace(normalizedMovType) ||
            !normalizedAmount.HasValue)
        {
            return new BankStatementImportLineCreateResult
            {
                Created = false,
                Posted = false,
                SkipReason = "missing_required_fields"
            };
        }

        var normalizedDescription = request.Description!.Trim();
        var normalizedOrigin = request.Origin!.Trim();
        var movDate = request.MovDate.Value.Date;
        var amountDate = request.AmountDate.Value.Date;

        // A positive SourceLineNo becomes the line number. Otherwise the repository's next number
        // is used and also stored as SourceLineNo: with SourceLineNo null and a next number of 17,
        // LineNo and SourceLineNo are both 17.
        var sourceLineNo = request.SourceLineNo ?? 0;
        var lineNo = sourceLineNo;
        if (lineNo <= 0)
        {
            lineNo = await _imports.GetNextLineNoAsync(tenantId, request.ImportId, ct);
        }

        // The existence check runs only for caller-supplied numbers; an assigned number is not
        // checked here.
        if (sourceLineNo > 0)
        {
            var existingLine = await _imports.GetLineByImportLineNoAsync(
                tenantId,
                request.ImportId,
                lineNo,
                ct);
            if (existingLine is not null)
            {
                return new BankStatementImportLineCreateResult
                {
                    Created = false,
                    Posted = false,
                    SkipReason = "source_line_already_exists"
                };
            }
        }

        // Manual lines are stored as already processed and reviewed, with classification source
        // "manual", which the historical backfill skips. MovementKey effectively uses AmountDate,
        // since both dates are guaranteed set by this point.
        var line = new BankStatementLine
        {
            ImportId = request.ImportId,
            TenantId = tenantId,
            LineNo = lineNo,
            SourceLineNo = sourceLineNo > 0 ? sourceLineNo : lineNo,
            FinancialAccountExternalRef = financialAccountExternalRef,
            SourceSignature = BankStatementSourceSignatureFactory.Build(
                tenantId,
                financialAccountExternalRef,
                movDate,
                amountDate,
                normalizedAmount,
                normalizedMovType,
                import.Currency),
            MovementKey = BuildMovementKey(normalizedMovType, request.AmountDate ?? request.MovDate, normalizedAmount, normalizedDescription, normalizedOrigin),
            Description = normalizedDescription,
            Origin = normalizedOrigin,
            MovType = normalizedMovType,
            MovDate = movDate,
            AmountDate = amountDate,
            Amount = normalizedAmount,
            Currency = import.Currency,
            RawJson = NormalizeRawJson(request.RawJson, request, financialAccountExternalRef),
            Status = BankStatementLineStatus.processed,
            ReviewStatus = BankStatementLineReviewStatus.reviewed,
            AiTagsJson = NormalizeTagsJson(request.TagsJson),
            AiCategory = normalizedCategory ?? "uncategorized",
            AiNature = null,
            AiConfidence = null,
            ClassificationSource = "manual",
            ClassificationVersion = "manual-v1"
        };

        // A posted line in the tenant with the same source signature rejects this one as a
        // collision before anything is written.
        if (!string.IsNullOrWhiteSpace(line.SourceSignature))
        {
            var samePostedLine = await _imports.GetPostedLineBySourceSignatureAsync(
                tenantId,
                line.SourceSignature!,
                ct);
            if (samePostedLine is not null)
            {
                return new BankStatementImportLineCreateResult
                {
                    Created = false,
                    Posted = false,
                    Collision = true,
                    SkipReason = "source_line_already_posted"
                };
            }
        }

        // The classifier supplies only nature and confidence here; the category stays as the
        // caller gave it.
        var classification = _classifier.ClassifyBankStatementLine(
            new BankStatementTransactionClassificationInput
            {
                TenantId = tenantId,
                ImportId = request.ImportId,
                Description = line.Description,
                Origin = line.Origin,
                MovType = line.MovType,
                Amount = line.Amount,
                CategoryHint = line.AiCategory,
                SourceHint = "manual",
                VersionHint = "manual-v1"
            });
        line.AiNature = classification.Nature.ToString();
        // Confidence is raised to at least 0.95: a classifier result of 0.70 is stored as 0.9500,
        // while 0.98 stays 0.98.
        line.AiConfidence = Math.Max(classification.Confidence, 0.9500m);

        // Duplicate evaluation fills the movement keys and duplicate fields. Any status other than
        // Unique excludes the line from analytics and stamps the exclusion time and the trimmed
        // requesting user.
        var dedup = await _deduplication.EvaluateAsync(
            new BankStatementMovementDeduplicationRequest
            {
                TenantId = tenantId,
                AccountExternalRefHint = financialAccountExternalRef,
                FinancialAccountExternalRef = financialAccountExternalRef,
                Line = line
            },
            ct);
        line.StrongMovementKey = dedup.StrongMovementKey;
        line.FallbackMovementKey = dedup.FallbackMovementKey;
        line.WeakSimilarityKey = dedup.WeakSimilarityKey;
        line.DuplicateStatus = dedup.DuplicateStatus;
        line.DuplicateOfLineId = dedup.DuplicateOfLineId;
        line.DuplicateScore = dedup.DuplicateScore;
        line.DuplicateReason = dedup.DuplicateReason;
        line.ExcludedFromAnalytics = dedup.DuplicateStatus != BankStatementDuplicateStatus.Unique;
        line.ExcludedReason = dedup.DuplicateReason;
        line.ExcludedUtc = line.ExcludedFromAnalytics ? DateTimeOffset.UtcNow : null;
        line.ExcludedByUserId = line.ExcludedFromAnalytics ? request.RequestedByUserId?.Trim() : null;

        // When the caller already has a transaction open, this method neither commits nor rolls
        // back; that is left to the owner.
        var ownsTransaction = _uow.Transaction is null;
        if (ownsTransaction)
        {
            await _uow.BeginAsync(ct);
        }

        try
        {
            // A null result or a missing Id from the insert is read as a movement-key collision,
            // and an owned transaction is rolled back.
            var inserted = await _imports.InsertLineAsync(line, ct);
            if (inserted is null || inserted.Id is null || inserted.Id.Value == Guid.Empty)
            {
                if (ownsTransaction)
                {
                    await _uow.RollbackAsync(ct);
                }

                return new BankStatementImportLineCreateResult
                {
                    Created = false,
                    Posted = false,
                    Collision = true,
                    SkipReason = "movement_key_collision"
                };
            }

            // The import's hint is overwritten with the reference used for this line, and the
            // import summary is refreshed within the same transaction.
            await _imports.UpdateImportAccountExternalRefHintAsync(
                tenantId,
                request.ImportId,
                financialAccountExternalRef,
                ct);
            await _imports.RefreshImportSummaryAsync(tenantId, request.ImportId, ct);

            if (ownsTransaction)
            {
                await _uow.CommitAsync(ct);
            }

            // Posting runs over the whole import, so Posted is true whenever the run posted any
            // line, not only this one. Exceptions here are caught and reported as posting_failed
            // with the exception message; the line insert is not undone.
            try
            {
                var postResult = await _financialPosting.PostImportAsync(
                    new BankStatementFinancialPostingRequest
                    {
                        TenantId = tenantId,
                        ImportId = request.ImportId
                    },
                    ct);

                return new BankStatementImportLineCreateResult
                {
                    Created = true,
                    Posted = postResult.PostedLines > 0,
                    LineId = inserted.Id,
                    LineNo = inserted.LineNo,
                    SkipReason = postResult.PostedLines > 0 ? null : "line_created_without_posting"
                };
            }
            catch (Exception postEx)
            {
                return new BankStatementImportLineCreateResult
                {
                    Created = true,
                    Posted = false,
                    LineId = inserted.Id,
                    LineNo = inserted.LineNo,
                    ErrorMessage = postEx.Message,
                    SkipReason = "posting_failed"
                };
            }
        }
        catch
        {
            if (ownsTransaction)
            {
                await _uow.RollbackAsync(ct);
            }

            throw;
        }
    }

    /// <summary>
    /// Hashes with SHA-256 a pipe-joined payload of the lower-cased movement type, the date as
    /// yyyy-MM-dd, the amount with two decimals in invariant culture (12.5 becomes "12.50"), and
    /// the normalized description and origin. The result is 64 lower-case hex characters. A missing
    /// date, amount or movement type yields an empty string instead, and blank description or
    /// origin become null tokens, which string.Join writes as empty segments.
    /// </summary>
    private static string BuildMovementKey(
        string normalizedMovType,
        DateTime? effectiveDateInput,
        decimal? normalizedAmount,
        string description,
        string origin)
    {
        var effectiveDate = effectiveDateInput?.Date;
        if (effectiveDate is null || normalizedAmount is null || string.IsNullOrWhiteSpace(normalizedMovType))
        {
            return string.Empty;
        }

        var payload = string.Join('|',
            normalizedMovType.Trim().ToLowerInvariant(),
            effectiveDate.Value.ToString("yyyy-MM-dd"),
            normalizedAmount.Value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
            NormalizeToken(description),
            NormalizeToken(origin));

        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload))).ToLowerInvariant();
    }

    /// <summary>
    /// Caller raw JSON is kept as given apart from trimming, without checking that it parses.
    /// Otherwise the request fields are serialized with source "manual" and the resolved account
    /// reference, so the line still records its input.
    /// </summary>
    private static string NormalizeRawJson(
        string? rawJson,
        BankStatementImportLineCreateRequest request,
        string financialAccountExternalRef)
    {
        if (!string.IsNullOrWhiteSpace(rawJson))
        {
            return rawJson.Trim();
        }

        return JsonSerializer.Serialize(
            new
            {
                source = "manual",
                request.MovDate,
                request.AmountDate,
                request.Description,
                request.Origin,
                request.MovType,
                request.Amount,
                resolvedFinancialAccountExternalRef = financialAccountExternalRef,
                request.Category,
                request.TagsJson
            });
    }

    /// <summary>
    /// Blank tags become null; anything else is trimmed but not parsed.
    /// </summary>
    private static string? NormalizeTagsJson(string? tagsJson)
    {
        if (string.IsNullOrWhiteSpace(tagsJson))
        {
            return null;
        }

        return tagsJson.Trim();
    }

    /// <summary>
    /// Trims and lower-cases a movement-key token; blank values become null.
    /// </summary>
    private static string? NormalizeToken(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return value.Trim().ToLowerInvariant();
    }
}
