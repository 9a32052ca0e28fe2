namespace PririVel.Domain.Tenancy;

// One closed category per pending-work type — there is no open catch-all
// member, so an unmapped condition fails to compile everywhere it is
// switched on. Persisted on accounting_attention_feedback.category
// (migration 050).
public enum AccountingAttentionCategory
{
    /// <summary>
    /// Each member pairs by name with an AccountingAttentionNextAction member and an
    /// AccountingPendingWorkType member.
    /// </summary>
    DocumentProcessingFailed,
    EFaturaDocumentMissing,
    EFaturaDocumentRequested,
}
