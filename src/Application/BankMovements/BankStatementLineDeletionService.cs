namespace PririVel.Application.BankMovements;

/// <summary>
/// Request to delete a single line of a bank statement import.
/// </summary>
public sealed class BankStatementLineDeleteRequest
{
    /// <summary>
    /// The line is addressed by import and line id within the tenant.
    /// </summary>
    public string TenantId { get; set; } = string.Empty;
    public Guid ImportId { get; set; }
    public Guid LineId { get; set; }
}

/// <summary>
/// Result of a single-line delete attempt.
/// </summary>
public sealed class BankStatementLineDeleteResult
{
    /// <summary><c>true</c> when the line row was removed. Never <c>true</c> together with a non-null
    /// <see cref="SkipReason"/>.</summary>
    public bool Deleted { get; set; }

    /// <summary>
    /// <c>true</c> when the targeted line row was actually loaded and inspected. <c>false</c> when the line
    /// never resolved (a stale/mistyped line id, or an import that no longer exists) so nothing was
    /// disclosed about it.
    /// </summary>
    public bool LineLoaded { get; set; }

    /// <summary>
    /// <c>true</c> when a ledger transaction referencing this line was removed.
    /// </summary>
    public bool RemovedLedgerTransaction { get; set; }

    /// <summary>
    /// How many allocation rows were removed for that ledger transaction.
    /// </summary>
    public int RemovedAllocations { get; set; }

    /// <summary>
    /// How many times the read-model refresh path was invoked.
    /// </summary>
    public int RefreshCount { get; set; }

    /// <summary>
    /// Human-readable reason for a no-op. <c>null</c> when <see cref="Deleted"/> is <c>true</c>.
    /// </summary>
    public string? SkipReason { get; set; }
}
