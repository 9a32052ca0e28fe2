/*
 * Evaluates payment matches for one invoice within a tenant and user, optionally bounded by from
 * and to dates.
 */
using PririVel.Domain.Invoices;

namespace PririVel.Abstractions.Application
{
    public interface IInvoicePaymentMatchService
    {
        Task<InvoicePaymentMatchEvaluation> EvaluateAsync(
            Guid invoiceId,
            string tenantId,
            string userId,
            DateTime? from,
            DateTime? to,
            CancellationToken ct);
    }
}
