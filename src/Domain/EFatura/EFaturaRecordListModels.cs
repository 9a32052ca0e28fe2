namespace PririVel.Domain.EFatura;

/// <summary>
/// Matched is 0, so a default value reads as matched. Pending, the "nobody asked yet" state, is 3.
/// </summary>
public enum EFaturaRecordState
{
    /// <summary>A live document correspondence is active.</summary>
    Matched = 0,

    /// <summary>The supplier is exempt from document provision.</summary>
    DocumentExempt = 1,

    /// <summary>An open request is waiting for the uploaded equivalent.</summary>
    RequestOpen = 2,

    /// <summary>The invoice is owed, but nobody has asked for it yet.</summary>
    Pending = 3,
}

/// <summary>
/// Why a matching uploaded document did not end up in <c>matchCandidates</c>.
/// </summary>
public enum EFaturaDocumentCandidateLookupEmptyReason
{
    /// <summary>
    /// None is 0, so a default value means no reason was recorded for an empty candidate list.
    /// </summary>
    None = 0,
    NoCompatibleRecord = 1,
    ProbableDuplicateAlreadyReconciled = 2,
}
