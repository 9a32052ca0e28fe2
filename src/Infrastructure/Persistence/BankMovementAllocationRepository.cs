/*
 * Keeps the links between bank movements and invoice files, each with an allocated amount, in the
 * bank_movement_invoice_allocations table, using Dapper on the connection and transaction of the
 * injected unit of work. Rows are never deleted: removal sets status from 'active' to 'removed'
 * and stamps the acting user and now(). The list queries read only active rows. Inserts work out
 * in SQL whether the given line id is a document line or a statement line.
 * AcquireReconciliationLocksAsync takes advisory locks that last until the current transaction
 * ends, so later reads and writes in that transaction run while they are held.
 */
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Invoices;

namespace PririVel.Infrastructure.Persistence;

public sealed class BankMovementAllocationRepository : IBankMovementAllocationRepository
{
    /// <summary>
    /// Source of both the connection and the transaction; every command below passes
    /// _uow.Transaction, so its work commits or rolls back with the unit of work.
    /// </summary>
    private readonly IUnitOfWork _uow;

    public BankMovementAllocationRepository(IUnitOfWork uow)
    {
        _uow = uow;
    }

    /// <summary>
    /// Serializes reconciliation work per tenant on one movement and a set of invoices by taking
    /// PostgreSQL transaction-level advisory locks, blocking until each lock is granted.
    /// </summary>
    public async Task AcquireReconciliationLocksAsync(
        string tenantId,
        Guid movementLineId,
        IReadOnlyCollection<Guid> invoiceFileIds,
        CancellationToken ct)
    {
        // pg_advisory_xact_lock is released when its transaction ends, so without an open
        // transaction the lock would not be held for the caller's later statements.
        if (_uow.Transaction is null)
            throw new InvalidOperationException(
                "Reconciliation locks require an active transaction.");

        // Builds the keys in a fixed order: the movement first, then the invoice ids with
        // Guid.Empty dropped, duplicates removed and sorted. Because every caller locks in the
        // same order, two transactions with overlapping invoices queue on one lock rather than
        // each holding one the other wants. Example: invoices {B, A, B, Empty} give movement, A,
        // B.
        var lockKeys = new[]
            {
                $"reconciliation:{tenantId}:movement:{movementLineId:D}"
            }
            .Concat(invoiceFileIds
                .Where(id => id != Guid.Empty)
                .Distinct()
                .OrderBy(id => id)
                .Select(id => $"reconciliation:{tenantId}:invoice:{id:D}"));

        foreach (var lockKey in lockKeys)
        {
            // hashtextextended turns the text key into the bigint the lock function takes; the
            // seed 0 keeps the hash the same for the same key on every call.
            const string sql = @"
SELECT pg_advisory_xact_lock(hashtextextended(@LockKey, 0));";

            var cmd = new CommandDefinition(
                sql,
                new { LockKey = lockKey },
                _uow.Transaction,
                flags: CommandFlags.Buffered,
                cancellationToken: ct);

            // One round trip per key, awaited in turn so the locks are taken in the order built
            // above.
            await _uow.Connection.ExecuteAsync(cmd);
        }
    }

    /// <summary>
    /// Returns active allocations for a line, oldest first. The id is matched against both
    /// document_line_id and statement_line_id because inserts may store a given id in either
    /// column.
    /// </summary>
    public async Task<IReadOnlyList<BankMovementInvoiceAllocation>> ListActiveByMovementAsync(
        string tenantId,
        Guid documentLineId,
        CancellationToken ct)
    {
        const string sql = @"
SELECT
    id AS Id,
    tenant_id AS TenantId,
    document_line_id AS DocumentLineId,
    statement_line_id AS StatementLineId,
    invoice_file_id AS InvoiceFileId,
    allocated_amount AS AllocatedAmount,
    status::text AS Status,
    allocation_origin::text AS AllocationOrigin,
    created_by_user_id AS CreatedByUserId,
    updated_by_user_id AS UpdatedByUserId,
    created_utc AS CreatedUtc,
    updated_utc AS UpdatedUtc
FROM bank_movement_invoice_allocations
WHERE tenant_id = @TenantId
  AND (
        document_line_id = @DocumentLineId
        OR statement_line_id = @DocumentLineId
  )
  AND status = 'active'
ORDER BY created_utc ASC;";

        var cmd = new CommandDefinition(
            sql,
            new { TenantId = tenantId, DocumentLineId = documentLineId },
            _uow.Transaction,
            flags: CommandFlags.Buffered,
            cancellationToken: ct);

        var rows = await _uow.Connection.QueryAsync<BankMovementInvoiceAllocation>(cmd);
        // Copies the result into a list so the caller gets an IReadOnlyList.
        return rows.ToList();
    }

