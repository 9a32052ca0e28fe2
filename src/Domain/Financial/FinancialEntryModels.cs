namespace PririVel.Domain.Financial;

/// <summary>
/// neutral is 2 and placed after the others, so existing inflow and outflow values stay 0 and 1.
/// </summary>
public enum TransactionDirection
{
    inflow = 0,
    outflow = 1,

    /// <summary>
    /// Recognised movement shown for context that never changes cash: the credit
    /// card plastic-to-card transfer, which would otherwise be counted twice once
    /// the card's own purchases and settlement have been recorded.
    /// </summary>
    neutral = 2,
}

public enum TransactionNature
{
    sale_accrual = 0,
    sale_collection = 1,
    operational_expense = 2,
    supplier_payment = 3,
    transfer = 4,
    credit_card_purchase = 5,
    credit_card_payment = 6,
    /// <summary>
    /// Equity deposited by the owner. Not a sale.
    /// </summary>
    capital_injection = 7,
    tax = 8,
    /// <summary>Something the account charged the client: commission, transfer or
    /// ATM-use fee. Split from <see cref="tax"/> because a charged fee is an
    /// operating expense rather than a tax.</summary>
    fee = 9,
    refund = 10,
    /// <summary>Movement recorded for transparency but excluded from classification
    /// and totals.</summary>
    adjustment = 11,
    /// <summary>
    /// unknown is last, at 12, so a default TransactionNature is sale_accrual, not unknown.
    /// </summary>
    unknown = 12,
}

public static class FinancialEntryKind
{
    public const string StatementMovement = "statement_movement";
    public const string StatementCounterEntry = "statement_counter_entry";
    public const string Other = "other";
}

/// <summary>
/// Status and confidence both have five members in a different order. DuplicateStrong is 1 while
/// Strong is 3, so never cast between them.
/// </summary>
public enum FinancialMovementDeduplicationStatus
{
    NoDuplicate = 0,
    DuplicateStrong = 1,
    DuplicateMedium = 2,
    PotentialDuplicate = 3,
    AmbiguousDuplicate = 4,
}

public enum FinancialMovementDeduplicationConfidence
{
    None = 0,
    Weak = 1,
    Medium = 2,
    Strong = 3,
    Ambiguous = 4,
}
