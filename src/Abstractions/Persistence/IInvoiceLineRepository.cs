/*
 * Declares tenant- and user-scoped reads of invoice lines and of payment match candidates for an
 * invoice, filtered by amount and date range.
 */
using PririVel.Domain.Invoices;

namespace PririVel.Abstractions.Persistence;

public interface IInvoiceLineRepository
{
    Task<IReadOnlyList<InvoiceLine>> ListByInvoiceAsync(string tenantId, string userId, Guid invoiceFileId, CancellationToken ct);

    Task<IReadOnlyList<PaymentMatchCandidate>> ListPaymentCandidatesAsync(string tenantId, string userId, Guid invoiceId, decimal amount, DateTime fromDate, DateTime toDate, CancellationToken ct);
    Task<IReadOnlyList<PaymentMatchCandidate>> ListAllPaymentCandidatesAsync(string tenantId, string userId, Guid invoiceId, decimal amount, DateTime fromDate, DateTime toDate, CancellationToken ct);
    /// <summary>
    /// A single candidate is looked up by line id, not invoice id.
    /// </summary>
    Task<PaymentMatchCandidate?> GetPaymentCandidateAsync(string tenantId, string userId, Guid lineId, CancellationToken ct);
}