    /// <summary>
    /// Returns the active allocations for one invoice file within the tenant, oldest first; empty
    /// when there are none.
    /// </summary>
    public async Task<IReadOnlyList<BankMovementInvoiceAllocation>> ListActiveByInvoiceAsync(
        string tenantId,
        Guid invoiceFileId,
        CancellationToken ct)
    {
        const string sql = @"
SELECT
    id AS Id,
    tenant_id AS TenantId,
    document_line_id AS DocumentLineId,
    statement_line_id AS StatementLineId,
    invoice_file_id AS InvoiceFileId,
    allocated_amount AS AllocatedAmount,
    status::text AS Status,
    allocation_origin::text AS AllocationOrigin,
    created_by_user_id AS CreatedByUserId,
    updated_by_user_id AS UpdatedByUserId,
    created_utc AS CreatedUtc,
    updated_utc AS UpdatedUtc
FROM bank_movement_invoice_allocations
WHERE tenant_id = @TenantId
  AND invoice_file_id = @InvoiceFileId
  AND status = 'active'
ORDER BY created_utc ASC;";

        var cmd = new CommandDefinition(
            sql,
            new { TenantId = tenantId, InvoiceFileId = invoiceFileId },
            _uow.Transaction,
            flags: CommandFlags.Buffered,
            cancellationToken: ct);

        var rows = await _uow.Connection.QueryAsync<BankMovementInvoiceAllocation>(cmd);
        return rows.ToList();
    }

    /// <summary>
    /// Inserts one allocation and returns the stored row, including the database-set id and
    /// timestamps.
    /// </summary>
    public async Task<BankMovementInvoiceAllocation> AddActiveAsync(
        BankMovementInvoiceAllocation allocation,
        CancellationToken ct)
    {
        // document_line_id keeps @DocumentLineId only when a document line with that id exists for
        // the tenant, else NULL. statement_line_id takes the caller's value, else the most
        // recently updated statement line sharing the document line's movement_key, else
        // @DocumentLineId itself when it is a statement line id. Example: with a statement line id
        // and no StatementLineId, the row gets document_line_id NULL and statement_line_id that
        // id. If nothing matches, both columns are NULL.
        const string sql = @"
INSERT INTO bank_movement_invoice_allocations
(
    tenant_id,
    document_line_id,
    statement_line_id,
    invoice_file_id,
    allocated_amount,
    status,
    allocation_origin,
    created_by_user_id,
    updated_by_user_id
)
VALUES
(
    @TenantId,
    CASE
        WHEN EXISTS (
            SELECT 1
            FROM document_lines dl
            WHERE dl.tenant_id = @TenantId
              AND dl.id = @DocumentLineId
        )
        THEN @DocumentLineId
        ELSE NULL
    END,
    COALESCE(
        @StatementLineId,
        (
            SELECT bsl.id
            FROM document_lines dl
            JOIN bank_statement_lines bsl
              ON bsl.tenant_id = dl.tenant_id
             AND bsl.movement_key IS NOT NULL
             AND bsl.movement_key = dl.movement_key
            WHERE dl.tenant_id = @TenantId
              AND dl.id = @DocumentLineId
            ORDER BY bsl.updated_utc DESC
            LIMIT 1
        ),
        (
            SELECT bsl.id
            FROM bank_statement_lines bsl
            WHERE bsl.tenant_id = @TenantId
              AND bsl.id = @DocumentLineId
            LIMIT 1
        )
    ),
    @InvoiceFileId,
    @AllocatedAmount,
    @Status,
    @AllocationOrigin,
    @CreatedByUserId,
    @UpdatedByUserId
)
RETURNING
    id AS Id,
    tenant_id AS TenantId,
    document_line_id AS DocumentLineId,
    statement_line_id AS StatementLineId,
    invoice_file_id AS InvoiceFileId,
    allocated_amount AS AllocatedAmount,
    status::text AS Status,
    allocation_origin::text AS AllocationOrigin,
    created_by_user_id AS CreatedByUserId,
    updated_by_user_id AS UpdatedByUserId,
    created_utc AS CreatedUtc,
    updated_utc AS UpdatedUtc;";

        var cmd = new CommandDefinition(
            sql,
            ToParameters(allocation),
            _uow.Transaction,
            flags: CommandFlags.Buffered,
            cancellationToken: ct);

        // The INSERT ... RETURNING gives exactly one row, which QuerySingleAsync maps to the
        // result.
        return await _uow.Connection.QuerySingleAsync<BankMovementInvoiceAllocation>(cmd);
    }

