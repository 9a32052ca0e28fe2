namespace PririVel.Domain.Billing;

public enum PlanStatus
{
    Active = 0,
    Retired = 1,
}

public enum PlanVisibility
{
    Public = 0,
    Restricted = 1,
}

/// <summary>
/// Catalogue surface — orthogonal to <see cref="PlanStatus"/> (commercial life).
/// A firm plan belongs to the accounting product surface and is never assigned to
/// an entrepreneur; an entrepreneur direct plan is never a firm's plan.
/// </summary>
public enum PlanAudience
{
    AccountingFirm = 0,
    EntrepreneurDirect = 1,
}

/// <summary>
/// Draft is 0, so a version that was never set reads as a draft, not as published.
/// </summary>
public enum PlanVersionStatus
{
    Draft = 0,
    Published = 1,
    Archived = 2,
}

/// <summary>
/// Stable, explicit identities for the platform limit keys. These strings are the
/// `limit_key` authored in `platform_plan_limit` and must never be reused or changed.
/// </summary>
public static class PlanLimitKeys
{
    /// <summary>
    /// These values are compiled into callers as constants, so changing a value also requires
    /// rebuilding every assembly that uses it, in addition to the authored rows.
    /// </summary>
    public const string MaxActiveClients = "max_active_clients";
    public const string MaxInternalUsers = "max_internal_users";
    public const string MaxClientUsers = "max_client_users";
    public const string MonthlyIngestionCredits = "monthly_ingestion_credits";
    public const string MonthlyReprocessCredits = "monthly_reprocess_credits";
    public const string MonthlyBankImports = "monthly_bank_imports";
    public const string MonthlyBankLines = "monthly_bank_lines";
    /// <summary>
    /// Hard caps carried by a plan but historically not exposed for authoring:
    /// without these the catalogue can never freeze user creation
    /// (<c>user_hard</c>) or the monthly processing volume (<c>invoice_hard</c>
    /// and <c>reprocess_hard</c>) that the service families enforce.
    /// </summary>
    public const string InvoiceSoft = "invoice_soft";
    /// <summary>
    /// Soft and hard keys come in pairs sharing a prefix (invoice, reprocess, user). Add a new
    /// capped resource as both halves.
    /// </summary>
    public const string InvoiceHard = "invoice_hard";
    public const string ReprocessSoft = "reprocess_soft";
    public const string ReprocessHard = "reprocess_hard";
    public const string UserSoft = "user_soft";
    public const string UserHard = "user_hard";
    /// <summary>How many businesses one entrepreneur may run, creator included
    /// (direct tenants only; an accounting firm manages by client portfolio).
    /// Owner-days, not rows: if the cap dropped from 3 to 2, the businesses the
    /// owner kept for a paid-for month must not be locked out of their own data
    /// on day 5 — the grant keeps working until the period ends, and only NEW
    /// businesses wait for the paid plan.
    /// </summary>
    public const string MaxTenants = "max_tenants";
    /// <summary>
    /// These per-day and per-import caps are separate keys from MonthlyBankImports and
    /// MonthlyBankLines. Authoring one never sets the other.
    /// </summary>
    public const string BankStatementImportsPerDay = "bank_statement_imports_per_day";
    public const string BankStatementLinesPerImport = "bank_statement_lines_per_import";
}

/// <summary>
/// Stable identities of the accounting-firm-only capacities. These strings are
/// persisted values; never reuse or change a value.
/// </summary>
public static class AccountingCapacityResourceKeys
{
    /// <summary>
    /// client_users, bank_imports and bank_lines use the same text as AccountingFirmResourceKeys.
    /// documents has no counterpart there.
    /// </summary>
    public const string Documents = "documents";
    public const string BankImports = "bank_imports";
    public const string BankLines = "bank_lines";
    /// <summary>
    /// Logins of a client company the portal shares.
    /// </summary>
    public const string ClientUsers = "client_users";
}

/// <summary>
/// How a client coverage is financed.
/// </summary>
public static class AccountingClientCapacityModes
{
    /// <summary>Current firm-funded model.</summary>
    public const string Sponsored = "sponsored";

    /// <summary>Client's own allowance pays once the firm pool is exhausted. Reserved for the future.</summary>
    public const string Direct = "direct";
}

/// <summary>Derived diagnostics, never persisted decisions.</summary>
public static class AccountingCapacityBlockers
{
    /// <summary>
    /// Text blockers, separate from the numeric BankStatementMeterDenial. For example, NoPaidPeriod
    /// is "no_paid_period" here and 4 there, so convert between them by meaning, not by value.
    /// </summary>
    public const string ClientQuota = "client_quota";
    public const string FirmPool = "firm_pool";
    public const string FirmLimit = "firm_limit";
    public const string NoPaidPeriod = "no_paid_period";
    public const string NoAllowance = "no_allowance";
}

/// <summary>
/// There is no None member. PlanUnavailable is 0, so a default value reads as a real error.
/// </summary>
public enum AccountingSubscriptionErrorCode
{
    PlanUnavailable = 0,
    NotAllowedInCurrentState = 1,
    CommercialContextIncompatible = 2,
    ProviderUnavailable = 3,
    ProviderRejected = 4,
    FirmNotVerified = 5,
}

public static class BillingCheckoutFulfillmentReasonCodes
{
    public const string CommercialContextChanged = "commercial_context_changed";
}

public enum BillingCheckoutFulfillmentStatus
{
    received = 0,
    fulfilled = 1,
    review_required = 2,
}

public static class BillingCycles
{
    public const string Monthly = "monthly";
    public const string Annual = "annual";
}

/// <summary>
/// Ordered by severity, so Allowed &lt; SoftLimitExceeded &lt; HardLimitExceeded holds numerically.
/// </summary>
public enum QuotaEvaluationStatus
{
    Allowed = 0,
    SoftLimitExceeded = 1,
    HardLimitExceeded = 2,
}

public enum ProcessingCreditKind
{
    ingestion = 0,
    reprocess = 1,
}

public enum ProcessingCreditTargetType
{
    tenant = 0,
    user = 1,
}

/// <summary>
/// The credit-source and package-type enums for processing, user capacity and tenant creation
/// repeat identical members and values but are distinct types. Convert between them by name.
/// </summary>
public enum ProcessingCreditSource
{
    purchase = 0,
    manual_grant = 1,
}

public enum ProcessingPackageType
{
    paid_public = 0,
    free_grant = 1,
}

/// <summary>
/// Also ordered by severity. AllowedButConsumesQuota sits between a free rerun and a refusal.
/// </summary>
public enum ReprocessDecisionStatus
{
    Allowed = 0,
    AllowedButConsumesQuota = 1,
    HardLimitExceeded = 2,
}

public enum UserCapacityCreditSource
{
    purchase = 0,
    manual_grant = 1,
}

public enum UserCapacityPackageType
{
    paid_public = 0,
    free_grant = 1,
}

public enum TenantCreationCreditSource
{
    purchase = 0,
    manual_grant = 1,
}

public enum TenantCreationPackageType
{
    paid_public = 0,
    free_grant = 1,
}
