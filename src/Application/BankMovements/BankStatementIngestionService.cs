/*
 * Writes one extracted bank statement for a tenant. If the source already has an import, it
 * returns early. Otherwise it inserts the import row and builds each line in source order:
 * complete lines are classified and checked for duplicates, and incomplete ones are marked failed.
 * It then upserts the lines and records the final counts on the import. The work joins a
 * transaction the caller has already opened, or opens its own, and it commits or rolls back only a
 * transaction it began.
 */
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.BankMovements;

namespace PririVel.Application.BankMovements;

/// <summary>
/// Outcome of one ingestion. AlreadyIngested means the source had an import already and nothing
/// was written; SkippedLines are lines the insert skipped because their movement key was taken.
/// </summary>
public sealed class BankStatementIngestionResult
{
    public Guid ImportId { get; set; }
    /// <summary>
    /// True only on the early return; the other counters then stay zero except TotalLines.
    /// </summary>
    public bool AlreadyIngested { get; set; }
    public int TotalLines { get; set; }
    public int InsertedLines { get; set; }
    /// <summary>
    /// Lines the upsert did not return; for example, 10 built lines with 8 returned gives 2.
    /// </summary>
    public int SkippedLines { get; set; }
    /// <summary>
    /// Lines marked failed for missing fields; they are still handed to the upsert.
    /// </summary>
    public int FailedLines { get; set; }
    /// <summary>
    /// Counts every built line whose DuplicateStatus is not Unique, whatever its Status.
    /// </summary>
    public int DuplicateLines { get; set; }
}

/// <summary>
/// Stores one extracted statement: the import, then its lines classified and checked for
/// duplicates, then the import's final counters, all in one transaction.
/// </summary>
public sealed class BankStatementIngestionService : IBankStatementIngestionService
{
    private readonly IUnitOfWork _uow;
    private readonly IBankStatementImportRepository _imports;
    private readonly IBankStatementMovementDeduplicationService _deduplication;
    private readonly ITransactionClassificationService _classifier;

    public BankStatementIngestionService(
        IUnitOfWork uow,
        IBankStatementImportRepository imports,
        IBankStatementMovementDeduplicationService deduplication,
        ITransactionClassificationService classifier)
    {
        _uow = uow;
        _imports = imports;
        _deduplication = deduplication;
        _classifier = classifier;
    }

    public async Task<BankStatementIngestionResult> IngestAsync(BankStatementIngestionRequest request, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (string.IsNullOrWhiteSpace(request.TenantId))
            throw new InvalidOperationException("TenantId is required.");
        if (string.IsNullOrWhiteSpace(request.SourceType) || string.IsNullOrWhiteSpace(request.SourceId))
            throw new InvalidOperationException("SourceType and SourceId are required.");

        var tenantId = request.TenantId.Trim();
        // The lookup uses the same trimmed tenant, source type and id that are stored below, so a
        // retry with extra spaces is recognised.
        var existing = await _imports.GetBySourceAsync(tenantId, request.SourceType.Trim(), request.SourceId.Trim(), ct);
        // Only an existing import with an id counts; the result then carries its stored TotalLines
        // and nothing is written.
        if (existing?.Id is { } existingId)
        {
            return new BankStatementIngestionResult
            {
                ImportId = existingId,
                AlreadyIngested = true,
                TotalLines = existing.TotalLines
            };
        }

        // Defaults to EUR and is upper-cased, so " eur " becomes "EUR"; every line gets this same
        // currency.
        var currency = string.IsNullOrWhiteSpace(request.Currency) ? "EUR" : request.Currency.Trim().ToUpperInvariant();
        // Used as the account reference for lines that carry none of their own.
        var accountHint = string.IsNullOrWhiteSpace(request.AccountExternalRefHint) ? null : request.AccountExternalRefHint.Trim();
        // Null lines are treated as empty, giving an import with zero lines that is still marked
        // completed.
        var sourceLines = request.Lines ?? Array.Empty<BankStatementIngestionLine>();

        // When the caller already holds a transaction, as the upload processing task does, this
        // service neither begins, commits nor rolls it back.
        var ownsTransaction = _uow.Transaction is null;
        if (ownsTransaction)
            await _uow.BeginAsync(ct);

        try
        {
            var import = await _imports.InsertImportAsync(new BankStatementImport
            {
                TenantId = tenantId,
                UserId = request.UserId,
                SourceType = request.SourceType.Trim(),
                SourceId = request.SourceId.Trim(),
                OriginalFileName = request.OriginalFileName,
                Currency = currency,
                StatementKind = string.IsNullOrWhiteSpace(request.StatementKind) ? BankStatementKind.Unknown : request.StatementKind.Trim(),
                StatementConfidence = request.StatementConfidence,
                AiModel = request.AiModel,
                PromptVersion = request.PromptVersion,
                AccountExternalRefHint = accountHint,
                RawJson = request.RawJson,
                Status = BankStatementImportStatus.pending,
                TotalLines = sourceLines.Count,
                ImportedUtc = DateTimeOffset.UtcNow
            }, ct);
            var importId = import.Id!.Value;

            var lines = new List<BankStatementLine>(sourceLines.Count);
            // Lines are built one at a time in source order, each awaiting its duplicate
            // evaluation.
            foreach (var source in sourceLines)
                lines.Add(await BuildLineAsync(tenantId, importId, currency, accountHint, source, ct));

            // The upsert returns only the lines it wrote; a line whose movement key was taken is
            // left out.
            var inserted = await _imports.UpsertLinesAsync(tenantId, importId, lines, ct);
            var failed = lines.Count(l => l.Status == BankStatementLineStatus.failed);
            // Failed lines are counted from the built lines, but processed lines only from the
            // inserted ones, so a processed line the upsert skipped does not count as processed.
            var processed = inserted.Count(l => l.Status == BankStatementLineStatus.processed);
            // The import is marked completed even when some lines failed, with no error message.
            await _imports.UpdateImportStatusAsync(
                tenantId,
                importId,
                BankStatementImportStatus.completed,
                lines.Count,
                processed,
                failed,
                null,
                DateTimeOffset.UtcNow,
                ct);

            if (ownsTransaction)
                await _uow.CommitAsync(ct);

            return new BankStatementIngestionResult
            {
                ImportId = importId,
                TotalLines = lines.Count,
                InsertedLines = inserted.Count,
                SkippedLines = lines.Count - inserted.Count,
                FailedLines = failed,
                DuplicateLines = lines.Count(l => l.DuplicateStatus != BankStatementDuplicateStatus.Unique)
            };
        }
        catch
        {
            // Only a transaction this call began is rolled back; the bare throw keeps the original
            // exception.
            if (ownsTransaction)
                await _uow.RollbackAsync(ct);
            throw;
        }
    }

