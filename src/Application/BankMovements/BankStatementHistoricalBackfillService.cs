/*
 * Re-runs classification over a tenant's historical bank statement lines inside a time window and
 * can write the results back. RunAsync pages through candidates with a cursor built from the last
 * line's CreatedUtc and Id. For each line that is not manual, it classifies the line, updates the
 * line and any linked ledger transaction, and for unlinked lines writes a balanced two-entry
 * transaction and links it to the line. With DryRun every write is skipped but the counters still
 * advance, so the result reports what a real run would do. Exceptions raised while processing a
 * line are caught and counted.
 */
using System.Text.Json;
using System.Runtime.CompilerServices;
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Persistence;
using PririVel.Application.Financial;
using PririVel.Common.Financial;
using PririVel.Domain.BankMovements;

namespace PririVel.Application.BankMovements;

/// <summary>
/// Input for RunAsync. The defaults give a preview run: DryRun is true, RepostMissingLinks is true,
/// and PageSize 500 is later clamped into the range 100..2000.
/// </summary>
public sealed class BankStatementHistoricalBackfillRequest
{
    public string TenantId { get; set; } = string.Empty;
    public DateTimeOffset FromUtc { get; set; }
    public DateTimeOffset ToUtc { get; set; }
    public int PageSize { get; set; } = 500;
    public bool DryRun { get; set; } = true;
    public bool RepostMissingLinks { get; set; } = true;
}

/// <summary>
/// Counters filled by RunAsync, also in dry runs, where they describe intended changes.
/// LastCursorCreatedUtc and LastCursorLineId hold the cursor of the last evaluated line, which may
/// be a skipped manual line.
/// </summary>
public sealed class BankStatementHistoricalBackfillResult
{
    public string TenantId { get; set; } = string.Empty;
    public DateTimeOffset FromUtc { get; set; }
    public DateTimeOffset ToUtc { get; set; }
    public bool DryRun { get; set; }
    public int EvaluatedLines { get; set; }
    public int SkippedManualLines { get; set; }
    public int ReclassifiedLines { get; set; }
    public int LedgerReclassifiedTransactions { get; set; }
    public int RepostCandidates { get; set; }
    public int RepostedLines { get; set; }
    public int FailedReclassification { get; set; }
    public int FailedRepostWrite { get; set; }
    public int FailedRepostLink { get; set; }
    public DateTimeOffset? LastCursorCreatedUtc { get; set; }
    public Guid? LastCursorLineId { get; set; }
}

public sealed class BankStatementHistoricalBackfillService : IBankStatementHistoricalBackfillService
{
    private readonly IBankStatementImportRepository _imports;
    private readonly ITransactionClassificationService _classifier;
    private readonly IFinancialTransactionRepository _transactions;
    private readonly IFinancialTransactionWriteService _writer;

    public BankStatementHistoricalBackfillService(
        IBankStatementImportRepository imports,
        ITransactionClassificationService classifier,
        IFinancialTransactionRepository transactions,
        IFinancialTransactionWriteService writer)
    {
        _imports = imports;
        _classifier = classifier;
        _transactions = transactions;
        _writer = writer;
    }

