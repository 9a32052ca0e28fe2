using PririVel.Domain.BankMovements;

namespace PririVel.Abstractions.Application
{
    /// <summary>
    /// Captures a domain semantic read of a bank-statement movement after the
    /// deterministic extraction and per-line/global dedup have run, and
    /// (when the per-line global dedup says 0 matches) the cross-source
    /// bridge between bank-statement movements and invoices has resolved.
    ///
    /// The enricher never changes the movement's direction or amount. It
    /// only classifies what the operation *means* (commission, tax,
    /// internal transfer, processor settlement, payroll, supplier payment,
    /// AEAT, cash, unknown) and gives an approval recommendation
    /// (auto | manual | none). When <see cref="ApprovalPolicy"/> is Auto
    /// and the matching toggle is enabled, the orchestrator books the
    /// movement through the approved backbone. Otherwise the movement
    /// stays in the review queue with the recommendation surfaced.
    /// </summary>
    public interface IBankStatementSemanticEnricher
    {
        /// <summary>
        /// Expected order: extraction, per-line and global dedup, then the invoice bridge when
        /// dedup reports zero matches. Implementations only classify and recommend; direction and
        /// amount must come back unchanged.
        /// </summary>
        Task<BankStatementSemanticEnrichmentResult> EnrichAsync(
            BankStatementSemanticEnrichmentRequest request,
            CancellationToken ct);
    }
}
