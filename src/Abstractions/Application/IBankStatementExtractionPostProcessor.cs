/*
 * Declares a per-tenant pass over already extracted invoice lines that yields a bank-statement
 * post-processing result.
 */
using PririVel.Application.BankMovements;
using PririVel.Domain.Invoices;

namespace PririVel.Abstractions.Application
{
    public interface IBankStatementExtractionPostProcessor
    {
        Task<BankStatementExtractionPostProcessorResult> ProcessAsync(
            string tenantId,
            IReadOnlyList<InvoiceLine> lines,
            CancellationToken ct);
    }
}
