/*
 * Loads one tenant's bank statement lines for a calendar month, optionally narrowed to one
 * account, and runs the deduplication policy on each line against the lines created before it.
 * Preview only counts the outcomes. Apply computes the same preview and then, unless it is a dry
 * run, marks each eligible strong duplicate as an inactive duplicate excluded from analytics,
 * inserting one audit row per marked line. Both paths share LoadPeriodLinesAsync and BuildPreview,
 * and evaluation runs in memory over the list loaded at the start. Writes go through the unit of
 * work's transaction: Apply begins and commits its own transaction only when none is already open.
 */
using System.Text.Json;
using Dapper;
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.BankMovements;

namespace PririVel.Application.BankMovements;

public sealed class BankStatementDuplicateCleanupService : IBankStatementDuplicateCleanupService
{
    /// <summary>
    /// Supplies the connection and the optional open transaction. Every command passes
    /// _uow.Transaction, so reads and writes join whatever transaction the caller has begun.
    /// </summary>
    private readonly IUnitOfWork _uow;

    /// <summary>
    /// Creates the service.
    /// </summary>
    public BankStatementDuplicateCleanupService(IUnitOfWork uow)
    {
        _uow = uow;
    }

    /// <summary>
    /// Builds a non-destructive monthly preview of duplicate cleanup OUT.
    /// </summary>
    public async Task<BankStatementDuplicateCleanupPreviewResult> PreviewDuplicateCleanupAsync(
        BankStatementDuplicateCleanupPreviewRequest request,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);

        var lines = await LoadPeriodLinesAsync(
            request.TenantId,
            request.Year,
            request.Month,
            request.FinancialAccountId,
            ct);

