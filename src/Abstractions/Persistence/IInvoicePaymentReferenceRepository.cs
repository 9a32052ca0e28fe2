using PririVel.Domain.Invoices;

namespace PririVel.Abstractions.Persistence;

public interface IInvoicePaymentReferenceRepository
{
    Task<InvoicePaymentReference?> GetByInvoiceAsync(
        string tenantId,
        Guid invoiceFileId,
        CancellationToken ct);

    /// <summary>
    /// One reference per invoice file.
    /// </summary>
    Task<InvoicePaymentReference> UpsertAsync(
        InvoicePaymentReference reference,
        CancellationToken ct);

    Task<bool> DeleteAsync(
        string tenantId,
        Guid invoiceFileId,
        CancellationToken ct);

    /// <summary>
    /// Conditional delete: removes the row only if its current payment reference
    /// and source still match the expected values captured by the caller.
    /// </summary>
    Task<bool> DeleteDerivedAsync(
        string tenantId,
        Guid invoiceFileId,
        string expectedPaymentReference,
        string expectedSource,
        CancellationToken ct);
}
