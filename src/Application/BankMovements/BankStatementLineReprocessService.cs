/*
 * Reprocesses a single bank statement line in two stages. QueueAsync validates an edit, writes the
 * new values onto the line and marks it pending; a later ProcessNextPendingAsync call claims one
 * pending line and rebuilds its ledger. The rebuild removes active reconciliation allocations and
 * the previous transaction sourced from the line, reclassifies the line, derives movement keys
 * through BankStatementLedgerMovementKeyFactory, and writes a two-entry transaction linked back to
 * the line. Progress is recorded on the line as phase and message values, which GetStatusAsync
 * reads back. Each stage begins and commits its own unit-of-work transaction only when none is
 * already active.
 */
using System.Text.Json;
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Persistence;
using PririVel.Application.Financial;
using PririVel.Common.Financial;
using PririVel.Domain.BankMovements;
using PririVel.Domain.Financial;

namespace PririVel.Application.BankMovements;

/// <summary>
/// Identifies a line by tenant, import and line id, and carries the edited values that QueueAsync
/// writes onto that line.
/// </summary>
public sealed class BankStatementLineReprocessRequest
{
    public string TenantId { get; set; } = string.Empty;
    public Guid ImportId { get; set; }
    public Guid LineId { get; set; }
    public string? Description { get; set; }
    public string? Origin { get; set; }
    public string? MovType { get; set; }
    public DateTime? MovDate { get; set; }
    public DateTime? AmountDate { get; set; }
    /// <summary>
    /// Only the magnitude is used. QueueAsync re-derives the sign from MovType.
    /// </summary>
    public decimal? Amount { get; set; }
    /// <summary>
    /// When set, this must refer to an active, reviewed account that has an external reference. The
    /// account's ExternalRef, not this id, is written onto the line.
    /// </summary>
    public Guid? FinancialAccountId { get; set; }
    /// <summary>
    /// Optional manual category override.
    /// </summary>
    public string? Category { get; set; }
    public string? TagsJson { get; set; }
    /// <summary>
    /// Passed to MarkLineReprocessPendingAsync when the line is queued.
    /// </summary>
    public string? RequestedByUserId { get; set; }
}

/// <summary>
/// Queued and Updated report how far QueueAsync got. SkipReason names the check that stopped it,
/// and ReprocessStatus is "pending" only when queueing succeeded.
/// </summary>
public sealed class BankStatementLineReprocessResult
{
    public bool Queued { get; set; }
    public bool Updated { get; set; }
    public string ReprocessStatus { get; set; } = "idle";
    public string? SkipReason { get; set; }
    public Guid? LineId { get; set; }
}

/// <summary>
/// Snapshot of a line's reprocess tracking fields, filled by GetStatusAsync straight from the
/// stored line.
/// </summary>
public sealed class BankStatementLineReprocessStatusResult
{
    public Guid? LineId { get; set; }
    public string ReprocessStatus { get; set; } = "idle";
    public string? ReprocessPhase { get; set; }
    public string? ReprocessMessage { get; set; }
    public string? ErrorMessage { get; set; }
    public DateTimeOffset? ReprocessRequestedUtc { get; set; }
    public DateTimeOffset? ReprocessStartedUtc { get; set; }
    public DateTimeOffset? ReprocessCompletedUtc { get; set; }
    public int ReprocessAttemptCount { get; set; }
    public Guid? FinancialTransactionId { get; set; }
}

public sealed class BankStatementLineReprocessService : IBankStatementLineReprocessService
{
    /// <summary>
    /// Shared unit of work. Whether its Transaction is null tells each method if it owns the
    /// transaction it runs in.
    /// </summary>
    private readonly IUnitOfWork _uow;
    private readonly IBankStatementImportRepository _imports;
    private readonly IBankMovementAllocationRepository _allocations;
    private readonly IFinancialAccountRepository _accounts;
    private readonly IFinancialTransactionRepository _transactions;
    private readonly IFinancialTransactionWriteService _writer;
    private readonly ITransactionClassificationService _classifier;

    public BankStatementLineReprocessService(
        IUnitOfWork uow,
        IBankStatementImportRepository imports,
        IBankMovementAllocationRepository allocations,
        IFinancialAccountRepository accounts,
        IFinancialTransactionRepository transactions,
        IFinancialTransactionWriteService writer,
        ITransactionClassificationService classifier)
    {
        _uow = uow;
        _imports = imports;
        _allocations = allocations;
        _accounts = accounts;
        _transactions = transactions;
        _writer = writer;
        _classifier = classifier;
    }

