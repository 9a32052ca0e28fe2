namespace PririVel.Application.BankMovements;

/// <summary>
/// Request to set (or clear) the operator-chosen bank account for a single bank statement
/// import, overriding an ambiguous/wrong automatic resolution.
/// </summary>
public sealed class BankStatementImportAccountOverrideRequest
{
    /// <summary>
    /// Empty default; callers must set a tenant for the import to resolve.
    /// </summary>
    public string TenantId { get; set; } = string.Empty;
    public Guid ImportId { get; set; }
    /// <summary>
    /// The chosen tenant-owned <c>financial_accounts.id</c>, or <c>null</c> to clear the override
    /// (revert to auto-resolution).
    /// </summary>
    public Guid? FinancialAccountId { get; set; }
    /// <summary>
    /// When <c>true</c>, re-points the import's existing ledger entries that were already routed to
    /// the suspense account to the newly chosen account. Defaults to <c>false</c>.
    /// </summary>
    public bool RebindExistingTransactions { get; set; }
}

/// <summary>
/// Result of a bank-statement account override attempt.
/// </summary>
public sealed class BankStatementImportAccountOverrideResult
{
    /// <summary><c>true</c> when the import row was updated.</summary>
    public bool Persisted { get; set; }
    /// <summary><c>true</c> when the supplied <c>FinancialAccountId</c> was <c>null</c> (clear operation).</summary>
    public bool Cleared { get; set; }
    /// <summary>The persisted <c>account_external_ref</c> hint after the operation.</summary>
    public string? AccountExternalRefHint { get; set; }
    /// <summary>Number of bank statement import rows updated.</summary>
    public int UpdatedImports { get; set; }
    /// <summary>
    /// Number of existing ledger entries re-pointed from suspense to the newly chosen account when
    /// <see cref="BankStatementImportAccountOverrideRequest.RebindExistingTransactions"/> was
    /// <c>true</c>.
    /// </summary>
    public int ReboundEntries { get; set; }
    /// <summary>Optional error code when nothing meaningful was persisted.</summary>
    public string? Error { get; set; }
}