        // BuildPreview only reads the loaded list, so a preview can be requested any number of
        // times without changing stored data.
        return BuildPreview(lines, request.TenantId);
    }

    /// <summary>
    /// Applies duplicate cleanup OUT for a specified month.
    /// </summary>
    public async Task<BankStatementDuplicateCleanupApplyResult> ApplyDuplicateCleanupAsync(
        BankStatementDuplicateCleanupApplyRequest request,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);

        var lines = await LoadPeriodLinesAsync(
            request.TenantId,
            request.Year,
            request.Month,
            request.FinancialAccountId,
            ct);

        // The preview is computed before any update and returned unchanged. In a real run its
        // counts describe the month as loaded, and SafeToExclude can exceed UpdatedLines when some
        // eligible lines are already excluded in the database.
        var preview = BuildPreview(lines, request.TenantId);

        // DryRun is true by default, so a caller must clear it explicitly before anything is
        // written. A dry run returns the preview with Persisted false, empty Items, and
        // UpdatedLines and AuditedLines left at their defaults.
        if (request.DryRun)
        {
            return new BankStatementDuplicateCleanupApplyResult
            {
                Persisted = false,
                Preview = preview,
                Items = Array.Empty<BankStatementDuplicateCleanupAuditItem>()
            };
        }

        // If the caller already opened a transaction, this method joins it and leaves commit and
        // rollback to the caller. Otherwise it begins one here, commits after the loop, and rolls
        // back on any exception.
        var ownsTransaction = _uow.Transaction is null;
        if (ownsTransaction)
            await _uow.BeginAsync(ct);

        try
        {
            var auditItems = new List<BankStatementDuplicateCleanupAuditItem>();
            var updatedLines = 0;
            // Holds only ids whose UPDATE changed a row, so a line whose update matched nothing
            // can still be looked at again.
            var processedLineIds = new HashSet<Guid>();

            // 1) Mark strong duplicate_skipped lines as inactive duplicates.
            //    Eligibility criteria (all must be true):
            //      - DuplicateStatus == StrongDuplicateSkipped
            //      - IsReconciled == false (no financial_transaction_id)
            //      - HasActiveAllocation == false (no active bank_movement_invoice_allocation)
            //    Tracking per line in auditItems preserves the full cleanup trail.
            foreach (var line in lines)
            {
                // A cancellation throws into the catch below, which rolls back an owned
                // transaction so no partial set of marks is kept.
                ct.ThrowIfCancellationRequested();

                // Each line is evaluated against the lines recorded before it, including lines
                // already marked in this run.
                if (processedLineIds.Contains(line.LineId))
                    continue;

                // Recomputed rather than reused from the preview. Because the inputs are the same
                // list and tenant, each line gets the same verdict the preview counted.
                var evaluation = EvaluateLine(line, lines, request.TenantId);

                // Only StrongDuplicateSkipped lines are written. SuspectedDuplicate lines are
                // counted for manual review in the preview but never marked here.
                if (evaluation.DuplicateStatus != BankStatementDuplicateStatus.StrongDuplicateSkipped)
                    continue;

                // These are the same conditions BuildPreview uses for SafeToExclude. Every updated
                // line therefore also passed that count, so UpdatedLines never exceeds the
                // preview's SafeToExclude.
                if (line.IsReconciled || line.HasActiveAllocation)
                    continue;

                // Returns null when the UPDATE changed no row. In that case the line is neither
                // counted nor audited.
                var updatedAudit = await MarkInactiveAsync(request, line, evaluation, ct);

                if (updatedAudit is not null)
                {
                    // updatedLines and auditItems grow together, so UpdatedLines and AuditedLines
                    // in the result are always equal.
                    processedLineIds.Add(line.LineId);
                    updatedLines++;
                    auditItems.Add(updatedAudit);
                }
            }

            if (ownsTransaction)
                await _uow.CommitAsync(ct);

            return new BankStatementDuplicateCleanupApplyResult
            {
                Persisted = true,
                Preview = preview,
                UpdatedLines = updatedLines,
                AuditedLines = auditItems.Count,
                Items = auditItems
            };
        }
        catch
        {
            // The bare catch covers every exception, including cancellation and SQL failures, and
            // throw rethrows it with its original stack after the rollback.
            if (ownsTransaction)
                await _uow.RollbackAsync(ct);

            throw;
        }
    }

    /// <summary>
    /// Issues one guarded UPDATE and, only if it changed a row, one audit INSERT, both on the
    /// current transaction. Returns the audit item it wrote, or null.
    /// </summary>
    private async Task<BankStatementDuplicateCleanupAuditItem?> MarkInactiveAsync(
        BankStatementDuplicateCleanupApplyRequest request,
        BankStatementMovementDuplicateCandidate line,
        BankStatementMovementDeduplicationResult evaluation,
        CancellationToken ct)
    {
        // The excluded_from_analytics guard skips a line already excluded for any reason, not only
        // by this cleanup. The status is stored as the text 'InactiveDuplicate', which Map parses
        // back case-insensitively. In PostgreSQL now() returns the transaction start time, so
        // every line marked in one run carries the same excluded_utc and updated_utc.
        const string updateSql = """
                                 UPDATE bank_statement_lines
                                 SET
                                     duplicate_status = 'InactiveDuplicate',
                                     duplicate_of_line_id = @DuplicateOfLineId,
                                     duplicate_score = @DuplicateScore,
                                     duplicate_reason = @DuplicateReason,
                                     excluded_from_analytics = true,
                                     excluded_reason = @ExcludedReason,
                                     excluded_utc = now(),
                                     excluded_by_user_id = @ExecutedByUserId,
                                     updated_utc = now()
                                 WHERE tenant_id = @TenantId
                                   AND id = @LineId
                                   AND COALESCE(excluded_from_analytics, false) = false;
                                 """;

        // Ids are trimmed here as in the load query. ExecutedByUserId must not be null, because
        // Trim is called on it.
        var parameters = new
        {
            TenantId = request.TenantId.Trim(),
            LineId = line.LineId,
            DuplicateOfLineId = evaluation.DuplicateOfLineId,
            DuplicateScore = evaluation.DuplicateScore,
            DuplicateReason = evaluation.DuplicateReason,
            ExcludedReason = "duplicate_cleanup",
            ExecutedByUserId = request.ExecutedByUserId.Trim()
        };

        var cmd = new CommandDefinition(updateSql, parameters, _uow.Transaction, cancellationToken: ct);
        // ExecuteAsync returns the affected row count. This is 0 when the line is already
        // excluded, or when no row has this id for the trimmed tenant.
        var changed = await _uow.Connection.ExecuteAsync(cmd);

        // Already inactive or not present: skip insert to keep cleanup idempotent.
        if (changed <= 0)
            return null;

        // The previous status and flag come from the line as loaded at the start of the run, not
        // from a fresh read of the database.
        var audit = new BankStatementDuplicateCleanupAuditItem
        {
            LineId = line.LineId,
            DuplicateOfLineId = evaluation.DuplicateOfLineId,
            Action = "mark_inactive_duplicate",
            Reason = evaluation.DuplicateReason,
            PreviousStatus = line.DuplicateStatus.ToString(),
            NewStatus = BankStatementDuplicateStatus.InactiveDuplicate.ToString(),
            PreviousExcludedFromAnalytics = line.ExcludedFromAnalytics,
            NewExcludedFromAnalytics = true,
            MetadataJson = JsonSerializer.Serialize(new
            {
                line.MovementKey,
                line.StrongMovementKey,
                line.FallbackMovementKey,
                line.WeakSimilarityKey
            })
        };

        // The audit row records the request's year, month and account filter rather than the
        // line's own date. Rows are therefore grouped by the run that produced them, and
        // executed_utc is again the shared transaction time.
        const string auditSql = """
                                INSERT INTO bank_statement_duplicate_cleanup_audit
                                (
                                    tenant_id,
                                    year,
                                    month,
                                    financial_account_id,
                                    line_id,
                                    duplicate_of_line_id,
                                    action,
                                    reason,
                                    previous_status,
                                    new_status,
                                    previous_excluded_from_analytics,
                                    new_excluded_from_analytics,
                                    executed_by_user_id,
                                    executed_utc,
                                    metadata_json
                                )
                                VALUES
                                (
                                    @TenantId,
                                    @Year,
                                    @Month,
                                    @FinancialAccountId,
                                    @LineId,
                                    @DuplicateOfLineId,
                                    @Action,
                                    @Reason,
                                    @PreviousStatus,
                                    @NewStatus,
                                    @PreviousExcludedFromAnalytics,
                                    @NewExcludedFromAnalytics,
                                    @ExecutedByUserId,
                                    now(),
                                    @MetadataJson
                                );
                                """;

        var auditCmd = new CommandDefinition(auditSql, new
        {
            TenantId = request.TenantId.Trim(),
            Year = request.Year,
            Month = request.Month,
            FinancialAccountId = request.FinancialAccountId,
            LineId = audit.LineId,
            DuplicateOfLineId = audit.DuplicateOfLineId,
            Action = audit.Action,
            Reason = audit.Reason,
            PreviousStatus = audit.PreviousStatus,
            NewStatus = audit.NewStatus,
            PreviousExcludedFromAnalytics = audit.PreviousExcludedFromAnalytics,
            NewExcludedFromAnalytics = audit.NewExcludedFromAnalytics,
            ExecutedByUserId = request.ExecutedByUserId.Trim(),
            MetadataJson = audit.MetadataJson
        }, _uow.Transaction, cancellationToken: ct);

        // If this INSERT fails, the exception reaches the caller's catch. An owned transaction is
        // then rolled back, which also undoes the UPDATE above, so no line is left marked without
        // its audit row.
        await _uow.Connection.ExecuteAsync(auditCmd);

        return audit;
    }

    /// <summary>
    /// Returns the month's lines mapped to candidates, in the order of the query's ORDER BY. That
    /// order is the order in which Apply walks them and in which the policy scans siblings.
    /// </summary>
    private async Task<IReadOnlyList<BankStatementMovementDuplicateCandidate>> LoadPeriodLinesAsync(
        string tenantId,
        int year,
        int month,
        Guid? financialAccountId,
        CancellationToken ct)
    {
        // Throws ArgumentOutOfRangeException for a month outside 1 to 12 or an invalid year. For
        // month 12, the exclusive upper bound becomes the first of January of year + 1.
        var fromDate = new DateTime(year, month, 1);
        // The half-open range matches the query's >= FromDate and < ToDate on
        // COALESCE(amount_date, mov_date), which is the same effective date the policy uses. Lines
        // are only compared with other lines of the same month.
        var toDate = fromDate.AddMonths(1);

        // Account id is selected as NULL. When an account filter is given, a line matches when its
        // statement is of that account or it is reconciled to a transaction with an entry on it.
        const string sql = """
                           SELECT
                               l.id AS LineId,
                               l.import_id AS ImportId,
                               l.tenant_id AS TenantId,
                               l.financial_transaction_id AS FinancialTransactionId,
                               NULL::uuid AS FinancialAccountId,
                               i.account_external_ref_hint AS FinancialAccountExternalRef,
                               i.account_external_ref_hint AS AccountExternalRefHint,
                               i.status::text AS SourceImportStatus,
                               l.mov_type AS MovType,
                               l.mov_date::timestamp AS MovDate,
                               l.amount_date::timestamp AS AmountDate,
                               l.amount AS Amount,
                               l.account_balance AS AccountBalance,
                               i.currency AS Currency,
                               l.description AS Description,
                               l.origin AS Origin,
                               l.raw_json AS RawJson,
                               l.movement_key AS MovementKey,
                               l.strong_movement_key AS StrongMovementKey,
                               l.fallback_movement_key AS FallbackMovementKey,
                               l.weak_similarity_key AS WeakSimilarityKey,
                               COALESCE(l.duplicate_status, 'Unique') AS DuplicateStatusRaw,
                               COALESCE(l.excluded_from_analytics, false) AS ExcludedFromAnalytics,
                               l.excluded_reason AS ExcludedReason,
                               l.excluded_utc AS ExcludedUtc,
                               l.excluded_by_user_id AS ExcludedByUserId,
                               EXISTS (
                                   SELECT 1
                                   FROM bank_movement_invoice_allocations a
                                   WHERE a.tenant_id = l.tenant_id
                                     AND a.statement_line_id = l.id
                                     AND a.status = 'active'
                               ) AS HasActiveAllocation,
                               (l.financial_transaction_id IS NOT NULL) AS IsReconciled,
                               l.created_utc AS CreatedUtc
                           FROM bank_statement_lines l
                           JOIN bank_statement_imports i
                             ON i.id = l.import_id
                            AND i.tenant_id = l.tenant_id
                           WHERE l.tenant_id = @TenantId
                             AND COALESCE(l.amount_date, l.mov_date) >= @FromDate
                             AND COALESCE(l.amount_date, l.mov_date) < @ToDate
                             AND (@FinancialAccountId IS NULL OR EXISTS (
                                   SELECT 1
                                   FROM financial_transactions t
                                   JOIN financial_entries e ON e.financial_transaction_id = t.id
                                   WHERE t.id = l.financial_transaction_id
                                     AND e.financial_account_id = @FinancialAccountId
                               ) OR i.account_external_ref_hint = (
                                   SELECT fa.external_ref
                                   FROM financial_accounts fa
                                   WHERE fa.id = @FinancialAccountId
                                     AND fa.tenant_id = l.tenant_id
                               ))
                           ORDER BY COALESCE(l.amount_date, l.mov_date) ASC, l.line_no ASC;
                           """;

        // A null FinancialAccountId satisfies the @FinancialAccountId IS NULL branch and turns the
        // account filter off.
        var parameters = new
        {
            TenantId = tenantId.Trim(),
            FromDate = fromDate,
            ToDate = toDate,
            FinancialAccountId = financialAccountId
        };

        var cmd = new CommandDefinition(sql, parameters, _uow.Transaction, cancellationToken: ct);
        // Dapper fills the private row class by matching each column alias to a property name.
        // Renaming either side breaks the mapping silently, leaving that property at its default.
        var rows = await _uow.Connection.QueryAsync<BankStatementMovementDuplicateCandidateRow>(cmd);

        // Materialised into a list because EvaluateLine scans the whole list once per line.
        return rows.Select(Map).ToList();
    }

    /// <summary>
    /// Evaluates every line against the whole list, so the cost grows with the square of the line
    /// count. Counters overlap: a strong duplicate that is reconciled adds to StrongDuplicates and
    /// AlreadyReconciled, but to neither SafeToExclude nor UnsafeRequiresManualReview.
    /// </summary>
    private static BankStatementDuplicateCleanupPreviewResult BuildPreview(
        IReadOnlyList<BankStatementMovementDuplicateCandidate> lines,
        string tenantId)
    {
        var result = new BankStatementDuplicateCleanupPreviewResult
        {
            TotalCandidates = lines.Count
        };

        foreach (var line in lines)
        {
            var evaluation = EvaluateLine(line, lines, tenantId);

            if (evaluation.DuplicateStatus == BankStatementDuplicateStatus.StrongDuplicateSkipped)
                result.StrongDuplicates++;
            else if (evaluation.DuplicateStatus == BankStatementDuplicateStatus.SuspectedDuplicate)
                result.SuspectedDuplicates++;

            if (line.IsReconciled)
                result.AlreadyReconciled++;

            if (line.HasActiveAllocation)
                result.AlreadyAllocated++;

            if (evaluation.DuplicateStatus == BankStatementDuplicateStatus.StrongDuplicateSkipped
                && !line.IsReconciled
                && !line.HasActiveAllocation)
            {
                result.SafeToExclude++;

                // Uses the stored Amount sign as is, not the sign the policy derives from the
                // movement type, and treats null as 0. For example, -12.345 rounds away from zero
                // to -12.35: 12.35 is added to EstimatedExpenseImpact and -12.35 to
                // EstimatedBalanceImpact.
                var impact = decimal.Round(line.Amount ?? 0m, 2, MidpointRounding.AwayFromZero);
                if (impact >= 0m)
                    result.EstimatedIncomeImpact += impact;
                else
                    result.EstimatedExpenseImpact += Math.Abs(impact);

                result.EstimatedBalanceImpact += impact;
            }
            else if (evaluation.DuplicateStatus == BankStatementDuplicateStatus.SuspectedDuplicate)
            {
                result.UnsafeRequiresManualReview++;
            }
        }

        return result;
    }

    /// <summary>
    /// Adapts a loaded candidate into a policy request and chooses its siblings. CreatedUtc is a
    /// nullable DateTimeOffset, and a lifted &lt; comparison with null is false. A line without
    /// CreatedUtc therefore has no siblings and is never a sibling, and two lines with equal
    /// CreatedUtc are never compared with each other.
    /// </summary>
    private static BankStatementMovementDeduplicationResult EvaluateLine(
        BankStatementMovementDuplicateCandidate line,
        IReadOnlyList<BankStatementMovementDuplicateCandidate> allLines,
        string tenantId)
    {
        // A line can only be the copy of one recorded before it (as at ingestion), so of a pair the
        // first recorded stays and only the later one is marked.
        var siblings = allLines.Where(candidate => candidate.LineId != line.LineId && candidate.CreatedUtc < line.CreatedUtc).ToList();

        // The policy reads only the movement fields of this line: type, dates, amount, balance,
        // currency, description, origin and raw JSON. LineNo, Status, ReviewStatus and the null AI
        // fields are fillers that do not change the verdict. Both account strings come from the
        // import's account hint.
        var request = new BankStatementMovementDeduplicationRequest
        {
            TenantId = tenantId,
            FinancialAccountExternalRef = line.FinancialAccountExternalRef,
            AccountExternalRefHint = line.AccountExternalRefHint,
            Line = new BankStatementLine
            {
                Id = line.LineId,
                ImportId = line.ImportId,
                FinancialTransactionId = line.FinancialTransactionId,
                TenantId = tenantId,
                LineNo = 0,
                MovementKey = line.MovementKey,
                Description = line.Description,
                Origin = line.Origin,
                MovType = line.MovType,
                MovDate = line.MovDate,
                AmountDate = line.AmountDate,
                Amount = line.Amount,
                AccountBalance = line.AccountBalance,
                Currency = line.Currency ?? "EUR",
                RawJson = line.RawJson,
                Status = BankStatementLineStatus.processed,
                ReviewStatus = BankStatementLineReviewStatus.ignored,
                DuplicateStatus = line.DuplicateStatus,
                StrongMovementKey = line.StrongMovementKey,
                FallbackMovementKey = line.FallbackMovementKey,
                WeakSimilarityKey = line.WeakSimilarityKey,
                ExcludedFromAnalytics = line.ExcludedFromAnalytics,
                ExcludedReason = line.ExcludedReason,
                ExcludedUtc = line.ExcludedUtc,
                ExcludedByUserId = line.ExcludedByUserId,
                AiTagsJson = null,
                AiCategory = null,
                AiNature = null,
                AiConfidence = null,
                ClassificationSource = null,
                ClassificationVersion = null,
                ErrorMessage = null,
                CreatedUtc = line.CreatedUtc
            }
        };

        return BankStatementMovementDeduplicationPolicy.Evaluate(request, siblings);
    }

    /// <summary>
    /// Unrecognised status text falls back to Unique. Parsing ignores case, so 'inactiveduplicate'
    /// and 'InactiveDuplicate' give the same value.
    /// </summary>
    private static BankStatementMovementDuplicateCandidate Map(BankStatementMovementDuplicateCandidateRow row)
    {
        var parsedStatus = Enum.TryParse<BankStatementDuplicateStatus>(row.DuplicateStatusRaw, true, out var status)
            ? status
            : BankStatementDuplicateStatus.Unique;

        return new BankStatementMovementDuplicateCandidate
        {
            LineId = row.LineId,
            ImportId = row.ImportId,
            TenantId = row.TenantId,
            FinancialTransactionId = row.FinancialTransactionId,
            FinancialAccountId = row.FinancialAccountId,
            FinancialAccountExternalRef = row.FinancialAccountExternalRef,
            AccountExternalRefHint = row.AccountExternalRefHint,
            SourceImportStatus = row.SourceImportStatus,
            MovType = row.MovType,
            MovDate = row.MovDate,
            AmountDate = row.AmountDate,
            Amount = row.Amount,
            AccountBalance = row.AccountBalance,
            Currency = row.Currency,
            Description = row.Description,
            Origin = row.Origin,
            RawJson = row.RawJson,
            MovementKey = row.MovementKey,
            StrongMovementKey = row.StrongMovementKey,
            FallbackMovementKey = row.FallbackMovementKey,
            WeakSimilarityKey = row.WeakSimilarityKey,
            DuplicateStatus = parsedStatus,
            ExcludedFromAnalytics = row.ExcludedFromAnalytics,
            ExcludedReason = row.ExcludedReason,
            ExcludedUtc = row.ExcludedUtc,
            ExcludedByUserId = row.ExcludedByUserId,
            HasActiveAllocation = row.HasActiveAllocation,
            IsReconciled = row.IsReconciled,
            CreatedUtc = row.CreatedUtc
        };
    }

    /// <summary>
    /// A private query target whose property names mirror the SQL aliases. The DuplicateStatusRaw
    /// default only applies if the column is absent, because the query already coalesces a null
    /// status to 'Unique'.
    /// </summary>
    private sealed class BankStatementMovementDuplicateCandidateRow
    {
        public Guid LineId { get; set; }
        public Guid ImportId { get; set; }
        public string TenantId { get; set; } = string.Empty;
        public Guid? FinancialTransactionId { get; set; }
        public Guid? FinancialAccountId { get; set; }
        public string? FinancialAccountExternalRef { get; set; }
        public string? AccountExternalRefHint { get; set; }
        public string? SourceImportStatus { get; set; }
        public string? MovType { get; set; }
        public DateTime? MovDate { get; set; }
        public DateTime? AmountDate { get; set; }
        public decimal? Amount { get; set; }
        public decimal? AccountBalance { get; set; }
        public string? Currency { get; set; }
        public string? Description { get; set; }
        public string? Origin { get; set; }
        public string? RawJson { get; set; }
        public string? MovementKey { get; set; }
        public string? StrongMovementKey { get; set; }
        public string? FallbackMovementKey { get; set; }
        public string? WeakSimilarityKey { get; set; }
        public string DuplicateStatusRaw { get; set; } = BankStatementDuplicateStatus.Unique.ToString();
        public bool ExcludedFromAnalytics { get; set; }
        public string? ExcludedReason { get; set; }
        public DateTimeOffset? ExcludedUtc { get; set; }
        public string? ExcludedByUserId { get; set; }
        public bool HasActiveAllocation { get; set; }
        public bool IsReconciled { get; set; }
        public DateTimeOffset? CreatedUtc { get; set; }
    }
}