    /// <summary>
    /// Validates the request, then loops over pages until one comes back empty or short. Each line
    /// is handled in order: skip if manual, classify, update the line if changed, update the linked
    /// ledger transaction, then repost if unlinked. Throws InvalidOperationException for a blank
    /// tenant or an empty or reversed window.
    /// </summary>
    public async Task<BankStatementHistoricalBackfillResult> RunAsync(
        BankStatementHistoricalBackfillRequest request,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (string.IsNullOrWhiteSpace(request.TenantId))
        {
            throw new InvalidOperationException("TenantId is required.");
        }

        // Equal bounds are rejected too, so the window must span a positive duration.
        if (request.ToUtc <= request.FromUtc)
        {
            throw new InvalidOperationException("Backfill window is invalid.");
        }

        var tenantId = request.TenantId.Trim();
        // Keeps the page size within 100..2000: 50 becomes 100, 5000 becomes 2000, and 500 is
        // kept.
        var pageSize = Math.Clamp(request.PageSize, 100, 2000);
        var result = new BankStatementHistoricalBackfillResult
        {
            TenantId = tenantId,
            FromUtc = request.FromUtc,
            ToUtc = request.ToUtc,
            DryRun = request.DryRun
        };

        // A null cursor on the first call asks for the start of the window. Afterwards it holds
        // the last line seen, so the next page continues after it.
        DateTimeOffset? cursorCreatedUtc = null;
        Guid? cursorLineId = null;

        while (true)
        {
            var lines = await _imports.ListBackfillCandidatesAsync(
                tenantId,
                request.FromUtc,
                request.ToUtc,
                cursorCreatedUtc,
                cursorLineId,
                pageSize,
                ct);
            if (lines.Count == 0)
            {
                break;
            }

            foreach (var line in lines)
            {
                ct.ThrowIfCancellationRequested();
                result.EvaluatedLines++;
                // The cursor advances before the manual check and before any failure, so skipped
                // and failed lines are not fetched again in this run. A missing CreatedUtc falls
                // back to the window start.
                cursorCreatedUtc = line.CreatedUtc ?? request.FromUtc;
                cursorLineId = line.Id;
                result.LastCursorCreatedUtc = cursorCreatedUtc;
                result.LastCursorLineId = cursorLineId;

                // Lines whose classification source is "manual" (any casing) are left untouched.
                // The line-creation service stamps manually added lines with exactly this source.
                if (string.Equals(line.ClassificationSource, "manual", StringComparison.OrdinalIgnoreCase))
                {
                    result.SkippedManualLines++;
                    continue;
                }

                try
                {
                    // The classifier gets the line's stored AI category, nature and confidence as
                    // hints, tagged with source "backfill" and version "backfill-v1".
                    var classification = _classifier.ClassifyBankStatementLine(
                        new BankStatementTransactionClassificationInput
                        {
                            TenantId = tenantId,
                            ImportId = line.ImportId,
                            LineId = line.Id,
                            Description = line.Description,
                            Origin = line.Origin,
                            MovType = line.MovType,
                            Amount = line.Amount,
                            CategoryHint = line.AiCategory,
                            NatureHint = line.AiNature,
                            ConfidenceHint = line.AiConfidence,
                            SourceHint = "backfill",
                            VersionHint = "backfill-v1"
                        });

                    // A line without an Id can be neither updated nor linked, so it counts as a
                    // failed reclassification once classification has run.
                    var lineId = line.Id ?? Guid.Empty;
                    if (lineId == Guid.Empty)
                    {
                        result.FailedReclassification++;
                        continue;
                    }

                    // Only lines whose stored classification differs (see
                    // RequiresLineClassificationUpdate) are rewritten; in a dry run the counter
                    // still increments.
                    var needsLineUpdate = RequiresLineClassificationUpdate(line, classification);
                    if (needsLineUpdate)
                    {
                        if (!request.DryRun)
                        {
                            await _imports.UpdateBackfillClassificationAsync(
                                tenantId,
                                line.ImportId,
                                lineId,
                                classification.Category,
                                classification.Nature.ToString(),
                                classification.Confidence,
                                classification.Source,
                                classification.Version,
                                ct);
                        }

                        result.ReclassifiedLines++;
                    }

                    // Linked ledger transactions are reclassified on every pass, whether or not
                    // the line itself changed.
                    if (line.FinancialTransactionId.HasValue &&
                        line.FinancialTransactionId.Value != Guid.Empty)
                    {
                        // A "historical_backfill" marker is appended to the reasons, then
                        // duplicates are dropped with ordinal comparison, so a list that already
                        // carries the marker keeps one copy.
                        var reasonsJson = JsonSerializer.Serialize(
                            classification.Reasons
                                .Concat(["historical_backfill"])
                                .Distinct(StringComparer.Ordinal)
                                .ToArray());

                        if (!request.DryRun)
                        {
                            await _transactions.UpdateClassificationAsync(
                                tenantId,
                                line.FinancialTransactionId.Value,
                                classification.Direction,
                                classification.Nature,
                                classification.Category,
                                classification.Confidence,
                                classification.Source,
                                classification.Version,
                                reasonsJson,
                                ct);
                        }

                        result.LedgerReclassifiedTransactions++;
                    }

                    // Reposting applies only when it is enabled and the line has no linked
                    // transaction; linked lines were handled above.
                    if (!request.RepostMissingLinks ||
                        (line.FinancialTransactionId.HasValue &&
                         line.FinancialTransactionId.Value != Guid.Empty))
                    {
                        continue;
                    }

                    // Lines with a missing or zero amount are skipped silently: they are counted
                    // neither as candidates nor as failures.
                    if (!line.Amount.HasValue)
                    {
                        continue;
                    }

                    var amount = line.Amount.Value;
                    if (amount == 0m)
                    {
                        continue;
                    }

                    // Candidates are counted before the dry-run exit, so a dry run reports how
                    // many lines would be reposted while RepostedLines stays 0.
                    result.RepostCandidates++;
                    if (request.DryRun)
                    {
                        continue;
                    }

                    // A blank currency falls back to "EUR"; otherwise it is trimmed and
                    // upper-cased.
                    var currency = string.IsNullOrWhiteSpace(line.Currency)
                        ? "EUR"
                        : line.Currency.Trim().ToUpperInvariant();
                    // Rounds to two decimals and keeps the sign: -12.345 becomes -12.35 and 0.005
                    // becomes 0.01.
                    var absoluteAmount = decimal.Round(amount, 2, MidpointRounding.AwayFromZero);
                    // Prefers AmountDate, then MovDate, then the current UTC time. Date drops the
                    // time part, and the request below marks the result as UTC.
                    var occurredAtUtc = (line.AmountDate ?? line.MovDate ?? DateTime.UtcNow).Date;
                    // Movement keys are built from the tenant, the line, the account reference
                    // derived from its origin, and the same source type and Id (the Guid in N
                    // format, 32 hex digits without hyphens) used on the transaction. An empty key
                    // list counts as a write failure before anything is written.
                    var movementKeys = BankStatementLedgerMovementKeyFactory.BuildPersistableKeys(
                        tenantId,
                        line,
                        FinancialAccountExternalRefBuilder.BuildFromStatementOrigin(line.Origin),
                        "bank_statement_line",
                        lineId.ToString("N"));

                    if (movementKeys.Count == 0)
                    {
                        result.FailedRepostWrite++;
                        continue;
                    }

                    CreateFinancialTransactionResult writeResult;
                    try
                    {
                        // Writes two entries of opposite sign that sum to zero: the statement
                        // movement on the account derived from the origin, and a counter-entry
                        // carrying the classification nature. Unlike the ledger update above, the
                        // reasons JSON here does not get the "historical_backfill" marker.
                        writeResult = await _writer.CreateAsync(
                            new CreateFinancialTransactionRequest
                            {
                                TenantId = tenantId,
                                OccurredAtUtc = DateTime.SpecifyKind(occurredAtUtc, DateTimeKind.Utc),
                                Direction = classification.Direction,
                                Nature = classification.Nature,
                                Currency = currency,
                                Description = string.IsNullOrWhiteSpace(line.Description)
                                    ? $"Bank statement line {line.LineNo}"
                                    : line.Description.Trim(),
                                SourceType = "bank_statement_line",
                                SourceId = lineId.ToString("N"),
                                ClassificationCategory = classification.Category,
                                ClassificationConfidence = classification.Confidence,
                                ClassificationSource = classification.Source,
                                ClassificationVersion = classification.Version,
                                ClassificationReasonsJson = JsonSerializer.Serialize(classification.Reasons),
                                MovementKeys = movementKeys,
                                Entries =
                                [
                                    new CreateFinancialEntryRequest
                                    {
                                        FinancialAccountExternalRef = FinancialAccountExternalRefBuilder
                                            .BuildFromStatementOrigin(line.Origin),
                                        Amount = absoluteAmount,
                                        Currency = currency,
                                        Description = "statement movement",
                                        EntryKind = "statement_movement"
                                    },
                                    new CreateFinancialEntryRequest
                                    {
                                        Amount = -absoluteAmount,
                                        Currency = currency,
                                        Description = "statement counter-entry",
                                        EntryKind = "statement_counter_entry",
                                        EntryNature = classification.Nature.ToString()
                                    }
                                ]
                            }, ct);
                    }
                    catch
                    {
                        // Keep statement line intact: repost remains retriable.
                        result.FailedRepostWrite++;
                        continue;
                    }

                    // A write that reports not persisted, or returns no Id, leaves the line
                    // unlinked and counts as a write failure.
                    if (!writeResult.Persisted || !writeResult.TransactionId.HasValue)
                    {
                        result.FailedRepostWrite++;
                        continue;
                    }

                    // Linking is the last step. A result of zero or fewer rows counts as a link
                    // failure, and the transaction written above is left in place.
                    var linkRows = await _imports.LinkLineToFinancialTransactionAsync(
                        tenantId,
                        line.ImportId,
                        lineId,
                        writeResult.TransactionId.Value,
                        ct);
                    if (linkRows <= 0)
                    {
                        result.FailedRepostLink++;
                        continue;
                    }

                    result.RepostedLines++;
                }
                catch
                {
                    result.FailedReclassification++;
                }
            }

            // A page shorter than the page size is taken as the last one, which saves a further
            // query that would return nothing.
            if (lines.Count < pageSize)
            {
                break;
            }
        }

        return result;
    }

