/*
 * Reads and writes the document_files and document_lines tables through the unit of work's
 * connection, passing _uow.Transaction with every command. It pages supplier totals grouped by a
 * normalized tax number or name, and sends persisted or failed documents back to detected for
 * reprocessing. It replaces a document's lines and decides whether a worker may start a processing
 * attempt. UpsertLinesAsync throws unless a document_files row already exists for the tenant, user
 * and drive file id, such as the one BeginAttemptAsync inserts.
 */
using System.Text.Json;
using System.Data;
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Invoices;

namespace PririVel.Infrastructure.Persistence;

public sealed partial class InvoiceRepository : IInvoiceRepository, IInvoiceManagementRepository
{
    /// <summary>
    /// Returns one page of supplier aggregates and the count of all matching suppliers, using two
    /// statements sent in a single round trip.
    /// </summary>
    public async Task<SupplierSummaryPage> GetSupplierSummariesPagedAsync(
        string tenantId,
        int page,
        int pageSize,
        string? search,
        CancellationToken ct)
    {
        // Out-of-range paging input is corrected, not rejected: page 0 becomes 1, and pageSize 250
        // becomes 100. The offset is computed as long, so page 3 with size 100 gives offset 200.
        page = Math.Max(1, page);
        pageSize = Math.Clamp(pageSize, 1, 100);
        var offset = (long)(page - 1) * pageSize;

        var parameters = new DynamicParameters(new
        {
            TenantId = tenantId,
            Offset = offset,
            PageSize = pageSize
        });

        var searchClause = string.Empty;
        // The search is matched against the name and tax number joined by chr(1), so a match
        // cannot span the end of the name and the start of the number. The clause sits inside the
        // first CTE, so it filters documents before they are grouped.
        if (!string.IsNullOrWhiteSpace(search))
        {
            searchClause = "AND " + TextSearchExpressions.BuildSubstringPredicate(
                "public.immutable_unaccent(COALESCE(supplier_name, '') || chr(1) || COALESCE(supplier_nif, ''))",
                "SearchLike");
            // The parameter name must match the one passed to BuildSubstringPredicate; the trimmed
            // text is wrapped in % for a substring match.
            parameters.Add("SearchLike", $"%{search.Trim()}%");
        }

        // The key is 'nif:' plus the lowercased alphanumerics of the tax number when any exist,
        // otherwise 'name:' plus the name with each non-alphanumeric run turned into one space.
        // For example, 'PT 123-456' gives 'nif:pt123456', and 'Acme, Lda.' with no number gives
        // 'name:acme lda'. Only persisted or file_available documents count, and only when they
        // have a non-blank name and are not 'extrato'. Name and Nif come from the most recent
        // issue_date, and TotalAmount is 0 when every amount is null.
        var cte = $"""
            supplier_documents AS (
                SELECT
                    CASE
                        WHEN NULLIF(regexp_replace(lower(COALESCE(supplier_nif, '')), '[^[:alnum:]]', '', 'g'), '') IS NOT NULL
                            THEN 'nif:' || regexp_replace(lower(supplier_nif), '[^[:alnum:]]', '', 'g')
                        ELSE 'name:' || trim(regexp_replace(lower(COALESCE(supplier_name, '')), '[^[:alnum:]]+', ' ', 'g'))
                    END AS supplier_key,
                    supplier_name,
                    supplier_nif,
                    total_amount,
                    issue_date
                FROM document_files
                WHERE tenant_id = @TenantId
                  AND status::text IN ('persisted', 'file_available')
                  AND lower(COALESCE(doc_type, '')) <> 'extrato'
                  AND NULLIF(trim(COALESCE(supplier_name, '')), '') IS NOT NULL
                  {searchClause}
            ), suppliers AS (
                SELECT
                    supplier_key AS Key,
                    (array_agg(supplier_name ORDER BY issue_date DESC NULLS LAST))[1] AS Name,
                    (array_agg(NULLIF(trim(supplier_nif), '') ORDER BY issue_date DESC NULLS LAST) FILTER (WHERE NULLIF(trim(supplier_nif), '') IS NOT NULL))[1] AS Nif,
                    COUNT(*)::int AS DocumentCount,
                    COALESCE(SUM(total_amount), 0)::numeric AS TotalAmount,
                    MAX(issue_date)::timestamp AS LastDocumentDate
                FROM supplier_documents
                GROUP BY supplier_key
            )
            """;

        // A WITH clause belongs to a single statement, so the CTE text is repeated for each one.
        // The count covers every group, not just the rows on this page.
        var sql = $"""
            WITH {cte}
            SELECT COUNT(*) FROM suppliers;

            WITH {cte}
            SELECT * FROM suppliers
            ORDER BY TotalAmount DESC, Name ASC
            OFFSET @Offset LIMIT @PageSize;
            """;

        using var multi = await _uow.Connection.QueryMultipleAsync(
            new CommandDefinition(sql, parameters, _uow.Transaction, cancellationToken: ct));

        // Results must be read in statement order: first the count, then the page rows.
        var total = await multi.ReadSingleAsync<int>();
        var items = (await multi.ReadAsync<SupplierSummary>()).ToList();

        return new SupplierSummaryPage { Total = total, Items = items };
    }

