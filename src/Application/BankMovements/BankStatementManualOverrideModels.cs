/*
 * Request and result shapes for a manual override of one statement line. The request carries
 * category, tags and an optional account choice; the result reports what changed on the line,
 * ledger and account, and how many entries were rebound.
 */
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Persistence;
using PririVel.Common.Financial;

namespace PririVel.Application.BankMovements;

public sealed class BankStatementManualOverrideRequest
{
    public string TenantId { get; set; } = string.Empty;
    public Guid ImportId { get; set; }
    public Guid LineId { get; set; }
    public string? Category { get; set; }
    public string? TagsJson { get; set; }
    public Guid? FinancialAccountId { get; set; }
}

public sealed class BankStatementManualOverrideResult
{
    public bool LineUpdated { get; set; }
    public bool LedgerUpdated { get; set; }
    public bool FinancialAccountUpdated { get; set; }
    public int ReboundEntries { get; set; }
    public string? SkipReason { get; set; }
}