    /// <summary>
    /// Decides whether the stored line classification differs from the new one. Category, source
    /// and version are trimmed and compared case-insensitively; nature is compared
    /// case-insensitively without trimming. Confidence counts as changed at a difference of 0.0001
    /// or more: stored 0.8500 against new 0.85004 is unchanged. A missing stored confidence becomes
    /// -1, so it differs from any confidence of 0 or above.
    /// </summary>
    private static bool RequiresLineClassificationUpdate(
        BankStatementLine line,
        TransactionClassificationResult classification)
    {
        var natureChanged = !string.Equals(
            line.AiNature,
            classification.Nature.ToString(),
            StringComparison.OrdinalIgnoreCase);
        var categoryChanged = !string.Equals(
            (line.AiCategory ?? string.Empty).Trim(),
            classification.Category,
            StringComparison.OrdinalIgnoreCase);
        var sourceChanged = !string.Equals(
            (line.ClassificationSource ?? string.Empty).Trim(),
            classification.Source,
            StringComparison.OrdinalIgnoreCase);
        var versionChanged = !string.Equals(
            (line.ClassificationVersion ?? string.Empty).Trim(),
            classification.Version,
            StringComparison.OrdinalIgnoreCase);
        var existingConfidence = line.AiConfidence ?? -1m;
        var confidenceChanged = Math.Abs(existingConfidence - classification.Confidence) >= 0.0001m;

        return natureChanged || categoryChanged || sourceChanged || versionChanged || confidenceChanged;
    }
}
