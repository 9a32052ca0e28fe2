/*
 * Reconciliation verdict: complete, or a specific allocation, amount, document, exemption,
 * classification, or review case; values follow declaration order.
 */
namespace PririVel.Domain.Reconciliation;

public enum MonthlyReconciliationStatus
{
    Complete,
    PartiallyAllocated,
    AmountDifference,
    MovementWithoutDocument,
    DocumentWithoutEFatura,
    DocumentWithoutMovementInPeriod,
    JustifiedByExemption,
    NotApplicableOrNeedsClassification,
    NeedsReview,
}
