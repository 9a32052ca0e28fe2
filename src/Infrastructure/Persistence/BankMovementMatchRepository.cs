/*
 * Stores bank movement to invoice matches in the bank_movement_invoice_matches table through
 * Dapper. Every command runs on the connection and transaction held by the shared unit of work, so
 * all calls take part in its transaction. Every read and update is limited to one tenant id, and
 * lookups return only rows whose status is 'active'. Saving inserts or updates depending on
 * whether the match already has an Id. Removal changes the status to 'removed' and does not delete
 * the row.
 */
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Invoices;

namespace PririVel.Infrastructure.Persistence;

public sealed class BankMovementMatchRepository : IBankMovementMatchRepository
{
    /// <summary>
    /// Supplies the connection and current transaction; this class never opens, commits or disposes
    /// them.
    /// </summary>
    private readonly IUnitOfWork _uow;

    public BankMovementMatchRepository(IUnitOfWork uow)
    {
        _uow = uow;
    }

    public Task<BankMovementMatch?> GetActiveByMovementAsync(
        string tenantId,
        Guid documentLineId,
        CancellationToken ct)
    {
        // status and match_origin are cast to text so they map onto the model's properties. With
        // LIMIT 1, QuerySingleOrDefaultAsync gets at most one row and returns null when the line
        // has no active match.
        const string sql = """
SELECT
    id AS Id,
    tenant_id AS TenantId,
    document_line_id AS DocumentLineId,
    invoice_file_id AS InvoiceFileId,
    status::text AS Status,
    match_origin::text AS MatchOrigin,
    amount_difference AS AmountDifference,
    created_by_user_id AS CreatedByUserId,
    updated_by_user_id AS UpdatedByUserId,
    created_utc AS CreatedUtc,
    updated_utc AS UpdatedUtc
FROM bank_movement_invoice_matches
WHERE tenant_id = @TenantId
  AND document_line_id = @DocumentLineId
  AND status = 'active'
LIMIT 1;
""";

        // Passing _uow.Transaction lets this read see rows written earlier in the same unit of
        // work.
        var command = new CommandDefinition(
            commandText: sql,
            parameters: new { TenantId = tenantId, DocumentLineId = documentLineId },
            transaction: _uow.Transaction,
            cancellationToken: ct,
            flags: CommandFlags.Buffered);

        return _uow.Connection.QuerySingleOrDefaultAsync<BankMovementMatch>(command);
    }

    public Task<BankMovementMatch?> GetActiveByInvoiceAsync(
        string tenantId,
        Guid invoiceFileId,
        CancellationToken ct)
    {
        // Mirrors the movement lookup, but is keyed by invoice_file_id.
        const string sql = """
SELECT
    id AS Id,
    tenant_id AS TenantId,
    document_line_id AS DocumentLineId,
    invoice_file_id AS InvoiceFileId,
    status::text AS Status,
    match_origin::text AS MatchOrigin,
    amount_difference AS AmountDifference,
    created_by_user_id AS CreatedByUserId,
    updated_by_user_id AS UpdatedByUserId,
    created_utc AS CreatedUtc,
    updated_utc AS UpdatedUtc
FROM bank_movement_invoice_matches
WHERE tenant_id = @TenantId
  AND invoice_file_id = @InvoiceFileId
  AND status = 'active'
LIMIT 1;
""";

        var command = new CommandDefinition(
            commandText: sql,
            parameters: new { TenantId = tenantId, InvoiceFileId = invoiceFileId },
            transaction: _uow.Transaction,
            cancellationToken: ct,
            flags: CommandFlags.Buffered);

        return _uow.Connection.QuerySingleOrDefaultAsync<BankMovementMatch>(command);
    }

