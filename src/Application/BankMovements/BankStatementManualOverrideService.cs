/*
 * Applies an operator's category, tags and optional account choice to one statement line, then
 * carries the outcome into the linked ledger transaction. Any chosen account is validated before
 * any write. Then, in a transaction owned only when none is active, the manual classification is
 * stored and the line is reloaded, reclassified with manual hints and updated with the outcome. A
 * chosen account replaces the line's external ref and rebinds the statement movement entry of a
 * linked transaction, and a linked transaction also receives the new classification.
 */
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Financial;
using PririVel.Domain.BankMovements;
using System.Linq;
using System.Text.Json;

namespace PririVel.Application.BankMovements;

/// <summary>
/// Persists one operator categorization and optional account reassignment
/// and then propagates both the reviewed line and its materialized
/// ledger entries in one transaction.
/// </summary>
public sealed class BankStatementManualOverrideService : PririVel.Abstractions.Application.IBankStatementManualOverrideService
{
    private readonly IUnitOfWork _uow;
    private readonly IBankStatementImportRepository _imports;
    private readonly IFinancialAccountRepository _accounts;
    private readonly ITransactionClassificationService _classifier;
    private readonly IFinancialTransactionRepository _transactions;

    public BankStatementManualOverrideService(
        IUnitOfWork uow,
        IBankStatementImportRepository imports,
        IFinancialAccountRepository accounts,
        ITransactionClassificationService classifier,
        IFinancialTransactionRepository transactions)
    {
        _uow = uow;
        _imports = imports;
        _accounts = accounts;
        _classifier = classifier;
        _transactions = transactions;
    }

