using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Persistence;
using PririVel.Common.Financial;
using PririVel.Domain.Financial;
using Npgsql;

namespace PririVel.Application.Financial;

/// <summary>
/// Holds no state beyond the injected unit of work and repositories, so calls are coordinated only
/// through the unit of work's current transaction.
/// </summary>
public sealed class FinancialTransactionWriteService : IFinancialTransactionWriteService
{
    /// <summary>
    /// The shared unit of work: its Transaction property decides whether a method here begins and
    /// commits its own transaction or joins the caller's.
    /// </summary>
    private readonly IUnitOfWork _uow;
    private readonly IFinancialAccountRepository _accounts;
    private readonly IFinancialTransactionRepository _transactions;
    private readonly IFinancialTransactionMovementKeyRepository _movementKeys;

    public FinancialTransactionWriteService(
        IUnitOfWork uow,
        IFinancialAccountRepository accounts,
        IFinancialTransactionRepository transactions,
        IFinancialTransactionMovementKeyRepository movementKeys)
    {
        _uow = uow;
        _accounts = accounts;
        _transactions = transactions;
        _movementKeys = movementKeys;
    }

    public async Task<CreateFinancialTransactionResult> CreateAsync(
        CreateFinancialTransactionRequest request,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);

        // The tenant is trimmed later and used for every row; a blank tenant fails before any
        // lookup.
        if (string.IsNullOrWhiteSpace(request.TenantId))
            throw new InvalidOperationException("Financial transaction tenant_id is required.");

        // An empty entry list is rejected up front, so the insert and repair paths below always
        // receive at least one entry.
        if (request.Entries.Count == 0)
            throw new InvalidOperationException("Financial transaction must contain at least one entry.");