    /// <summary>
    /// Missing tenant, import or line ids throw. Any other rejection returns a result carrying a
    /// SkipReason, and the line update and pending mark are committed together.
    /// </summary>
    public async Task<BankStatementLineReprocessResult> QueueAsync(
        BankStatementLineReprocessRequest request,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (string.IsNullOrWhiteSpace(request.TenantId))
            throw new InvalidOperationException("TenantId is required.");
        if (request.ImportId == Guid.Empty)
            throw new InvalidOperationException("ImportId is required.");
        if (request.LineId == Guid.Empty)
            throw new InvalidOperationException("LineId is required.");

        var tenantId = request.TenantId.Trim();
        // A category that normalizes to null means no override. A non-null category must be in the
        // catalog, otherwise the request is rejected with invalid_category before any database
        // work.
        var normalizedCategory = BankMovementClassificationCategories.NormalizeCategory(request.Category);
        if (normalizedCategory is not null && !BankStatementClassificationCatalog.IsAllowedCategory(normalizedCategory))
        {
            return new BankStatementLineReprocessResult
            {
                Queued = false,
                Updated = false,
                SkipReason = "invalid_category",
            };
        }
        var normalizedMovType = BankStatementMovementDeduplicationPolicy.NormalizeMovType(request.MovType);
        // Math.Abs discards the caller's sign, so the direction comes only from the movement type.
        // For example, -12.50 and 12.50 give the same normalized amount for the same MovType.
        decimal? normalizedAmount = request.Amount is null
            ? null
            : BankStatementMovementDeduplicationPolicy.NormalizeAmountSign(normalizedMovType, Math.Abs(request.Amount.Value));
        string? financialAccountExternalRef = null;
        // Account checks run before any transaction opens, so a rejected account never touches the
        // line.
        if (request.FinancialAccountId is not null && request.FinancialAccountId != Guid.Empty)
        {
            var account = await _accounts.GetByIdAsync(tenantId, request.FinancialAccountId.Value, ct);
            // A null account or one without a usable id is reported as account_not_found.
            if (account?.Id is null || account.Id == Guid.Empty)
            {
                return new BankStatementLineReprocessResult
                {
                    Queued = false,
                    Updated = false,
                    SkipReason = "account_not_found",
                };
            }
            if (!account.IsActive || account.ReviewStatus != FinancialAccountReviewStatus.reviewed)
            {
                return new BankStatementLineReprocessResult
                {
                    Queued = false,
                    Updated = false,
                    SkipReason = "account_not_available",
                };
            }
            if (string.IsNullOrWhiteSpace(account.ExternalRef))
            {
                return new BankStatementLineReprocessResult
                {
                    Queued = false,
                    Updated = false,
                    SkipReason = "account_external_ref_missing",
                };
            }
            financialAccountExternalRef = account.ExternalRef.Trim();
        }
        // When an outer transaction already exists, this method neither begins, commits nor rolls
        // it back, and leaves those decisions to the caller.
        var ownsTransaction = _uow.Transaction is null;

        if (ownsTransaction)
            await _uow.BeginAsync(ct);

        try
        {
            var updated = await _imports.UpdateLineForReprocessAsync(
                tenantId: tenantId,
                importId: request.ImportId,
                lineId: request.LineId,
                movDate: request.MovDate,
                amountDate: request.AmountDate,
                amount: normalizedAmount,
                description: request.Description,
                origin: request.Origin,
                movType: normalizedMovType,
                financialAccountExternalRef: financialAccountExternalRef,
                category: normalizedCategory,
                tagsJson: request.TagsJson,
                ct: ct);

            // A non-positive count is treated as no matching line for this tenant and import.
            if (updated <= 0)
            {
                if (ownsTransaction)
                    await _uow.RollbackAsync(ct);

                return new BankStatementLineReprocessResult
                {
                    Queued = false,
                    Updated = false,
                    SkipReason = "line_not_found",
                };
            }

            // Marking the line pending is a separate write from the field update, and both must
            // affect the line before the owned transaction commits.
            var queued = await _imports.MarkLineReprocessPendingAsync(
                tenantId: tenantId,
                importId: request.ImportId,
                lineId: request.LineId,
                requestedByUserId: request.RequestedByUserId,
                ct: ct);

            if (queued <= 0)
            {
                if (ownsTransaction)
                    await _uow.RollbackAsync(ct);

                return new BankStatementLineReprocessResult
                {
                    Queued = false,
                    Updated = true,
                    SkipReason = "line_not_found",
                };
            }

            if (ownsTransaction)
                await _uow.CommitAsync(ct);

            return new BankStatementLineReprocessResult
            {
                Queued = true,
                Updated = true,
                LineId = request.LineId,
                ReprocessStatus = "pending",
            };
        }
        catch
        {
            // Any exception rolls back an owned transaction and is rethrown unchanged.
            if (ownsTransaction)
                await _uow.RollbackAsync(ct);

            throw;
        }
    }