    public async Task<BankMovementMatch> UpsertAsync(
        BankMovementMatch match,
        CancellationToken ct)
    {
        // A non-null Id means the row exists and is updated in place. A null Id means a new row is
        // inserted, and the database assigns its id and timestamps.
        if (match.Id is not null)
        {
            // tenant_id and created_by_user_id are never changed here. Matching on tenant_id means
            // an Id belonging to another tenant updates nothing. now() sets updated_utc, so the
            // caller's UpdatedUtc is ignored.
            const string sql = """
UPDATE bank_movement_invoice_matches
SET document_line_id = @DocumentLineId,
    invoice_file_id = @InvoiceFileId,
    status = @Status,
    match_origin = @MatchOrigin,
    amount_difference = @AmountDifference,
    updated_by_user_id = @UpdatedByUserId,
    updated_utc = now()
WHERE id = @Id
  AND tenant_id = @TenantId
RETURNING
    id AS Id,
    tenant_id AS TenantId,
    document_line_id AS DocumentLineId,
    invoice_file_id AS InvoiceFileId,
    status::text AS Status,
    match_origin::text AS MatchOrigin,
    amount_difference AS AmountDifference,
    created_by_user_id AS CreatedByUserId,
    updated_by_user_id AS UpdatedByUserId,
    created_utc AS CreatedUtc,
    updated_utc AS UpdatedUtc;
""";

            var updateCommand = new CommandDefinition(
                commandText: sql,
                parameters: ToParameters(match),
                transaction: _uow.Transaction,
                cancellationToken: ct,
                flags: CommandFlags.Buffered);

            // QuerySingleAsync throws when no row matches the Id and tenant, so an unknown Id
            // fails instead of being inserted.
            return await _uow.Connection.QuerySingleAsync<BankMovementMatch>(updateCommand);
        }

        // id, created_utc and updated_utc are left out, so the table supplies them; RETURNING
        // sends back the stored row including those values.
        const string insertSql = """
INSERT INTO bank_movement_invoice_matches
(
    tenant_id,
    document_line_id,
    invoice_file_id,
    status,
    match_origin,
    amount_difference,
    created_by_user_id,
    updated_by_user_id
)
VALUES
(
    @TenantId,
    @DocumentLineId,
    @InvoiceFileId,
    @Status,
    @MatchOrigin,
    @AmountDifference,
    @CreatedByUserId,
    @UpdatedByUserId
)
RETURNING
    id AS Id,
    tenant_id AS TenantId,
    document_line_id AS DocumentLineId,
    invoice_file_id AS InvoiceFileId,
    status::text AS Status,
    match_origin::text AS MatchOrigin,
    amount_difference AS AmountDifference,
    created_by_user_id AS CreatedByUserId,
    updated_by_user_id AS UpdatedByUserId,
    created_utc AS CreatedUtc,
    updated_utc AS UpdatedUtc;
""";

        var insertCommand = new CommandDefinition(
            commandText: insertSql,
            parameters: ToParameters(match),
            transaction: _uow.Transaction,
            cancellationToken: ct,
            flags: CommandFlags.Buffered);

        return await _uow.Connection.QuerySingleAsync<BankMovementMatch>(insertCommand);
    }

    /// <summary>
    /// Flips every active row for the line to 'removed' and records who did it. Returns true if at
    /// least one row changed, and false when the line had no active match.
    /// </summary>
    public async Task<bool> RemoveActiveByMovementAsync(
        string tenantId,
        Guid documentLineId,
        string updatedByUserId,
        CancellationToken ct)
    {
        const string sql = """
UPDATE bank_movement_invoice_matches
SET status = 'removed',
    updated_by_user_id = @UpdatedByUserId,
    updated_utc = now()
WHERE tenant_id = @TenantId
  AND document_line_id = @DocumentLineId
  AND status = 'active';
""";

        var command = new CommandDefinition(
            commandText: sql,
            parameters: new
            {
                TenantId = tenantId,
                DocumentLineId = documentLineId,
                UpdatedByUserId = updatedByUserId
            },
            transaction: _uow.Transaction,
            cancellationToken: ct,
            flags: CommandFlags.Buffered);

        var affected = await _uow.Connection.ExecuteAsync(command);
        return affected > 0;
    }

    /// <summary>
    /// One parameter object serves both insert and update. Status and MatchOrigin are sent as their
    /// ToString text so they bind as strings.
    /// </summary>
    private static object ToParameters(BankMovementMatch match)
    {
        return new
        {
            match.Id,
            match.TenantId,
            match.DocumentLineId,
            match.InvoiceFileId,
            Status = match.Status.ToString(),
            MatchOrigin = match.MatchOrigin.ToString(),
            match.AmountDifference,
            match.CreatedByUserId,
            match.UpdatedByUserId
        };
    }
}