    /// <summary>
    /// Runs a query in the current transaction and maps each InvoiceRow through MapRow into a fully
    /// materialized list.
    /// </summary>
    private async Task<IReadOnlyList<InvoiceFile>> QueryAsync(string sql, object? args, CancellationToken ct)
    {
        var rows = await _uow.Connection.QueryAsync<InvoiceRow>(
            new CommandDefinition(sql, args, transaction: _uow.Transaction, cancellationToken: ct));
        return rows.Select(MapRow).ToList();
    }

    /// <summary>
    /// The reset happens only when the status is persisted or failed. Resetting attempt_count to 0
    /// lets BeginAttemptAsync claim the document again even after it hit maxAttempts, and
    /// reprocess_count records how many resets there have been.
    /// </summary>
    public async Task<bool> ResetForReprocessAsync(Guid id, CancellationToken ct)
    {
        const string sql = """
            UPDATE document_files
            SET
                status = @NewStatus::invoice_file_status,
                status_updated_utc = NOW(),
                reprocess_count = COALESCE(reprocess_count, 0) + 1,
                attempt_count = 0,
                updated_utc = NOW()
            WHERE id = @Id
              AND status = ANY(@AllowedStatuses::invoice_file_status[]);
            """;

        var rows = await _uow.Connection.ExecuteAsync(
            new CommandDefinition(
                sql,
                new
                {
                    Id = id,
                    NewStatus = InvoiceFileStatus.detected.ToString(),
                    AllowedStatuses = new[] { InvoiceFileStatus.persisted.ToString(), InvoiceFileStatus.failed.ToString() }
                },
                transaction: _uow.Transaction,
                cancellationToken: ct));

        // False means the id was not found or the document was in another status, such as processing,
        // and nothing changed.
        return rows > 0;
    }

