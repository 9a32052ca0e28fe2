/*
 * Persists and looks up extracted invoice data in PostgreSQL through Dapper and raw ADO.NET
 * commands, using the connection and transaction of the shared unit of work. Work on a file is
 * gated by TryBeginAttemptAsync, which creates or locks the document_files row and moves it to
 * processing. SaveExtractionAsync then writes the header fields and SaveLinesAsync rebuilds the
 * lines and their movement allocations, before MarkPersistedAsync closes the file. Other methods
 * find exact or near duplicates and correlation candidates, and MapRowForReuse turns raw rows into
 * InvoiceFile models with derived sync flags.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using System.Text.Json;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Invoices;

namespace PririVel.Infrastructure.Persistence;

public sealed partial class InvoiceRepository : IInvoiceRepository, IInvoiceManagementRepository
{
    /// <summary>
    /// Every query in the class runs on this unit of work's Connection and, when one is open, its
    /// Transaction, so the caller controls commit and rollback.
    /// </summary>
    public InvoiceRepository(IUnitOfWork uow)
    {
        _uow = uow;
    }

    private string BuildInvoiceMatchJoinSql(string invoiceAlias)
    {
        // The lateral join returns at most one row per invoice: the active allocation with the
        // largest allocated_amount, with the oldest created_utc winning ties. amount_difference is
        // the absolute statement amount (or the document line total, or 0) minus the absolute
        // invoice total; for example a -120.00 movement against a 100.00 invoice gives 20.00. The
        // alias must name an outer row that has tenant_id, id and total_amount.
        return $@"LEFT JOIN LATERAL (
    SELECT
        a.id,
        a.document_line_id,
        a.statement_line_id,
        (
            ABS(
                COALESCE(
                    bsl.amount,
                    dl.line_total,
                    0
                )
            ) - ABS(COALESCE({invoiceAlias}.total_amount, 0))
        )::numeric(18,2) AS amount_difference
    FROM bank_movement_invoice_allocations a
    LEFT JOIN document_lines dl ON dl.id = a.document_line_id
    LEFT JOIN bank_statement_lines bsl ON bsl.id = a.statement_line_id
    WHERE a.tenant_id = {invoiceAlias}.tenant_id
      AND a.invoice_file_id = {invoiceAlias}.id
      AND a.status = 'active'
    ORDER BY a.allocated_amount DESC, a.created_utc ASC
    LIMIT 1
) m ON TRUE";
    }

    public Task SaveExtractionAsync(string tenantId, string userId, string driveFileId, InvoiceFile normalized, CancellationToken ct)
    {
        // The update sets status to extracted and clears error_message, so a retry that succeeds
        // removes the previous failure text.
        const string sql = @"UPDATE document_files
SET
  extracted_json = @ExtractedJson::jsonb,
  doc_type = @DocType,
  invoice_number = @InvoiceNumber,
  issue_date = @IssueDate,
  payment_due_date = @PaymentDueDate,
  atcud = @Atcud,
  supplier_name = @SupplierName,
  supplier_nif = @SupplierNif,
  customer_name = @CustomerName,
  customer_nif = @CustomerNif,
  net_amount = @NetAmount,
  vat_amount = @VatAmount,
  total_amount = @TotalAmount,
  currency = @Currency,
  status = 'extracted'::invoice_file_status,
  status_updated_utc = now(),
  error_message = NULL,
  is_invoice = @IsInvoice,
  confidence = @Confidence,
  issues = @Issues::jsonb
WHERE tenant_id = @TenantId
  AND user_id = @UserId
  AND drive_file_id = @DriveFileId;";

        // Dates are reduced to their Date part, DocType is stored as the enum's name, and null
        // Issues are written as an empty JSON array ("[]") so the jsonb cast always gets valid
        // JSON.
        return _uow.Connection.ExecuteAsync(new CommandDefinition(
            sql,
            new
            {
                TenantId = tenantId,
                UserId = userId,
                DriveFileId = driveFileId,
                ExtractedJson = normalized.ExtractedJson,
                DocType = normalized.DocType?.ToString(),
                InvoiceNumber = normalized.InvoiceNumber,
                IssueDate = normalized.IssueDate?.Date,
                PaymentDueDate = normalized.PaymentDueDate?.Date,
                normalized.Atcud,
                normalized.SupplierName,
                normalized.SupplierNif,
                normalized.CustomerName,
                normalized.CustomerNif,
                normalized.NetAmount,
                normalized.VatAmount,
                normalized.TotalAmount,
                normalized.Currency,
                normalized.IsInvoice,
                normalized.Confidence,
                Issues = JsonSerializer.Serialize(normalized.Issues ?? Array.Empty<string>())
            },
            transaction: _uow.Transaction,
            cancellationToken: ct));
    }

    /// <summary>
    /// Replaces all lines of one file: old allocations and lines are deleted, then each new line is
    /// inserted and, when it yields a movement key, linked to the file through an allocation
    /// upsert.
    /// </summary>
    public async Task SaveLinesAsync(
        string tenantId,
        string userId,
        string driveFileId,
        IReadOnlyList<InvoiceLine> lines,
        CancellationToken ct)
    {
        // Remove previous extraction lines and their stale allocations for this file.
        const string deleteBankAllocSql = @"DELETE FROM bank_movement_invoice_allocations
WHERE tenant_id = @TenantId
  AND invoice_file_id = (
    SELECT id FROM document_files
    WHERE tenant_id = @TenantId AND user_id = @UserId AND drive_file_id = @DriveFileId
    LIMIT 1
);";

        const string deleteSql = @"DELETE FROM document_lines
WHERE tenant_id = @TenantId
  AND invoice_file_id = (
    SELECT id FROM document_files
    WHERE tenant_id = @TenantId AND user_id = @UserId AND drive_file_id = @DriveFileId
    LIMIT 1
);";

        // Allocations are deleted before lines because they point at document lines through
        // document_line_id; in the other order an allocation could be left pointing at a deleted
        // line.
        await _uow.Connection.ExecuteAsync(new CommandDefinition(
            deleteBankAllocSql,
            new { TenantId = tenantId, UserId = userId, DriveFileId = driveFileId },
            transaction: _uow.Transaction,
            cancellationToken: ct));

        await _uow.Connection.ExecuteAsync(new CommandDefinition(
            deleteSql,
            new { TenantId = tenantId, UserId = userId, DriveFileId = driveFileId },
            transaction: _uow.Transaction,
            cancellationToken: ct));

        // QuerySingleAsync throws when no document_files row matches, and this runs before the
        // empty-lines check, so a missing file fails even when there are no lines to save.
        var target = await _uow.Connection.QuerySingleAsync<InvoiceLineSaveTarget>(new CommandDefinition(
            @"SELECT id AS Id, doc_type AS DocType
FROM document_files
WHERE tenant_id = @TenantId AND user_id = @UserId AND drive_file_id = @DriveFileId
LIMIT 1;",
            new { TenantId = tenantId, UserId = userId, DriveFileId = driveFileId },
            transaction: _uow.Transaction,
            cancellationToken: ct));

        // With a null or empty list the call still clears the file's earlier lines and allocations
        // and then stops.
        if (lines is null || lines.Count == 0) return;

        const string insertSql = @"INSERT INTO document_lines (
  tenant_id,
  invoice_file_id,
  line_no,
  raw_line,
  parse_method,
  confidence,
  description,
  line_date,
  service_period_start,
  service_period_end,
  line_total,
  buyer_nif,
  mov_date,
  mov_type,
  discount_percent,
  discount_amount,
  balance,
  origin
)
VALUES (
  @TenantId,
  @DocumentFileId,
  @LineNo,
  @RawLine,
  @ParseMethod,
  @Confidence,
  @Description,
  @LineDate,
  @ServicePeriodStart,
  @ServicePeriodEnd,
  @LineTotal,
  @BuyerNif,
  @MovDate,
  @MovType,
  @DiscountPercent,
  @DiscountAmount,
  @Balance,
  @Origin
)
RETURNING id;";

        foreach (var line in lines)
        {
            // The key is computed from the line as given, before the insert; a null key means the
            // line is stored without an allocation.
            var movementKey = BuildMovementKey(line);
            // RETURNING id gives the generated line id, which the allocation below stores as
            // document_line_id.
            var documentLineId = await _uow.Connection.ExecuteScalarAsync<Guid>(new CommandDefinition(
                insertSql,
                new
                {
                    TenantId = tenantId,
                    DocumentFileId = target.Id,
                    line.LineNo,
                    RawLine = line.RawJson,
                    line.ParseMethod,
                    line.Confidence,
                    line.Description,
                    line.LineDate,
                    line.ServicePeriodStart,
                    line.ServicePeriodEnd,
                    line.LineTotal,
                    line.BuyerNif,
                    MovDate = (line.AmountDate ?? line.MovDate)?.Date,
                    line.MovType,
                    line.DiscountPercent,
                    line.DiscountAmount,
                    Balance = line.AccountBalance,
                    Origin = line.Origin
                },
                transaction: _uow.Transaction,
                cancellationToken: ct));

            if (!string.IsNullOrWhiteSpace(movementKey))
            {
                // The reference "dl:" plus the file id and line number is kept as the match
                // reference; the allocation links to the generated line id.
                var reference = $"dl:{target.Id}:{line.LineNo}";
                // movement_key is unique per tenant, so the same movement seen again, even from
                // another file, updates the existing allocation to point at this file instead of
                // adding a second one.
                const string allocUpsertSql = @"INSERT INTO bank_movement_invoice_allocations
  (tenant_id, document_line_id, invoice_file_id, movement_key, allocated_amount, movement_kind, match_method, status, source_json)
VALUES
  (@TenantId, @DocumentLineId, @InvoiceFileId, @MovementKey, @AllocatedAmount, @MovementKind, @MatchMethod, 'active', jsonb_build_object('match_reference', @Reference))
ON CONFLICT (tenant_id, movement_key) DO UPDATE
SET invoice_file_id = EXCLUDED.invoice_file_id,
    allocated_amount = EXCLUDED.allocated_amount,
    movement_kind = EXCLUDED.movement_kind,
    match_method = EXCLUDED.match_method,
    status = EXCLUDED.status,
    updated_utc = now();";

                // LineTotal is never null here because BuildMovementKey returns null without it; a
                // total of zero counts as a credit.
                await _uow.Connection.ExecuteAsync(new CommandDefinition(allocUpsertSql,
                    new
                    {
                        TenantId = tenantId,
                        DocumentLineId = documentLineId,
                        InvoiceFileId = target.Id,
                        MovementKey = movementKey,
                        AllocatedAmount = line.LineTotal,
                        MovementKind = line.LineTotal >= 0 ? "credit" : "debit",
                        MatchMethod = "source_confirmed_amount",
                        Reference = reference
                    },
                    transaction: _uow.Transaction,
                    cancellationToken: ct));
            }
        }
    }

    /// <summary>
    /// Returns null unless the line has a date (AmountDate first, then MovDate), a total and a
    /// non-blank MovType. Otherwise it hashes "type|yyyy-MM-dd|amount|description|origin" with
    /// SHA-256 and returns 64 lowercase hex characters, so equal movements always give equal keys.
    /// </summary>
    private static string BuildMovementKey(InvoiceLine line)
    {
        var referenceDate = (line.AmountDate ?? line.MovDate)?.Date;
        if (referenceDate is null || line.LineTotal is null || string.IsNullOrWhiteSpace(line.MovType))
            return null;

        // The amount uses two decimals and the invariant culture, so -12.5 becomes "-12.50"
        // whatever the server's locale; the type is trimmed and lowercased.
        var movementMaterial = string.Join(
            '|',
            line.MovType.Trim().ToLowerInvariant(),
            referenceDate.Value.ToString("yyyy-MM-dd"),
            line.LineTotal.Value.ToString("0.00", CultureInfo.InvariantCulture),
            NormalizeMovementText(line.Description),
            NormalizeMovementText(line.Origin));

        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(movementMaterial))).ToLowerInvariant();
    }

    /// <summary>
    /// Lowercases the text, keeps only letters and digits, and turns each run of other characters
    /// between them into one space; for example "  Pag. Luz-Agua/03 " becomes "pag luz agua 03".
    /// Blank input gives an empty string.
    /// </summary>
    private static string NormalizeMovementText(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        var normalized = new StringBuilder(value.Length);
        var previousWasSeparator = false;

        foreach (var ch in value.Trim().ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(ch))
            {
                // A space is only written before a letter or digit, and never at the start, so
                // leading and trailing separators are dropped.
                if (previousWasSeparator && normalized.Length > 0)
                    normalized.Append(' ');

                normalized.Append(ch);
                previousWasSeparator = false;
                continue;
            }

            previousWasSeparator = true;
        }

        return normalized.ToString();
    }

    /// <summary>
    /// Sets the file to persisted through UpdateStatusAsync with a null error message.
    /// </summary>
    public Task MarkPersistedAsync(string tenantId, string userId, string driveFileId, CancellationToken ct)
    {
        return UpdateStatusAsync(tenantId, userId, driveFileId, InvoiceFileStatus.persisted, null, ct);
    }

    /// <summary>
    /// QuerySingleOrDefaultAsync gives null when the file has no row and throws if more than one
    /// row matches.
    /// </summary>
    public Task<InvoiceFileStatusCheck?> GetStatusByDriveFileIdAsync(string tenantId, string userId, string driveFileId, CancellationToken ct)
    {
        const string sql = @"SELECT
  id AS Id,
  status::text AS Status,
  attempt_count AS AttemptCount,
  processing_started_utc AS ProcessingStartedUtc,
  last_attempt_utc AS LastAttemptUtc,
  error_message AS ErrorMessage
FROM document_files
WHERE tenant_id = @TenantId
  AND user_id = @UserId
  AND drive_file_id = @DriveFileId;";

        return _uow.Connection.QuerySingleOrDefaultAsync<InvoiceFileStatusCheck>(new CommandDefinition(
            sql,
            new
            {
                TenantId = tenantId,
                UserId = userId,
                DriveFileId = driveFileId
            },
            transaction: _uow.Transaction,
            cancellationToken: ct));
    }

    /// <summary>
    /// Decides whether the caller may process a file now. It locks the file's row (creating it as
    /// detected when absent), refuses persisted files, resets a stale processing run to failed,
    /// refuses when attempt_count has reached maxAttempts, and otherwise marks the row processing,
    /// adds one to attempt_count and returns CanProcess with the new count.
    /// </summary>
    public async Task<InvoiceAttemptGate> TryBeginAttemptAsync(
        string tenantId,
        string userId,
        string driveFileId,
        string? initialFileName,
        int maxAttempts,
        int staleMinutes,
        CancellationToken ct)
    {
        // FOR UPDATE holds the row lock until the unit of work's transaction ends, so two callers
        // can't both pass the gate for the same file.
        const string selectSql = @"SELECT
  id AS Id,
  status::text AS Status,
  attempt_count AS AttemptCount,
  processing_started_utc AS ProcessingStartedUtc,
  last_attempt_utc AS LastAttemptUtc
FROM document_files
WHERE tenant_id = @TenantId
  AND user_id = @UserId
  AND drive_file_id = @DriveFileId
LIMIT 1
FOR UPDATE;";

        // ON CONFLICT DO NOTHING lets a concurrent insert of the same file win without an error;
        // the row is then read again below.
        const string upsertSql = @"INSERT INTO document_files (
  tenant_id,
  user_id,
  drive_file_id,
  current_file_name,
  drive_created_utc,
  status,
  status_updated_utc,
  attempt_count,
  last_attempt_utc,
  processing_started_utc,
  detected_utc
)
VALUES (
  @TenantId,
  @UserId,
  @DriveFileId,
  @CurrentFileName,
  @DriveCreatedUtc,
  'detected'::invoice_file_status,
  now(),
  0,
  NULL,
  NULL,
  @DetectedUtc
)
ON CONFLICT (tenant_id, user_id, drive_file_id) DO NOTHING;";

        // Moves a stale processing row to failed and clears processing_started_utc; the attempt
        // count is left as it is.
        const string staleSql = @"UPDATE document_files
SET
  status = 'failed'::invoice_file_status,
  status_updated_utc = now(),
  processing_started_utc = NULL,
  error_message = @ErrorMessage
WHERE id = @Id;";

        // The same command object, with its three parameters, is executed twice: once here and
        // again after the insert.
        var cmd = _uow.Connection.CreateCommand();
        cmd.CommandText = selectSql;

        var tenantIdParameter = cmd.CreateParameter();
        tenantIdParameter.ParameterName = "@TenantId";
        tenantIdParameter.Value = tenantId;
        cmd.Parameters.Add(tenantIdParameter);

        var userIdParameter = cmd.CreateParameter();
        userIdParameter.ParameterName = "@UserId";
        userIdParameter.Value = userId;
        cmd.Parameters.Add(userIdParameter);

        var driveFileIdParameter = cmd.CreateParameter();
        driveFileIdParameter.ParameterName = "@DriveFileId";
        driveFileIdParameter.Value = driveFileId;
        cmd.Parameters.Add(driveFileIdParameter);

        // The reader columns follow the select list order: id, status text, attempt_count,
        // processing_started_utc, last_attempt_utc.
        var row = await ExecuteReaderSingleOrDefaultAsync(cmd, reader => new
        {
            Id = reader.GetGuid(0),
            Status = reader.GetString(1),
            AttemptCount = reader.GetInt32(2),
            ProcessingStartedUtc = reader.IsDBNull(3) ? (DateTime?)null : reader.GetDateTime(3),
            LastAttemptUtc = reader.IsDBNull(4) ? (DateTime?)null : reader.GetDateTime(4)
        }, ct);

        // Id is a non-nullable Guid, so this branch runs only when no row was read.
        if (row?.Id is null)
        {
            // The new row's drive_created_utc and detected_utc come from the largest values
            // already stored for this tenant and user; detected_utc falls back to the current UTC
            // time when they have none.
            await _uow.Connection.ExecuteAsync(new CommandDefinition(
                upsertSql,
                        new
                        {
                            TenantId = tenantId,
                            UserId = userId,
                            DriveFileId = driveFileId,
                            CurrentFileName = initialFileName,
                            DriveCreatedUtc = await GetDriveCreatedUtcAsync(tenantId, userId, ct).ConfigureAwait(false),
                            DetectedUtc = await GetDetectedUtcAsync(tenantId, userId, ct).ConfigureAwait(false) ?? DateTime.UtcNow
                        },
                        transaction: _uow.Transaction,
                        cancellationToken: ct));

            // Re-reading under FOR UPDATE locks the row that was just inserted, or the one a
            // concurrent caller inserted.
            row = await ExecuteReaderSingleOrDefaultAsync(cmd, reader => new
            {
                Id = reader.GetGuid(0),
                Status = reader.GetString(1),
                AttemptCount = reader.GetInt32(2),
                ProcessingStartedUtc = reader.IsDBNull(3) ? (DateTime?)null : reader.GetDateTime(3),
                LastAttemptUtc = reader.IsDBNull(4) ? (DateTime?)null : reader.GetDateTime(4)
            }, ct);
        }

        // If the row still can't be read, the caller is told the file is already being processed.
        if (row is null)
            return new InvoiceAttemptGate(InvoiceAttemptGateStatus.AlreadyProcessing);

        // Status text from the database is compared to the enum names without regard to case.
        if (row.Status.Equals(InvoiceFileStatus.persisted.ToString(), StringComparison.OrdinalIgnoreCase))
            return new InvoiceAttemptGate(InvoiceAttemptGateStatus.AlreadyPersisted);

        if (row.Status.Equals(InvoiceFileStatus.processing.ToString(), StringComparison.OrdinalIgnoreCase))
        {
            // A run is stale when it has no start time or began at least staleMinutes ago; a
            // staleMinutes of 0 or less counts as 1, so a run started 90 seconds ago with
            // staleMinutes 0 is stale.
            var isStale = row.ProcessingStartedUtc is null ||
                          row.ProcessingStartedUtc.Value <= DateTime.UtcNow.AddMinutes(-Math.Max(1, staleMinutes));

            if (isStale)
            {
                await _uow.Connection.ExecuteAsync(new CommandDefinition(
                    staleSql,
                    new
                    {
                        Id = row.Id,
                        ErrorMessage = "Stale or orphan processing detected; returned to failed state"
                    },
                    transaction: _uow.Transaction,
                    cancellationToken: ct));

                row = row with { Status = InvoiceFileStatus.failed.ToString() };
            }
        }

        // The limit is checked against the stored count before it is raised: with maxAttempts 3, a
        // count of 2 passes and becomes 3, while a count of 3 is refused.
        if (row.AttemptCount >= maxAttempts)
            return new InvoiceAttemptGate(InvoiceAttemptGateStatus.MaxAttemptsReached, null, row.AttemptCount);

        // Starting an attempt clears error_message and stamps last_attempt_utc and
        // processing_started_utc with the database clock, which is what the stale check above
        // reads.
        const string beginProcessingSql = @"UPDATE document_files
SET
  status = 'processing'::invoice_file_status,
  status_updated_utc = now(),
  attempt_count = attempt_count + 1,
  last_attempt_utc = now(),
  processing_started_utc = now(),
  error_message = NULL
WHERE id = @Id;";

        var upCmd = _uow.Connection.CreateCommand();
        upCmd.CommandText = beginProcessingSql;
        var idParameter = upCmd.CreateParameter();
        idParameter.ParameterName = "@Id";
        idParameter.Value = row.Id;
        upCmd.Parameters.Add(idParameter);

        // The raw command has to be enlisted in the transaction by hand, because it isn't sent
        // through Dapper's CommandDefinition.
        if (_uow.Transaction is not null)
            upCmd.Transaction = _uow.Transaction;

        await ((System.Data.Common.DbCommand)upCmd).ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        // The returned count is the stored count plus one, which matches the value the update just
        // wrote.
        return new InvoiceAttemptGate(InvoiceAttemptGateStatus.CanProcess, row.Id, row.AttemptCount + 1);
    }

    /// <summary>
    /// Runs a raw command on the unit of work's connection and maps its first row, or gives
    /// default when there is none.
    /// </summary>
    private async Task<T?> ExecuteReaderSingleOrDefaultAsync<T>(IDbCommand cmd, Func<IDataReader, T> map, CancellationToken ct)
    {
        // The command is enlisted in the current transaction, so the FOR UPDATE lock belongs to
        // the unit of work.
        if (_uow.Transaction is not null)
            cmd.Transaction = _uow.Transaction;

        // The cast to DbCommand makes the async reader methods available and throws when the
        // connection's commands aren't DbCommand instances.
        await using var reader = await ((System.Data.Common.DbCommand)cmd).ExecuteReaderAsync(ct).ConfigureAwait(false);
        // Only the first row is mapped; any further rows are ignored, and the reader is disposed
        // when the method returns.
        return await reader.ReadAsync(ct).ConfigureAwait(false) ? map(reader) : default;
    }

    public Task<InvoiceFile?> FindByContentHashAsync(string tenantId, string userId, string contentSha256, CancellationToken ct)
    {
        // LIMIT 1 without ORDER BY means that when several files share the hash, the query doesn't
        // fix which one comes back.
        const string sql = @"SELECT
  id                AS Id,
  tenant_id         AS TenantId,
  user_id           AS UserId,
  drive_file_id     AS DriveFileId,
  current_file_name AS CurrentFileName,
  status::text AS Status,
  content_sha256    AS ContentSha256
FROM document_files
WHERE tenant_id = @TenantId
  AND user_id = @UserId
  AND content_sha256 = @ContentSha256
LIMIT 1;";

        return _uow.Connection.QuerySingleOrDefaultAsync<InvoiceFile>(new CommandDefinition(
            sql,
            new { TenantId = tenantId, UserId = userId, ContentSha256 = contentSha256 },
            transaction: _uow.Transaction,
            cancellationToken: ct));
    }

    /// <summary>
    /// Same search without an ATCUD, so a match must come from the invoice number.
    /// </summary>
    public Task<InvoiceFile?> FindSemanticDuplicateAsync(
        string tenantId,
        string userId,
        string driveFileId,
        string invoiceNumber,
        string? supplierNif,
        string? supplierName,
        decimal? totalAmount,
        DateTime? issueDate,
        CancellationToken ct)
        => FindSemanticDuplicateAsync(
            tenantId: tenantId,
            userId: userId,
            driveFileId: driveFileId,
            invoiceNumber: invoiceNumber,
            atcud: null,
            supplierNif: supplierNif,
            supplierName: supplierName,
            totalAmount: totalAmount,
            issueDate: issueDate,
            ct: ct);

    /// <summary>
    /// Finds another non-failed file of the same tenant and user with the same total, the same
    /// invoice number or ATCUD, and the same supplier NIF or supplier name, all compared after
    /// normalisation. When both sides have an issue date, the dates must be equal. The newest match
    /// by created_utc wins.
    /// </summary>
    public Task<InvoiceFile?> FindSemanticDuplicateAsync(
        string tenantId,
        string userId,
        string driveFileId,
        string invoiceNumber,
        string? atcud,
        string? supplierNif,
        string? supplierName,
        decimal? totalAmount,
        DateTime? issueDate,
        CancellationToken ct)
    {
        var invoiceNumberKey = NormalizeAlphaNumericKey(invoiceNumber);
        var atcudKey = NormalizeAlphaNumericKey(atcud);
        var supplierNifKey = NormalizeAlphaNumericKey(supplierNif);
        var supplierNameKey = NormalizeSupplierNameKey(supplierName);

        // Without an identifier, a total or a supplier key the search would be too loose, so it
        // returns null without querying.
        if ((string.IsNullOrWhiteSpace(invoiceNumberKey) && string.IsNullOrWhiteSpace(atcudKey))
            || totalAmount is null
            || (string.IsNullOrWhiteSpace(supplierNifKey) && string.IsNullOrWhiteSpace(supplierNameKey)))
        {
            return Task.FromResult<InvoiceFile?>(null);
        }

        // The SQL repeats the C# key rules so both sides compare the same way: non-alphanumerics
        // are removed for numbers, ATCUDs and NIFs, and for names each run of them becomes one
        // space before trimming, which matches NormalizeSupplierNameKey.
        const string sql = @"SELECT
  id                AS Id,
  tenant_id         AS TenantId,
  user_id           AS UserId,
  drive_file_id     AS DriveFileId,
  current_file_name AS CurrentFileName,
  status::text AS Status,
  content_sha256    AS ContentSha256
FROM document_files
WHERE tenant_id = @TenantId
  AND user_id = @UserId
  AND drive_file_id <> @DriveFileId
  AND status <> 'failed'::invoice_file_status
  AND total_amount = @TotalAmount
  AND (
    (@InvoiceNumberKey IS NOT NULL AND regexp_replace(lower(coalesce(invoice_number, '')), '[^[:alnum:]]', '', 'g') = @InvoiceNumberKey)
    OR
    (@AtcudKey IS NOT NULL AND regexp_replace(lower(coalesce(atcud, '')), '[^[:alnum:]]', '', 'g') = @AtcudKey)
  )
  AND (
    (@SupplierNifKey IS NOT NULL AND regexp_replace(lower(coalesce(supplier_nif, '')), '[^[:alnum:]]', '', 'g') = @SupplierNifKey)
    OR
    (
      @SupplierNameKey IS NOT NULL
      AND regexp_replace(
            trim(regexp_replace(lower(coalesce(supplier_name, '')), '[^[:alnum:]]+', ' ', 'g')),
            '\s+',
            ' ',
            'g'
          ) = @SupplierNameKey
    )
  )
  AND (@IssueDate IS NULL OR issue_date IS NULL OR issue_date = @IssueDate::date)
ORDER BY created_utc DESC NULLS LAST
LIMIT 1;";

        // Keys are passed as null rather than empty so that the "@Key IS NOT NULL" guards turn off
        // that branch of the match.
        return _uow.Connection.QuerySingleOrDefaultAsync<InvoiceFile>(new CommandDefinition(
            sql,
            new
            {
                TenantId = tenantId,
                UserId = userId,
                DriveFileId = driveFileId,
                TotalAmount = totalAmount,
                InvoiceNumberKey = string.IsNullOrWhiteSpace(invoiceNumberKey) ? null : invoiceNumberKey,
                AtcudKey = string.IsNullOrWhiteSpace(atcudKey) ? null : atcudKey,
                SupplierNifKey = string.IsNullOrWhiteSpace(supplierNifKey) ? null : supplierNifKey,
                SupplierNameKey = string.IsNullOrWhiteSpace(supplierNameKey) ? null : supplierNameKey,
                IssueDate = issueDate?.Date
            },
            transaction: _uow.Transaction,
            cancellationToken: ct));
    }

    /// <summary>
    /// Lowercases and keeps only letters and digits, so "FT A/123" becomes "fta123"; input with
    /// none, such as "---", gives null.
    /// </summary>
    private static string? NormalizeAlphaNumericKey(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        var normalized = new string(value.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        return string.IsNullOrWhiteSpace(normalized) ? null : normalized;
    }

    /// <summary>
    /// Turns each character other than a letter or digit into a space, lowercases the rest and
    /// collapses the spaces, so "Casa  Nova, Lda." becomes "casa nova lda".
    /// </summary>
    private static string? NormalizeSupplierNameKey(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        var normalized = new string(value
            .Select(ch => char.IsLetterOrDigit(ch) ? char.ToLowerInvariant(ch) : ' ')
            .ToArray());
        // RemoveEmptyEntries drops the empty pieces between adjacent spaces, which leaves exactly
        // one space between words.
        var collapsed = string.Join(' ', normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        return string.IsNullOrWhiteSpace(collapsed) ? null : collapsed;
    }

    /// <summary>
    /// max over an empty set is NULL in SQL, so this returns null when the tenant and user have no
    /// files yet.
    /// </summary>
    private Task<DateTime?> GetDetectedUtcAsync(string tenantId, string userId, CancellationToken ct)
    {
        const string sql = @"SELECT max(detected_utc)
FROM document_files
WHERE tenant_id = @TenantId
  AND user_id = @UserId;";

        return _uow.Connection.ExecuteScalarAsync<DateTime?>(new CommandDefinition(
            sql,
            new
            {
                TenantId = tenantId,
                UserId = userId
            },
            transaction: _uow.Transaction,
            cancellationToken: ct));
    }

    /// <summary>
    /// Like GetDetectedUtcAsync, it returns null when there are no rows, and that null is written
    /// as is.
    /// </summary>
    private Task<DateTime?> GetDriveCreatedUtcAsync(string tenantId, string userId, CancellationToken ct)
    {
        const string sql = @"SELECT max(drive_created_utc)
FROM document_files
WHERE tenant_id = @TenantId
  AND user_id = @UserId;";

        return _uow.Connection.ExecuteScalarAsync<DateTime?>(new CommandDefinition(
            sql,
            new
            {
                TenantId = tenantId,
                UserId = userId
            },
            transaction: _uow.Transaction,
            cancellationToken: ct));
    }

    /// <summary>
    /// Runs the caller's SQL and arguments, mapping every InvoiceRow through MapRow; a null result
    /// is treated as an empty list.
    /// </summary>
    private async Task<IReadOnlyList<InvoiceFile>> ListWithIssuesAsync(string sql, object args, CancellationToken ct)
    {
        var rows = await _uow.Connection.QueryAsync<InvoiceRow>(new CommandDefinition(
            sql,
            args,
            transaction: _uow.Transaction,
            cancellationToken: ct));

        return (rows ?? Enumerable.Empty<InvoiceRow>()).Select(MapRow).ToList();
    }

    /// <summary>
    /// Maps a user sort key to one of a fixed set of column expressions, so the caller's text never
    /// reaches the SQL; null, blank or unknown keys sort by issue date, falling back to
    /// detected_utc.
    /// </summary>
    private static string NormalizeOrderColumn(string? sortBy) =>
        (sortBy ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "date" => "COALESCE(document_files.issue_date, document_files.detected_utc)",
            "type" => "document_files.doc_type",
            "supplier" => "document_files.supplier_name",
            "number" => "document_files.invoice_number",
            "total" => "document_files.total_amount",
            "status" => "document_files.status",
            _ => "COALESCE(document_files.issue_date, document_files.detected_utc)"
        };

    /// <summary>
    /// Only "asc" (trimmed and lowercased, so " ASC " counts) gives ascending order; anything else,
    /// including null, gives "desc".
    /// </summary>
    private static string NormalizeOrderDirection(string? sortDirection)
    {
        return (sortDirection ?? "desc").Trim().ToLowerInvariant() switch
        {
            "asc" => "asc",
            "desc" => "desc",
            _ => "desc"
        };
    }

    /// <summary>
    /// Copies the row's columns to a new InvoiceFile and then derives the sync fields: Source and
    /// DocType are parsed case-insensitively, IsDriveSynced, DriveFileUrl and CanSyncToDrive are
    /// computed from them, and the issues JSON is decoded.
    /// </summary>
    internal static InvoiceFile MapRowForReuse(InvoiceRow row)
    {
        var model = new InvoiceFile
        {
            Id = row.Id,
            TenantId = row.TenantId,
            UserId = row.UserId,
            DriveFileId = row.DriveFileId,
            DriveFolderId = row.DriveFolderId,
            FileUrl = row.FileUrl,
            DeliveryPdfUrl = row.DeliveryPdfUrl,
            FileLocalPath = row.FileLocalPath,
            OriginalFileName = row.OriginalFileName,
            CurrentFileName = row.CurrentFileName,
            DriveCreatedUtc = row.DriveCreatedUtc,
            DetectedUtc = row.DetectedUtc,
            Status = row.Status,
            StatusUpdatedUtc = row.StatusUpdatedUtc,
            ErrorMessage = row.ErrorMessage,
            ContentSha256 = row.ContentSha256,
            InvoiceNumber = row.InvoiceNumber,
            IssueDate = row.IssueDate,
            PaymentDueDate = row.PaymentDueDate,
            Atcud = row.Atcud,
            SupplierName = row.SupplierName,
            SupplierNif = row.SupplierNif,
            CustomerName = row.CustomerName,
            CustomerNif = row.CustomerNif,
            NetAmount = row.NetAmount,
            VatAmount = row.VatAmount,
            TotalAmount = row.TotalAmount,
            TotalDebits = row.TotalDebits,
            Currency = row.Currency,
            ReprocessCount = row.ReprocessCount,
            IsInvoice = row.IsInvoice,
            Confidence = row.Confidence,
            MatchedInvoiceLineId = row.MatchedInvoiceLineId,
            PaymentReference = row.PaymentReference,
            MatchId = row.MatchId,
            AmountDifference = row.AmountDifference,
            MatchedMovementLineId = row.MatchedMovementLineId,
            CreatedUtc = row.CreatedUtc,
            UpdatedUtc = row.UpdatedUtc,
            ExtractedJson = row.ExtractedJson,
            DriveSyncStatus = NormalizeDriveSyncStatus(row.SourceRaw, row.DriveSyncStatusRaw),
            DriveSyncErrorReason = NormalizeDriveSyncErrorReason(row.SourceRaw, row.DriveSyncStatusRaw, row.DriveSyncErrorReason)
        };

        // Text that doesn't parse leaves Source and DocType at the model's own defaults, without
        // throwing.
        if (Enum.TryParse<InvoiceFileSource>(row.SourceRaw, true, out var source))
            model.Source = source;

        if (Enum.TryParse<InvoiceDocType>(row.DocTypeRaw, true, out var docType))
            model.DocType = docType;

        // Drive-sourced files always count as synced; uploads count once their sync status is
        // mirrored.
        model.IsDriveSynced =
            string.Equals(model.Source.ToString(), InvoiceFileSource.drive.ToString(), StringComparison.OrdinalIgnoreCase)
            || string.Equals(model.DriveSyncStatus, "mirrored", StringComparison.OrdinalIgnoreCase);

        // The preview link is built only for synced files that have a file id, which is escaped so
        // that any characters in it stay inside the path segment.
        model.DriveFileUrl = model.IsDriveSynced && !string.IsNullOrWhiteSpace(model.DriveFileId)
            ? $"https://drive.google.com/file/d/{Uri.EscapeDataString(model.DriveFileId)}/preview"
            : null;

        // An upload can be offered for sync only when it is not yet synced, has a date to file it
        // under and a local path or URL to read from, and no sync is already pending or
        // processing.
        model.CanSyncToDrive = !model.IsDriveSynced
            && string.Equals(model.Source.ToString(), InvoiceFileSource.upload.ToString(), StringComparison.OrdinalIgnoreCase)
            && HasDriveSyncReferenceDate(model)
            && (!string.IsNullOrWhiteSpace(model.FileLocalPath) || !string.IsNullOrWhiteSpace(model.FileUrl))
            && !string.Equals(model.DriveSyncStatus, "pending", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(model.DriveSyncStatus, "processing", StringComparison.OrdinalIgnoreCase);

        // Blank issues text gives an empty array, so Issues is never null.
        if (string.IsNullOrWhiteSpace(row.IssuesRaw))
        {
            model.Issues = Array.Empty<string>();
            return model;
        }

        // Malformed JSON and a JSON null both end as an empty array rather than an exception.
        try
        {
            var parsed = JsonSerializer.Deserialize<string[]>(row.IssuesRaw);
            model.Issues = parsed ?? Array.Empty<string>();
        }
        catch
        {
            model.Issues = Array.Empty<string>();
        }

        return model;
    }

    /// <summary>
    /// Shorthand for use as a method group in ListWithIssuesAsync.
    /// </summary>
    private static InvoiceFile MapRow(InvoiceRow row) => MapRowForReuse(row);

    internal static readonly string CorrelationCandidatesSql = @"SELECT d.id AS Id, d.supplier_name AS SupplierName, d.supplier_nif AS SupplierNif, d.invoice_number AS InvoiceNumber, d.atcud AS Atcud,
       d.issue_date::timestamp AS IssueDate, d.total_amount AS TotalAmount, d.currency AS Currency
FROM document_files d
WHERE d.tenant_id = @TenantId
  AND d.status = 'persisted'
  AND (d.is_invoice IS NULL OR d.is_invoice = true)
  AND (d.doc_type IS NULL OR lower(d.doc_type) <> 'extrato')
  AND (regexp_replace(regexp_replace(lower(COALESCE(d.supplier_nif, '')), '[^[:alnum:]]', '', 'g'), '^[a-z]{2}(?=[0-9]{8,}$)', '') = ANY(@Nifs) OR regexp_replace(lower(COALESCE(d.atcud, '')), '[^[:alnum:]]', '', 'g') = ANY(@Atcuds))
  AND NOT EXISTS (
      SELECT 1 FROM efatura_document_matches m
      WHERE m.tenant_id = d.tenant_id AND m.document_file_id = d.id AND m.status = 'active')
ORDER BY d.issue_date DESC NULLS LAST, d.id
LIMIT @Limit;";

    /// <summary>
    /// Its properties match the column aliases of CorrelationCandidatesSql, so Dapper can map them
    /// by name.
    /// </summary>
    private sealed class CorrelationCandidateRow
    {
        public Guid Id { get; set; }
        public string? SupplierName { get; set; }
        public string? SupplierNif { get; set; }
        public string? InvoiceNumber { get; set; }
        public string? Atcud { get; set; }
        public DateTime? IssueDate { get; set; }
        public decimal? TotalAmount { get; set; }
        public string? Currency { get; set; }
    }

    /// <summary>
    /// A Dapper row shape; each property is filled from a column with the same alias.
    /// </summary>
    private sealed class EvidenceRow
    {
        public Guid Id { get; set; }
        public string? DocType { get; set; }
        public DateTime? IssueDate { get; set; }
        public string? SupplierName { get; set; }
        public string? SupplierNif { get; set; }
        public string? InvoiceNumber { get; set; }
        public string? Atcud { get; set; }
        public decimal? TotalAmount { get; set; }
        public string? Currency { get; set; }
        public bool HeaderTextHit { get; set; }
        public string? DescriptionExcerpt { get; set; }
        public double? DescriptionRank { get; set; }
    }

    /// <summary>
    /// Holds the document_files id and doc_type read in SaveLinesAsync; the id becomes
    /// invoice_file_id for every inserted line.
    /// </summary>
    private sealed class InvoiceLineSaveTarget
    {
        public Guid Id { get; set; }
        public string DocType { get; set; }
    }

    internal sealed partial class InvoiceRow
    {
        /// <summary>
        /// Id is nullable here so that a row read without an id maps without error.
        /// </summary>
        public Guid? Id { get; set; }
        public string? DriveFolderId { get; set; }
        public string? SourceRaw { get; set; }
        public string? FileUrl { get; set; }
        public string? DeliveryPdfUrl { get; set; }
        public string? FileLocalPath { get; set; }
        public DateTime? DriveCreatedUtc { get; set; }
    }

    /// <summary>
    /// Drive-sourced files are always reported as mirrored, whatever is stored; otherwise a blank
    /// stored status becomes null.
    /// </summary>
    private static string NormalizeDriveSyncStatus(string? sourceRaw, string? driveSyncStatusRaw)
    {
        if (string.Equals(sourceRaw, InvoiceFileSource.drive.ToString(), StringComparison.OrdinalIgnoreCase))
            return "mirrored";

        return string.IsNullOrWhiteSpace(driveSyncStatusRaw)
            ? null
            : driveSyncStatusRaw;
    }

    /// <summary>
    /// Drive-sourced files have no sync error. Otherwise the status is compared in lowercase, and
    /// the result is a fixed message while a sync is pending or processing, the stored reason or a
    /// fixed fallback after a failure, and the stored reason or null in every other case.
    /// </summary>
    private static string NormalizeDriveSyncErrorReason(string? sourceRaw, string? driveSyncStatusRaw, string? driveSyncErrorReason)
    {
        if (string.Equals(sourceRaw, InvoiceFileSource.drive.ToString(), StringComparison.OrdinalIgnoreCase))
            return null;

        return driveSyncStatusRaw?.ToLowerInvariant() switch
        {
            "pending" or "processing" => "Sincronização em curso.",
            "failed" => string.IsNullOrWhiteSpace(driveSyncErrorReason) ? "Falha na sincronização com o Google Drive." : driveSyncErrorReason,
            _ => string.IsNullOrWhiteSpace(driveSyncErrorReason) ? null : driveSyncErrorReason
        };
    }

    /// <summary>
    /// Any one of issue date, drive creation time or detection time is enough to give a synced file
    /// a date to file it under.
    /// </summary>
    private static bool HasDriveSyncReferenceDate(InvoiceFile model)
    {
        return model.IssueDate is not null
            || model.DriveCreatedUtc is not null
            || model.DetectedUtc is not null;
    }
}
