using PririVel.Domain.BankMovements;

namespace PririVel.Abstractions.Application
{
    /// <summary>
    /// Metering port for metered bank-statement service.
    ///
    /// Operates against <c>bank_statement_meter_period</c> (migration 092),
    /// distinct from <c>accounting_meter_period</c>, so the two activities
    /// never share counters.
    ///
    /// All capability and reservation decisions go through Postgres
    /// concurrency-safe primitives (advisory via the per-(tenant_id,
    /// period_month) PK rows locked with FOR UPDATE). The projection layer
    /// updates lines_used from each successful extraction and stamps the
    /// reservation key with bank_statement_upload_id.
    /// </summary>
    public interface IBankStatementMeter
    {
        /// <summary>
        /// Resolves whether the tenant is allowed to ingest. Bypass and
        /// Unlimited cases skip the counter path; otherwise the period
        /// row for the current month is locked, the denial reason is
        /// evaluated, and a snapshot is returned for downstream
        /// observability and audit logs.
        /// </summary>
        Task<BankStatementMeterContext?> ResolveAsync(
            string clientTenantId,
            CancellationToken ct);

        /// <summary>
        /// Reserves one import against the active period. The reservation
        /// key is bank_statement_upload_id so retries on the same upload
        /// are idempotent. Returns None on success; a denial on cap
        /// break so the action can decide how to unwind.
        ///
        /// Reserves only the upload-level key. The actual
        /// lines_used movement lands in the projection step after the
        /// extractor reports how many lines came out of the PDF.
        /// The delegated-multi-tenant path through client_tenant_id = delegado
        /// is not wired yet; the existing tenant_id = owner scope is preserved
        /// end-to-end.
        /// </summary>
        Task<BankStatementMeterDenial> ReserveImportAsync(
            BankStatementMeterContext context,
            CancellationToken ct);

        /// <summary>
        /// Bump lines_used after the extractor returns. Retried uploads
        /// with the same upload_id do not double-count.
        /// </summary>
        Task SettleLinesAsync(
            string tenantId,
            Guid uploadId,
            int billableLines,
            CancellationToken ct);
    }
}
