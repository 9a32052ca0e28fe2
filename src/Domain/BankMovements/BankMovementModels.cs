/*
 * Bank statement vocabulary. Statement kinds, operation types and counterparty resolution sources
 * are lower snake_case string constants. Upload, import and line statuses, plus review and
 * duplicate state, are enums. A final enum gives the reasons a new statement is refused for a
 * tenant. The constants are const, so their text is compiled into every caller.
 */
namespace PririVel.Domain.BankMovements;

public static class BankStatementKind
{
    public const string Unknown = "unknown";
    public const string BankStatement = "bank_statement";
    public const string CreditCardStatement = "credit_card_statement";
    public const string WalletStatement = "wallet_statement";
    public const string LoanStatement = "loan_statement";
    public const string Other = "other";
}

/// <summary>
/// Unknown is listed first here, as it is among the statement kinds, and an unknown value also
/// appears among the resolution sources.
/// </summary>
public static class BankStatementOperationTypes
{
    public const string Unknown = "unknown";
    public const string Refund = "refund";
    public const string ForeignCardPurchase = "foreign_card_purchase";
    public const string MbwayPurchase = "mbway_purchase";
    public const string OnlineCardPurchase = "online_card_purchase";
    public const string CardPurchase = "card_purchase";
    public const string PaypalPayment = "paypal_payment";
    public const string DirectDebit = "direct_debit";
    public const string SepaTransfer = "sepa_transfer";
    public const string BankTransferPayment = "bank_transfer_payment";
    public const string ServicePayment = "service_payment";
    public const string GovernmentPayment = "government_payment";
    public const string LoanPayment = "loan_payment";
    public const string BankTax = "bank_tax";
    public const string BankFeeReversal = "bank_fee_reversal";
    public const string BankFee = "bank_fee";
    public const string AtmWithdrawal = "atm_withdrawal";
}

/// <summary>How a line's counterparty was resolved for identity.</summary>
public static class BankStatementCounterpartyResolutionSource
{
    public const string AliasRule = "alias_rule";
    public const string DeterministicParser = "deterministic_parser";
    public const string AiEnrichment = "ai_enrichment";
    public const string BankInternal = "bank_internal";
    public const string Unknown = "unknown";
}

/// <summary>
/// The member names are lower-case, so ToString returns words such as pending or discarded
/// unchanged.
/// </summary>
public enum BankStatementUploadStatus
{
    pending = 0,
    processing = 1,
    completed = 2,
    failed = 3,
    discarded = 4,
}

public enum BankStatementImportStatus
{
    pending = 0,
    completed = 1,
    failed = 2,
}

public enum BankStatementLineStatus
{
    pending = 0,
    processed = 1,
    failed = 2,
    ignored = 3,
}

/// <summary>
/// The word ignored appears both as a line status and as a review status, but at different
/// integers: 3 in one and 2 in the other.
/// </summary>
public enum BankStatementLineReviewStatus
{
    pending_review = 0,
    reviewed = 1,
    ignored = 2,
}

/// <summary>
/// Unique is 0 and is the default, while the other five values record duplicate findings.
/// </summary>
public enum BankStatementDuplicateStatus
{
    Unique = 0,
    StrongDuplicateSkipped = 1,
    SuspectedDuplicate = 2,
    ConfirmedDuplicate = 3,
    FalsePositive = 4,
    InactiveDuplicate = 5,
}

/// <summary>Why a fresh statement can — or cannot — be accepted for a tenant.</summary>
public enum BankStatementMeterDenial
{
    /// <summary>
    /// None is 0, so the default value means no denial.
    /// </summary>
    None = 0,
    ImportLimitReached = 1,
    LineLimitReached = 2,
    ClientQuotaReached = 3,
    NoPaidPeriod = 4,
}
