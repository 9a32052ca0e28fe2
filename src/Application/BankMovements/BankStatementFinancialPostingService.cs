/*
 * Turns the processed bank statement lines of one import into two-entry ledger transactions, and
 * also repairs, deletes and re-targets those transactions. Posting claims the import and ensures
 * the nature accounts exist. It then pages through processed lines, re-reads and re-filters each
 * one, runs ledger deduplication, classifies the line, writes a movement entry plus an opposite
 * counter-entry, and links the line to the new transaction. Posting, both deletes and the account
 * override check IUnitOfWork.Transaction. With none open they begin, commit and roll back their
 * own units; otherwise they work inside the caller's transaction.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Persistence;
using PririVel.Application.Financial;
using PririVel.Common.Financial;
using PririVel.Domain.BankMovements;
using PririVel.Domain.Financial;

namespace PririVel.Application.BankMovements;

/// <summary>
/// Materializa movimientos bancarios procesados del import en libro doble.
/// </summary>
public sealed class BankStatementFinancialPostingService : IBankStatementFinancialPostingService
{
    /// <summary>
    /// Page size for every paging loop in this class. A page shorter than 500 ends its loop, so an
    /// import with exactly 500 matching lines needs one more query, which comes back empty and also
    /// ends the loop.
    /// </summary>
    private const int PageSize = 500;

    /// <summary>
    /// Shared unit of work. Each writing method reads its Transaction property once to decide
    /// whether it owns the transaction boundaries.
    /// </summary>
    private readonly IUnitOfWork _uow;
    private readonly IBankStatementImportRepository _imports;
    private readonly IBankMovementAllocationRepository _allocations;
    private readonly IFinancialAccountRepository _accounts;
    private readonly IFinancialTransactionRepository _transactions;
    private readonly IFinancialTransactionWriteService _writer;
    /// <summary>
    /// Decides whether a line should post, link to an existing ledger transaction, or be skipped as
    /// a duplicate. It also supplies the movement keys that posting stores.
    /// </summary>
    private readonly FinancialTransactionDeduplicationService _ledgerDeduplication;
    /// <summary>
    /// Synchronous classifier that turns a line and its stored hints into a nature, direction,
    /// category, confidence and reasons. Posting and repair both rebuild its input from the line's
    /// current fields.
    /// </summary>
    private readonly ITransactionClassificationService _classifier;

    /// <summary>
    /// Stores the injected collaborators without checking them, so a null dependency only shows up
    /// on first use.
    /// </summary>
    public BankStatementFinancialPostingService(
        IUnitOfWork uow,
        IBankStatementImportRepository imports,
        IBankMovementAllocationRepository allocations,
        IFinancialAccountRepository accounts,
        IFinancialTransactionRepository transactions,
        IFinancialTransactionWriteService writer,
        FinancialTransactionDeduplicationService ledgerDeduplication,
        ITransactionClassificationService classifier)
    {
        _uow = uow;
        _imports = imports;
        _allocations = allocations;
        _accounts = accounts;
        _transactions = transactions;
        _writer = writer;
        _ledgerDeduplication = ledgerDeduplication;
        _classifier = classifier;
    }

    /// <summary>
    /// Posts every eligible processed line of the import and returns per-outcome counters. Each
    /// evaluated line ends in exactly one of SkippedLines, FailedLines or PostedLines, unless an
    /// exception escapes. With an owned transaction, each line commits or rolls back on its own, so
    /// one failed line never undoes earlier posted lines.
    /// </summary>
    public async Task<BankStatementFinancialPostingResult> PostImportAsync(
        BankStatementFinancialPostingRequest request,
        CancellationToken ct)
    {
        // Invalid requests throw instead of returning a result object, unlike the not-found cases
        // in the repair and delete methods.
        ArgumentNullException.ThrowIfNull(request);

        if (string.IsNullOrWhiteSpace(request.TenantId))
        {
            throw new InvalidOperationException("TenantId is required.");
        }

        if (request.ImportId == Guid.Empty)
        {
            throw new InvalidOperationException("ImportId is required.");
        }

        // The trimmed tenant id is used for every repository call, so " t1 " and "t1" address the
        // same tenant data.
        var tenantId = request.TenantId.Trim();
        var result = new BankStatementFinancialPostingResult();
        var page = 1;

        // The worker id joins the machine name, the process id and a fresh GUID in "N" format (32
        // hex digits, no dashes). Two calls from the same process therefore still present
        // different ids to the claim.
        var postingWorkerId = $"{Environment.MachineName}_{Process.GetCurrentProcess().Id}_{Guid.NewGuid():N}";
        // A null claim means another worker already holds the import or its state does not allow
        // posting. The method throws before any account or line is touched.
        var claimedImport = await _imports.TryClaimForPostingAsync(tenantId, request.ImportId, postingWorkerId, ct);
        if (claimedImport == null)
        {
            throw new InvalidOperationException(
                $"Import {request.ImportId} is already being posted by another worker or is in an invalid state. " +
                $"Only imports with status 'completed' can be claimed for posting.");
        }

        var import = claimedImport;

        // Every statement_movement entry below is booked against this hint, and deduplication uses
        // it as the bank account fingerprint. Without it there is no single account to post to, so
        // posting stops here.
        if (string.IsNullOrWhiteSpace(import.AccountExternalRefHint))
        {
            throw new InvalidOperationException(
                $"Cannot post import {request.ImportId}: " +
                $"AccountExternalRefHint must be set before posting. " +
                $"The financial account must be explicitly selected to prevent duplications in ledger. " +
                $"Use the import account override endpoint or select account in the UI before posting.");
        }

        // The same trimmed value feeds the deduplication fingerprint, the statement entry's
        // account ref and the fallback text in the missing-ref error message.
        var accountFingerprint = import.AccountExternalRefHint.Trim();
        // True only when no caller transaction is open. In that case each postable line gets its
        // own BeginAsync and a matching Commit or Rollback. When false, this method never begins,
        // commits or rolls back, and per-line exceptions propagate.
        var ownsTransaction = _uow.Transaction == null;

        // Import currency is trimmed and upper-cased, so " eur" becomes "EUR". A null or empty
        // currency falls back to "EUR". Lines with their own currency still override this per
        // line.
        var postingCurrency = import?.Currency is { Length: > 0 } importCurrency
            ? importCurrency.Trim().ToUpperInvariant()
            : "EUR";
        // Ensures a system nature account in the posting currency for every TransactionNature
        // except unknown. This runs before any per-line transaction, so with an owned transaction
        // these calls sit outside the per-line units.
        foreach (var nature in Enum.GetValues<TransactionNature>())
        {
            if (nature == TransactionNature.unknown)
            {
                continue;
            }

            await _accounts.EnsureSystemNatureAccountAsync(tenantId, nature.ToString(), postingCurrency, ct);
        }

        // Reads only lines in processed status, with no review-status filter, one page of up to
        // 500 at a time.
        while (true)
        {
            var lines = await _imports.ListLinesByImportAsync(
                tenantId,
                request.ImportId,
                page,
                PageSize,
                BankStatementLineStatus.processed,
                reviewStatus: null,
                ct);
            if (lines.Count == 0)
            {
                break;
            }

            foreach (var listedLine in lines)
            {
                // Checked outside the try block, so cancellation here always propagates. When the
                // transaction is owned, a cancellation raised inside the try is caught and counted
                // as a failed write, and this check then stops at the next line.
                ct.ThrowIfCancellationRequested();
                // Counts every listed line, including those skipped by the cheap checks below.
                result.EvaluatedLines++;

                // This and the next three checks filter on the listed copy before any transaction
                // opens. Lines that are obviously not postable never cost a BeginAsync.
                if (!listedLine.Id.HasValue || listedLine.Id.Value == Guid.Empty)
                {
                    result.SkippedNonPostableLines++;
                    result.SkippedLines++;
                    continue;
                }

                if (listedLine.FinancialTransactionId.HasValue && listedLine.FinancialTransactionId.Value != Guid.Empty)
                {
                    result.SkippedAlreadyLinkedLines++;
                    result.SkippedLines++;
                    continue;
                }

                // The `or` patterns all belong to the `is` test, and `||` then adds the analytics
                // exclusion. So a line is skipped if it has any of these four duplicate statuses,
                // or if it is excluded from analytics whatever its status.
                if (listedLine.DuplicateStatus is BankStatementDuplicateStatus.StrongDuplicateSkipped
                    or BankStatementDuplicateStatus.SuspectedDuplicate
                    or BankStatementDuplicateStatus.ConfirmedDuplicate
                    or BankStatementDuplicateStatus.InactiveDuplicate
                    || listedLine.ExcludedFromAnalytics)
                {
                    result.SkippedDuplicateLines++;
                    result.SkippedLines++;
                    continue;
                }

                // Missing or zero amounts cannot produce a balanced pair of entries, so 0.00 is
                // skipped. Negative amounts are postable, and their sign carries into the
                // statement entry.
                if (!listedLine.Amount.HasValue || listedLine.Amount.Value == decimal.Zero)
                {
                    result.SkippedNonPostableLines++;
                    result.SkippedLines++;
                    continue;
                }

                // The transaction starts only after the listed copy passes every cheap filter.
                if (ownsTransaction)
                {
                    await _uow.BeginAsync(ct);
                }

                try
                {
                    // Re-reads the line inside the transaction. Every filter below is repeated on
                    // this fresh copy, because the line may have been linked, marked duplicate or
                    // changed after the page was listed.
                    var line = await _imports.GetLineForUpdateAsync(tenantId, request.ImportId, listedLine.Id.Value, ct);
                    if (line == null || !line.Id.HasValue || line.Id.Value == Guid.Empty)
                    {
                        if (ownsTransaction)
                        {
                            await _uow.RollbackAsync(ct);
                        }

                        result.SkippedNonPostableLines++;
                        result.SkippedLines++;
                        continue;
                    }

                    if (line.FinancialTransactionId.HasValue && line.FinancialTransactionId.Value != Guid.Empty)
                    {
                        if (ownsTransaction)
                        {
                            await _uow.RollbackAsync(ct);
                        }

                        result.SkippedAlreadyLinkedLines++;
                        result.SkippedLines++;
                        continue;
                    }

                    if (line.DuplicateStatus is BankStatementDuplicateStatus.StrongDuplicateSkipped
                        or BankStatementDuplicateStatus.SuspectedDuplicate
                        or BankStatementDuplicateStatus.ConfirmedDuplicate
                        or BankStatementDuplicateStatus.InactiveDuplicate
                        || line.ExcludedFromAnalytics)
                    {
                        if (ownsTransaction)
                        {
                            await _uow.RollbackAsync(ct);
                        }

                        result.SkippedDuplicateLines++;
                        result.SkippedLines++;
                        continue;
                    }

                    if (!line.Amount.HasValue || line.Amount.Value == decimal.Zero)
                    {
                        if (ownsTransaction)
                        {
                            await _uow.RollbackAsync(ct);
                        }

                        result.SkippedNonPostableLines++;
                        result.SkippedLines++;
                        continue;
                    }

                    // Unlike the other checks, this one throws instead of skipping. With an owned
                    // transaction the throw lands in the catch below and the line counts as a
                    // failed write. Otherwise it aborts the whole run. Because the ref is
                    // non-blank past this point, the key fallback chain below always uses the
                    // line's own ref.
                    if (string.IsNullOrWhiteSpace(line.FinancialAccountExternalRef))
                    {
                        if (ownsTransaction)
                        {
                            await _uow.RollbackAsync(ct);
                        }

                        throw new InvalidOperationException(
                            $"Line {line.Id} has no FinancialAccountExternalRef set. " +
                            $"This is required for consistent deduplication to prevent duplicates. " +
                            $"The line must be edited to assign the correct financial account. " +
                            $"Use the import account hint: {accountFingerprint}");
                    }

                    // The source id is the line id in "N" format, the same form used for the
                    // written transaction, the repair lookup and deletes by source.
                    var deduplication = await _ledgerDeduplication.EvaluateAsync(
                        new FinancialTransactionDeduplicationRequest
                        {
                            TenantId = tenantId,
                            BankAccountFingerprint = accountFingerprint,
                            SourceType = "bank_statement_line",
                            SourceId = line.Id.Value.ToString("N"),
                            Line = line,
                        },
                        ct);

                    // An existing ledger transaction already represents this movement. The line is
                    // linked to it and committed without writing a new one, and it counts as
                    // already linked rather than posted.
                    if (deduplication.ShouldLinkExisting && deduplication.ExistingFinancialTransactionId.HasValue)
                    {
                        var existingLinkedRows = await _imports.LinkLineToFinancialTransactionAsync(
                            tenantId,
                            request.ImportId,
                            line.Id.Value,
                            deduplication.ExistingFinancialTransactionId.Value,
                            ct);
                        // Zero affected rows means the link did not take. The line is rolled back
                        // and counted as a link failure.
                        if (existingLinkedRows <= 0)
                        {
                            if (ownsTransaction)
                            {
                                await _uow.RollbackAsync(ct);
                            }

                            result.FailedLinkLines++;
                            result.FailedLines++;
                            continue;
                        }

                        if (ownsTransaction)
                        {
                            await _uow.CommitAsync(ct);
                        }

                        result.SkippedAlreadyLinkedLines++;
                        result.SkippedLines++;
                        continue;
                    }

                    // Ambiguous and potential duplicates are both skipped without writing or
                    // linking, so the line stays unlinked.
                    if (deduplication.Status == FinancialMovementDeduplicationStatus.AmbiguousDuplicate)
                    {
                        if (ownsTransaction)
                        {
                            await _uow.RollbackAsync(ct);
                        }

                        result.SkippedDuplicateLines++;
                        result.SkippedLines++;
                        continue;
                    }

                    if (deduplication.Status == FinancialMovementDeduplicationStatus.PotentialDuplicate)
                    {
                        if (ownsTransaction)
                        {
                            await _uow.RollbackAsync(ct);
                        }

                        result.SkippedDuplicateLines++;
                        result.SkippedLines++;
                        continue;
                    }

                    // AI hints stored on the line are passed as hints only. The classifier's
                    // result decides the nature and direction that are written.
                    var classification = _classifier.ClassifyBankStatementLine(new BankStatementTransactionClassificationInput
                    {
                        TenantId = tenantId,
                        ImportId = request.ImportId,
                        LineId = line.Id,
                        Description = line.Description,
                        Origin = line.Origin,
                        MovType = line.MovType,
                        Amount = line.Amount,
                        CategoryHint = line.AiCategory,
                        NatureHint = line.AiNature,
                        ConfidenceHint = line.AiConfidence,
                        SourceHint = line.ClassificationSource,
                        VersionHint = line.ClassificationVersion,
                    });

                    // Confidence is summed over classified lines, so the mean is the sum divided
                    // by ClassifiedLines. For example, 0.9 and 0.5 sum to 1.4 over 2 lines, a mean
                    // of 0.7. Lines that later fail or hit the feature flag are still included.
                    result.ClassifiedLines++;
                    result.TotalClassificationConfidence += classification.Confidence;
                    if (classification.Nature == TransactionNature.unknown)
                    {
                        result.UnknownClassifications++;
                    }

                    // A line's own currency wins, so " usd" becomes "USD". A blank line currency
                    // uses the import-level posting currency.
                    var lineCurrency = string.IsNullOrWhiteSpace(line.Currency)
                        ? postingCurrency
                        : line.Currency.Trim().ToUpperInvariant();
                    // Rounds to cents with midpoint away from zero: -12.345 becomes -12.35 and
                    // 12.344 becomes 12.34. The statement entry gets this value and the
                    // counter-entry its negation, so the pair always sums to zero.
                    var signedAmount = decimal.Round(line.Amount.Value, 2, MidpointRounding.AwayFromZero);
                    // Prefers AmountDate, then MovDate, then the current UTC time, and keeps only
                    // the date part. SpecifyKind later labels it UTC without shifting the clock
                    // value.
                    var occurredAt = (line.AmountDate ?? line.MovDate ?? DateTime.UtcNow).Date;
                    // A classified nature maps to the ref "nature:" followed by the enum name. An
                    // unknown nature leaves the counter-entry with a null account ref, and the
                    // writer then resolves an account itself.
                    var counterAccountExternalRef = classification.Nature != TransactionNature.unknown
                        ? $"nature:{classification.Nature}"
                        : null;

                    // Counts lines that reach the key and write stage, including those that then
                    // fail for lack of keys.
                    result.AttemptedLines++;
                    // Keeps only deduplication keys whose type and value are both non-blank.
                    var keys = deduplication.CandidateKeys
                        .Where(key => !string.IsNullOrWhiteSpace(key.KeyType) && !string.IsNullOrWhiteSpace(key.KeyValue))
                        .ToList();

                    // Builds keys from the line itself when deduplication supplied none. The
                    // line's ref is always non-blank here, so the hint and origin fallbacks in
                    // this argument are not reached in this method.
                    if (keys.Count == 0)
                    {
                        keys = BankStatementLedgerMovementKeyFactory.BuildPersistableKeys(
                            tenantId,
                            line,
                            BankStatementFinancialPostingService.ResolveStatementMovementExternalRef(line.FinancialAccountExternalRef)
                                ?? accountFingerprint
                                ?? FinancialAccountExternalRefBuilder.BuildFromStatementOrigin(line.Origin),
                            sourceType: "bank_statement_line",
                            sourceId: line.Id.Value.ToString("N")).ToList();
                    }

                    // A transaction without movement keys is not written. The line rolls back and
                    // counts as a failed write.
                    if (keys.Count == 0)
                    {
                        if (ownsTransaction)
                        {
                            await _uow.RollbackAsync(ct);
                        }

                        result.FailedWriteLines++;
                        result.FailedLines++;
                        continue;
                    }

                    // One transaction per line with two entries: the statement movement on the
                    // import's account and an equal, opposite counter-entry on the nature account.
                    // The reasons are stored as JSON text.
                    var write = await _writer.CreateAsync(new CreateFinancialTransactionRequest
                    {
                        TenantId = tenantId,
                        OccurredAtUtc = DateTime.SpecifyKind(occurredAt, DateTimeKind.Utc),
                        Direction = classification.Direction,
                        Nature = classification.Nature,
                        Currency = lineCurrency,
                        Description = string.IsNullOrWhiteSpace(line.Description)
                            ? $"Bank statement line {line.LineNo}"
                            : line.Description.Trim(),
                        SourceType = "bank_statement_line",
                        SourceId = line.Id.Value.ToString("N"),
                        ClassificationCategory = classification.Category,
                        ClassificationConfidence = classification.Confidence,
                        ClassificationSource = classification.Source,
                        ClassificationVersion = classification.Version,
                        ClassificationReasonsJson = JsonSerializer.Serialize(classification.Reasons),
                        MovementKeys = keys,
                        Entries =
                        [
                            new CreateFinancialEntryRequest
                            {
                                // Bound by the import hint, not the line's own ref. Changing the
                                // hint through ApplyImportAccountOverrideAsync therefore moves
                                // where later postings land.
                                FinancialAccountExternalRef = accountFingerprint,
                                Amount = signedAmount,
                                Currency = lineCurrency,
                                Description = "statement movement",
                                EntryKind = "statement_movement",
                            },
                            new CreateFinancialEntryRequest
                            {
                                FinancialAccountExternalRef = counterAccountExternalRef,
                                Amount = -signedAmount,
                                Currency = lineCurrency,
                                Description = "statement counter-entry",
                                EntryKind = "statement_counter_entry",
                                EntryNature = classification.Nature.ToString(),
                            },
                        ],
                    }, ct);

                    // The writer declined because of a feature flag. The line is rolled back and
                    // counted as skipped, not failed, so it does not clear Persisted.
                    if (write.SkippedByFeatureFlag)
                    {
                        if (ownsTransaction)
                        {
                            await _uow.RollbackAsync(ct);
                        }

                        result.SkippedByFeatureFlagLines++;
                        result.SkippedLines++;
                        continue;
                    }

                    // A write that persisted nothing or returned no id counts as a failed write,
                    // and the owned unit is rolled back.
                    if (!write.Persisted || !write.TransactionId.HasValue)
                    {
                        if (ownsTransaction)
                        {
                            await _uow.RollbackAsync(ct);
                        }

                        result.FailedWriteLines++;
                        result.FailedLines++;
                        continue;
                    }

                    // Only a counter. The transaction is still kept and linked below.
                    if (write.UsedUnmappedAccount)
                    {
                        result.UnmappedAccountWrites++;
                    }

                    // Links the line to the new transaction inside the same unit. On an owned
                    // transaction a failed link rolls back the write too, so no unlinked
                    // transaction is left behind. Inside a caller's transaction, the write stays
                    // pending under that transaction and only the counter records the failure.
                    var linkedRows = await _imports.LinkLineToFinancialTransactionAsync(
                        tenantId,
                        request.ImportId,
                        line.Id.Value,
                        write.TransactionId.Value,
                        ct);
                    if (linkedRows <= 0)
                    {
                        if (ownsTransaction)
                        {
                            await _uow.RollbackAsync(ct);
                        }

                        result.FailedLinkLines++;
                        result.FailedLines++;
                        continue;
                    }

                    // Each committed line is durable on its own, before the next line starts.
                    if (ownsTransaction)
                    {
                        await _uow.CommitAsync(ct);
                    }

                    result.PostedLines++;
                }
                catch (Exception)
                {
                    if (!ownsTransaction)
                    {
                        throw;
                    }

                    await _uow.RollbackAsync(ct);
                    result.FailedWriteLines++;
                    result.FailedLines++;
                }
            }

            // A short page is the last one, which saves a final empty query.
            if (lines.Count < PageSize)
            {
                break;
            }

            page++;
        }

        // Persisted means no line failed. Skipped lines, including duplicates and feature-flag
        // skips, do not make it false.
        result.Persisted = result.FailedLines == 0;
        return result;
    }

    /// <summary>
    /// Finds the account for a repaired statement entry by id. It tries the line's ref, then the
    /// import hint, then the caller's fallback, and returns the first ref that matches an existing
    /// account with a non-empty id. If none match, it uses the tenant's unmapped account in the
    /// given currency. A missing id there throws InvalidOperationException, which the repair loop
    /// records as invalid_financial_state.
    /// </summary>
    private async Task<Guid> ResolveRepairStatementAccountIdAsync(
        string tenantId,
        BankStatementLine line,
        BankStatementImport import,
        string currency,
        string? fallbackExternalRef,
        CancellationToken ct)
    {
        // Blank candidates are dropped and the rest trimmed. In the repair path the fallback is
        // itself the line-ref, hint or origin chain, so it adds a new candidate only when both
        // earlier refs are blank.
        var externalRefs = new[]
        {
            ResolveStatementMovementExternalRef(line.FinancialAccountExternalRef),
            ResolveStatementMovementExternalRef(import.AccountExternalRefHint),
            fallbackExternalRef,
        }
        .Where(value => !string.IsNullOrWhiteSpace(value))
        .Select(value => value!.Trim());

        foreach (var externalRef in externalRefs)
        {
            var existing = await _accounts.GetByExternalRefAsync(tenantId, externalRef, ct);
            if (existing?.Id is { } existingId && existingId != Guid.Empty)
            {
                return existingId;
            }
        }

        var account = await _accounts.EnsureUnmappedAccountAsync(tenantId, currency, ct);
        return account.Id is { } accountId && accountId != Guid.Empty
            ? accountId
            : throw new InvalidOperationException("Unable to resolve a financial account for repaired statement entry.");
    }

    /// <summary>
    /// Finds the counter-entry account by id. A known nature first looks up "nature:" plus the enum
    /// name. If that ref has no account, or the nature is unknown, it ensures a system nature
    /// account named after the enum value, including "unknown". So repaired counter-entries always
    /// get a concrete account id.
    /// </summary>
    private async Task<Guid> ResolveRepairCounterAccountIdAsync(
        string tenantId,
        TransactionNature nature,
        string currency,
        CancellationToken ct)
    {
        if (nature != TransactionNature.unknown)
        {
            var externalRef = $"nature:{nature}";
            var existing = await _accounts.GetByExternalRefAsync(tenantId, externalRef, ct);
            if (existing?.Id is { } existingId && existingId != Guid.Empty)
            {
                return existingId;
            }
        }

        var account = await _accounts.EnsureSystemNatureAccountAsync(
            tenantId,
            nature.ToString(),
            currency,
            ct);
        return account.Id is { } accountId && accountId != Guid.Empty
            ? accountId
            : throw new InvalidOperationException("Unable to resolve a counter-entry financial account for repaired statement entry.");
    }

    /// <summary>
    /// A transaction needs repair when it has an id but lacks an entry of kind statement_movement
    /// or statement_counter_entry (kinds compared case-insensitively). For example, a transaction
    /// with only a "Statement_Movement" entry needs repair, while one with both kinds plus others
    /// is healthy. Amounts and balance are not examined.
    /// </summary>
    private static bool NeedsLedgerRepair(FinancialTransaction transaction)
    {
        if (!transaction.Id.HasValue || transaction.Id.Value == Guid.Empty)
        {
            return false;
        }

        if (transaction.Entries == null || transaction.Entries.Count == 0)
        {
            return true;
        }

        var hasStatementMovement = transaction.Entries.Any(entry =>
            string.Equals(entry.EntryKind, "statement_movement", StringComparison.OrdinalIgnoreCase));
        var hasCounterEntry = transaction.Entries.Any(entry =>
            string.Equals(entry.EntryKind, "statement_counter_entry", StringComparison.OrdinalIgnoreCase));
        return !hasStatementMovement || !hasCounterEntry;
    }

    /// <summary>
    /// Rewrites the entries of ledger transactions for processed lines that are missing a required
    /// entry kind, without claiming the import. This method never calls BeginAsync, CommitAsync or
    /// RollbackAsync. Duplicate status and analytics exclusion are not checked: any processed line
    /// with an amount and a found transaction is a candidate.
    /// </summary>
    public async Task<BankStatementImportRepairMissingEntriesResult> RepairImportMissingEntriesAsync(
        BankStatementImportRepairMissingEntriesRequest request,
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
        // Not-found and deleted imports come back as results with a SkipReason instead of
        // exceptions.
        var import = await _imports.GetByIdAsync(tenantId, request.ImportId, ct);
        if (import?.Id == null || import.Id == Guid.Empty)
        {
            return new BankStatementImportRepairMissingEntriesResult
            {
                Persisted = false,
                ImportLoaded = false,
                SkipReason = "import_not_found",
            };
        }

        // An import whose ledger was deleted is left alone, so repair cannot recreate entries that
        // DeleteImportAsync removed.
        if (import.LedgerDeletedUtc != null)
        {
            return new BankStatementImportRepairMissingEntriesResult
            {
                Persisted = false,
                ImportLoaded = true,
                SkipReason = "import_deleted",
            };
        }

        var page = 1;
        var result = new BankStatementImportRepairMissingEntriesResult
        {
            ImportLoaded = true,
        };

        while (true)
        {
            var lines = await _imports.ListLinesByImportAsync(
                tenantId,
                request.ImportId,
                page,
                PageSize,
                BankStatementLineStatus.processed,
                reviewStatus: null,
                ct);
            if (lines.Count == 0)
            {
                break;
            }

            foreach (var line in lines)
            {
                ct.ThrowIfCancellationRequested();
                // Each evaluated line ends as skipped (unlinked, non-postable or healthy),
                // repaired or failed, unless cancellation escapes.
                result.EvaluatedLines++;

                // A line without an id cannot be matched to a source transaction, so it is grouped
                // with unlinked lines.
                if (!line.Id.HasValue || line.Id.Value == Guid.Empty)
                {
                    result.SkippedUnlinkedLines++;
                    continue;
                }

                if (!line.Amount.HasValue || line.Amount.Value == decimal.Zero)
                {
                    result.SkippedNonPostableLines++;
                    continue;
                }

                // Looks up the transaction by the line's stored id first. If that finds nothing,
                // it falls back to the source lookup by the line id in "N" format, which also
                // finds transactions that were written but never linked to the line.
                FinancialTransaction? existingTransaction = null;
                Guid? transactionId = line.FinancialTransactionId;
                if (transactionId.HasValue && transactionId.Value != Guid.Empty)
                {
                    existingTransaction = await _transactions.GetByIdAsync(tenantId, transactionId.Value, ct);
                }

                if (existingTransaction == null)
                {
                    existingTransaction = await _transactions.GetBySourceAsync(
                        tenantId,
                        "bank_statement_line",
                        line.Id.Value.ToString("N"),
                        ct);
                    // transactionId is replaced only when the source lookup found a transaction. A
                    // stored id that matched nothing and had no source match stays as it was.
                    if (existingTransaction?.Id is { } foundTransactionId && foundTransactionId != Guid.Empty)
                    {
                        transactionId = foundTransactionId;
                    }
                }

                // No ledger transaction exists for this line, so there is nothing to repair.
                // Posting, not repair, creates transactions.
                if (existingTransaction?.Id == null || existingTransaction.Id == Guid.Empty)
                {
                    result.SkippedUnlinkedLines++;
                    continue;
                }

                if (!NeedsLedgerRepair(existingTransaction))
                {
                    result.SkippedHealthyLines++;
                    continue;
                }

                try
                {
                    // The line is classified again from its current fields. The repaired
                    // transaction's nature, direction and counter account can therefore differ
                    // from what was first posted.
                    var classification = _classifier.ClassifyBankStatementLine(new BankStatementTransactionClassificationInput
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
                        SourceHint = line.ClassificationSource,
                        VersionHint = line.ClassificationVersion,
                    });
                    // The line currency wins. Otherwise the import currency, or "EUR" when it is
                    // null, is trimmed and upper-cased.
                    var lineCurrency = string.IsNullOrWhiteSpace(line.Currency)
                        ? (import.Currency ?? "EUR").Trim().ToUpperInvariant()
                        : line.Currency.Trim().ToUpperInvariant();
                    var signedAmount = decimal.Round(line.Amount.Value, 2, MidpointRounding.AwayFromZero);
                    var occurredAt = (line.AmountDate ?? line.MovDate ?? DateTime.UtcNow).Date;
                    // The line's ref, then the import hint, then a ref built from the statement
                    // origin. Posting instead always uses the import hint for the statement entry.
                    var effectiveAccountRef = ResolveStatementMovementExternalRef(line.FinancialAccountExternalRef)
                        ?? ResolveStatementMovementExternalRef(import.AccountExternalRefHint)
                        ?? FinancialAccountExternalRefBuilder.BuildFromStatementOrigin(line.Origin);
                    // Entries here are bound by resolved account id rather than by external ref,
                    // so the writer gets concrete accounts for both sides.
                    var effectiveAccountId = await ResolveRepairStatementAccountIdAsync(
                        tenantId,
                        line,
                        import,
                        lineCurrency,
                        effectiveAccountRef,
                        ct);
                    var counterAccountId = await ResolveRepairCounterAccountIdAsync(
                        tenantId,
                        classification.Nature,
                        lineCurrency,
                        ct);
                    // Keys are rebuilt from the line and the effective ref. Unlike posting, no
                    // deduplication keys are involved.
                    var movementKeys = BankStatementLedgerMovementKeyFactory.BuildPersistableKeys(
                        tenantId,
                        line,
                        effectiveAccountRef,
                        sourceType: "bank_statement_line",
                        sourceId: line.Id.Value.ToString("N")).ToList();
                    if (movementKeys.Count == 0)
                    {
                        movementKeys = BankStatementLedgerMovementKeyFactory.BuildPersistableKeys(
                            tenantId,
                            line,
                            ResolveStatementMovementExternalRef(line.FinancialAccountExternalRef)
                                ?? ResolveStatementMovementExternalRef(import.AccountExternalRefHint)
                                ?? FinancialAccountExternalRefBuilder.BuildFromStatementOrigin(line.Origin),
                            sourceType: "bank_statement_line",
                            sourceId: line.Id.Value.ToString("N")).ToList();
                    }

                    // Replaces the entries of the found transaction with the same two-entry shape
                    // posting writes: the rounded amount on the statement account and its negation
                    // on the counter account.
                    var repair = await _writer.RepairExistingAsync(existingTransaction.Id.Value, new CreateFinancialTransactionRequest
                    {
                        TenantId = tenantId,
                        OccurredAtUtc = DateTime.SpecifyKind(occurredAt, DateTimeKind.Utc),
                        Direction = classification.Direction,
                        Nature = classification.Nature,
                        Currency = lineCurrency,
                        Description = string.IsNullOrWhiteSpace(line.Description)
                            ? $"Bank statement line {line.LineNo}"
                            : line.Description.Trim(),
                        SourceType = "bank_statement_line",
                        SourceId = line.Id!.Value.ToString("N"),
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
                                FinancialAccountId = effectiveAccountId,
                                Amount = signedAmount,
                                Currency = lineCurrency,
                                Description = "statement movement",
                                EntryKind = "statement_movement",
                            },
                            new CreateFinancialEntryRequest
                            {
                                FinancialAccountId = counterAccountId,
                                Amount = -signedAmount,
                                Currency = lineCurrency,
                                Description = "statement counter-entry",
                                EntryKind = "statement_counter_entry",
                                EntryNature = classification.Nature.ToString(),
                            },
                        ],
                    }, ct);

                    // A feature-flag skip, a non-persisted result and a missing id are all
                    // reported under one failure code.
                    if (repair.SkippedByFeatureFlag || !repair.Persisted || repair.TransactionId == null)
                    {
                        result.FailedLines++;
                        AddRepairFailure(result, line, "writer_rejected_repair");
                        continue;
                    }

                    // Only lines with no stored transaction id are linked, to the id recovered by
                    // the source lookup. This attaches transactions that were written but never
                    // linked.
                    if (line.FinancialTransactionId == null || line.FinancialTransactionId == Guid.Empty)
                    {
                        if (transactionId.HasValue && transactionId.Value != Guid.Empty)
                        {
                            var linkedRows = await _imports.LinkLineToFinancialTransactionAsync(
                                tenantId,
                                request.ImportId,
                                line.Id.Value,
                                transactionId.Value,
                                ct);
                            if (linkedRows <= 0)
                            {
                                result.FailedLines++;
                                AddRepairFailure(result, line, "line_link_failed");
                                continue;
                            }
                        }
                    }

                    result.RepairedLines++;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (InvalidOperationException)
                {
                    result.FailedLines++;
                    AddRepairFailure(result, line, "invalid_financial_state");
                }
                catch
                {
                    result.FailedLines++;
                    AddRepairFailure(result, line, "unexpected_repair_error");
                }
            }

            if (lines.Count < PageSize)
            {
                break;
            }

            page++;
        }

        // Persisted means no line failed. Skipped lines do not make it false.
        result.Persisted = result.FailedLines == 0;
        return result;
    }

    /// <summary>
    /// Records one failure per line with its id (Guid.Empty if absent), line number and a fixed
    /// code.
    /// </summary>
    private static void AddRepairFailure(
        BankStatementImportRepairMissingEntriesResult result,
        BankStatementLine line,
        string code)
    {
        result.Failures.Add(new BankStatementImportRepairLineFailure
        {
            LineId = line.Id ?? Guid.Empty,
            LineNo = line.LineNo,
            Code = code,
        });
    }

    /// <summary>
    /// Deletes one line together with its allocations and its source-linked ledger transaction.
    /// Only broken lines qualify: a line with no AmountDate and no MovDate, or with a missing or
    /// zero amount. For example, a line with MovDate set and amount 10 is refused, while a dated
    /// line with amount 0 can be deleted.
    /// </summary>
    public async Task<BankStatementLineDeleteResult> DeleteImportLineAsync(
        BankStatementLineDeleteRequest request,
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

        if (request.LineId == Guid.Empty)
        {
            throw new InvalidOperationException("LineId is required.");
        }

        var tenantId = request.TenantId.Trim();
        // Fetches the single requested line through the batch lookup; an empty result means the
        // line is not in this import.
        var lines = await _imports.GetLinesByIdsAsync(tenantId, request.ImportId, [request.LineId], ct);
        var line = lines.FirstOrDefault();
        if (line == null)
        {
            return new BankStatementLineDeleteResult
            {
                Deleted = false,
                LineLoaded = false,
                SkipReason = "line_not_found",
            };
        }

        var hasMissingDate = line.AmountDate == null && line.MovDate == null;
        var hasMissingAmount = line.Amount == null || line.Amount.Value == decimal.Zero;
        if (!hasMissingDate && !hasMissingAmount)
        {
            return new BankStatementLineDeleteResult
            {
                Deleted = false,
                LineLoaded = true,
                SkipReason = "line_not_deletable",
            };
        }

        // Allocation removal, ledger deletion, line deletion and the summary refresh share one
        // transaction, so an owned rollback undoes all of them together.
        var ownsTransaction = _uow.Transaction == null;
        if (ownsTransaction)
        {
            await _uow.BeginAsync(ct);
        }

        try
        {
            // The null argument is where DeleteImportAsync passes the requesting user's id.
            var removedAllocations = await _allocations.RemoveActiveByStatementLineAsync(
                tenantId,
                request.LineId,
                null,
                ct);

            var removedLedgerTransaction = false;
            // The ledger step runs only when the line has a stored link, and it deletes by source
            // id (the line id in "N" format) rather than by the stored transaction id.
            if (line.FinancialTransactionId.HasValue && line.FinancialTransactionId.Value != Guid.Empty)
            {
                var deletedCount = await _transactions.DeleteBySourceAsync(
                    tenantId,
                    "bank_statement_line",
                    request.LineId.ToString("N"),
                    ct);
                removedLedgerTransaction = deletedCount > 0;
            }

            var deletedRows = await _imports.DeleteLineAsync(tenantId, request.ImportId, request.LineId, ct);
            // Zero deleted rows means the line vanished after it was read. The owned transaction
            // is rolled back and the result reports line_not_found.
            if (deletedRows <= 0)
            {
                if (ownsTransaction)
                {
                    await _uow.RollbackAsync(ct);
                }

                return new BankStatementLineDeleteResult
                {
                    Deleted = false,
                    LineLoaded = true,
                    RemovedLedgerTransaction = removedLedgerTransaction,
                    RemovedAllocations = removedAllocations,
                    SkipReason = "line_not_found",
                };
            }

            // Recalculates the import summary after the deletion, in the same transaction, so the
            // summary and the deletion commit together.
            var refreshed = await _imports.RefreshImportSummaryAsync(tenantId, request.ImportId, ct);

            if (ownsTransaction)
            {
                await _uow.CommitAsync(ct);
            }

            return new BankStatementLineDeleteResult
            {
                Deleted = true,
                LineLoaded = true,
                RemovedLedgerTransaction = removedLedgerTransaction,
                RemovedAllocations = removedAllocations,
                RefreshCount = refreshed,
            };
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
    /// Removes an import's ledger footprint without deleting its lines. For every line with an id
    /// it removes active allocations and the transaction found by source id. It then clears all
    /// lines' transaction ids and marks the import ledger-deleted with the requesting user, a
    /// reason and the current time. A second call reports already_deleted.
    /// </summary>
    public async Task<BankStatementImportDeleteResult> DeleteImportAsync(
        BankStatementImportDeleteRequest request,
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
        var import = await _imports.GetByIdAsync(tenantId, request.ImportId, ct);
        if (import?.Id == null || import.Id == Guid.Empty)
        {
            return new BankStatementImportDeleteResult
            {
                Deleted = false,
                ImportLoaded = false,
                SkipReason = "import_not_found",
            };
        }

        if (import.LedgerDeletedUtc != null)
        {
            return new BankStatementImportDeleteResult
            {
                Deleted = false,
                ImportLoaded = true,
                AlreadyDeleted = true,
                SkipReason = "already_deleted",
            };
        }

        // Collects the lines of every status before the transaction opens, so the later loop works
        // on this snapshot.
        var allLines = new List<BankStatementLine>();
        var linesPage = 1;
        while (true)
        {
            var page = await _imports.ListLinesByImportAsync(
                tenantId,
                request.ImportId,
                linesPage,
                PageSize,
                null,
                null,
                ct);
            if (page.Count == 0)
            {
                break;
            }

            allLines.AddRange(page);
            if (page.Count < PageSize)
            {
                break;
            }

            linesPage++;
        }

        // The per-line removals, the id clearing and the deletion mark commit or roll back as one
        // unit when owned.
        var ownsTransaction = _uow.Transaction == null;
        if (ownsTransaction)
        {
            await _uow.BeginAsync(ct);
        }

        try
        {
            var removedLedgerTransactions = 0;
            var removedAllocations = 0;

            foreach (var line in allLines)
            {
                if (line.Id != null && line.Id != Guid.Empty)
                {
                    removedAllocations += await _allocations.RemoveActiveByStatementLineAsync(
                        tenantId,
                        line.Id.Value,
                        request.RequestedByUserId,
                        ct);

                    // Only lines with a stored link trigger the ledger delete, which matches by
                    // source id like the single-line delete does.
                    if (line.FinancialTransactionId != null && line.FinancialTransactionId.Value != Guid.Empty)
                    {
                        removedLedgerTransactions += await _transactions.DeleteBySourceAsync(
                            tenantId,
                            "bank_statement_line",
                            line.Id.Value.ToString("N"),
                            ct);
                    }
                }
            }

            // Clears transaction ids on every line of the import, not just the lines whose
            // transactions were removed above.
            var clearedLines = await _imports.ClearFinancialTransactionIdsAsync(tenantId, request.ImportId, ct);

            // The reason defaults to "import_deleted". Setting LedgerDeletedUtc here is what makes
            // the repair method and a later delete return early.
            var markedDeleted = await _imports.MarkLedgerDeletedAsync(
                tenantId,
                request.ImportId,
                request.RequestedByUserId,
                request.Reason ?? "import_deleted",
                DateTimeOffset.UtcNow,
                ct);
            // Zero marked rows is treated as a concurrent delete. The owned rollback undoes this
            // call's removals as well.
            if (markedDeleted <= 0)
            {
                if (ownsTransaction)
                {
                    await _uow.RollbackAsync(ct);
                }

                return new BankStatementImportDeleteResult
                {
                    Deleted = false,
                    ImportLoaded = true,
                    SkipReason = "already_deleted",
                };
            }

            if (ownsTransaction)
            {
                await _uow.CommitAsync(ct);
            }

            return new BankStatementImportDeleteResult
            {
                Deleted = true,
                ImportLoaded = true,
                RemovedLedgerTransactions = removedLedgerTransactions,
                RemovedAllocations = removedAllocations,
                ClearedLines = clearedLines,
            };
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
    /// Sets or clears the import's AccountExternalRefHint, which PostImportAsync requires before it
    /// posts. A null or empty account id clears the hint. Any other id must resolve to an account
    /// with an ExternalRef. Optionally, already-written statement_movement entries of the import
    /// are rebound to that account.
    /// </summary>
    public async Task<BankStatementImportAccountOverrideResult> ApplyImportAccountOverrideAsync(
        BankStatementImportAccountOverrideRequest request,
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
        var ownsTransaction = _uow.Transaction == null;

        // Clearing blocks later posting of this import until a hint is set again. Cleared is
        // reported true even when no row changed, while Persisted reflects the row count.
        if (request.FinancialAccountId == null || request.FinancialAccountId == Guid.Empty)
        {
            if (ownsTransaction)
            {
                await _uow.BeginAsync(ct);
            }

            try
            {
                var cleared = await _imports.UpdateImportAccountExternalRefHintAsync(
                    tenantId,
                    request.ImportId,
                    accountExternalRefHint: null,
                    ct);

                if (ownsTransaction)
                {
                    await _uow.CommitAsync(ct);
                }

                return new BankStatementImportAccountOverrideResult
                {
                    Persisted = cleared > 0,
                    Cleared = true,
                    UpdatedImports = cleared,
                };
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

        // Account validation happens before any transaction opens, so the two error results below
        // never begin or roll back anything.
        var account = await _accounts.GetByIdAsync(tenantId, request.FinancialAccountId.Value, ct);
        if (account == null || account.Id == null || account.Id == Guid.Empty)
        {
            return new BankStatementImportAccountOverrideResult
            {
                Persisted = false,
                Error = "account_not_found",
            };
        }

        if (string.IsNullOrWhiteSpace(account.ExternalRef))
        {
            return new BankStatementImportAccountOverrideResult
            {
                Persisted = false,
                Error = "account_external_ref_missing",
            };
        }

        // The trimmed external ref becomes the hint that posting uses for its statement entries
        // and its deduplication fingerprint.
        var accountFingerprint = account.ExternalRef.Trim();

        if (ownsTransaction)
        {
            await _uow.BeginAsync(ct);
        }

        try
        {
            var updated = await _imports.UpdateImportAccountExternalRefHintAsync(
                tenantId,
                request.ImportId,
                accountFingerprint,
                ct);

            var reboundEntries = 0;
            // Without rebinding, entries that were already posted keep their previous account and
            // only later postings use the new hint. Rebinding works by account id, not by ref.
            if (request.RebindExistingTransactions)
            {
                reboundEntries = await _imports.RebindStatementMovementEntriesAccountAsync(
                    tenantId,
                    request.ImportId,
                    account.Id.Value,
                    ct);
            }

            if (ownsTransaction)
            {
                await _uow.CommitAsync(ct);
            }

            return new BankStatementImportAccountOverrideResult
            {
                Persisted = updated > 0,
                AccountExternalRefHint = accountFingerprint,
                UpdatedImports = updated,
                ReboundEntries = reboundEntries,
            };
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
    /// Returns the trimmed ref, or null for null or whitespace, so that ?? chains skip blank refs.
    /// For example, " ACC1 " becomes "ACC1" and "   " becomes null.
    /// </summary>
    private static string? ResolveStatementMovementExternalRef(string? externalRef)
    {
        if (!string.IsNullOrWhiteSpace(externalRef))
        {
            return externalRef.Trim();
        }

        return null;
    }
}
