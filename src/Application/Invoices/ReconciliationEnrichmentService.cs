/*
 * Copies data between a bank statement movement and the one invoice it is allocated to, and
 * reverses that copying once the movement has no active allocation. SyncForMovementAsync is the
 * entry point. Inside a unit-of-work transaction it loads the movement, its active allocations and
 * its event history. With no allocation it runs the cleanup path. With several allocations it
 * records a blocked decision. With exactly one it runs four steps in a fixed order: tags, movement
 * category, payment reference, then counterparty alias NIF. Each step threads the same result
 * object through, adds a decision, bumps a counter and usually appends an event row. The cleanup
 * path later reads that row's before/after JSON to undo applied changes.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Persistence;
using PririVel.Application.BankMovements;
using PririVel.Domain.BankMovements;
using PririVel.Domain.Financial;
using PririVel.Domain.Invoices;
using PririVel.Application.EFatura;

namespace PririVel.Application.Invoices;

/// <summary>
/// Stateless apart from its injected repositories, so one instance can serve many calls; all
/// per-call state lives in the ReconciliationEnrichmentResult passed from step to step.
/// </summary>
public sealed class ReconciliationEnrichmentService : IReconciliationEnrichmentService
{
    /// <summary>
    /// Stamped as the classification version on the movement line and on the linked financial
    /// transaction when a category is applied. RestoreMovementClassificationAsync only undoes rows
    /// whose version still equals this exact value, so changing it stops earlier applied
    /// classifications from being restored.
    /// </summary>
    private const string RuleVersion = "reconciliation-enrichment-v1";
    /// <summary>
    /// Inclusive bound shared by IsTrustedTag and TrustedTagConfidenceBand: a confidence of 0.85
    /// passes, 0.849 does not.
    /// </summary>
    private const decimal HighConfidenceThreshold = 0.85m;
    // Field name for the invoice-supplier-NIF -> counterparty-alias-rule propagation, written to
    // ReconciliationEnrichmentEvent.FieldName.
    private const  string AliasNifFieldName = "counterparty_alias_nif";
    // TargetEntityType value for reversibility/idempotency checks on this feature: the
    // counterparty alias rule is the target row here.
    private const  string AliasNifTargetEntityType = "bank_movement_counterparty_alias_rule";
    /// <summary>
    /// Fixed priority and confidence stamped on every alias rule that
    /// CreateAliasRuleFromMovementAsync creates; neither value is derived from the movement or the
    /// invoice.
    /// </summary>
    private const  int AutoCreatedAliasPriority = 500;
    private const  decimal AutoCreatedAliasConfidence = 0.90m;

    /// <summary>
    /// The transaction is begun, committed or rolled back here only when no transaction is already
    /// active on this unit of work.
    /// </summary>
    private readonly IUnitOfWork _uow;
    private readonly IBankStatementImportRepository _imports;
    private readonly IBankMovementAllocationRepository _allocations;
    private readonly IInvoiceManagementRepository _invoices;
    private readonly IInvoicePaymentReferenceRepository _paymentReferences;
    private readonly IDocumentEntityTagRepository _tags;
    private readonly IFinancialTransactionRepository _transactions;
    /// <summary>
    /// Serves as both the audit log appended by RecordEventAsync and the history that cleanup and
    /// the multi-movement alias guard read back.
    /// </summary>
    private readonly IReconciliationEnrichmentRepository _events;
    private readonly IBankMovementCounterpartyAliasRepository _aliases;
    /// <summary>
    /// Both resolvers are used only by the counterparty alias NIF step and the rule-creation path.
    /// </summary>
    private readonly IBankStatementCounterpartyResolver _counterpartyResolver;
    private readonly IBankStatementOperationTypeResolver _operationTypeResolver;

    public ReconciliationEnrichmentService(
        IUnitOfWork uow,
        IBankStatementImportRepository imports,
        IBankMovementAllocationRepository allocations,
        IInvoiceManagementRepository invoices,
        IInvoicePaymentReferenceRepository paymentReferences,
        IDocumentEntityTagRepository tags,
        IFinancialTransactionRepository transactions,
        IReconciliationEnrichmentRepository events,
        IBankMovementCounterpartyAliasRepository aliases,
        IBankStatementCounterpartyResolver counterpartyResolver,
        IBankStatementOperationTypeResolver operationTypeResolver)
    {
        _uow = uow;
        _imports = imports;
        _allocations = allocations;
        _invoices = invoices;
        _paymentReferences = paymentReferences;
        _tags = tags;
        _transactions = transactions;
        _events = events;
        _aliases = aliases;
        _counterpartyResolver = counterpartyResolver;
        _operationTypeResolver = operationTypeResolver;
    }

    /// <summary>
    /// Validates its inputs, opens a transaction if none is active, and then takes one of five
    /// exits. A missing movement rolls back. No allocation runs cleanup and commits. Several
    /// allocations record a block and commit. A missing invoice rolls back. One allocation runs the
    /// four sync steps and commits. Any exception rolls back an owned transaction and is rethrown.
    /// </summary>
    public async Task<ReconciliationEnrichmentResult> SyncForMovementAsync(
        string tenantId,
        string userId,
        Guid movementLineId,
        CancellationToken ct)
    {
        // Blank or whitespace-only identifiers are rejected with InvalidOperationException before
        // any repository call is made.
        if (string.IsNullOrWhiteSpace(tenantId))
        {
            throw new InvalidOperationException("TenantId is required.");
        }

        if (string.IsNullOrWhiteSpace(userId))
        {
            throw new InvalidOperationException("UserId is required.");
        }

        if (movementLineId == Guid.Empty)
        {
            throw new InvalidOperationException("MovementLineId is required.");
        }

        // The trimmed values feed every query, event row and dedup key, so " t1 " and "t1" are
        // treated as the same tenant.
        tenantId = tenantId.Trim();
        userId = userId.Trim();
        // When the caller already holds a transaction, this method never commits or rolls back;
        // every write here then persists or not according to the caller's own commit.
        var ownsTransaction = _uow.Transaction == null;
        if (ownsTransaction)
        {
            await _uow.BeginAsync(ct);
        }

        try
        {
            var movement = await _imports.GetLineByIdAsync(tenantId, movementLineId, ct);
            // No movement means nothing is written: the owned transaction is rolled back and the
            // result carries only the tenant and line id, with every counter at zero.
            if (movement?.Id == null)
            {
                if (ownsTransaction)
                {
                    await _uow.RollbackAsync(ct);
                }

                return new ReconciliationEnrichmentResult { TenantId = tenantId, MovementLineId = movementLineId };
            }

            var allocations = await _allocations.ListActiveByMovementAsync(tenantId, movementLineId, ct);
            // InvoiceFileId is filled only when exactly one allocation is active. With none or
            // several it stays null, even though later branches still return this result.
            var result = new ReconciliationEnrichmentResult
            {
                TenantId = tenantId,
                MovementLineId = movementLineId,
                InvoiceFileId = allocations.Count == 1 ? allocations[0].InvoiceFileId : null,
            };
            // History is loaded before branching but is only consumed by CleanupDerivedAsync in
            // the zero-allocation case.
            var history = await _events.ListByMovementAsync(tenantId, movementLineId, ct);
            // Zero active allocations means the reconciliation is gone, so the changes recorded as
            // applied are reversed instead of new ones being made.
            if (allocations.Count == 0)
            {
                result = await CleanupDerivedAsync(tenantId, userId, movement, history, result, ct);
                if (ownsTransaction)
                {
                    await _uow.CommitAsync(ct);
                }

                return result;
            }

            // With several active allocations it is ambiguous which invoice to enrich from. One
            // blocked event is recorded, SkippedCount becomes 1, and the transaction is committed
            // so that the block itself is persisted.
            if (allocations.Count > 1)
            {
                var decision = BuildDecision(
                    "reconciliation",
                    "document_line",
                    movementLineId,
                    ReconciliationEnrichmentDecisionAction.blocked,
                    "multiple_active_allocations",
                    "confirmed_reconciliation",
                    null,
                    JsonSerializer.Serialize(new { allocations = allocations.Count }),
                    "movement has multiple active allocations");
                result = result.WithDecision(decision);
                await RecordEventAsync(tenantId, userId, movementLineId, null, decision, null, null, null, ct);
                result.SkippedCount++;
                if (ownsTransaction)
                {
                    await _uow.CommitAsync(ct);
                }

                return result;
            }

            var allocation = allocations[0];
            // The invoice lookup is scoped by both tenant and user, unlike the other lookups,
            // which take only the tenant.
            var invoice = await _invoices.GetByIdAsync(allocation.InvoiceFileId, tenantId, userId, ct);
            // Allocation points at an invoice that cannot be read: the owned transaction is rolled
            // back and nothing is recorded. The result still carries the InvoiceFileId taken from
            // the allocation.
            if (invoice?.Id == null)
            {
                if (ownsTransaction)
                {
                    await _uow.RollbackAsync(ct);
                }

                return result;
            }

            // Both tag lists are read once, before any copying. The invoiceTags list handed to
            // SyncPaymentReferenceAsync therefore does not include tags that SyncTagsAsync copies
            // onto the invoice in this same call.
            var movementTags = (await _tags.ListByEntityAsync(tenantId, DocumentEntityType.document_line, movementLineId, ct)).ToList();
            var invoiceTags = (await _tags.ListByEntityAsync(tenantId, DocumentEntityType.invoice_file, invoice.Id.Value, ct)).ToList();
            // The steps run in sequence and each returns the updated result. An exception in any
            // step, such as the financial transaction update in the category step, lands in the
            // catch below and discards earlier steps' writes when the transaction is owned.
            result = await SyncTagsAsync(tenantId, userId, movementLineId, invoice.Id.Value, movementTags, invoiceTags, allocation, result, ct);
            result = await SyncMovementCategoryAsync(tenantId, userId, movement, invoice, allocation, result, ct);
            result = await SyncPaymentReferenceAsync(tenantId, userId, movementLineId, invoice, invoiceTags, allocation, result, ct);
            result = await SyncCounterpartyAliasNifAsync(tenantId, userId, movementLineId, movement, invoice, result, ct);

            if (ownsTransaction)
            {
                await _uow.CommitAsync(ct);
            }

            return result;
        }
        catch
        {
            // Rollback happens only for a transaction this call began; with a caller-owned
            // transaction the exception alone signals failure.
            if (ownsTransaction)
            {
                await _uow.RollbackAsync(ct);
            }

            throw;
        }
    }

    /// <summary>
    /// Copies tags only when exactly one side has none: movement-only tags flow to the invoice and
    /// invoice-only tags flow to the movement. For example, movement 3 tags and invoice 0 goes
    /// movement_to_invoice. Both empty returns without an event. Both non-empty records a
    /// suggestion and copies nothing.
    /// </summary>
    private async Task<ReconciliationEnrichmentResult> SyncTagsAsync(
        string tenantId,
        string userId,
        Guid movementLineId,
        Guid invoiceFileId,
        IReadOnlyList<DocumentEntityTag> movementTags,
        IReadOnlyList<DocumentEntityTag> invoiceTags,
        BankMovementInvoiceAllocation allocation,
        ReconciliationEnrichmentResult result,
        CancellationToken ct)
    {
        if (invoiceTags.Count == 0 && movementTags.Count > 0)
        {
            return await ApplyOrSuggestTagBundleAsync(
                tenantId,
                userId,
                movementLineId,
                invoiceFileId,
                sourceEntityType: "document_line",
                sourceEntityId: movementLineId,
                targetEntityType: DocumentEntityType.invoice_file,
                targetEntityId: invoiceFileId,
                movementTags,
                invoiceTags,
                sourceContext: "movement_to_invoice",
                allocation,
                result,
                ct);
        }

        if (movementTags.Count == 0 && invoiceTags.Count > 0)
        {
            return await ApplyOrSuggestTagBundleAsync(
                tenantId,
                userId,
                movementLineId,
                invoiceFileId,
                sourceEntityType: "invoice_file",
                sourceEntityId: invoiceFileId,
                targetEntityType: DocumentEntityType.document_line,
                targetEntityId: movementLineId,
                invoiceTags,
                movementTags,
                sourceContext: "invoice_to_movement",
                allocation,
                result,
                ct);
        }

        if (movementTags.Count == 0 && invoiceTags.Count == 0)
        {
            return result;
        }

        // Tags on both sides are never merged. The event's target is always the invoice, and there
        // are no before/after values, so cleanup has nothing to remove for it; it is a suggested
        // action anyway and cleanup skips it.
        var decision = BuildDecision(
            "tags",
            DocumentEntityType.invoice_file.ToString(),
            invoiceFileId,
            ReconciliationEnrichmentDecisionAction.suggested,
            "destination_already_has_tags",
            "legacy_or_unknown_source",
            null,
            null,
            "tags exist on both sides");
        result = result.WithDecision(decision);
        await RecordEventAsync(tenantId, userId, movementLineId, invoiceFileId, decision, null, null, null, ct);
        result.SuggestedCount++;
        return result;
    }

    /// <summary>
    /// Records exactly one event per bundle, then copies only the source tags that IsTrustedTag
    /// accepts. If none pass, the bundle is reported as a suggestion and the destination is left
    /// untouched.
    /// </summary>
    private async Task<ReconciliationEnrichmentResult> ApplyOrSuggestTagBundleAsync(
        string tenantId,
        string userId,
        Guid movementLineId,
        Guid invoiceFileId,
        string sourceEntityType,
        Guid sourceEntityId,
        DocumentEntityType targetEntityType,
        Guid targetEntityId,
        IReadOnlyList<DocumentEntityTag> sourceTags,
        IReadOnlyList<DocumentEntityTag> destinationTags,
        string sourceContext,
        BankMovementInvoiceAllocation allocation,
        ReconciliationEnrichmentResult result,
        CancellationToken ct)
    {
        // Filters the source tags through IsTrustedTag. For example, of a manual tag, an AI tag at
        // 0.6 and a reference tag keyed "iban", the first and third pass and the second does not.
        var trusted = sourceTags.Where(IsTrustedTag).ToList();
        // The after-value JSON lists every source tag, including those that did not pass the
        // filter. RemoveCopiedTagsAsync later reads this list to decide what to delete. The
        // action, reason and band are all chosen from whether at least one tag passed.
        var whenEmptyDecision = BuildDecision(
            "tags",
            targetEntityType.ToString(),
            targetEntityId,
            trusted.Count > 0 ? ReconciliationEnrichmentDecisionAction.applied : ReconciliationEnrichmentDecisionAction.suggested,
            trusted.Count > 0 ? "destination_empty_and_source_trusted" : "destination_empty_but_source_not_trusted",
            trusted.Count > 0 ? "confirmed_reconciliation" : "ai_inferred_without_user_confirmation",
            null,
            SerializeTagBundle(sourceTags, sourceContext, allocation, destinationTags.Count),
            $"{sourceContext}:{sourceTags.Count} tag(s)");
        result = result.WithDecision(whenEmptyDecision);
        // The event is written before the upserts. Its SourceOrigin and SourceConfidence come only
        // from the first tag that passed, and are null when none did.
        await RecordEventAsync(
            tenantId,
            userId,
            movementLineId,
            invoiceFileId,
            whenEmptyDecision,
            sourceEntityType,
            sourceEntityId,
            trusted.FirstOrDefault(),
            ct);

        // No tag passed: only the suggestion event exists, and SuggestedCount goes up by one.
        if (trusted.Count == 0)
        {
            result.SuggestedCount++;
            return result;
        }

        // Each passing tag is upserted onto the target. AppliedCount rises once per bundle, not
        // per tag: three copied tags mean three upserts but +1.
        foreach (var tag in trusted)
        {
            await _tags.UpsertAsync(CopyTag(tenantId, targetEntityType, targetEntityId, tag, userId), ct);
        }

        result.AppliedCount++;
        return result;
    }

    /// <summary>
    /// Builds the destination copy of a tag. Type, key, value, normalized form and confidence come
    /// from the source, while the owner, the user stamps and a source of ai are set here. Because
    /// copies always carry ai, RemoveCopiedTagsAsync can tell them apart from manual tags on the
    /// destination.
    /// </summary>
    private static DocumentEntityTag CopyTag(
        string tenantId,
        DocumentEntityType targetType,
        Guid targetEntityId,
        DocumentEntityTag sourceTag,
        string userId)
    {
        return new DocumentEntityTag
        {
            TenantId = tenantId,
            EntityType = targetType,
            EntityId = targetEntityId,
            TagType = sourceTag.TagType,
            TagKey = sourceTag.TagKey,
            TagValue = sourceTag.TagValue,
            TagNormalized = sourceTag.TagNormalized,
            TagSource = DocumentTagSource.ai,
            Confidence = sourceTag.Confidence,
            CreatedByUserId = userId,
            UpdatedByUserId = userId,
        };
    }

    /// <summary>
    /// Accepts a tag if any of three rules holds: it was entered manually; its confidence is at or
    /// above 0.85; or it is a reference tag with one of six identifier keys, whatever its
    /// confidence. A missing confidence fails the second rule only.
    /// </summary>
    private static bool IsTrustedTag(DocumentEntityTag tag)
    {
        if (tag.TagSource == DocumentTagSource.manual)
        {
            return true;
        }

        if (tag.Confidence.HasValue && tag.Confidence.Value >= HighConfidenceThreshold)
        {
            return true;
        }

        // The key list is matched case-sensitively. An AI reference tag keyed "iban" with
        // confidence 0.3 is accepted, while one keyed "IBAN" is not.
        return tag.TagType == DocumentTagType.reference
               && tag.TagKey is "payment_reference" or "supplier_nif" or "invoice_number" or "atcud" or "iban" or "account_number";
    }

    /// <summary>
    /// Maps a tag onto the band stored on a decision. A reference tag accepted by IsTrustedTag only
    /// through its key list still falls through to the ai_inferred_without_user_confirmation band
    /// here, because neither of the first two checks holds.
    /// </summary>
    private static string TrustedTagConfidenceBand(DocumentEntityTag tag)
    {
        if (tag.TagSource == DocumentTagSource.manual)
        {
            return "manual_override";
        }

        if (tag.Confidence is { } confidence && confidence >= HighConfidenceThreshold)
        {
            return "confirmed_reconciliation";
        }

        return "ai_inferred_without_user_confirmation";
    }

    /// <summary>
    /// Produces the after-value JSON for a tag bundle: the context, the allocation origin, the
    /// destination's tag count before copying, and the copied tag fields. DeserializeCopiedTags
    /// reads back only the "tags" array, matching it to TagBundleSnapshot.Tags by case-insensitive
    /// name.
    /// </summary>
    private static string SerializeTagBundle(
        IReadOnlyList<DocumentEntityTag> sourceTags,
        string sourceContext,
        BankMovementInvoiceAllocation allocation,
        int destinationTagCount)
    {
        var copiedTags = sourceTags
            .Select(tag => new
            {
                tag.TagType,
                tag.TagKey,
                tag.TagValue,
                tag.TagNormalized,
                tag.TagSource,
                tag.Confidence,
            })
            .ToArray();
        return JsonSerializer.Serialize(new
        {
            source = sourceContext,
            allocationOrigin = allocation.AllocationOrigin,
            destinationTagCountBefore = destinationTagCount,
            tags = copiedTags,
        });
    }

    /// <summary>
    /// Plain JSON serialization. A bare string becomes a quoted JSON string literal, which is the
    /// form DeserializeStringValue expects when reading a payment reference back.
    /// </summary>
    private static string SerializeValue(object value)
    {
        return JsonSerializer.Serialize(value);
    }

    /// <summary>
    /// Null, blank or unparsable JSON yields an empty list instead of throwing, so cleanup of a
    /// malformed tag event deletes nothing and the loop carries on.
    /// </summary>
    private static IReadOnlyList<CopiedTagSnapshot> DeserializeCopiedTags(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return Array.Empty<CopiedTagSnapshot>();
        }

        try
        {
            var snapshot = JsonSerializer.Deserialize<TagBundleSnapshot>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
            });
            return snapshot?.Tags ?? Array.Empty<CopiedTagSnapshot>();
        }
        catch
        {
            return Array.Empty<CopiedTagSnapshot>();
        }
    }

    /// <summary>
    /// Reads the before-value JSON of an applied category event. Its property names (Category,
    /// Nature, Confidence, Source, Version and the Transaction fields) match
    /// MovementClassificationSnapshot case-insensitively. Blank or malformed JSON returns null,
    /// which makes the restore a no-op.
    /// </summary>
    private static MovementClassificationSnapshot? DeserializeSnapshot(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<MovementClassificationSnapshot>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
            });
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Expects a JSON string literal such as the one SerializeValue writes for a payment reference.
    /// Any other JSON shape or malformed text returns null, and cleanup then skips the delete.
    /// </summary>
    private static string? DeserializeStringValue(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<string>(json);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads aliasRuleId and nifNormalized from an applied alias event. Both the "filled" and the
    /// "created" after-value shapes carry these names, so extra fields such as pattern are ignored.
    /// Blank or malformed JSON returns null.
    /// </summary>
    private static AliasNifSnapshot? DeserializeAliasNifSnapshot(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<AliasNifSnapshot>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
            });
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Classifies the movement from the invoice's document type, but only when the movement is not
    /// manually classified, has no real category yet, and the invoice has a document type.
    /// Otherwise it records a blocked or suggested decision and writes nothing. On success it
    /// updates the movement line and any linked financial transaction, then records an applied
    /// event whose before-value allows a later restore.
    /// </summary>
    private async Task<ReconciliationEnrichmentResult> SyncMovementCategoryAsync(
        string tenantId,
        string userId,
        BankStatementLine movement,
        InvoiceFile invoice,
        BankMovementInvoiceAllocation allocation,
        ReconciliationEnrichmentResult result,
        CancellationToken ct)
    {
        if (movement.Id == null)
        {
            return result;
        }

        // Manual classification wins: it is reported as blocked and counted as skipped. The source
        // comparison ignores case.
        if (string.Equals(movement.ClassificationSource, "manual", StringComparison.OrdinalIgnoreCase))
        {
            var manualDecision = BuildDecision(
                "movement_category",
                DocumentEntityType.document_line.ToString(),
                movement.Id.Value,
                ReconciliationEnrichmentDecisionAction.blocked,
                "manual_override",
                "manual_override",
                SerializeValue(new { movement.AiCategory, movement.AiNature, movement.AiConfidence }),
                null,
                "manual classification is protected");
            result = result.WithDecision(manualDecision);
            await RecordEventAsync(tenantId, userId, movement.Id.Value, invoice.Id, manualDecision, "invoice_file", invoice.Id, null, ct);
            result.SkippedCount++;
            return result;
        }

        // Only a blank category or "uncategorized" after normalization lets the rule overwrite.
        // Any other existing category is left alone and reported as a suggestion.
        var normalizedCategory = BankMovementClassificationCategories.NormalizeCategory(movement.AiCategory);
        if (!string.IsNullOrWhiteSpace(normalizedCategory)
            && !string.Equals(normalizedCategory, "uncategorized", StringComparison.OrdinalIgnoreCase))
        {
            var skippedDecision = BuildDecision(
                "movement_category",
                DocumentEntityType.document_line.ToString(),
                movement.Id.Value,
                ReconciliationEnrichmentDecisionAction.suggested,
                "destination_already_has_category",
                "legacy_or_unknown_source",
                SerializeValue(new { movement.AiCategory, movement.AiNature, movement.AiConfidence }),
                null,
                "movement already classified");
            result = result.WithDecision(skippedDecision);
            await RecordEventAsync(tenantId, userId, movement.Id.Value, invoice.Id, skippedDecision, "invoice_file", invoice.Id, null, ct);
            result.SuggestedCount++;
            return result;
        }

        // Without a document type there is no basis for the rule, so it is only a suggestion.
        if (invoice.DocType == null)
        {
            var missingDocTypeDecision = BuildDecision(
                "movement_category",
                DocumentEntityType.document_line.ToString(),
                movement.Id.Value,
                ReconciliationEnrichmentDecisionAction.suggested,
                "invoice_doc_type_missing",
                "legacy_or_unknown_source",
                SerializeValue(new { movement.AiCategory, movement.AiNature, movement.AiConfidence }),
                null,
                "invoice doc type missing");
            result = result.WithDecision(missingDocTypeDecision);
            await RecordEventAsync(tenantId, userId, movement.Id.Value, invoice.Id, missingDocTypeDecision, "invoice_file", invoice.Id, null, ct);
            result.SuggestedCount++;
            return result;
        }

        // Two outcomes only. A credit note gives other_income / refund / 0.95. Every other
        // document type gives supplies_and_operations / operational_expense / 0.9. The reason
        // string chosen here becomes the decision's band.
        var (category, nature, confidence, reason) = invoice.DocType == InvoiceDocType.nota_credito
            ? ("other_income", TransactionNature.refund, 0.95m, "exact_value_date_supplier_match")
            : ("supplies_and_operations", TransactionNature.operational_expense, 0.9m, "bank_statement_rule_based_classification");

        // The transaction is loaded only to capture its current classification for the before
        // snapshot. It can still be null when the id is set but no row is found.
        FinancialTransaction? transaction = null;
        if (movement.FinancialTransactionId != null && movement.FinancialTransactionId != Guid.Empty)
        {
            transaction = await _transactions.GetByIdAsync(tenantId, movement.FinancialTransactionId.Value, ct);
        }

        // These property names must keep matching MovementClassificationSnapshot, because
        // RestoreMovementClassificationAsync deserializes this JSON to put the movement and
        // transaction back.
        var beforeValueJson = SerializeValue(new
        {
            Category = movement.AiCategory,
            Nature = movement.AiNature,
            Confidence = movement.AiConfidence,
            Source = movement.ClassificationSource,
            Version = movement.ClassificationVersion,
            FinancialTransactionId = transaction?.Id,
            TransactionDirection = transaction?.Direction.ToString(),
            TransactionNature = transaction?.Nature.ToString(),
            TransactionCategory = transaction?.ClassificationCategory,
            TransactionConfidence = transaction?.ClassificationConfidence,
            TransactionSource = transaction?.ClassificationSource,
            TransactionVersion = transaction?.ClassificationVersion,
            TransactionReasonsJson = transaction?.ClassificationReasonsJson,
        });

        // The after value uses lowercase names and is kept only for the audit trail; restore reads
        // the before value, not this one.
        var afterValueJson = SerializeValue(new
        {
            category,
            nature,
            confidence,
            source = "rule",
            version = RuleVersion,
        });

        var appliedDecision = BuildDecision(
            "movement_category",
            DocumentEntityType.document_line.ToString(),
            movement.Id.Value,
            ReconciliationEnrichmentDecisionAction.applied,
            "invoice_doc_type_inferred",
            reason,
            beforeValueJson,
            afterValueJson,
            $"invoice doc type={invoice.DocType.Value}");

        // A non-positive row count means the movement line was not updated. The decision is then
        // added to the result as a suggestion, but no event is appended and the transaction is not
        // touched.
        if (await _imports.UpdateBackfillClassificationAsync(
                tenantId,
                movement.ImportId,
                movement.Id.Value,
                category,
                nature.ToString(),
                confidence,
                "rule",
                RuleVersion,
                ct) <= 0)
        {
            var failedDecision = BuildDecision(
                "movement_category",
                DocumentEntityType.document_line.ToString(),
                movement.Id.Value,
                ReconciliationEnrichmentDecisionAction.suggested,
                "movement_update_failed",
                reason,
                beforeValueJson,
                afterValueJson,
                $"invoice doc type={invoice.DocType.Value}");
            result = result.WithDecision(failedDecision);
            result.SuggestedCount++;
            return result;
        }

        // The transaction is updated only after the movement line succeeds. Its direction is taken
        // from the loaded transaction, or derived from the movement when that load returned
        // nothing. Zero updated rows throws, which rolls back the line update too when this call
        // owns the transaction.
        if (movement.FinancialTransactionId != null && movement.FinancialTransactionId != Guid.Empty)
        {
            var updated = await _transactions.UpdateClassificationAsync(
                tenantId,
                movement.FinancialTransactionId.Value,
                transaction?.Direction ?? ResolveMovementDirection(movement),
                nature,
                category,
                confidence,
                "rule",
                RuleVersion,
                JsonSerializer.Serialize(new[] { "reconciliation_enrichment" }),
                ct);
            if (updated <= 0)
            {
                throw new InvalidOperationException("Unable to synchronize reconciliation classification with the financial transaction.");
            }
        }

        // The applied event is recorded only after both writes succeed, so cleanup never finds an
        // applied category event for a write that did not happen in this transaction.
        result = result.WithDecision(appliedDecision);
        await RecordEventAsync(tenantId, userId, movement.Id.Value, invoice.Id, appliedDecision, "invoice_file", invoice.Id, null, ct);
        result.AppliedCount++;
        return result;
    }

    /// <summary>
    /// Uses the sign of the amount first, then the movement type text, compared without case. For
    /// example, an amount of -12.50 gives outflow; an amount of 0 with type "DEBITO" gives outflow;
    /// no amount and no type gives neutral.
    /// </summary>
    private static TransactionDirection ResolveMovementDirection(BankStatementLine movement)
    {
        if (movement.Amount.HasValue && movement.Amount.Value > 0m)
        {
            return TransactionDirection.inflow;
        }

        if (movement.Amount.HasValue && movement.Amount.Value < 0m)
        {
            return TransactionDirection.outflow;
        }

        if (string.Equals(movement.MovType, "credito", StringComparison.OrdinalIgnoreCase))
        {
            return TransactionDirection.inflow;
        }

        if (string.Equals(movement.MovType, "debito", StringComparison.OrdinalIgnoreCase))
        {
            return TransactionDirection.outflow;
        }

        return TransactionDirection.neutral;
    }

    /// <summary>
    /// Promotes the invoice's payment reference tag into a payment reference record, only when the
    /// invoice has none yet. A missing tag or an existing record returns silently, with no event.
    /// </summary>
    private async Task<ReconciliationEnrichmentResult> SyncPaymentReferenceAsync(
        string tenantId,
        string userId,
        Guid movementLineId,
        InvoiceFile invoice,
        IReadOnlyList<DocumentEntityTag> invoiceTags,
        BankMovementInvoiceAllocation allocation,
        ReconciliationEnrichmentResult result,
        CancellationToken ct)
    {
        if (invoice.Id == null)
        {
            return result;
        }

        // The first reference tag keyed payment_reference (case-insensitive) with a non-blank
        // value is used; any later ones are ignored.
        var paymentReferenceTag = invoiceTags.FirstOrDefault(tag =>
            tag.TagType == DocumentTagType.reference
            && string.Equals(tag.TagKey, "payment_reference", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(tag.TagValue));

        if (paymentReferenceTag == null)
        {
            return result;
        }

        var existing = await _paymentReferences.GetByInvoiceAsync(tenantId, invoice.Id.Value, ct);
        if (existing?.Id != null)
        {
            return result;
        }

        // IsTrustedTag's key list is case-sensitive while the lookup above is not. So an AI tag
        // keyed "Payment_Reference" below 0.85 confidence is only suggested, while the lowercase
        // key passes whatever its confidence.
        var trusted = IsTrustedTag(paymentReferenceTag);
        // The proposed value is the reference serialized as a JSON string. Cleanup deserializes
        // exactly this to know which value to delete.
        var decision = BuildDecision(
            "payment_reference",
            DocumentEntityType.invoice_file.ToString(),
            invoice.Id.Value,
            trusted ? ReconciliationEnrichmentDecisionAction.applied : ReconciliationEnrichmentDecisionAction.suggested,
            trusted ? "trusted_reference_tag" : "low_confidence_reference_tag",
            trusted ? TrustedTagConfidenceBand(paymentReferenceTag) : "ai_inferred_without_user_confirmation",
            null,
            SerializeValue(paymentReferenceTag.TagValue),
            "invoice payment reference");
        result = result.WithDecision(decision);
        await RecordEventAsync(tenantId, userId, movementLineId, invoice.Id.Value, decision, "invoice_file", invoice.Id.Value, paymentReferenceTag, ct);

        if (!trusted)
        {
            result.SuggestedCount++;
            return result;
        }

        // Source "reconciliation" is the marker that cleanup passes to DeleteDerivedAsync along
        // with the value.
        await _paymentReferences.UpsertAsync(new InvoicePaymentReference
        {
            TenantId = tenantId,
            InvoiceFileId = invoice.Id.Value,
            PaymentReference = paymentReferenceTag.TagValue,
            Source = "reconciliation",
            CreatedByUserId = userId,
            UpdatedByUserId = userId,
        }, ct);

        result.AppliedCount++;
        return result;
    }

    /// <summary>
    /// Links the invoice's supplier NIF to the counterparty alias rule that the movement resolves
    /// to. A matched rule with no NIF is filled in. A matched rule with a different NIF is reported
    /// as a conflict and left unchanged. A matched rule with the same NIF needs nothing. With no
    /// match, or a match that can no longer be read, a new rule is created. A blank raw or
    /// normalized NIF ends the step silently.
    /// </summary>
    private async Task<ReconciliationEnrichmentResult> SyncCounterpartyAliasNifAsync(
        string tenantId,
        string userId,
        Guid movementLineId,
        BankStatementLine movement,
        InvoiceFile invoice,
        ReconciliationEnrichmentResult result,
        CancellationToken ct)
    {
        var rawNif = invoice.SupplierNif;
        if (string.IsNullOrWhiteSpace(rawNif))
        {
            return result;
        }

        // Comparisons use the normalized NIF, while the stored SupplierNif is the raw value
        // trimmed.
        var normalizedNif = EFaturaNifNormalizer.Normalize(rawNif);
        if (string.IsNullOrWhiteSpace(normalizedNif))
        {
            return result;
        }

        // The operation type is resolved first and fed into counterparty resolution together with
        // the description, origin, movement type and amount.
        var operationType = _operationTypeResolver.ResolveOperationType(movement.Description, movement.Origin, movement.MovType);
        var resolution = await _counterpartyResolver.ResolveAsync(
            tenantId,
            movement.Description,
            movement.Origin,
            operationType,
            movement.MovType,
            movement.Amount,
            ct);

        if (resolution.MatchedAliasRuleId != null)
        {
            var existingRule = await _aliases.GetByIdAsync(tenantId, resolution.MatchedAliasRuleId.Value, ct);
            if (existingRule?.Id == null)
            {
                // Resolver matched a rule we can no longer read -- fall back to creating one.
                return await CreateAliasRuleFromMovementAsync(tenantId, userId, movementLineId, movement, invoice, resolution, rawNif, normalizedNif, result, ct);
            }

            // Filling in the NIF appends the event first and then upserts the rule. The after
            // value's aliasRuleId and nifNormalized are what ReverseCounterpartyAliasNifAsync uses
            // to find and check the rule later.
            if (string.IsNullOrWhiteSpace(existingRule.SupplierNifNormalized))
            {
                var beforeValue = SerializeValue(new { existingRule.SupplierNif, existingRule.SupplierNifNormalized });
                var afterValue = SerializeValue(new { aliasRuleId = existingRule.Id, nif = rawNif.Trim(), nifNormalized = normalizedNif });
                var decision = BuildDecision(
                    AliasNifFieldName,
                    AliasNifTargetEntityType,
                    existingRule.Id.Value,
                    ReconciliationEnrichmentDecisionAction.applied,
                    "alias_nif_filled",
                    "confirmed_reconciliation",
                    beforeValue,
                    afterValue,
                    "invoice supplier NIF propagated onto matched counterparty alias rule");
                result = result.WithDecision(decision);
                await RecordEventAsync(tenantId, userId, movementLineId, invoice.Id, decision, "invoice_file", invoice.Id, null, ct);

                // The rule object is modified in place and upserted; the upsert's return value is
                // not used on this path.
                existingRule.SupplierNif = rawNif.Trim();
                existingRule.SupplierNifNormalized = normalizedNif;
                await _aliases.UpsertAsync(existingRule, ct);

                result.AppliedCount++;
                return result;
            }

            // The NIF comparison ignores case.
            if (!string.Equals(existingRule.SupplierNifNormalized, normalizedNif, StringComparison.OrdinalIgnoreCase))
            {
                // Never overwrite an existing, different NIF -- surface the conflict instead.
                var conflictDecision = BuildDecision(
                    AliasNifFieldName,
                    AliasNifTargetEntityType,
                    existingRule.Id.Value,
                    ReconciliationEnrichmentDecisionAction.skipped,
                    "alias_nif_conflict",
                    "confirmed_reconciliation",
                    SerializeValue(new { existingRule.SupplierNif, existingRule.SupplierNifNormalized }),
                    SerializeValue(new { invoiceSupplierNif = rawNif.Trim(), invoiceSupplierNifNormalized = normalizedNif }),
                    "matched counterparty alias rule already has a different supplier NIF");
                result = result.WithDecision(conflictDecision);
                await RecordEventAsync(tenantId, userId, movementLineId, invoice.Id, conflictDecision, "invoice_file", invoice.Id, null, ct);
                result.SkippedCount++;
                return result;
            }

            // Rule already has this exact NIF -- nothing to do.
            return result;
        }

        // No rule matched the movement, so a tenant-scoped one is created from the movement text
        // and the invoice's supplier.
        return await CreateAliasRuleFromMovementAsync(tenantId, userId, movementLineId, movement, invoice, resolution, rawNif, normalizedNif, result, ct);
    }

    /// <summary>
    /// Creates an exact-match alias rule from the movement's normalized text, carrying the invoice
    /// supplier's NIF, unless the resolution is bank-internal or has no canonical counterparty. If
    /// no pattern or display name can be built, it returns without an event.
    /// </summary>
    private async Task<ReconciliationEnrichmentResult> CreateAliasRuleFromMovementAsync(
        string tenantId,
        string userId,
        Guid movementLineId,
        BankStatementLine movement,
        InvoiceFile invoice,
        BankStatementCounterpartyResolution resolution,
        string rawNif,
        string normalizedNif,
        ReconciliationEnrichmentResult result,
        CancellationToken ct)
    {
        // The source check is ordinal and case-sensitive. A blank canonical counterparty also
        // counts as no real supplier, and both cases record a skipped event targeting the movement
        // line instead of a rule.
        if (string.Equals(resolution.ResolutionSource, "bank_internal", StringComparison.Ordinal)
            || string.IsNullOrWhiteSpace(resolution.CounterpartyCanonical))
        {
            var skippedDecision = BuildDecision(
                AliasNifFieldName,
                DocumentEntityType.document_line.ToString(),
                movementLineId,
                ReconciliationEnrichmentDecisionAction.skipped,
                "non_counterparty_resolution",
                "confirmed_reconciliation",
                null,
                SerializeValue(new { supplierNif = rawNif.Trim(), supplierNifNormalized = normalizedNif, resolution.ResolutionSource }),
                "movement resolves to a synthetic/unknown counterparty, not a real supplier");
            result = result.WithDecision(skippedDecision);
            await RecordEventAsync(tenantId, userId, movementLineId, invoice.Id, skippedDecision, "invoice_file", invoice.Id, null, ct);
            result.SkippedCount++;
            return result;
        }

        // Fallback order for the pattern: the normalized description, then the normalized origin,
        // then the resolver's raw counterparty text, which is used unnormalized. The ?? operator
        // moves on only on null, so an empty normalized description reaches the blank check below
        // instead of falling through.
        var normalizedPattern = BankStatementDescriptionNormalizer.NormalizeForComparison(movement.Description)
            ?? BankStatementDescriptionNormalizer.NormalizeForComparison(movement.Origin)
            ?? resolution.CounterpartyRaw;
        if (string.IsNullOrWhiteSpace(normalizedPattern))
        {
            return result;
        }

        // The invoice's supplier name is preferred for display over the resolver's names; all
        // candidates null gives an empty string and ends the step.
        var displayCounterparty = (invoice.SupplierName ?? resolution.CounterpartyDisplay ?? resolution.CounterpartyCanonical ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(displayCounterparty))
        {
            return result;
        }

        // The rule is tenant-scoped and active, and uses the same text as both Pattern and
        // NormalizedPattern. The operation type is resolved again here only when MovType is
        // present; otherwise it stays null even though resolution above ran regardless.
        var createdRule = await _aliases.UpsertAsync(new BankMovementCounterpartyAliasRule
        {
            TenantId = tenantId,
            Priority = AutoCreatedAliasPriority,
            MatchType = "exact",
            Pattern = normalizedPattern,
            NormalizedPattern = normalizedPattern,
            CanonicalCounterparty = displayCounterparty,
            DisplayCounterparty = displayCounterparty,
            SupplierNif = rawNif.Trim(),
            SupplierNifNormalized = normalizedNif,
            OperationType = movement.MovType == null
                ? null
                : _operationTypeResolver.ResolveOperationType(movement.Description, movement.Origin, movement.MovType),
            Confidence = AutoCreatedAliasConfidence,
            IsGlobal = false,
            IsActive = true,
        }, ct);

        // Uses the id returned by the upsert, asserted non-null. Unlike the fill path, the rule is
        // written before the event is recorded.
        var decision = BuildDecision(
            AliasNifFieldName,
            AliasNifTargetEntityType,
            createdRule.Id!.Value,
            ReconciliationEnrichmentDecisionAction.applied,
            "alias_nif_rule_created",
            "confirmed_reconciliation",
            null,
            SerializeValue(new
            {
                aliasRuleId = createdRule.Id,
                nif = rawNif.Trim(),
                nifNormalized = normalizedNif,
                pattern = createdRule.Pattern,
                canonicalCounterparty = createdRule.CanonicalCounterparty,
            }),
            "no existing alias rule matched this movement — created a tenant-scoped rule from the invoice's supplier NIF");
        result = result.WithDecision(decision);
        await RecordEventAsync(tenantId, userId, movementLineId, invoice.Id, decision, "invoice_file", invoice.Id, null, ct);
        result.AppliedCount++;
        return result;
    }

    /// <summary>
    /// Walks the movement's history in list order and reverses each applied event according to its
    /// field name: tags, movement category, payment reference or alias NIF. Other actions and
    /// unknown field names are ignored. Decisions are only added to the result; no new event rows
    /// are appended here, so the applied events stay in history.
    /// </summary>
    private async Task<ReconciliationEnrichmentResult> CleanupDerivedAsync(
        string tenantId,
        string userId,
        BankStatementLine movement,
        IReadOnlyList<ReconciliationEnrichmentEvent> history,
        ReconciliationEnrichmentResult result,
        CancellationToken ct)
    {
        // The action is matched against the enum name "applied" ignoring case; suggested, blocked,
        // skipped and removed rows are never reversed.
        foreach (var @event in history.Where(x => string.Equals(x.Action, ReconciliationEnrichmentDecisionAction.applied.ToString(), StringComparison.OrdinalIgnoreCase)))
        {
            if (string.Equals(@event.FieldName, "tags", StringComparison.Ordinal))
            {
                // RemovedCount rises by the number of tags actually deleted. The removed decision
                // is added even when nothing matched, for example when the copies were already
                // edited or deleted.
                var removed = await RemoveCopiedTagsAsync(tenantId, @event, ct);
                if (removed > 0)
                {
                    result.RemovedCount += removed;
                }

                result = result.WithDecision(
                    BuildDecision(
                        "tags",
                        @event.TargetEntityType,
                        @event.TargetEntityId,
                        ReconciliationEnrichmentDecisionAction.removed,
                        "reconciliation_removed",
                        @event.SourceOrigin ?? "legacy_or_unknown_source",
                        @event.BeforeValueJson,
                        @event.AfterValueJson,
                        "derived tags removed"));
                continue;
            }

            // Restoring counts as one removal only when it succeeds. The decision is still
            // labelled removed when the guards in RestoreMovementClassificationAsync refuse to
            // restore.
            if (string.Equals(@event.FieldName, "movement_category", StringComparison.Ordinal) && movement.Id != null)
            {
                var restored = await RestoreMovementClassificationAsync(tenantId, movement, @event, ct);
                if (restored)
                {
                    result.RemovedCount++;
                }

                result = result.WithDecision(
                    BuildDecision(
                        "movement_category",
                        @event.TargetEntityType,
                        @event.TargetEntityId,
                        ReconciliationEnrichmentDecisionAction.removed,
                        "reconciliation_removed",
                        @event.SourceOrigin ?? "legacy_or_unknown_source",
                        @event.BeforeValueJson,
                        @event.AfterValueJson,
                        "movement classification restored"));
                continue;
            }

            // Needs the invoice id from the event and the reference value from its after JSON. A
            // blank value skips the delete call through short-circuit evaluation, and the outcome
            // is then reported as skipped and preserved.
            if (string.Equals(@event.FieldName, "payment_reference", StringComparison.Ordinal) && @event.InvoiceFileId != null)
            {
                var paymentReference = DeserializeStringValue(@event.AfterValueJson);
                var removed = !string.IsNullOrWhiteSpace(paymentReference)
                    && await _paymentReferences.DeleteDerivedAsync(tenantId, @event.InvoiceFileId.Value, paymentReference, "reconciliation", ct);
                if (removed)
                {
                    result.RemovedCount++;
                }

                result = result.WithDecision(
                    BuildDecision(
                        "payment_reference",
                        @event.TargetEntityType,
                        @event.TargetEntityId,
                        removed ? ReconciliationEnrichmentDecisionAction.removed : ReconciliationEnrichmentDecisionAction.skipped,
                        removed ? "reconciliation_removed" : "current_value_changed_or_manual",
                        @event.SourceOrigin ?? "legacy_or_unknown_source",
                        @event.BeforeValueJson,
                        @event.AfterValueJson,
                        removed ? "invoice payment reference removed" : "invoice payment reference preserved"));
                continue;
            }

            // Alias NIF reversals adjust the counters and decisions themselves, so the result is
            // replaced with what the helper returns.
            if (string.Equals(@event.FieldName, AliasNifFieldName, StringComparison.Ordinal) && movement.Id != null)
            {
                result = await ReverseCounterpartyAliasNifAsync(tenantId, movement.Id.Value, @event, result, ct);
            }
        }

        return result;
    }

    /// <summary>
    /// Clears the NIF from the alias rule named in the event, but only if the rule still exists,
    /// still carries the NIF this event wrote, and no other movement's applied event targets it. A
    /// rule created by this service keeps existing and stays active; only its NIF fields are
    /// emptied.
    /// </summary>
    private async Task<ReconciliationEnrichmentResult> ReverseCounterpartyAliasNifAsync(
        string tenantId,
        Guid movementLineId,
        ReconciliationEnrichmentEvent applied,
        ReconciliationEnrichmentResult result,
        CancellationToken ct)
    {
        // An unreadable after value or one without aliasRuleId ends the reversal silently, with no
        // decision and no counter change.
        var snapshot = DeserializeAliasNifSnapshot(applied.AfterValueJson);
        if (snapshot?.AliasRuleId == null)
        {
            return result;
        }

        var rule = await _aliases.GetByIdAsync(tenantId, snapshot.AliasRuleId.Value, ct);
        // A deleted rule is reported as removed, but RemovedCount is not incremented because
        // nothing was changed here.
        if (rule?.Id == null)
        {
            result = result.WithDecision(BuildDecision(
                AliasNifFieldName,
                applied.TargetEntityType,
                applied.TargetEntityId,
                ReconciliationEnrichmentDecisionAction.removed,
                "alias_rule_no_longer_exists",
                applied.SourceOrigin ?? "legacy_or_unknown_source",
                applied.BeforeValueJson,
                applied.AfterValueJson,
                "counterparty alias rule no longer exists — nothing to reverse"));
            return result;
        }

        // Compared without case against the normalized NIF recorded in the event, so a rule edited
        // to another NIF, or already cleared to null, is left alone.
        if (!string.Equals(rule.SupplierNifNormalized, snapshot.NifNormalized, StringComparison.OrdinalIgnoreCase))
        {
            // Current rule NIF changed since this event was written -- treat as manual, preserve.
            result = result.WithDecision(BuildDecision(
                AliasNifFieldName,
                AliasNifTargetEntityType,
                rule.Id.Value,
                ReconciliationEnrichmentDecisionAction.skipped,
                "current_value_changed_or_manual",
                applied.SourceOrigin ?? "legacy_or_unknown_source",
                applied.BeforeValueJson,
                applied.AfterValueJson,
                "counterparty alias rule NIF changed since this event — preserved"));
            result.SkippedCount++;
            return result;
        }

        // Multi-movement guard: only clear when no other reconciled movement still relies on this rule's NIF.
        var stillUsedByAnotherMovement = await _events.ExistsAppliedEventForTargetAsync(tenantId, AliasNifTargetEntityType, rule.Id.Value, movementLineId, ct);
        if (stillUsedByAnotherMovement)
        {
            result = result.WithDecision(BuildDecision(
                AliasNifFieldName,
                AliasNifTargetEntityType,
                rule.Id.Value,
                ReconciliationEnrichmentDecisionAction.skipped,
                "rule_reused_by_other_movement",
                applied.SourceOrigin ?? "legacy_or_unknown_source",
                applied.BeforeValueJson,
                applied.AfterValueJson,
                "counterparty alias rule NIF still relied on by another reconciled movement — preserved"));
            result.SkippedCount++;
            return result;
        }

        // Both NIF fields are cleared together and the whole rule is upserted; every other field
        // keeps its current value.
        rule.SupplierNif = null;
        rule.SupplierNifNormalized = null;
        await _aliases.UpsertAsync(rule, ct);
        result.RemovedCount++;

        result = result.WithDecision(BuildDecision(
            AliasNifFieldName,
            AliasNifTargetEntityType,
            rule.Id.Value,
            ReconciliationEnrichmentDecisionAction.removed,
            "reconciliation_removed",
            applied.SourceOrigin ?? "legacy_or_unknown_source",
            applied.BeforeValueJson,
            applied.AfterValueJson,
            "counterparty alias rule NIF cleared"));
        return result;
    }

    /// <summary>
    /// Puts back the movement's classification from the event's before snapshot, and the linked
    /// transaction's too when the snapshot names one. Returns false without writing when the
    /// current values no longer carry the rule source and RuleVersion, which treats any later
    /// reclassification as something to keep.
    /// </summary>
    private async Task<bool> RestoreMovementClassificationAsync(
        string tenantId,
        BankStatementLine movement,
        ReconciliationEnrichmentEvent eventRow,
        CancellationToken ct)
    {
        // All three conditions must hold on the current movement. For example, a movement whose
        // source is now "manual", or whose version differs from RuleVersion, is not touched.
        if (movement.Id == null
            || movement.ClassificationSource == null
            || !string.Equals(movement.ClassificationSource, "rule", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(movement.ClassificationVersion, RuleVersion, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The snapshot is the before value written by SyncMovementCategoryAsync; a null or
        // malformed one aborts the restore.
        var snapshot = DeserializeSnapshot(eventRow.BeforeValueJson);
        if (snapshot == null)
        {
            return false;
        }

        // The transaction is checked before anything is written. If it is missing or has been
        // reclassified since, the movement line is not restored either, which keeps the two in
        // step.
        if (snapshot.FinancialTransactionId != null && snapshot.FinancialTransactionId != Guid.Empty)
        {
            var transaction = await _transactions.GetByIdAsync(tenantId, snapshot.FinancialTransactionId.Value, ct);
            if (transaction == null
                || !string.Equals(transaction.ClassificationSource, "rule", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(transaction.ClassificationVersion, RuleVersion, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        // Writes back the previous values verbatim, nulls included, so a movement that had no
        // category returns to having none.
        var lineUpdated = await _imports.UpdateBackfillClassificationAsync(
            tenantId,
            movement.ImportId,
            movement.Id.Value,
            snapshot.Category,
            snapshot.Nature,
            snapshot.Confidence,
            snapshot.Source,
            snapshot.Version,
            ct);

        if (lineUpdated <= 0)
        {
            return false;
        }

        if (snapshot.FinancialTransactionId != null && snapshot.FinancialTransactionId != Guid.Empty)
        {
            // Unparsable or null strings fall back to neutral and unknown. For example, "outflow"
            // parses to outflow, and null gives neutral.
            var direction = Enum.TryParse<TransactionDirection>(snapshot.TransactionDirection, true, out var parsedDirection)
                ? parsedDirection
                : TransactionDirection.neutral;
            var nature = Enum.TryParse<TransactionNature>(snapshot.TransactionNature, true, out var parsedNature)
                ? parsedNature
                : TransactionNature.unknown;
            var updated = await _transactions.UpdateClassificationAsync(
                tenantId,
                snapshot.FinancialTransactionId.Value,
                direction,
                nature,
                snapshot.TransactionCategory,
                snapshot.TransactionConfidence,
                snapshot.TransactionSource,
                snapshot.TransactionVersion,
                snapshot.TransactionReasonsJson,
                ct);
            // At this point the line is already updated. Throwing sends the failure through
            // SyncForMovementAsync's catch, which rolls both writes back when it owns the
            // transaction.
            if (updated <= 0)
            {
                throw new InvalidOperationException("Unable to restore the financial transaction classification.");
            }
        }

        return true;
    }

    /// <summary>
    /// Deletes from the event's target those tags that match an entry in the recorded bundle and
    /// are still AI-sourced, and returns how many deletes succeeded. An unknown target type string
    /// falls back to invoice_file.
    /// </summary>
    private async Task<int> RemoveCopiedTagsAsync(
        string tenantId,
        ReconciliationEnrichmentEvent applied,
        CancellationToken ct)
    {
        var copiedTags = DeserializeCopiedTags(applied.AfterValueJson);
        var removed = 0;
        var entityType = Enum.TryParse<DocumentEntityType>(applied.TargetEntityType, true, out var parsedType)
            ? parsedType
            : DocumentEntityType.invoice_file;

        var currentTags = await _tags.ListByEntityAsync(tenantId, entityType, applied.TargetEntityId, ct);
        foreach (var copiedTag in copiedTags)
        {
            // A current tag matches a recorded entry on the type name and key (both ignoring
            // case), on the exact normalized form, and on a source of ai. A manual tag with the
            // same key and value is therefore never deleted.
            var currentTag = currentTags.FirstOrDefault(tag =>
                tag.TagType.ToString().Equals(copiedTag.TagType, StringComparison.OrdinalIgnoreCase)
                && tag.TagKey.Equals(copiedTag.TagKey, StringComparison.OrdinalIgnoreCase)
                && tag.TagNormalized.Equals(copiedTag.TagNormalized, StringComparison.Ordinal)
                && tag.TagSource == DocumentTagSource.ai);
            if (currentTag == null)
            {
                continue;
            }

            // Deletion is addressed by type and key, not by the matched row's identity. Only a
            // true return is counted.
            if (await _tags.DeleteAsync(tenantId, entityType, applied.TargetEntityId, currentTag.TagType, currentTag.TagKey, ct))
            {
                removed++;
            }
        }

        return removed;
    }

    /// <summary>
    /// Turns a decision into an event row. The decision's current and proposed JSON become
    /// BeforeValueJson and AfterValueJson, the values cleanup reads back. The decision's band and
    /// summary are not stored on the event. Source origin and confidence come from the optional
    /// source tag.
    /// </summary>
    private async Task RecordEventAsync(
        string tenantId,
        string userId,
        Guid movementLineId,
        Guid? invoiceFileId,
        ReconciliationEnrichmentDecision decision,
        string? sourceEntityType,
        Guid? sourceEntityId,
        DocumentEntityTag? sourceTag,
        CancellationToken ct)
    {
        // Action is stored as the enum name string, which is what CleanupDerivedAsync compares
        // against when selecting applied events.
        var @event = new ReconciliationEnrichmentEvent
        {
            TenantId = tenantId,
            MovementLineId = movementLineId,
            InvoiceFileId = invoiceFileId,
            FieldName = decision.FieldName,
            Action = decision.Action.ToString(),
            TargetEntityType = decision.TargetEntityType,
            TargetEntityId = decision.TargetEntityId,
            SourceEntityType = sourceEntityType,
            SourceEntityId = sourceEntityId,
            SourceOrigin = sourceTag?.TagSource.ToString(),
            SourceConfidence = sourceTag?.Confidence,
            BeforeValueJson = decision.CurrentValueJson,
            AfterValueJson = decision.ProposedValueJson,
            DecisionReason = decision.Reason,
            DedupKey = BuildDedupKey(tenantId, movementLineId, invoiceFileId, decision.FieldName, decision.Action, decision.Reason, decision.ProposedValueJson),
            CreatedByUserId = userId,
        };

        await _events.AppendAsync(@event, ct);
    }

    /// <summary>
    /// Pure factory. Callers pass the reason before the band and the current value before the
    /// proposed one, and those two pairs share types, so swapped arguments compile without error.
    /// </summary>
    private static ReconciliationEnrichmentDecision BuildDecision(
        string fieldName,
        string targetEntityType,
        Guid targetEntityId,
        ReconciliationEnrichmentDecisionAction action,
        string reason,
        string sourceConfidenceBand,
        string? currentValueJson,
        string? proposedValueJson,
        string sourceSummary)
    {
        return new ReconciliationEnrichmentDecision
        {
            FieldName = fieldName,
            TargetEntityType = targetEntityType,
            TargetEntityId = targetEntityId,
            Action = action,
            Reason = reason,
            CurrentValueJson = currentValueJson,
            ProposedValueJson = proposedValueJson,
            SourceConfidenceBand = sourceConfidenceBand,
            SourceSummary = sourceSummary,
        };
    }

    /// <summary>
    /// Joins tenant, line id, invoice id, field, action name, reason and after JSON with '|' and
    /// hashes the result with SHA-256 into 64 lowercase hex characters. Guids use the "N" format of
    /// 32 hex digits without hyphens, and a null invoice or after value becomes an empty segment.
    /// For example, "t1|&lt;32 hex&gt;||tags|applied|r|" is hashed for a null invoice and null
    /// after value. Identical decisions for the same movement and invoice always give the same key.
    /// </summary>
    private static string BuildDedupKey(
        string tenantId,
        Guid movementLineId,
        Guid? invoiceFileId,
        string fieldName,
        ReconciliationEnrichmentDecisionAction action,
        string reason,
        string? afterValueJson)
    {
        var source = $"{tenantId}|{movementLineId:N}|{invoiceFileId?.ToString("N") ?? string.Empty}|{fieldName}|{action}|{reason}|{afterValueJson ?? string.Empty}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source))).ToLowerInvariant();
    }

    /// <summary>
    /// Shape read from alias NIF after values; Nif is carried but not used by the reversal.
    /// </summary>
    private sealed record AliasNifSnapshot(
        Guid? AliasRuleId,
        string? Nif,
        string? NifNormalized);

    /// <summary>
    /// The transaction fields default to null, so before JSON that lacks them still deserializes,
    /// and the restore then skips the transaction step.
    /// </summary>
    private sealed record MovementClassificationSnapshot(
        string? Category,
        string? Nature,
        decimal? Confidence,
        string? Source,
        string? Version,
        Guid? FinancialTransactionId = null,
        string? TransactionDirection = null,
        string? TransactionNature = null,
        string? TransactionCategory = null,
        decimal? TransactionConfidence = null,
        string? TransactionSource = null,
        string? TransactionVersion = null,
        string? TransactionReasonsJson = null);

    /// <summary>
    /// Only the "tags" array of a bundle is mapped; source, allocationOrigin and
    /// destinationTagCountBefore are ignored on read.
    /// </summary>
    private sealed class TagBundleSnapshot
    {
        public IReadOnlyList<CopiedTagSnapshot> Tags { get; set; } = Array.Empty<CopiedTagSnapshot>();
    }

    /// <summary>
    /// TagType and TagSource are held as strings and compared with the enum's ToString form in
    /// RemoveCopiedTagsAsync; the empty-string defaults never match a real tag key.
    /// </summary>
    private sealed class CopiedTagSnapshot
    {
        public string TagType { get; set; } = string.Empty;
        public string TagKey { get; set; } = string.Empty;
        public string TagValue { get; set; } = string.Empty;
        public string TagNormalized { get; set; } = string.Empty;
        public string TagSource { get; set; } = string.Empty;
        public decimal? Confidence { get; set; }
    }
}