    /// <summary>
    /// Replaces the lines of one document: all of its existing lines are deleted, then each given
    /// line is inserted in order. An empty list leaves the document with no lines.
    /// </summary>
    public async Task UpsertLinesAsync(
        string tenantId,
        string userId,
        string driveFileId,
        IReadOnlyList<InvoiceLine> lines,
        CancellationToken ct)
    {
        // Dapper's QuerySingleOrDefault returns null when no row matches and throws when more than
        // one does.
        var target = await _uow.Connection.QuerySingleOrDefaultAsync<InvoiceLineSaveTarget>(
            new CommandDefinition(
                """
                SELECT
                  id AS Id,
                  doc_type AS DocType
                FROM document_files
                WHERE tenant_id = @TenantId
                  AND user_id = @UserId
                  AND drive_file_id = @DriveFileId;
                """,
                new { TenantId = tenantId, UserId = userId, DriveFileId = driveFileId },
                transaction: _uow.Transaction,
                cancellationToken: ct));
        var invoiceFileId = target?.Id ?? throw new InvalidOperationException(
            $"Invoice file not found for tenant={tenantId} user={userId} drive_file_id={driveFileId}");
        // Whether the document is an account statement is decided by a case-insensitive comparison
        // of doc_type with the extrato enum name.
        var isAccountStatement = string.Equals(
            target?.DocType,
            InvoiceDocType.extrato.ToString(),
            StringComparison.OrdinalIgnoreCase);

        // Deleting first ensures that lines missing from the new list do not remain. Two lines
        // with the same LineNo in the list end with the later one's values.
        await _uow.Connection.ExecuteAsync(
            new CommandDefinition(
                """
                DELETE FROM document_lines
                WHERE tenant_id = @TenantId
                  AND user_id = @UserId
                  AND invoice_file_id = @InvoiceFileId;
                """,
                new { TenantId = tenantId, UserId = userId, InvoiceFileId = invoiceFileId },
                transaction: _uow.Transaction,
                cancellationToken: ct));

        foreach (var line in lines)
        {
            // Only statement lines get a movement key; other documents store null in movement_key.
            var movementKey = isAccountStatement ? BuildMovementKey(line) : null;
            // Statement lines conflict on (tenant_id, user_id, movement_key) for non-null keys,
            // across all of the user's documents. A movement already saved from another statement
            // is updated in place and keeps its original invoice_file_id and line_no. Other
            // documents conflict on their own file id and line number.
            var sql = isAccountStatement
                ? """
                  INSERT INTO document_lines (
                    tenant_id, user_id, invoice_file_id, line_no,
                    description, quantity, unit_price, vat_rate, line_total,
                    mov_date, amount_date, origin, account_balance, mov_type, movement_key
                  )
                  VALUES (
                    @TenantId, @UserId, @InvoiceFileId, @LineNo,
                    @Description, @Quantity, @UnitPrice, @VatRate, @LineTotal,
                    @MovDate, @AmountDate, @Origin, @AccountBalance, @MovType, @MovementKey
                  )
                  ON CONFLICT (tenant_id, user_id, movement_key)
                  WHERE movement_key IS NOT NULL
                  DO UPDATE SET
                    description = EXCLUDED.description,
                    quantity = EXCLUDED.quantity,
                    unit_price = EXCLUDED.unit_price,
                    vat_rate = EXCLUDED.vat_rate,
                    line_total = EXCLUDED.line_total,
                    mov_date = EXCLUDED.mov_date,
                    amount_date = EXCLUDED.amount_date,
                    origin = EXCLUDED.origin,
                    account_balance = EXCLUDED.account_balance,
                    mov_type = EXCLUDED.mov_type;
                  """
                : """
                  INSERT INTO document_lines (
                    tenant_id, user_id, invoice_file_id, line_no,
                    description, quantity, unit_price, vat_rate, line_total,
                    mov_date, amount_date, origin, account_balance, mov_type, movement_key
                  )
                  VALUES (
                    @TenantId, @UserId, @InvoiceFileId, @LineNo,
                    @Description, @Quantity, @UnitPrice, @VatRate, @LineTotal,
                    @MovDate, @AmountDate, @Origin, @AccountBalance, @MovType, @MovementKey
                  )
                  ON CONFLICT (tenant_id, user_id, invoice_file_id, line_no) DO UPDATE SET
                    description = EXCLUDED.description,
                    quantity = EXCLUDED.quantity,
                    unit_price = EXCLUDED.unit_price,
                    vat_rate = EXCLUDED.vat_rate,
                    line_total = EXCLUDED.line_total,
                    mov_date = EXCLUDED.mov_date,
                    amount_date = EXCLUDED.amount_date,
                    origin = EXCLUDED.origin,
                    account_balance = EXCLUDED.account_balance,
                    mov_type = EXCLUDED.mov_type,
                    movement_key = EXCLUDED.movement_key;
                  """;

            // Each line is sent as its own command inside the same transaction.
            await _uow.Connection.ExecuteAsync(
                new CommandDefinition(sql, new
                {
                    TenantId = tenantId,
                    UserId = userId,
                    InvoiceFileId = invoiceFileId,
                    LineNo = line.LineNo,
                    Description = line.Description,
                    Quantity = line.Quantity,
                    UnitPrice = line.UnitPrice,
                    VatRate = line.VatRate,
                    LineTotal = line.LineTotal,
                    MovDate = line.MovDate,
                    AmountDate = line.AmountDate,
                    Origin = line.Origin,
                    AccountBalance = line.AccountBalance,
                    MovType = line.MovType,
                    MovementKey = movementKey
                }, transaction: _uow.Transaction, cancellationToken: ct));
        }
    }