    /// <summary>
    /// Claims at most one pending line per call. Returns false when nothing could be claimed, and
    /// true once a claimed line has been handled, including when it was marked failed, so a worker
    /// can loop until false.
    /// </summary>
    public async Task<bool> ProcessNextPendingAsync(CancellationToken ct)
    {
        var claim = await _imports.TryClaimNextPendingReprocessAsync(ct);
        if (claim is null || claim.Id is null || claim.Id == Guid.Empty)
            return false;
        return await ProcessClaimedLineAsync(claim, ct);
    }

    /// <summary>
    /// Returns null for a blank tenant, an empty id, or a line that is not found.
    /// </summary>
    public async Task<BankStatementLineReprocessStatusResult?> GetStatusAsync(
        string tenantId,
        Guid importId,
        Guid lineId,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(tenantId) || importId == Guid.Empty || lineId == Guid.Empty)
            return null;

        var lines = await _imports.GetLinesByIdsAsync(tenantId.Trim(), importId, new[] { lineId }, ct);
        var line = lines.FirstOrDefault();
        if (line is null)
            return null;

        return new BankStatementLineReprocessStatusResult
        {
            LineId = line.Id,
            ReprocessStatus = line.ReprocessStatus,
            ReprocessPhase = line.ReprocessPhase,
            ReprocessMessage = line.ReprocessMessage,
            ErrorMessage = line.ErrorMessage,
            ReprocessRequestedUtc = line.ReprocessRequestedUtc,
            ReprocessStartedUtc = line.ReprocessStartedUtc,
            ReprocessCompletedUtc = line.ReprocessCompletedUtc,
            ReprocessAttemptCount = line.ReprocessAttemptCount,
            FinancialTransactionId = line.FinancialTransactionId,
        };
    }

    /// <summary>
    /// Every outcome handled here returns true, and failures are recorded on the line instead of
    /// thrown. The exception is when an outer transaction is active, in which case the exception
    /// propagates.
    /// </summary>
    private async Task<bool> ProcessClaimedLineAsync(
        BankStatementLine claimedLine,
        CancellationToken ct)
    {
        if (claimedLine is null || claimedLine.Id is null || claimedLine.Id == Guid.Empty)
            return false;

        var tenantId = claimedLine.TenantId.Trim();
        // The import is loaded before any transaction opens. A missing import marks the line
        // failed without opening one.
        var import = await _imports.GetByIdAsync(tenantId, claimedLine.ImportId, ct);
        if (import is null)
        {
            await _imports.MarkLineReprocessFailedAsync(
                tenantId: tenantId,
                importId: claimedLine.ImportId,
                lineId: claimedLine.Id.Value,
                phase: "failed",
                message: "import_not_found",
                ct: ct);
            return true;
        }

        var ownsTransaction = _uow.Transaction is null;
        if (ownsTransaction)
            await _uow.BeginAsync(ct);

        try
        {
            // The line is re-read inside the transaction, so the rebuild works from the values
            // stored now rather than the snapshot returned by the claim.
            var currentLine = await _imports.GetLineForUpdateAsync(
                tenantId,
                claimedLine.ImportId,
                claimedLine.Id.Value,
                ct);
            if (currentLine is null || currentLine.Id is null || currentLine.Id == Guid.Empty)
            {
                // The rollback happens first, so the failed mark is written after the transaction
                // has ended.
                if (ownsTransaction)
                    await _uow.RollbackAsync(ct);

                await _imports.MarkLineReprocessFailedAsync(
                    tenantId: tenantId,
                    importId: claimedLine.ImportId,
                    lineId: claimedLine.Id.Value,
                    phase: "failed",
                    message: "line_not_found",
                    ct: ct);
                return true;
            }

            // Later stages record their own phases before their work starts:
            // removing_reconciliations, removing_ledger and recreating_transaction.
            await _imports.MarkLineReprocessProcessingAsync(
                tenantId,
                claimedLine.ImportId,
                claimedLine.Id.Value,
                "processing",
                "rebuilding_ledger",
                ct);

            // Captured from the re-read line before anything is deleted, so the check below uses
            // the link the line held when loaded.
            var existingTransactionId = currentLine.FinancialTransactionId;
            var activeAllocations = await _allocations.ListActiveByMovementAsync(
                tenantId,
                currentLine.Id.Value,
                ct);
            // Allocations are removed before the old transaction. A removal count of zero while
            // some were active aborts the rebuild through the catch block.
            if (activeAllocations.Count > 0)
            {
                await _imports.MarkLineReprocessProcessingAsync(
                    tenantId,
                    claimedLine.ImportId,
                    claimedLine.Id.Value,
                    "removing_reconciliations",
                    $"removing {activeAllocations.Count} allocation(s)",
                    ct);

                var removedAllocations = await _allocations.RemoveActiveByStatementLineAsync(
                    tenantId,
                    currentLine.Id.Value,
                    currentLine.ReprocessRequestedByUserId,
                    ct);
                if (removedAllocations <= 0)
                    throw new InvalidOperationException("Could not remove active reconciliations before reprocessing.");
            }

            if (existingTransactionId is not null && existingTransactionId != Guid.Empty)
            {
                await _imports.MarkLineReprocessProcessingAsync(
                    tenantId,
                    claimedLine.ImportId,
                    claimedLine.Id.Value,
                    "removing_ledger",
                    "deleting previous transaction",
                    ct);

                // The previous transaction is matched by source type and by the line id in
                // 32-digit "N" format. This is the same source id the new transaction receives
                // below, so a later rebuild matches it again.
                var deleted = await _transactions.DeleteBySourceAsync(
                    tenantId,
                    "bank_statement_line",
                    currentLine.Id.Value.ToString("N"),
                    ct);

                // When nothing matched, only the line's link to a transaction is cleared.
                if (deleted <= 0)
                {
                    await _imports.ClearLineFinancialTransactionAsync(
                        tenantId,
                        claimedLine.ImportId,
                        claimedLine.Id.Value,
                        ct);
                }
            }

            // A null or zero amount ends the reprocess here. The old ledger has already been
            // removed and no new transaction is written.
            if ((currentLine.Amount ?? 0m) == 0m)
            {
                await _imports.MarkLineReprocessCompletedAsync(
                    tenantId: tenantId,
                    importId: claimedLine.ImportId,
                    lineId: claimedLine.Id.Value,
                    phase: "completed",
                    message: "ledger_cleared_non_postable_line",
                    ct: ct);

                if (ownsTransaction)
                    await _uow.CommitAsync(ct);
                return true;
            }

            // Currency defaults to EUR and is trimmed and upper-cased, so " eur " becomes "EUR".
            var lineCurrency = string.IsNullOrWhiteSpace(currentLine.Currency)
                ? "EUR"
                : currentLine.Currency.Trim().ToUpperInvariant();
            // Date precedence is AmountDate, then MovDate, then the current UTC time, truncated to
            // the day.
            var occurredAt = (currentLine.AmountDate ?? currentLine.MovDate ?? DateTime.UtcNow).Date;
            var classification = _classifier.ClassifyBankStatementLine(
                new BankStatementTransactionClassificationInput
                {
                    TenantId = tenantId,
                    ImportId = currentLine.ImportId,
                    LineId = currentLine.Id.Value,
                    Description = currentLine.Description,
                    Origin = currentLine.Origin,
                    MovType = currentLine.MovType,
                    Amount = currentLine.Amount,
                    CategoryHint = currentLine.AiCategory,
                    NatureHint = currentLine.AiNature,
                    ConfidenceHint = currentLine.AiConfidence,
                    SourceHint = currentLine.ClassificationSource,
                    VersionHint = currentLine.ClassificationVersion,
                });
            // Account reference precedence is the line's own external ref, then the import's hint,
            // then a ref built from the line's Origin. The first two are used only when not blank.
            var effectiveAccountRef = ResolveStatementMovementExternalRef(currentLine.FinancialAccountExternalRef)
                                      ?? ResolveStatementMovementExternalRef(import.AccountExternalRefHint)
                                      ?? FinancialAccountExternalRefBuilder.BuildFromStatementOrigin(currentLine.Origin);
            // The same reference becomes the fingerprint of the movement keys. An empty key list
            // aborts the rebuild.
            var persistableMovementKeys = BankStatementLedgerMovementKeyFactory.BuildPersistableKeys(
                tenantId,
                currentLine,
                effectiveAccountRef,
                sourceType: "bank_statement_line",
                sourceId: currentLine.Id.Value.ToString("N")).ToList();
            if (persistableMovementKeys.Count == 0)
                throw new InvalidOperationException("Cannot rebuild ledger without persistable movement keys.");

            await _imports.MarkLineReprocessProcessingAsync(
                tenantId,
                claimedLine.ImportId,
                claimedLine.Id.Value,
                "recreating_transaction",
                "writing new ledger transaction",
                ct);

            // Amount is non-null here because null and zero returned earlier. It is rounded to two
            // places half away from zero, so 10.005 becomes 10.01 and -10.005 becomes -10.01.
            var normalized = decimal.Round(currentLine.Amount!.Value, 2, MidpointRounding.AwayFromZero);
            // A known nature gives the counter-entry a reference of "nature:" followed by the
            // nature name. An unknown nature leaves it null.
            var defaultCounterEntryRef = classification.Nature != TransactionNature.unknown
                ? $"nature:{classification.Nature}"
                : null;
            var create = await _writer.CreateAsync(
                new CreateFinancialTransactionRequest
                {
                    TenantId = tenantId,
                    OccurredAtUtc = DateTime.SpecifyKind(occurredAt, DateTimeKind.Utc),
                    Direction = classification.Direction,
                    Nature = classification.Nature,
                    Currency = lineCurrency,
                    Description = string.IsNullOrWhiteSpace(currentLine.Description)
                        ? $"Bank statement line {currentLine.LineNo}"
                        : currentLine.Description.Trim(),
                    SourceType = "bank_statement_line",
                    SourceId = currentLine.Id.Value.ToString("N"),
                    ClassificationCategory = classification.Category,
                    ClassificationConfidence = classification.Confidence,
                    ClassificationSource = classification.Source,
                    ClassificationVersion = classification.Version,
                    ClassificationReasonsJson = JsonSerializer.Serialize(classification.Reasons),
                    MovementKeys = persistableMovementKeys,
                    Entries = new[]
                    {
                        new CreateFinancialEntryRequest
                        {
                            // The two entries carry equal and opposite amounts, such as 25.00 and
                            // -25.00, so the transaction sums to zero.
                            FinancialAccountExternalRef = effectiveAccountRef,
                            Amount = normalized,
                            Currency = lineCurrency,
                            Description = "statement movement",
                            EntryKind = "statement_movement",
                        },
                        new CreateFinancialEntryRequest
                        {
                            FinancialAccountExternalRef = defaultCounterEntryRef,
                            Amount = -normalized,
                            Currency = lineCurrency,
                            Description = "statement counter-entry",
                            EntryKind = "statement_counter_entry",
                            EntryNature = classification.Nature.ToString(),
                        }                    },
                },
                ct);

            // A skip by feature flag, an unpersisted write or a missing transaction id all count
            // as failure and are handled by the catch block.
            if (create.SkippedByFeatureFlag || !create.Persisted || create.TransactionId is null)
                throw new InvalidOperationException("Could not persist rebuilt ledger transaction.");

            // Linking ties the new transaction id to the line. A non-positive count fails the
            // rebuild.
            var linked = await _imports.LinkLineToFinancialTransactionAsync(
                tenantId,
                claimedLine.ImportId,
                claimedLine.Id.Value,
                create.TransactionId.Value,
                ct);
            if (linked <= 0)
                throw new InvalidOperationException("Could not link rebuilt ledger transaction to line.");

            await _imports.MarkLineReprocessCompletedAsync(
                tenantId: tenantId,
                importId: claimedLine.ImportId,
                lineId: claimedLine.Id.Value,
                phase: "completed",
                message: "ledger_rebuilt",
                ct: ct);

            if (ownsTransaction)
                await _uow.CommitAsync(ct);

            return true;
        }
        catch (Exception ex)
        {
            // With an outer transaction, the exception propagates and nothing is marked. With an
            // owned transaction, the work is rolled back and the line is marked failed with the
            // exception message, yet the method still returns true so the worker moves on.
            if (!ownsTransaction)
                throw;

            await _uow.RollbackAsync(ct);
            await _imports.MarkLineReprocessFailedAsync(
                tenantId: tenantId,
                importId: claimedLine.ImportId,
                lineId: claimedLine.Id.Value,
                phase: "failed",
                message: ex.Message,
                ct: ct);
            return true;
        }
    }

    /// <summary>
    /// Trims a value and returns null for null or whitespace, which lets the calls chain with ??.
    /// </summary>
    private static string? ResolveStatementMovementExternalRef(string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
            return value.Trim();
        return null;
    }
}