    public async Task<BankStatementManualOverrideResult> ApplyAsync(
        BankStatementManualOverrideRequest request,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (string.IsNullOrWhiteSpace(request.TenantId)) throw new InvalidOperationException("TenantId is required.");
        if (request.ImportId == Guid.Empty) throw new InvalidOperationException("ImportId is required.");
        if (request.LineId == Guid.Empty) throw new InvalidOperationException("LineId is required.");

        var tenantId = request.TenantId.Trim();
        FinancialAccount? selectedAccount = null;

        if (request.FinancialAccountId is { } selectedAccountId && selectedAccountId != Guid.Empty)
        {
            // A delegated operator can only choose a reviewed, active account that has
            // an external bank reference. This prevents arbitrary tenant accounts from
            // being attached to a statement movement by UUID alone.
            selectedAccount = await _accounts.GetByIdAsync(tenantId, request.FinancialAccountId.Value, ct);
            // A null account or an empty id is treated as not found.
            if (selectedAccount?.Id is not { } selectedId || selectedId == Guid.Empty)
            {
                return new BankStatementManualOverrideResult { LineUpdated = false, LedgerUpdated = false, SkipReason = "account_not_found" };
            }

            if (selectedAccount.IsActive != true || selectedAccount.ReviewStatus != FinancialAccountReviewStatus.reviewed)
            {
                return new BankStatementManualOverrideResult { LineUpdated = false, LedgerUpdated = false, SkipReason = "account_not_available" };
            }

            if (string.IsNullOrWhiteSpace(selectedAccount.ExternalRef))
            {
                return new BankStatementManualOverrideResult { LineUpdated = false, LedgerUpdated = false, SkipReason = "account_external_ref_missing" };
            }
        }

        // The transaction starts only after validation, so rejected requests return before any
        // write.
        var ownsTransaction = _uow.Transaction is null;
        if (ownsTransaction) await _uow.BeginAsync(ct);
        try
        {
            var normalizedCategory = BankMovementClassificationCategories.NormalizeCategory(request.Category);

            // Persist the operator decision before re-classification so the same row is the source of truth.
            var updatedRows = await _imports.UpdateManualClassificationAsync(
                tenantId,
                request.ImportId,
                request.LineId,
                normalizedCategory,
                request.TagsJson,
                ct);
            if (updatedRows <= 0)
            {
                if (ownsTransaction) await _uow.RollbackAsync(ct);
                return new BankStatementManualOverrideResult { LineUpdated = false, LedgerUpdated = false, SkipReason = "line_not_found" };
            }

            // Reloading inside the same transaction lets classification read the row as it stands
            // after the update.
            var refreshedLines = await _imports.GetLinesByIdsAsync(tenantId, request.ImportId, [request.LineId], ct);
            var refreshed = refreshedLines.FirstOrDefault();
            if (refreshed is null)
            {
                if (ownsTransaction) await _uow.RollbackAsync(ct);
                return new BankStatementManualOverrideResult { LineUpdated = true, LedgerUpdated = false, SkipReason = "line_reload_failed" };
            }

            var classification = _classifier.ClassifyBankStatementLine(new BankStatementTransactionClassificationInput
            {
                TenantId = tenantId,
                ImportId = request.ImportId,
                LineId = request.LineId,
                Description = refreshed.Description,
                Origin = refreshed.Origin,
                MovType = refreshed.MovType,
                Amount = refreshed.Amount,
                CategoryHint = refreshed.AiCategory,
                NatureHint = refreshed.AiNature,
                ConfidenceHint = refreshed.AiConfidence,
                SourceHint = "manual",
                VersionHint = "manual-override-v1"
            });

            // Confidence is raised to at least 0.95 and never lowered, so 0.70 becomes 0.95 while
            // 0.98 stays 0.98.
            var manualConfidence = Math.Max(classification.Confidence, 0.95m);
            // manual_override_applied is appended once. Ordinal Distinct drops it if the
            // classifier already returned it, and also removes any other exact duplicates.
            var manualReasons = classification.Reasons.Concat(["manual_override_applied"]).Distinct(StringComparer.Ordinal).ToArray();

            // The line keeps the classifier's nature but gets the raised confidence and the fixed
            // manual source and version labels.
            await _imports.UpdateManualClassificationOutcomeAsync(
                tenantId,
                request.ImportId,
                request.LineId,
                classification.Nature.ToString(),
                manualConfidence,
                "manual",
                "manual-override-v1",
                ct);

            // A changed account only has one safe target: the existing
            // statement movement entry. Never reconstruct, hide or split financial history.
            var financialAccountUpdated = false;
            var reboundEntries = 0;
            if (selectedAccount is not null)
            {
                // ExternalRef is non-null here because blank refs were rejected during validation.
                await _imports.UpdateLineFinancialAccountExternalRefAsync(
                    tenantId,
                    request.ImportId,
                    request.LineId,
                    selectedAccount.ExternalRef!,
                    ct);
                financialAccountUpdated = true;
                // Entries are rebound only when the line already links to a transaction, otherwise
                // ReboundEntries stays 0. The account Id is non-null because validation required
                // it.
                if (refreshed.FinancialTransactionId is { } statementTransactionId && statementTransactionId != Guid.Empty)
                {
                    reboundEntries = await _transactions.UpdateStatementMovementEntryAccountAsync(
                        tenantId,
                        statementTransactionId,
                        selectedAccount.Id!.Value,
                        ct);
                }
            }

            if (refreshed.FinancialTransactionId is { } ledgerTransactionId && ledgerTransactionId != Guid.Empty)
            {
                // The linked transaction receives the same direction, nature, category and raised
                // confidence, and the merged reasons are stored as a JSON array.
                await _transactions.UpdateClassificationAsync(
                    tenantId,
                    ledgerTransactionId,
                    classification.Direction,
                    classification.Nature,
                    classification.Category,
                    manualConfidence,
                    "manual",
                    "manual-override-v1",
                    JsonSerializer.Serialize(manualReasons),
                    ct);

                if (ownsTransaction) await _uow.CommitAsync(ct);
                return new BankStatementManualOverrideResult
                {
                    LineUpdated = true,
                    LedgerUpdated = true,
                    FinancialAccountUpdated = financialAccountUpdated,
                    ReboundEntries = reboundEntries
                };
            }

            // For an unlinked line, SkipReason is line_not_linked_to_ledger only when no account
            // was chosen. With an account chosen, the change counts as applied and SkipReason is
            // null.
            if (ownsTransaction) await _uow.CommitAsync(ct);
            return new BankStatementManualOverrideResult
            {
                LineUpdated = true,
                LedgerUpdated = false,
                FinancialAccountUpdated = financialAccountUpdated,
                ReboundEntries = reboundEntries,
                SkipReason = selectedAccount is null ? "line_not_linked_to_ledger" : null
            };
        }
        catch
        {
            // Any exception rolls back an owned transaction and is rethrown unchanged.
            if (ownsTransaction) await _uow.RollbackAsync(ct);
            throw;
        }
    }
}
