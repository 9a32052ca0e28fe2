using PririVel.Domain.Reconciliation;

namespace PririVel.Abstractions.Application
{
    /// <summary>
    /// B/2.4 — Compose, queue, and render the monthly reconciliation summary
    /// for one tenant-month. Replaces the script
    /// <c>scripts/reconciliation_monthly_summary.py</c> logic on the
    /// fiscalrecords side.
    /// </summary>
    public interface IMonthlyReconciliationSummaryService
    {
        /// <summary>
        /// Inserts or replaces the reconciliation-summary job row for the
        /// (tenantId, period) tuple, marks it `queued` when the request
        /// allows it, and runs the composer to produce the human-readable
        /// payload. The composer is idempotent: calling this twice for the
        /// same period simply refreshes the payload_json.
        /// </summary>
        Task<MonthlyReconciliationJob> RequestAsync(
            MonthlyReconciliationSummaryRequest request,
            CancellationToken ct);

        /// <summary>
        /// Re-builds the structured payload from the current materialized
        /// data without touching the queue row. Useful for the
        /// "Regenerar" button in the admin UI.
        /// </summary>
        Task<MonthlyReconciliationSummary> ComposeAsync(
            MonthlyReconciliationSummaryRequest request,
            CancellationToken ct);

        /// <summary>
        /// Renders a summary (structured or narrated) into a single
        /// human-facing text blob suitable for inline display or attachment
        /// to a job artifact.
        /// </summary>
        string Render(MonthlyReconciliationSummary summary);

        /// <summary>
        /// Renders a narrated summary. Narrated paragraphs are inserted at
        /// the top of the body, ahead of the structured overview.
        /// </summary>
        string Render(MonthlyReconciliationSummary summary, MonthlyReconciliationNarrative narrative);
    }
}
