/*
 * Ingests a bank statement described by one request record and returns its ingestion result.
 */
using PririVel.Application.BankMovements;

namespace PririVel.Abstractions.Application
{
    public interface IBankStatementIngestionService
    {
        Task<BankStatementIngestionResult> IngestAsync(
            BankStatementIngestionRequest request,
            CancellationToken ct);
    }
}