    /// <summary>
    /// Marks every active allocation of the invoice as removed and returns how many rows changed; 0
    /// when none were active.
    /// </summary>
    public async Task<int> RemoveActiveByInvoiceAsync(
        string tenantId,
        Guid invoiceFileId,
        string updatedByUserId,
        CancellationToken ct)
    {
        const string sql = @"
UPDATE bank_movement_invoice_allocations
SET status = 'removed',
    updated_by_user_id = @UpdatedByUserId,
    updated_utc = now()
WHERE tenant_id = @TenantId
  AND invoice_file_id = @InvoiceFileId
  AND status = 'active';";

        var cmd = new CommandDefinition(
            sql,
            new
            {
                TenantId = tenantId,
                InvoiceFileId = invoiceFileId,
                UpdatedByUserId = updatedByUserId
            },
            _uow.Transaction,
            flags: CommandFlags.Buffered,
            cancellationToken: ct);

        return await _uow.Connection.ExecuteAsync(cmd);
    }

    /// <summary>
    /// Removes a single allocation only when it is still active and belongs to both the tenant and
    /// the given invoice; returns 0 otherwise.
    /// </summary>
    public async Task<int> RemoveActiveByIdAsync(
        string tenantId,
        Guid invoiceFileId,
        Guid allocationId,
        string updatedByUserId,
        CancellationToken ct)
    {
        const string sql = @"
UPDATE bank_movement_invoice_allocations
SET status = 'removed', updated_by_user_id = @UpdatedByUserId, updated_utc = now()
WHERE tenant_id = @TenantId AND invoice_file_id = @InvoiceFileId
  AND id = @AllocationId AND status = 'active';";

        var cmd = new CommandDefinition(
            sql,
            new
            {
                TenantId = tenantId,
                InvoiceFileId = invoiceFileId,
                AllocationId = allocationId,
                UpdatedByUserId = updatedByUserId
            },
            _uow.Transaction,
            flags: CommandFlags.Buffered,
            cancellationToken: ct);

        return await _uow.Connection.ExecuteAsync(cmd);
    }

    /// <summary>
    /// Matches only the statement_line_id column, unlike the movement methods, which also match
    /// document_line_id.
    /// </summary>
    public async Task<int> RemoveActiveByStatementLineAsync(
        string tenantId,
        Guid statementLineId,
        string updatedByUserId,
        CancellationToken ct)
    {
        const string sql = @"
UPDATE bank_movement_invoice_allocations
SET status = 'removed',
    updated_by_user_id = @UpdatedByUserId,
    updated_utc = now()
WHERE tenant_id = @TenantId
  AND statement_line_id = @StatementLineId
  AND status = 'active';";

        var cmd = new CommandDefinition(
            sql,
            new
            {
                TenantId = tenantId,
                StatementLineId = statementLineId,
                UpdatedByUserId = updatedByUserId
            },
            _uow.Transaction,
            flags: CommandFlags.Buffered,
            cancellationToken: ct);

        return await _uow.Connection.ExecuteAsync(cmd);
    }

