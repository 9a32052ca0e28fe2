namespace PririVel.Application.BankMovements;

/// <summary>
/// Request to delete a whole bank statement import.
/// </summary>
public sealed class BankStatementImportDeleteRequest
{
    /// <summary>
    /// Empty default; callers must set a tenant for the import to resolve.
    /// </summary>
    public string TenantId { get; set; } = string.Empty;
    public Guid ImportId { get; set; }

    /// <summary>
    /// The operator performing this action.
    /// </summary>
    public string? RequestedByUserId { get; set; }

    /// <summary>Operator-supplied reason for this action, if any.</summary>
    public string? Reason { get; set; }
}

/// <summary>
/// Result of a whole-import delete attempt.
/// </summary>
public sealed class BankStatementImportDeleteResult
{
    /// <summary><c>true</c> when the import was handled by this action. Never <c>true</c> together
    /// with a non-null <see cref="SkipReason"/>.</summary>
    public bool Deleted { get; set; }

    /// <summary>
    /// <c>true</c> when the targeted import was already deleted, so this call was an idempotent
    /// no-op. Set alongside <see cref="Deleted"/>, never instead of it.
    /// </summary>
    public bool AlreadyDeleted { get; set; }

    /// <summary>
    /// <c>true</c> when the targeted import row was actually loaded/inspected. <c>false</c>
    /// when the import never resolved (a stale/mistyped id, possibly belonging to another tenant) so
    /// nothing was disclosed about it.
    /// </summary>
    public bool ImportLoaded { get; set; }

    /// <summary>How many ledger transaction rows referenced this import and were removed.</summary>
    public int RemovedLedgerTransactions { get; set; }

    /// <summary>
    /// How many allocation rows were removed.
    /// </summary>
    public int RemovedAllocations { get; set; }

    /// <summary>Human-readable reason for a no-op. <c>null</c> when <see cref="Deleted"/> is
    /// <c>true</c>.</summary>
    public string? SkipReason { get; set; }

    /// <summary>How many import line rows were cleared by this action.</summary>
    public int ClearedLines { get; set; }
}
