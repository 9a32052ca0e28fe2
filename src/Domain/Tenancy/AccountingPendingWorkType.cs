namespace PririVel.Domain.Tenancy;

// Narrow projection over the same signal vocabulary the monthly readiness
// pipeline already persists (AccountingMonthlyReadinessSignalType). Only the
// attention-bearing member appears — pending work exists exclusively for
// AttentionRequired signals — so stored tokens and seek keys stay explicit
// instead of encoding "other" as an integer offset that drifts when the
// pipeline vocabulary grows. Numeric values are the PostgreSQL enum
// accounting_pending_work_type (migration 048); append only, since adding a
// value needs its own ALTER TYPE migration and an app update in the same
// release. New readiness signals become pending work only when deliberately
// mapped in AccountingPendingWorkQueries.MapType.
public enum AccountingPendingWorkType
{
    /// <summary>
    /// These are the first three readiness signal names in the same order, so values 0 to 2 line
    /// up. BankMovementsEvaluated and ReconciliationAttention have no counterpart here.
    /// </summary>
    DocumentProcessingFailed,
    EFaturaDocumentMissing,
    EFaturaDocumentRequested,
}
