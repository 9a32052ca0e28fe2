namespace PririVel.Domain.Tenancy;

// How the accounting practice dispensed an attention item. Closed vocabulary:
// snooze = "handle later", not applicable = "deliberately out of scope".
// Persisted on accounting_attention_feedback.kind (migration 050).
public enum AccountingAttentionFeedbackKind
{
    /// <summary>
    /// Only two kinds exist; adding one means updating every switch over this enum.
    /// </summary>
    Snooze,
    NotApplicable,
}
