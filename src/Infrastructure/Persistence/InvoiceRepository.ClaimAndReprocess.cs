/*
 * Drives the processing lifecycle of rows in document_files. Every statement runs on the unit of
 * work's connection and transaction, so it joins whatever transaction the caller has open. A
 * worker calls TryClaimProcessingAsync to register a drive file and later claim it, which moves
 * the row to 'processing' and counts an attempt; the returned gate reports whether the claim was
 * won and, if not, why. The reprocess methods send persisted or failed rows back to 'detected'
 * with attempt_count reset to zero, which reopens the claim gate. UpdateExtractedFieldsAsync
 * writes extracted invoice fields only onto rows that are already 'persisted'.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Dapper;

using PririVel.Abstractions.Persistence;
using PririVel.Domain.Invoices;

namespace PririVel.Infrastructure.Persistence
{
    public sealed partial class InvoiceRepository : IInvoiceRepository, IInvoiceManagementRepository
    {
        public async Task<InvoiceAttemptGate> TryClaimProcessingAsync(
            string tenantId,
            string userId,
            string driveFileId,
            string initialFileName,
            int maxAttempts,
            int staleMinutes,
            CancellationToken ct)
        {
            // On first sight the row is inserted as 'detected' with attempt_count 0, and that call
            // does not claim it; later calls take the DO UPDATE branch. The WHERE lets the update
            // run only for rows that are neither persisted nor failed, have attempts left, and are
            // not a live processing claim; a claim older than @StaleMinutes counts as abandoned.
            // Example: with maxAttempts 3 and staleMinutes 30, a row processing for 45 minutes
            // with attempt_count 2 is reclaimed and reaches 3, so the next call is refused. When
            // the WHERE fails, no row is returned.
            const string sql = """
INSERT INTO document_files (
  tenant_id, user_id, drive_file_id,
  original_file_name, current_file_name,
  status, status_updated_utc,
  attempt_count, last_attempt_utc,
  detected_utc
)
VALUES (
  @TenantId, @UserId, @DriveFileId,
  @InitialName, @InitialName,
  'detected'::invoice_file_status, now(),
  0, NULL,
  now()
)
ON CONFLICT (tenant_id, user_id, drive_file_id)
DO UPDATE SET
  current_file_name = COALESCE(EXCLUDED.current_file_name, document_files.current_file_name),
  attempt_count = document_files.attempt_count + 1,
  last_attempt_utc = now(),
  processing_started_utc = now(),
  status = 'processing'::invoice_file_status,
  status_updated_utc = now(),
  error_message = NULL
WHERE
  document_files.status <> 'persisted'::invoice_file_status
  AND document_files.status <> 'failed'::invoice_file_status
  AND document_files.attempt_count < @MaxAttempts
  AND (
    document_files.status <> 'processing'::invoice_file_status
    OR document_files.processing_started_utc IS NULL
    OR document_files.processing_started_utc < (now() - (@StaleMinutes || ' minutes')::interval)
  )
RETURNING id, attempt_count, status::text AS status_text;
""";

            // QuerySingleOrDefaultAsync on a value tuple gives default when no row returns, so an
            // Id of Guid.Empty, or a returned row still in 'detected', is how "not claimed" is detected.
            var row = await _uow.Connection.QuerySingleOrDefaultAsync<(Guid Id, int AttemptCount, string Status)>(
                new CommandDefinition(sql, new
                {
                    TenantId = tenantId,
                    UserId = userId,
                    DriveFileId = driveFileId,
                    InitialName = initialFileName,
                    MaxAttempts = maxAttempts,
                    StaleMinutes = staleMinutes
                }, transaction: _uow.Transaction, cancellationToken: ct)
            );

            // Only the update branch sets 'processing', so this test tells a real claim apart from
            // a fresh insert, whose RETURNING row reads 'detected'.
            if (row.Id != Guid.Empty
                && string.Equals(row.Status, InvoiceFileStatus.processing.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                // Parsing ignores case and yields null instead of throwing when the text is not an
                // enum name.
                InvoiceFileStatus? parsedStatus = Enum.TryParse<InvoiceFileStatus>(row.Status, true, out var ps) ? ps : null;
                return new InvoiceAttemptGate(true, row.Id, row.AttemptCount, parsedStatus);
            }

            // Not updated: inspect current state and return a concrete reason.
            var current = await GetStatusByDriveFileIdAsync(tenantId, userId, driveFileId, ct);
            // The gate then carries no id and a zero count.
            if (current is null)
                return new InvoiceAttemptGate(false, null, 0, null, "not_found_after_upsert");

            if (current.Status == InvoiceFileStatus.persisted)
                return new InvoiceAttemptGate(false, current.Id, current.AttemptCount, current.Status, "persisted");

            if (current.Status == InvoiceFileStatus.failed)
                return new InvoiceAttemptGate(false, current.Id, current.AttemptCount, current.Status, "failed");

            // This is checked after persisted and failed, so those reasons take precedence; with
            // maxAttempts 3 and attempt_count 3 the reason becomes max_attempts_reached:3.
            if (current.AttemptCount >= maxAttempts)
                return new InvoiceAttemptGate(false, current.Id, current.AttemptCount, current.Status, $"max_attempts_reached:{maxAttempts}");

            // This repeats the SQL staleness test using the application clock rather than the
            // database's now(); a claim younger than staleMinutes reports already_processing.
            if (current.Status == InvoiceFileStatus.processing && current.ProcessingStartedUtc is not null)
            {
                var age = DateTimeOffset.UtcNow - current.ProcessingStartedUtc.Value;
                if (age.TotalMinutes < staleMinutes)
                    return new InvoiceAttemptGate(false, current.Id, current.AttemptCount, current.Status, "already_processing");
            }

            // Any other case lands here, including a row this call just inserted as 'detected'
            // with attempt_count 0.
            return new InvoiceAttemptGate(false, current.Id, current.AttemptCount, current.Status, "not_claimed");
        }
        
        /// <summary>
        /// Returns true only when a row matched the id, tenant and user and was persisted or
        /// failed. Resetting attempt_count to 0 lets TryClaimProcessingAsync claim the row again,
        /// while reprocess_count keeps growing across resets; a null count is treated as 0.
        /// </summary>
        public async Task<bool> SetQueuedForReprocessAsync(
            Guid id,
            string tenantId,
            string userId,
            CancellationToken ct)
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
  AND tenant_id = @TenantId
  AND user_id = @UserId
  AND status = ANY(@AllowedStatuses::invoice_file_status[]);
""";

            // The allowed statuses go in as a string array and are cast to the enum array in SQL,
            // so the C# enum names must match the database labels.
            var affected = await _uow.Connection.ExecuteAsync(
                new CommandDefinition(sql, new
                {
                    Id = id,
                    TenantId = tenantId,
                    UserId = userId,
                    NewStatus = InvoiceFileStatus.detected.ToString(),
                    AllowedStatuses = new[]
                    {
                        InvoiceFileStatus.persisted.ToString(),
                        InvoiceFileStatus.failed.ToString()
                    }
                }, transaction: _uow.Transaction, cancellationToken: ct));

            return affected > 0;
        }

        /// <summary>
        /// Matches on id and tenant only and acts only on a failed row, returning false for any
        /// other status or for no match.
        /// </summary>
        public async Task<bool> ResetFailedToDetectedAsync(
            Guid id,
            string tenantId,
            CancellationToken ct)
        {
            // The status is compared as text against the enum name, so an enum name that differs
            // from the database label would match nothing.
            const string sql = """
UPDATE document_files
SET
    status = @NewStatus::invoice_file_status,
    status_updated_utc = NOW(),
    reprocess_count = COALESCE(reprocess_count, 0) + 1,
    attempt_count = 0,
    updated_utc = NOW()
WHERE id = @Id
  AND tenant_id = @TenantId
  AND status::text = @FailedStatus;
""";

            var affected = await _uow.Connection.ExecuteAsync(
                new CommandDefinition(sql, new
                {
                    Id = id,
                    TenantId = tenantId,
                    NewStatus = InvoiceFileStatus.detected.ToString(),
                    FailedStatus = InvoiceFileStatus.failed.ToString()
                }, transaction: _uow.Transaction, cancellationToken: ct));

            return affected > 0;
        }

        /// <summary>
        /// Matches on id and tenant, moving a persisted or failed row back to 'detected' with its
        /// attempts cleared and reprocess_count incremented; it returns whether a row changed.
        /// </summary>
        public async Task<bool> EnqueueReprocessAsync(
            Guid id,
            string tenantId,
            string userId,
            string[] allowedStatuses,
            CancellationToken ct)
        {
            // The status is cast to text and tested against the array built below, which lists
            // persisted and failed.
            const string sql = """
UPDATE document_files
SET
    status = @NewStatus::invoice_file_status,
    status_updated_utc = NOW(),
    reprocess_count = COALESCE(reprocess_count, 0) + 1,
    attempt_count = 0,
    updated_utc = NOW()
WHERE id = @Id
  AND tenant_id = @TenantId
  AND status::text = ANY(@AllowedStatuses);
""";

            var affected = await _uow.Connection.ExecuteAsync(
                new CommandDefinition(sql, new
                {
                    Id = id,
                    TenantId = tenantId,
                    NewStatus = InvoiceFileStatus.detected.ToString(),
                    AllowedStatuses = new[]
                    {
                        InvoiceFileStatus.persisted.ToString(),
                        InvoiceFileStatus.failed.ToString()
                    }
                }, transaction: _uow.Transaction, cancellationToken: ct));

            return affected > 0;
        }

        public async Task UpdateExtractedFieldsAsync(
            Guid documentFileId,
            string tenantId,
            string? supplierName,
            string? supplierNif,
            decimal? totalAmount,
            decimal? vatAmount,
            decimal? netAmount,
            DateTime? issueDate,
            InvoiceDocType? docType,
            string? atcud,
            CancellationToken ct)
        {
            // COALESCE keeps the stored value for any null argument, so this call can fill or
            // overwrite a field but never clear it. doc_type is passed as the enum's name.
            const string sql = """
UPDATE document_files
SET
    supplier_name = COALESCE(@SupplierName, supplier_name),
    supplier_nif = COALESCE(@SupplierNif, supplier_nif),
    total_amount = COALESCE(@TotalAmount, total_amount),
    vat_amount = COALESCE(@VatAmount, vat_amount),
    net_amount = COALESCE(@NetAmount, net_amount),
    issue_date = COALESCE(@IssueDate, issue_date),
    doc_type = COALESCE(@DocType, doc_type),
    atcud = COALESCE(@Atcud, atcud),
    updated_utc = NOW()
WHERE id = @DocumentFileId
  AND tenant_id = @TenantId
  AND status = 'persisted'::invoice_file_status;
""";

            var affected = await _uow.Connection.ExecuteAsync(
                new CommandDefinition(sql, new
                {
                    DocumentFileId = documentFileId,
                    TenantId = tenantId,
                    SupplierName = supplierName,
                    SupplierNif = supplierNif,
                    TotalAmount = totalAmount,
                    VatAmount = vatAmount,
                    NetAmount = netAmount,
                    IssueDate = issueDate,
                    DocType = docType?.ToString(),
                    Atcud = atcud
                }, _uow.Transaction, cancellationToken: ct));

            // Anything other than exactly one row, such as a wrong tenant or a row not yet
            // persisted, throws so that the caller's transaction can roll back.
            if (affected != 1)
                throw new InvalidOperationException("The matched document was not updated; it may no longer be persisted or belong to this tenant.");
        }
    }
}