        var tenantId = request.TenantId.Trim();
        // A source identity counts only when both type and id are non-blank. With just one of them
        // the request is treated as having none, which disables the source lookup and the
        // source-aware duplicate handling below.
        var hasSourceIdentity = !string.IsNullOrWhiteSpace(request.SourceType)
            && !string.IsNullOrWhiteSpace(request.SourceId);
        var sourceType = hasSourceIdentity ? request.SourceType!.Trim() : null;
        var sourceId = hasSourceIdentity ? request.SourceId!.Trim() : null;
        // Only movement keys with a type and a value, whose type is not 'weak' in any casing, are
        // stored or used for duplicate detection. For example, keys typed 'Weak', 'strong' and a
        // blank type leave just the 'strong' one.
        var persistableMovementKeys = request.MovementKeys
            .Where(key => !string.IsNullOrWhiteSpace(key.KeyType)
                          && !string.IsNullOrWhiteSpace(key.KeyValue)
                          && !string.Equals(key.KeyType, "weak", StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (hasSourceIdentity)
        {
            // Idempotency by source: a transaction already stored for this tenant, type and id is
            // repaired with this request's entries and keys instead of a second one being
            // inserted.
            var existingBySourceId = (await _transactions.GetBySourceAsync(tenantId, sourceType!, sourceId!, ct))?.Id;
            if (existingBySourceId is { } existingId && existingId != Guid.Empty)
                return await RepairOrReturnExistingAsync(tenantId, existingId, request, persistableMovementKeys, resolveAccounts: true, ct);
        }

        // This check runs after the source lookup, so a resend for a bank statement line that is
        // already stored gets repaired even without keys. A new one must carry at least one key
        // that survived the filter.
        if (string.Equals(sourceType, "bank_statement_line", StringComparison.OrdinalIgnoreCase)
            && persistableMovementKeys.Count == 0)
        {
            throw new InvalidOperationException(
                "Bank statement transactions require at least one strong or medium movement key.");
        }

        // The transaction currency is trimmed and upper-cased, with EUR when blank. Entry
        // currencies fall back to it.
        var normalizedCurrency = NormalizeCurrency(request.Currency);
        var mappedEntries = new List<FinancialEntry>(request.Entries.Count);
        var usedUnmappedAccount = false;
        // When a transaction is already open, this call joins it. It neither commits nor rolls
        // back, and duplicate errors are rethrown to the caller instead of being resolved here.
        var ownsTransaction = _uow.Transaction == null;

        if (ownsTransaction)
            await _uow.BeginAsync(ct);

        try
        {
            foreach (var draft in request.Entries)
            {
                // Resolves to a reviewed account by id or external ref, else to the tenant's
                // unmapped account for the entry currency; the tenant is trimmed inside.
                var accountId = await ResolveAccountIdAsync(request.TenantId, normalizedCurrency, draft, ct);
                // The flag is set by any draft that carried no explicit account id.
                if (!draft.FinancialAccountId.HasValue || draft.FinancialAccountId.Value == Guid.Empty)
                    usedUnmappedAccount = true;

                mappedEntries.Add(new FinancialEntry
                {
                    TenantId = tenantId,
                    FinancialAccountId = accountId,
                    Amount = draft.Amount,
                    Currency = NormalizeCurrency(draft.Currency, normalizedCurrency),
                    Description = draft.Description,
                    EntryKind = string.IsNullOrWhiteSpace(draft.EntryKind) ? null : draft.EntryKind.Trim(),
                    EntryNature = string.IsNullOrWhiteSpace(draft.EntryNature) ? null : draft.EntryNature.Trim()
                });
            }

            if (mappedEntries.Count == 0)
                throw new InvalidOperationException("Financial transaction must contain at least one entry.");

            // Inserts the header and the mapped entries together; the returned row's Id links the
            // movement keys below.
            var inserted = await _transactions.InsertAsync(new FinancialTransaction
            {
                TenantId = tenantId,
                OccurredAtUtc = request.OccurredAtUtc,
                Direction = request.Direction,
                Nature = request.Nature,
                Currency = normalizedCurrency,
                Description = request.Description,
                ClassificationCategory = request.ClassificationCategory,
                ClassificationConfidence = request.ClassificationConfidence,
                ClassificationSource = request.ClassificationSource,
                ClassificationVersion = request.ClassificationVersion,
                ClassificationReasonsJson = request.ClassificationReasonsJson,
                SourceType = request.SourceType,
                SourceId = request.SourceId
            }, mappedEntries, ct);

            // Each key's source type and id fall back to the request's trimmed source, or to an
            // empty string when the request has none.
            var movementKeys = persistableMovementKeys
                .Select(key => new FinancialTransactionMovementKey
                {
                    TenantId = tenantId,
                    FinancialTransactionId = inserted.Id,
                    BankAccountFingerprint = string.IsNullOrWhiteSpace(key.BankAccountFingerprint) ? null : key.BankAccountFingerprint.Trim(),
                    KeyType = key.KeyType.Trim(),
                    KeyValue = key.KeyValue.Trim(),
                    Confidence = key.Confidence,
                    SourceType = string.IsNullOrWhiteSpace(key.SourceType) ? (request.SourceType?.Trim() ?? string.Empty) : key.SourceType.Trim(),
                    SourceId = string.IsNullOrWhiteSpace(key.SourceId) ? (request.SourceId?.Trim() ?? string.Empty) : key.SourceId.Trim()
                })
                .ToList();

            if (movementKeys.Count > 0)
            {
                // The returned list is compared by count: fewer stored keys than were sent means
                // some already existed.
                var insertedBusinessKeys = await _movementKeys.InsertAsync(movementKeys, ct);
                if (insertedBusinessKeys.Count != movementKeys.Count)
                {
                    // Raises a unique-violation PostgresException that names the movement-key
                    // business constraint. A count shortfall is then handled by the same duplicate
                    // catch blocks below as a real constraint error.
                    throw new PostgresException(
                        "duplicate key value violates unique constraint",
                        "ERROR",
                        "ERROR",
                        PostgresErrorCodes.UniqueViolation,
                        string.Empty,
                        string.Empty,
                        0,
                        0,
                        string.Empty,
                        string.Empty,
                        "public",
                        "financial_transaction_movement_keys",
                        string.Empty,
                        string.Empty,
                        "ux_financial_transaction_movement_keys_business",
                        string.Empty,
                        string.Empty,
                        string.Empty);
                }
            }

            // Commits only a transaction this call began.
            if (ownsTransaction)
                await _uow.CommitAsync(ct);

            return new CreateFinancialTransactionResult
            {
                Persisted = true,
                SkippedByFeatureFlag = false,
                UsedUnmappedAccount = usedUnmappedAccount,
                TransactionId = inserted.Id
            };
        }
        catch (PostgresException ex) when (hasSourceIdentity && ex.SqlState == PostgresErrorCodes.UniqueViolation)
        {
            // Reached for a duplicate when the request has a source identity. Inside a caller's
            // transaction the error is rethrown unchanged, since rolling back is the caller's
            // decision there.
            if (ownsTransaction)
            {
                await _uow.RollbackAsync(ct);
            }
            else
            {
                throw;
            }

            // After rollback the keys are looked up again. The first one attached to a transaction
            // names the stored transaction, which is then repaired with this request.
            if (persistableMovementKeys.Count > 0)
            {
                var existing = await _movementKeys.GetByKeysAsync(tenantId, persistableMovementKeys, ct);
                var transactionId = existing
                    .Where(key => key.FinancialTransactionId.HasValue && key.FinancialTransactionId.Value != Guid.Empty)
                    .Select(key => key.FinancialTransactionId!.Value)
                    .FirstOrDefault();
                if (transactionId != Guid.Empty)
                    return await RepairOrReturnExistingAsync(tenantId, transactionId, request, persistableMovementKeys, resolveAccounts: true, ct);
            }

            // With no key match, a transaction stored under the same source is returned as already
            // existing, without repair.
            var existingBySourceId = (await _transactions.GetBySourceAsync(tenantId, sourceType!, sourceId!, ct))?.Id;
            if (existingBySourceId is { } postgresExistingId && postgresExistingId != Guid.Empty)
            {
                return new CreateFinancialTransactionResult
                {
                    Persisted = true,
                    SkippedByFeatureFlag = false,
                    AlreadyExists = true,
                    UsedUnmappedAccount = false,
                    TransactionId = postgresExistingId
                };
            }

            // Neither lookup found the conflicting row, so the original unique violation
            // propagates.
            throw;
        }
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.UniqueViolation)
        {
            // Reached only for duplicates when the request has no source identity, since the
            // filter above takes the others; the same ownership rule applies.
            if (ownsTransaction)
            {
                await _uow.RollbackAsync(ct);
            }
            else
            {
                throw;
            }

            // A transaction already holding one of the keys is reported as existing but, unlike
            // the branch above, is not repaired.
            if (persistableMovementKeys.Count > 0)
            {
                var existing = await _movementKeys.GetByKeysAsync(tenantId, persistableMovementKeys, ct);
                var transactionId = existing
                    .Where(key => key.FinancialTransactionId.HasValue && key.FinancialTransactionId.Value != Guid.Empty)
                    .Select(key => key.FinancialTransactionId!.Value)
                    .FirstOrDefault();
                if (transactionId != Guid.Empty)
                {
                    return new CreateFinancialTransactionResult
                    {
                        Persisted = true,
                        SkippedByFeatureFlag = false,
                        AlreadyExists = true,
                        UsedUnmappedAccount = false,
                        TransactionId = transactionId
                    };
                }
            }

            if (hasSourceIdentity)
            {
                var existingBySourceId = (await _transactions.GetBySourceAsync(tenantId, sourceType!, sourceId!, ct))?.Id;
                if (existingBySourceId is { } postgresExistingId && postgresExistingId != Guid.Empty)
                {
                    return new CreateFinancialTransactionResult
                    {
                        Persisted = true,
                        SkippedByFeatureFlag = false,
                        AlreadyExists = true,
                        UsedUnmappedAccount = false,
                        TransactionId = postgresExistingId
                    };
                }
            }

            throw;
        }
        catch
        {
            // Any other failure, including account resolution inside the loop, rolls back an owned
            // transaction and rethrows.
            if (ownsTransaction)
                await _uow.RollbackAsync(ct);

            throw;
        }
    }

