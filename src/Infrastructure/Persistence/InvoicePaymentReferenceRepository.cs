/*
 * Reads, upserts and deletes one payment reference per tenant and invoice file in the
 * invoice_payment_references table, using Dapper. Every command runs on the injected unit of
 * work's connection and passes its current transaction, so these calls join whatever transaction
 * that unit holds. All four methods identify a row by the pair of tenant id and invoice file id.
 * The conditional delete removes a row only while it still holds the values the caller expects.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using PririVel.Domain.Invoices;
using PririVel.Abstractions.Persistence;

namespace PririVel.Infrastructure.Persistence;

public sealed class InvoicePaymentReferenceRepository
    : IInvoicePaymentReferenceRepository
{
    /// <summary>
    /// The connection and transaction belong to this shared unit of work; this class never opens,
    /// commits or disposes them.
    /// </summary>
    private readonly IUnitOfWork _uow;

    public InvoicePaymentReferenceRepository(IUnitOfWork uow)
    {
        _uow = uow;
    }

    public Task<InvoicePaymentReference?> GetByInvoiceAsync(
        string tenantId,
        Guid invoiceFileId,
        CancellationToken ct
    )
    {
        // LIMIT 1 keeps QuerySingleOrDefaultAsync from throwing if several rows match; when no row
        // matches, the result is null.
        const string sql = """
SELECT
    id AS Id,
    tenant_id AS TenantId,
    invoice_file_id AS InvoiceFileId,
    payment_reference AS PaymentReference,
    source AS Source,
    created_by_user_id AS CreatedByUserId,
    updated_by_user_id AS UpdatedByUserId,
    created_utc AS CreatedUtc,
    updated_utc AS UpdatedUtc
FROM invoice_payment_references
WHERE tenant_id = @TenantId
  AND invoice_file_id = @InvoiceFileId
LIMIT 1;
""";

        return _uow.Connection.QuerySingleOrDefaultAsync<InvoicePaymentReference>(
            new CommandDefinition(
                sql,
                new
                {
                    TenantId = tenantId,
                    InvoiceFileId = invoiceFileId,
                },
                transaction: _uow.Transaction,
                cancellationToken: ct
            )
        );
    }

    public async Task<InvoicePaymentReference> UpsertAsync(
        InvoicePaymentReference reference,
        CancellationToken ct
    )
    {
        // ON CONFLICT needs a unique constraint on (tenant_id, invoice_file_id). A first insert
        // leaves id and the timestamps to the database. A conflict keeps the original
        // created_by_user_id and created_utc, replaces the reference, source and updater, and sets
        // updated_utc to now().
        const string sql = """
INSERT INTO invoice_payment_references
(
    tenant_id,
    invoice_file_id,
    payment_reference,
    source,
    created_by_user_id,
    updated_by_user_id
)
VALUES
(
    @TenantId,
    @InvoiceFileId,
    @PaymentReference,
    @Source,
    @CreatedByUserId,
    @UpdatedByUserId
)
ON CONFLICT (tenant_id, invoice_file_id)
DO UPDATE SET
    payment_reference = EXCLUDED.payment_reference,
    source = EXCLUDED.source,
    updated_by_user_id = EXCLUDED.updated_by_user_id,
    updated_utc = now()
RETURNING
    id AS Id,
    tenant_id AS TenantId,
    invoice_file_id AS InvoiceFileId,
    payment_reference AS PaymentReference,
    source AS Source,
    created_by_user_id AS CreatedByUserId,
    updated_by_user_id AS UpdatedByUserId,
    created_utc AS CreatedUtc,
    updated_utc AS UpdatedUtc;
""";

        // RETURNING yields exactly one row whether the statement inserted or updated, so
        // QuerySingleAsync fits. The returned object carries the stored id and timestamps, not
        // those on the argument.
        return await _uow.Connection.QuerySingleAsync<InvoicePaymentReference>(
            new CommandDefinition(
                sql,
                reference,
                transaction: _uow.Transaction,
                cancellationToken: ct
            )
        );
    }

    public async Task<bool> DeleteAsync(
        string tenantId,
        Guid invoiceFileId,
        CancellationToken ct
    )
    {
        const string sql = """
DELETE FROM invoice_payment_references
WHERE tenant_id = @TenantId
  AND invoice_file_id = @InvoiceFileId;
""";

        var rows = await _uow.Connection.ExecuteAsync(
            new CommandDefinition(
                sql,
                new
                {
                    TenantId = tenantId,
                    InvoiceFileId = invoiceFileId,
                },
                transaction: _uow.Transaction,
                cancellationToken: ct
            )
        );

        // This is false when no row existed for the pair.
        return rows > 0;
    }

    /// <summary>
    /// Deletes the row for the given invoice only if it still holds the
    /// expected values. The caller passes the payment_reference and
    /// source it expects the row to have; if the row no longer matches at
    /// delete time (for example because a user has since edited it), the
    /// DELETE is a no-op and we return false.
    /// </summary>
    public async Task<bool> DeleteDerivedAsync(
        string tenantId,
        Guid invoiceFileId,
        string expectedPaymentReference,
        string expectedSource,
        CancellationToken ct
    )
    {
        // Source is compared after trimming and lowercasing, so a stored ' Abc ' matches 'abc'.
        // The payment reference must match exactly. A NULL on either side never compares equal, so
        // nothing is deleted.
        const string sql = """
DELETE FROM invoice_payment_references
WHERE tenant_id = @TenantId
  AND invoice_file_id = @InvoiceFileId
  AND payment_reference = @ExpectedPaymentReference
  AND lower(trim(source)) = lower(trim(@ExpectedSource));
""";

        var rows = await _uow.Connection.ExecuteAsync(
            new CommandDefinition(
                sql,
                new
                {
                    TenantId = tenantId,
                    InvoiceFileId = invoiceFileId,
                    ExpectedPaymentReference = expectedPaymentReference,
                    ExpectedSource = expectedSource,
                },
                transaction: _uow.Transaction,
                cancellationToken: ct
            )
        );

        // False covers both a missing row and a row whose values changed; the caller cannot tell
        // which.
        return rows > 0;
    }
}