    /// <summary>
    /// Upserts the document row, reads its attempt count and staleness, returns early on the cheap
    /// checks, and then tries an atomic claim that sets the status to processing.
    /// </summary>
    public async Task<InvoiceAttemptGate> BeginAttemptAsync(
        string tenantId,
        string userId,
        string driveFileId,
        string initialFileName,
        int maxAttempts,
        int staleMinutes,
        CancellationToken ct)
    {
        // A new row starts as detected with drive as its source. On conflict only file_name and
        // updated_utc change, so the existing status and attempt_count survive. RETURNING gives
        // the current status.
        const string upsertSql = """
            INSERT INTO document_files (
                tenant_id,
                user_id,
                source,
                drive_file_id,
                file_name,
                status
            )
            VALUES (
                @TenantId,
                @UserId,
                @Source::document_source,
                @DriveFileId,
                @FileName,
                @Status::invoice_file_status
            )
            ON CONFLICT (tenant_id, user_id, drive_file_id)
            DO UPDATE SET
                file_name = EXCLUDED.file_name,
                updated_utc = NOW()
            RETURNING id, attempt_count, status::text;
            """;

        var upserted = await _uow.Connection.QuerySingleAsync<(Guid Id, int AttemptCount, string Status)>(
            new CommandDefinition(
                upsertSql,
                new
                {
                    TenantId = tenantId,
                    UserId = userId,
                    Source = InvoiceFileSource.drive.ToString(),
                    DriveFileId = driveFileId,
                    FileName = initialFileName,
                    Status = InvoiceFileStatus.detected.ToString()
                },
                transaction: _uow.Transaction,
                cancellationToken: ct));

        // IsStale is true when status_updated_utc is older than UTC now minus staleMinutes. With
        // 15, the interval text is '15 minutes', so a status set 20 minutes ago counts as stale.
        var currentState = await _uow.Connection.QuerySingleAsync<InvoiceFileStatusCheck>(
            new CommandDefinition(
                """
                SELECT
                    attempt_count AS AttemptCount,
                    (
                        status_updated_utc
                        < (NOW() AT TIME ZONE 'utc') - (@StaleMinutes || ' minutes')::interval
                    ) AS IsStale
                FROM document_files
                WHERE id = @Id;
                """,
                new { Id = upserted.Id, StaleMinutes = staleMinutes },
                transaction: _uow.Transaction,
                cancellationToken: ct));

        // When the attempts are exhausted, the method returns without changing the row.
        if (currentState.AttemptCount >= maxAttempts)
        {
            return new InvoiceAttemptGate(upserted.Id, CanProcess: false, AttemptCount: currentState.AttemptCount);
        }

        // A processing row whose status changed within staleMinutes is left alone. Persisted rows
        // pass this check but are rejected by the claim's WHERE.
        if (upserted.Status == InvoiceFileStatus.processing.ToString() && !currentState.IsStale)
        {
            return new InvoiceAttemptGate(upserted.Id, CanProcess: false, AttemptCount: currentState.AttemptCount);
        }

        // The WHERE repeats the gate checks inside the UPDATE itself, so two workers racing past
        // the earlier reads cannot both claim the row: only the one whose UPDATE matches gets a
        // row count of 1. Persisted and file_available documents are always skipped; a locked row
        // is only taken over once its status is stale.
        const string lockSql = """
            UPDATE document_files
            SET
                status = @LockedStatus::invoice_file_status,
                status_updated_utc = NOW(),
                attempt_count = COALESCE(attempt_count, 0) + 1,
                updated_utc = NOW()
            WHERE id = @Id
              AND (
                    status NOT IN (@LockedStatus::invoice_file_status, @PersistedStatus::invoice_file_status, @FileAvailableStatus::invoice_file_status)
                    OR (status = @LockedStatus::invoice_file_status
                        AND status_updated_utc
                       < (NOW() AT TIME ZONE 'utc') - (@StaleMinutes || ' minutes')::interval)
                  )
              AND COALESCE(attempt_count, 0) < @MaxAttempts;
            """;

        // claimed is 0 when another worker's UPDATE matched first, when the status is persisted or
        // file_available, or when the count reached the limit in the meantime.
        var claimed = await _uow.Connection.ExecuteAsync(
            new CommandDefinition(
                lockSql,
                new
                {
                    upserted.Id,
                    LockedStatus = InvoiceFileStatus.processing.ToString(),
                    PersistedStatus = InvoiceFileStatus.persisted.ToString(),
                    FileAvailableStatus = InvoiceFileStatus.file_available.ToString(),
                    MaxAttempts = maxAttempts,
                    StaleMinutes = staleMinutes
                },
                transaction: _uow.Transaction,
                cancellationToken: ct));

        // The reported count is the value read plus the increment just applied. For example, with
        // attempt_count 2 and maxAttempts 3, the claim stores 3 and reports 3, and the next call
        // stops at the first check.
        return claimed > 0
            ? new InvoiceAttemptGate(upserted.Id, CanProcess: true, AttemptCount: currentState.AttemptCount + 1)
            : new InvoiceAttemptGate(upserted.Id, CanProcess: false, AttemptCount: currentState.AttemptCount);
    }
}