    /// <summary>
    /// The public repair entry point for a known transaction id. Unlike the create path it passes
    /// resolveAccounts false, so every entry needs an explicit account id, and that id is compared
    /// as given without the reviewed-status lookup.
    /// </summary>
    public async Task<CreateFinancialTransactionResult> RepairExistingAsync(
        Guid transactionId,
        CreateFinancialTransactionRequest request,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (transactionId == Guid.Empty)
            throw new InvalidOperationException("Financial transaction id is required.");
        if (string.IsNullOrWhiteSpace(request.TenantId))
            throw new InvalidOperationException("Financial transaction tenant_id is required.");
        if (request.Entries.Count == 0)
            throw new InvalidOperationException("Financial transaction must contain at least one entry.");

        var tenantId = request.TenantId.Trim();
        // Uses the same movement-key filter as CreateAsync, so repair ignores weak and incomplete
        // keys too.
        var persistableMovementKeys = request.MovementKeys
            .Where(key => !string.IsNullOrWhiteSpace(key.KeyType)
                          && !string.IsNullOrWhiteSpace(key.KeyValue)
                          && !string.Equals(key.KeyType, "weak", StringComparison.OrdinalIgnoreCase))
            .ToList();

        return await RepairOrReturnExistingAsync(tenantId, transactionId, request, persistableMovementKeys, resolveAccounts: false, ct);
    }

