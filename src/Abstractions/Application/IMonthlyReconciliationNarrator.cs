using PririVel.Domain.Reconciliation;

namespace PririVel.Abstractions.Application
{
    /// <summary>
    /// Port that the summary service uses to attach IA-narrated copy to a
    /// reconciliation summary. Concrete adapter (HTTP client to asistente-ia)
    /// lives in the service area; fiscalrecords NEVER references a service
    /// area listener directly.
    /// </summary>
    public interface IMonthlyReconciliationNarrator
    {
        /// <summary>
        /// Returns one <see cref="MonthlyReconciliationNarrativeParagraph"/> per
        /// anomaly present in the payload, plus one overview paragraph. Throws
        /// <see cref="ExternalServiceClosed"/> when the gateway is closed for
        /// the tenant and <see cref="ExternalServiceInvalid"/> when asistente-ia
        /// returns malformed/forbidden-field payloads.
        /// </summary>
        Task<MonthlyReconciliationNarrative> NarrateAsync(
            MonthlyReconciliationSummary summary,
            CancellationToken ct);
    }
}
