namespace PririVel.Domain.Tenancy;

// Stable signal vocabulary of the monthly readiness pipeline. The numeric values
// are the PostgreSQL enum accounting_monthly_readiness_signal_type; append new
// members (never renumber), since a new value needs its own ALTER TYPE
// migration and an updated contract test. JSON carries the names as snake_case.
public enum AccountingMonthlyReadinessSignalType
{
    /// <summary>
    /// Values follow declaration order, 0 to 4, so a new member goes after ReconciliationAttention
    /// to keep stored numbers stable.
    /// </summary>
    DocumentProcessingFailed,
    EFaturaDocumentMissing,
    EFaturaDocumentRequested,
    BankMovementsEvaluated,
    ReconciliationAttention,
}

// Coarse per-firm view state. Ordering is load-bearing: the periods matrix
// renders AttentionRequired > Ready > InsufficientData (067). The numeric
// values are the PostgreSQL enum
// accounting_monthly_readiness_state.
public enum AccountingMonthlyReadinessState
{
    /// <summary>
    /// Numeric order (Ready 0, AttentionRequired 1, InsufficientData 2) differs from display
    /// priority, so sort by an explicit rank rather than by value.
    /// </summary>
    Ready,
    AttentionRequired,
    InsufficientData,
}