    /// <summary>
    /// Adds missing entries and movement keys to an existing transaction and aligns its source
    /// identity. Values that already exist are never altered. An entry that conflicts with the
    /// request throws, and a missing transaction throws. The result always has AlreadyExists set.
    /// A request from CreateAsync has its accounts resolved as on creation.
    /// </summary>
    private async Task<CreateFinancialTransactionResult> RepairOrReturnExistingAsync(
        string tenantId,
        Guid transactionId,
        CreateFinancialTransactionRequest request,
        IReadOnlyList<FinancialTransactionMovementKey> persistableMovementKeys,
        bool resolveAccounts,
        CancellationToken ct)
    {
        // This first read happens outside any lock and transaction, to decide cheaply whether
        // anything needs writing.
        var existing = await _transactions.GetByIdAsync(tenantId, transactionId, ct);
        if (existing?.Id is not { } existingId || existingId == Guid.Empty)
        {
            throw new InvalidOperationException(
                $"Unable to repair existing financial transaction {transactionId} because it no longer exists.");
        }

        // Expected entries are built in request order, one per request entry. That lets the loop
        // below pair expectedEntries[i] with request.Entries[i].
        var expectedEntries = BuildExpectedRepairEntries(request.Entries, tenantId, request.Currency, resolveAccounts);
        // With resolveAccounts, the Guid.Empty placeholders are replaced and explicit ids are
        // checked again, using the same rules as on creation. The comparison then uses the account
        // an insert would have used.
        for (var i = 0; resolveAccounts && i < expectedEntries.Count; i++)
        {
            expectedEntries[i].FinancialAccountId = await ResolveAccountIdAsync(
                tenantId, NormalizeCurrency(request.Currency), request.Entries[i], ct);
        }
        // Validates the expected entries against the domain rules on a bare header that has only
        // tenant and currency, before anything is compared or written.
        FinancialTransactionRules.EnsureCanPersist(
            new FinancialTransaction
            {
                TenantId = tenantId,
                Currency = NormalizeCurrency(request.Currency)
            },
            expectedEntries);

        // Preview pass: missing entries, missing keys and the source mismatch are computed without
        // a lock. If none needs writing, the stored transaction is only verified and returned.
        var previewMissingEntries = BuildMissingEntries(existing.Entries, expectedEntries);
        var previewMissingMovementKeys = await BuildMissingMovementKeysAsync(tenantId, persistableMovementKeys, ct);
        var requestedSourceType = NormalizeSourceIdentityPart(request.SourceType);
        var requestedSourceId = NormalizeSourceIdentityPart(request.SourceId);
        var hasRequestedSourceIdentity = requestedSourceType is not null && requestedSourceId is not null;
        var previewNeedsSourceIdentityRepair = hasRequestedSourceIdentity
            && HasSourceIdentityMismatch(existing.SourceType, existing.SourceId, requestedSourceType, requestedSourceId);
        if (previewMissingEntries.Count == 0
            && previewMissingMovementKeys.Count == 0
            && !previewNeedsSourceIdentityRepair)
        {
            // Even when nothing is missing, the stored entries must satisfy the domain rules and
            // match every expected entry, or this throws.
            EnsureRepairComplete(existing, expectedEntries);
            return new CreateFinancialTransactionResult
            {
                Persisted = true,
                SkippedByFeatureFlag = false,
                AlreadyExists = true,
                UsedUnmappedAccount = false,
                TransactionId = transactionId
            };
        }

        var ownsTransaction = _uow.Transaction == null;
        if (ownsTransaction)
        {
            await _uow.BeginAsync(ct);
        }

        try
        {
            // Takes the repair lock for this transaction, then re-reads and recomputes everything,
            // because another writer may have changed the rows since the preview.
            await _transactions.AcquireRepairLockAsync(tenantId, transactionId, ct);

            existing = await _transactions.GetByIdAsync(tenantId, transactionId, ct);
            if (existing?.Id is not { } lockedExistingId || lockedExistingId == Guid.Empty)
            {
                if (ownsTransaction)
                {
                    await _uow.RollbackAsync(ct);
                }
                throw new InvalidOperationException(
                    $"Unable to repair existing financial transaction {transactionId} because it no longer exists.");
            }

            var missingEntries = BuildMissingEntries(existing.Entries, expectedEntries);
            var missingMovementKeys = await BuildMissingMovementKeysAsync(tenantId, persistableMovementKeys, ct);
            var needsSourceIdentityRepair = hasRequestedSourceIdentity
                && HasSourceIdentityMismatch(existing.SourceType, existing.SourceId, requestedSourceType, requestedSourceId);
            // The repair is already complete under the lock. Nothing was written, so an owned
            // transaction is rolled back rather than committed.
            if (missingEntries.Count == 0 && missingMovementKeys.Count == 0 && !needsSourceIdentityRepair)
            {
                EnsureRepairComplete(existing, expectedEntries);
                if (ownsTransaction)
                {
                    await _uow.RollbackAsync(ct);
                }
                return new CreateFinancialTransactionResult
                {
                    Persisted = true,
                    SkippedByFeatureFlag = false,
                    AlreadyExists = true,
                    UsedUnmappedAccount = false,
                    TransactionId = transactionId
                };
            }

            if (missingEntries.Count > 0)
            {
                // The repository reports how many entries it stored; any shortfall aborts the
                // repair.
                var insertedEntries = await _transactions.InsertEntriesAsync(tenantId, transactionId, missingEntries, ct);
                if (insertedEntries != missingEntries.Count)
                {
                    throw new InvalidOperationException("Financial transaction repair did not persist every missing entry.");
                }
            }

            if (missingMovementKeys.Count > 0)
            {
                // Keys from BuildMissingMovementKeysAsync are new objects without a transaction
                // id, so tenant and the repaired transaction are assigned before insert.
                foreach (var key in missingMovementKeys)
                {
                    key.TenantId = tenantId;
                    key.FinancialTransactionId = transactionId;
                }

                var insertedMovementKeys = await _movementKeys.InsertAsync(missingMovementKeys, ct);
                if (insertedMovementKeys.Count != missingMovementKeys.Count)
                {
                    throw new InvalidOperationException("Financial transaction repair did not persist every missing movement key.");
                }
            }

            // Decides from the locked re-read; only exactly one updated row is accepted.
            if (hasRequestedSourceIdentity
                && HasSourceIdentityMismatch(existing.SourceType, existing.SourceId, requestedSourceType, requestedSourceId))
            {
                var updatedSourceIdentity = await _transactions.UpdateSourceIdentityAsync(
                    tenantId,
                    transactionId,
                    requestedSourceType!,
                    requestedSourceId!,
                    ct);
                if (updatedSourceIdentity != 1)
                {
                    throw new InvalidOperationException("Financial transaction repair did not update the source identity.");
                }
            }

            // Reads the transaction again after writing, so that verification sees the stored rows
            // and not the in-memory lists.
            var repaired = await _transactions.GetByIdAsync(tenantId, transactionId, ct);
            if (repaired?.Id is not { } repairedId || repairedId == Guid.Empty)
            {
                throw new InvalidOperationException("Financial transaction disappeared while validating the repair.");
            }

            EnsureRepairComplete(repaired, expectedEntries);

            if (ownsTransaction)
            {
                await _uow.CommitAsync(ct);
            }

            return new CreateFinancialTransactionResult
            {
                Persisted = true,
                SkippedByFeatureFlag = false,
                AlreadyExists = true,
                UsedUnmappedAccount = false,
                TransactionId = transactionId
            };
        }
        catch
        {
            // Any failure, including the count checks above, rolls back an owned transaction. In a
            // caller's transaction only the exception propagates.
            if (ownsTransaction)
            {
                await _uow.RollbackAsync(ct);
            }

            throw;
        }
    }

