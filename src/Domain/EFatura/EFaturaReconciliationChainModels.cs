namespace PririVel.Domain.EFatura;

/// <summary>
/// Which anchor a chain was built from. Only one of the three pointers is ever
/// populated — the chosen RECORD, the chosen DOCUMENT or the chosen MOVEMENT —
/// and the reporting periods are navigation state, never a filter: an linked
/// line can be paid in another month, and hiding it would reintroduce the same
/// silent incompleteness the chain exists to remove.
/// </summary>
public enum EFaturaReconciliationChainAnchor
{
    efatura = 0,
    document = 1,
    movement = 2,
}

/// <summary>
/// Complete is 0, so a status that was never set claims a complete chain.
/// </summary>
public enum EFaturaReconciliationChainStatus
{
    Complete = 0,
    Partial = 1,
    Incomplete = 2,
}