    /// <summary>
    /// A line without a date, an amount or a movement type is kept as failed and is neither
    /// classified nor checked for duplicates.
    /// </summary>
    private async Task<BankStatementLine> BuildLineAsync(
        string tenantId,
        Guid importId,
        string currency,
        string? accountHint,
        BankStatementIngestionLine source,
        CancellationToken ct)
    {
        // The movement type is normalized first because the amount's sign is derived from it.
        var movType = BankStatementMovementDeduplicationPolicy.NormalizeMovType(source.MovType);
        var amount = BankStatementMovementDeduplicationPolicy.NormalizeAmountSign(movType, source.Amount);
        // A line's own account reference wins over the statement-level hint.
        var accountRef = string.IsNullOrWhiteSpace(source.FinancialAccountExternalRef)
            ? accountHint
            : source.FinancialAccountExternalRef.Trim();

        var line = new BankStatementLine
        {
            ImportId = importId,
            TenantId = tenantId,
            LineNo = source.LineNo,
            SourceLineNo = source.LineNo,
            FinancialAccountExternalRef = accountRef,
            SourceSignature = BankStatementSourceSignatureFactory.Build(
                tenantId, accountRef, source.MovDate, source.AmountDate, amount, movType, currency),
            Description = source.Description?.Trim(),
            Origin = source.Origin?.Trim(),
            MovType = movType,
            MovDate = source.MovDate?.Date,
            AmountDate = source.AmountDate?.Date,
            Amount = amount,
            Currency = currency,
            AccountBalance = source.AccountBalance,
            RawJson = source.RawJson,
            ReviewStatus = source.ReviewStatus ?? BankStatementLineReviewStatus.pending_review,
            AiTagsJson = source.AiTagsJson,
            AiCategory = source.AiCategory,
            AiNature = source.AiNature,
            AiConfidence = source.AiConfidence,
            ClassificationSource = source.ClassificationSource,
            ClassificationVersion = source.ClassificationVersion
        };

        // The amount date falls back to the movement date, so a line with only MovDate passes; a
        // missing amount or movement type still fails it.
        if ((source.AmountDate ?? source.MovDate) is null || amount is null || string.IsNullOrWhiteSpace(movType))
        {
            // A failed line keeps the source's AI fields and gets no movement keys or duplicate
            // status.
            line.Status = BankStatementLineStatus.failed;
            line.ErrorMessage = "missing_required_fields";
            return line;
        }

        // The source's AI values are passed in as hints, and the classifier's output then
        // overwrites them on the line.
        var classification = _classifier.ClassifyBankStatementLine(new BankStatementTransactionClassificationInput
        {
            TenantId = tenantId,
            ImportId = importId,
            Description = line.Description,
            Origin = line.Origin,
            MovType = line.MovType,
            Amount = line.Amount,
            CategoryHint = source.AiCategory,
            NatureHint = source.AiNature,
            ConfidenceHint = source.AiConfidence,
            SourceHint = source.ClassificationSource,
            VersionHint = source.ClassificationVersion
        });
        line.AiCategory = classification.Category;
        line.AiNature = classification.Nature.ToString();
        line.AiConfidence = classification.Confidence;
        line.ClassificationSource = classification.Source;
        line.ClassificationVersion = classification.Version;

        // Deduplication sees the line after classification, with its normalized amount, dates and
        // source signature.
        var dedup = await _deduplication.EvaluateAsync(new BankStatementMovementDeduplicationRequest
        {
            TenantId = tenantId,
            AccountExternalRefHint = accountHint,
            FinancialAccountExternalRef = accountRef,
            Line = line
        }, ct);
        line.StrongMovementKey = dedup.StrongMovementKey;
        line.FallbackMovementKey = dedup.FallbackMovementKey;
        line.WeakSimilarityKey = dedup.WeakSimilarityKey;
        line.DuplicateStatus = dedup.DuplicateStatus;
        line.DuplicateOfLineId = dedup.DuplicateOfLineId;
        line.DuplicateScore = dedup.DuplicateScore;
        line.DuplicateReason = dedup.DuplicateReason;
        // Any status other than Unique excludes the line from analytics and records the duplicate
        // reason and the current time; a Unique line has both cleared.
        line.ExcludedFromAnalytics = dedup.DuplicateStatus != BankStatementDuplicateStatus.Unique;
        line.ExcludedReason = line.ExcludedFromAnalytics ? dedup.DuplicateReason : null;
        line.ExcludedUtc = line.ExcludedFromAnalytics ? DateTimeOffset.UtcNow : null;
        line.Status = BankStatementLineStatus.processed;
        return line;
    }
}