    /// <summary>
    /// Trims a source type or id and maps blank to null, so null and whitespace compare equal in
    /// the mismatch check.
    /// </summary>
    private static string? NormalizeSourceIdentityPart(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var normalized = value.Trim();
        return normalized.Length == 0 ? null : normalized;
    }

    private static bool HasSourceIdentityMismatch(
        string? existingSourceType,
        string? existingSourceId,
        string? requestedSourceType,
        string? requestedSourceId)
    {
        // Compares case-insensitively after normalizing the stored values; the requested parts are
        // passed in already normalized. Example: stored 'Bank_Statement_Line' and ' 42 ' against
        // requested 'bank_statement_line' and '42' give no mismatch, while a stored null id
        // against '42' does.
        return !string.Equals(
            NormalizeSourceIdentityPart(existingSourceType),
            requestedSourceType,
            StringComparison.OrdinalIgnoreCase)
            || !string.Equals(
                NormalizeSourceIdentityPart(existingSourceId),
                requestedSourceId,
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the requested keys whose signature no stored key of the tenant has. A stored key
    /// counts as present whichever transaction it belongs to.
    /// </summary>
    private async Task<List<FinancialTransactionMovementKey>> BuildMissingMovementKeysAsync(
        string tenantId,
        IReadOnlyList<FinancialTransactionMovementKey> requestedKeys,
        CancellationToken ct)
    {
        // Filters again with the create-path rule and normalizes, so signatures are built from
        // trimmed values.
        var normalizedRequestedKeys = requestedKeys
            .Where(key => !string.IsNullOrWhiteSpace(key.KeyType)
                          && !string.IsNullOrWhiteSpace(key.KeyValue)
                          && !string.Equals(key.KeyType, "weak", StringComparison.OrdinalIgnoreCase))
            .Select(NormalizeKey)
            .ToList();

        if (normalizedRequestedKeys.Count == 0)
        {
            return [];
        }

        // Stored keys are normalized the same way as the requested ones before their signatures
        // are taken, so formatting differences do not count as missing.
        var existingKeys = await _movementKeys.GetByKeysAsync(tenantId, normalizedRequestedKeys, ct);
        var existingSignatures = existingKeys
            .Select(NormalizeKey)
            .Select(GetKeySignature)
            .ToHashSet(StringComparer.Ordinal);

        // Missing keys are copied into new objects that carry no Id or transaction id; the caller
        // assigns the transaction.
        return normalizedRequestedKeys
            .Where(key => !existingSignatures.Contains(GetKeySignature(key)))
            .Select(key => new FinancialTransactionMovementKey
            {
                TenantId = tenantId,
                BankAccountFingerprint = key.BankAccountFingerprint,
                KeyType = key.KeyType,
                KeyValue = key.KeyValue,
                Confidence = key.Confidence,
                SourceType = key.SourceType,
                SourceId = key.SourceId
            })
            .ToList();
    }

    /// <summary>
    /// Repair needs explicit account ids because it cannot fall back to the unmapped account,
    /// unless the caller resolves them afterwards the same way as on creation. A non-blank
    /// entry_kind may appear at most once, case-insensitive, since entries are matched to existing
    /// ones by that kind.
    /// </summary>
    private static List<FinancialEntry> BuildExpectedRepairEntries(
        IReadOnlyList<CreateFinancialEntryRequest> requestedEntries,
        string tenantId,
        string transactionCurrency,
        bool accountsResolvedLater)
    {
        var expectedEntries = new List<FinancialEntry>(requestedEntries.Count);
        foreach (var entry in requestedEntries)
        {
            // A missing id becomes Guid.Empty, which is allowed only when the caller resolves
            // accounts afterwards.
            var accountId = entry.FinancialAccountId ?? Guid.Empty;
            if (accountId == Guid.Empty && !accountsResolvedLater)
            {
                throw new InvalidOperationException(
                    "Financial transaction repair requires an explicit account_id for every expected entry.");
            }

            // Currency falls back from the entry to the transaction currency and then to EUR; the
            // entry kind is trimmed or null.
            expectedEntries.Add(new FinancialEntry
            {
                TenantId = tenantId,
                FinancialAccountId = accountId,
                Amount = entry.Amount,
                Currency = NormalizeCurrency(entry.Currency, NormalizeCurrency(transactionCurrency)),
                Description = entry.Description,
                EntryKind = NormalizeEntryKind(entry.EntryKind),
                EntryNature = string.IsNullOrWhiteSpace(entry.EntryNature) ? null : entry.EntryNature.Trim()
            });
        }

        // Kinds are grouped case-insensitively, so 'Fee' and ' fee ' (trimmed to 'fee') count as a
        // duplicate and the repair is rejected.
        var duplicatedEntryKind = expectedEntries
            .Where(entry => !string.IsNullOrWhiteSpace(entry.EntryKind))
            .GroupBy(entry => entry.EntryKind!, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(group => group.Count() > 1);
        if (duplicatedEntryKind is not null)
        {
            throw new InvalidOperationException(
                $"Financial transaction repair contains duplicate entry_kind '{duplicatedEntryKind.Key}'.");
        }

        return expectedEntries;
    }

    private static List<FinancialEntry> BuildMissingEntries(
        IReadOnlyList<FinancialEntry> existingEntries,
        IReadOnlyList<FinancialEntry> expectedEntries)
    {
        // Entries that carry a kind are matched to stored ones by kind only, and their financial
        // values must then agree. Entries without a kind match any stored entry with equal tenant,
        // account, amount and currency.
        if (expectedEntries.Count == 0)
        {
            return [];
        }

        var missingEntries = new List<FinancialEntry>();
        foreach (var expected in expectedEntries)
        {
            // Example: expected kind 'fee' finds stored 'Fee'. If the amounts differ this throws
            // rather than adding a second fee entry.
            var found = !string.IsNullOrWhiteSpace(expected.EntryKind)
                ? existingEntries.FirstOrDefault(entry =>
                    string.Equals(NormalizeEntryKind(entry.EntryKind), expected.EntryKind, StringComparison.OrdinalIgnoreCase))
                : null;

            if (found is not null)
            {
                if (!EntryFinanciallyMatches(found, expected))
                {
                    throw new InvalidOperationException(
                        $"Existing financial entry '{expected.EntryKind}' conflicts with the expected repair values.");
                }

                continue;
            }

            // A kind not found among the stored entries is always missing. A kindless entry is
            // missing only when no stored entry matches it financially, so two identical kindless
            // expected entries can both be satisfied by one stored entry.
            var exactMatch = !string.IsNullOrWhiteSpace(expected.EntryKind)
                ? null
                : existingEntries.FirstOrDefault(existing => EntryFinanciallyMatches(existing, expected));
            if (exactMatch is null)
            {
                missingEntries.Add(expected);
            }
        }

        return missingEntries;
    }

    /// <summary>
    /// Runs the domain rules on the stored entries. It then requires each expected entry to have a
    /// stored counterpart with the same financial values, and the same kind when one is expected;
    /// description and entry nature are not compared.
    /// </summary>
    private static void EnsureRepairComplete(
        FinancialTransaction repaired,
        IReadOnlyList<FinancialEntry> expectedEntries)
    {
        FinancialTransactionRules.EnsureCanPersist(repaired, repaired.Entries);

        foreach (var expected in expectedEntries)
        {
            var exists = repaired.Entries.Any(actual =>
                (string.IsNullOrWhiteSpace(expected.EntryKind)
                    || string.Equals(NormalizeEntryKind(actual.EntryKind), expected.EntryKind, StringComparison.OrdinalIgnoreCase))
                && EntryFinanciallyMatches(actual, expected));
            if (!exists)
            {
                throw new InvalidOperationException(
                    $"Financial transaction repair is incomplete for entry_kind '{expected.EntryKind ?? "(unspecified)"}'.");
            }
        }
    }

    /// <summary>
    /// Tenant is compared trimmed and case-sensitive, and currency after normalization, so a stored
    /// blank currency equals an expected 'EUR'.
    /// </summary>
    private static bool EntryFinanciallyMatches(FinancialEntry actual, FinancialEntry expected)
    {
        return string.Equals(actual.TenantId.Trim(), expected.TenantId.Trim(), StringComparison.Ordinal)
            && actual.FinancialAccountId == expected.FinancialAccountId
            && actual.Amount == expected.Amount
            && string.Equals(NormalizeCurrency(actual.Currency), NormalizeCurrency(expected.Currency), StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns a copy with trimmed type, value, source type and source id and a normalized
    /// fingerprint; the input key object is not modified.
    /// </summary>
    private static FinancialTransactionMovementKey NormalizeKey(FinancialTransactionMovementKey key)
    {
        return new FinancialTransactionMovementKey
        {
            Id = key.Id,
            TenantId = key.TenantId,
            FinancialTransactionId = key.FinancialTransactionId,
            BankAccountFingerprint = FinancialAccountExternalRefBuilder.NormalizeExternalRef(key.BankAccountFingerprint),
            KeyType = key.KeyType.Trim(),
            KeyValue = key.KeyValue.Trim(),
            Confidence = key.Confidence,
            SourceType = key.SourceType.Trim(),
            SourceId = key.SourceId.Trim()
        };
    }

    /// <summary>
    /// Builds the comparison key 'account|type|value'. A fingerprint that is blank or normalizes to
    /// null becomes '__unknown_account__', the type is lower-cased and the value keeps its case.
    /// Example: no fingerprint, type ' Strong ' and value ' ABC ' give
    /// '__unknown_account__|strong|ABC'.
    /// </summary>
    private static string GetKeySignature(FinancialTransactionMovementKey key)
    {
        var account = string.IsNullOrWhiteSpace(key.BankAccountFingerprint)
            ? "__unknown_account__"
            : FinancialAccountExternalRefBuilder.NormalizeExternalRef(key.BankAccountFingerprint)
                ?? "__unknown_account__";
        return $"{account}|{key.KeyType.Trim().ToLowerInvariant()}|{key.KeyValue.Trim()}";
    }

    /// <summary>
    /// Trims a kind and maps blank to null, so stored and expected kinds are compared in the same
    /// form.
    /// </summary>
    private static string? NormalizeEntryKind(string? entryKind)
    {
        if (string.IsNullOrWhiteSpace(entryKind))
        {
            return null;
        }

        return entryKind.Trim();
    }

    /// <summary>
    /// Tries the explicit account id first, then the external ref. Each is used only if the
    /// tenant's account exists and is reviewed; otherwise the tenant's unmapped account for the
    /// currency is ensured. Example: a draft with an unreviewed account id and no ref resolves to
    /// the unmapped account for its currency.
    /// </summary>
    private async Task<Guid> ResolveAccountIdAsync(
        string tenantId,
        string transactionCurrency,
        CreateFinancialEntryRequest draft,
        CancellationToken ct)
    {
        if (draft.FinancialAccountId is { } accountId && accountId != Guid.Empty)
        {
            var existing = await _accounts.GetByIdAsync(tenantId.Trim(), draft.FinancialAccountId.Value, ct);
            if (existing?.Id is { } existingId
                && existingId != Guid.Empty
                && existing.ReviewStatus == FinancialAccountReviewStatus.reviewed)
            {
                return existingId;
            }
        }

        if (!string.IsNullOrWhiteSpace(draft.FinancialAccountExternalRef))
        {
            var existing = await _accounts.GetByExternalRefAsync(tenantId.Trim(), draft.FinancialAccountExternalRef.Trim(), ct);
            if (existing?.Id is { } existingId
                && existingId != Guid.Empty
                && existing.ReviewStatus == FinancialAccountReviewStatus.reviewed)
            {
                return existingId;
            }
        }

        // The unmapped account uses the entry's own currency, falling back to the transaction
        // currency passed in.
        var currency = NormalizeCurrency(draft.Currency, transactionCurrency);
        var unmapped = await _accounts.EnsureUnmappedAccountAsync(tenantId.Trim(), currency, ct);
        // A missing id on the ensured account is raised as an error rather than returned as
        // Guid.Empty.
        if (unmapped.Id is not { } unmappedId || unmappedId == Guid.Empty)
            throw new InvalidOperationException("Unmapped financial account id is required.");

        return unmappedId;
    }

    /// <summary>
    /// Trims and upper-cases a code without validating it: ' usd ' gives 'USD', and blank input
    /// gives the trimmed, upper-cased fallback, which is 'EUR' by default.
    /// </summary>
    private static string NormalizeCurrency(string? raw, string fallback = "EUR")
    {
        if (string.IsNullOrWhiteSpace(raw))
            return fallback.Trim().ToUpperInvariant();

        return raw.Trim().ToUpperInvariant();
    }
}