    /// <summary>
    /// Swaps a line's active allocations for the given list: soft-removes the current ones, then
    /// inserts each new one. The tenant and line of each inserted row come from the allocation
    /// itself, not from tenantId and documentLineId.
    /// </summary>
    public async Task<IReadOnlyList<BankMovementInvoiceAllocation>> ReplaceActiveByMovementAsync(
        string tenantId,
        Guid documentLineId,
        IReadOnlyList<BankMovementInvoiceAllocation> allocations,
        string updatedByUserId,
        CancellationToken ct)
    {
        const string removeSql = @"
UPDATE bank_movement_invoice_allocations
SET status = 'removed',
    updated_by_user_id = @UpdatedByUserId,
    updated_utc = now()
WHERE tenant_id = @TenantId
  AND (
        document_line_id = @DocumentLineId
        OR statement_line_id = @DocumentLineId
  )
  AND status = 'active';";

        var removeCmd = new CommandDefinition(
            removeSql,
            new
            {
                TenantId = tenantId,
                DocumentLineId = documentLineId,
                UpdatedByUserId = updatedByUserId
            },
            _uow.Transaction,
            flags: CommandFlags.Buffered,
            cancellationToken: ct);

        // The count of removed rows is not used; the replacement proceeds even when nothing was
        // active.
        await _uow.Connection.ExecuteAsync(removeCmd);

        // An empty list just clears the line's active allocations.
        if (allocations.Count == 0)
            return Array.Empty<BankMovementInvoiceAllocation>();

        var inserted = new List<BankMovementInvoiceAllocation>(allocations.Count);

        // Inserts run one by one in list order, so the returned rows follow the input order. If
        // one fails, the removal and any earlier inserts are undone only if the transaction is
        // rolled back.
        foreach (var allocation in allocations)
        {
            // Same insert and line resolution as AddActiveAsync.
            const string insertSql = @"
INSERT INTO bank_movement_invoice_allocations
(
    tenant_id,
    document_line_id,
    statement_line_id,
    invoice_file_id,
    allocated_amount,
    status,
    allocation_origin,
    created_by_user_id,
    updated_by_user_id
)
VALUES
(
    @TenantId,
    CASE
        WHEN EXISTS (
            SELECT 1
            FROM document_lines dl
            WHERE dl.tenant_id = @TenantId
              AND dl.id = @DocumentLineId
        )
        THEN @DocumentLineId
        ELSE NULL
    END,
    COALESCE(
        @StatementLineId,
        (
            SELECT bsl.id
            FROM document_lines dl
            JOIN bank_statement_lines bsl
              ON bsl.tenant_id = dl.tenant_id
             AND bsl.movement_key IS NOT NULL
             AND bsl.movement_key = dl.movement_key
            WHERE dl.tenant_id = @TenantId
              AND dl.id = @DocumentLineId
            ORDER BY bsl.updated_utc DESC
            LIMIT 1
        ),
        (
            SELECT bsl.id
            FROM bank_statement_lines bsl
            WHERE bsl.tenant_id = @TenantId
              AND bsl.id = @DocumentLineId
            LIMIT 1
        )
    ),
    @InvoiceFileId,
    @AllocatedAmount,
    @Status,
    @AllocationOrigin,
    @CreatedByUserId,
    @UpdatedByUserId
)
RETURNING
    id AS Id,
    tenant_id AS TenantId,
    document_line_id AS DocumentLineId,
    statement_line_id AS StatementLineId,
    invoice_file_id AS InvoiceFileId,
    allocated_amount AS AllocatedAmount,
    status::text AS Status,
    allocation_origin::text AS AllocationOrigin,
    created_by_user_id AS CreatedByUserId,
    updated_by_user_id AS UpdatedByUserId,
    created_utc AS CreatedUtc,
    updated_utc AS UpdatedUtc;";

            var insertCmd = new CommandDefinition(
                insertSql,
                ToParameters(allocation),
                _uow.Transaction,
                flags: CommandFlags.Buffered,
                cancellationToken: ct);

            var row = await _uow.Connection.QuerySingleAsync<BankMovementInvoiceAllocation>(insertCmd);
            inserted.Add(row);
        }

        return inserted;
    }

    /// <summary>
    /// Property names match the @ parameters in the insert SQL. Status and AllocationOrigin are
    /// sent as their ToString() names, the text form the queries read back through ::text.
    /// </summary>
    private static object ToParameters(BankMovementInvoiceAllocation allocation)
    {
        return new
        {
            allocation.TenantId,
            allocation.DocumentLineId,
            allocation.StatementLineId,
            allocation.InvoiceFileId,
            allocation.AllocatedAmount,
            Status = allocation.Status.ToString(),
            AllocationOrigin = allocation.AllocationOrigin.ToString(),
            allocation.CreatedByUserId,
            allocation.UpdatedByUserId
        };
    }
}
