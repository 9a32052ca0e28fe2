namespace PririVel.Domain.BankMovements;

/// <summary>
/// Review state of an AI alias suggestion. The values are stored verbatim in
/// `bank_movement_counterparty_alias_proposal` and returned to the reviewer, so
/// they must come from here — never as string literals in the SQL or the UI.
/// </summary>
public static class BankMovementCounterpartyAliasProposalReviewStatus
{
    /// <summary>
    /// C# string equality is case-sensitive, so these lower-case values must be used exactly as
    /// written wherever a status is compared.
    /// </summary>
    public const string Pending = "pending";
    public const string Approved = "approved";
    public const string Rejected = "rejected";
}
