/*
 * Shared vocabulary for billing flows: enums for cancellation, plan change and webhook outcomes,
 * and string constants used as resource keys, plan labels, metadata names and operation names. The
 * string constants are const, so their values are compiled into every caller, and a change reaches
 * other assemblies only when those are rebuilt.
 */
namespace PririVel.Application.Billing;

public enum AccountingCancellationOutcome
{
    NoLiveSubscription = 0,
    Scheduled = 1,
    AlreadyScheduled = 2,
}

public static class AccountingClientOwnBlockers
{
    public const string OwnQuota = "own_quota";
    public const string Unavailable = "unavailable";
}

public static class AccountingFirmPlans
{
    public const string Free = "free";
    public const string FreeCode = "firm-free";
    public const string Subscribed = "subscribed";
    public const string Assigned = "assigned";
}

public static class AccountingFirmResourceKeys
{
    public const string Clients = "clients";
    public const string InternalUsers = "internal_users";
    public const string ClientUsers = "client_users";
    public const string BankImports = "bank_imports";
    public const string BankLines = "bank_lines";
}

public enum AccountingPlanChangeKind
{
    Subscribe = 0,
    Upgrade = 1,
    Downgrade = 2,
    Current = 3,
}

public static class AccountingSubscriptionMetadata
{
    public const string Operation = "accountingSubscriptionOperation";
    public const string CheckoutOperation = "accounting_subscription_checkout";
    public const string TenantId = "accountingTenantId";
    public const string PlanKey = "accountingPlanKey";
    public const string RequestedByUserId = "requestedByUserId";
}

/// <summary>
/// The member names are lower-case, so ToString returns "handled" and "ignored" verbatim.
/// </summary>
public enum BillingWebhookHandleStatus
{
    handled = 0,
    ignored = 1,
}

public static class BillingWebhookOperations
{
    public const string ProcessingPackagePurchase = "processing_package_purchase";
    public const string UserCapacityPackagePurchase = "user_capacity_package_purchase";
    public const string TenantCreationPackagePurchase = "tenant_creation_package_purchase";
}

/// <summary>
/// This has the same three-way shape as AccountingCancellationOutcome: nothing live, newly
/// scheduled, or already scheduled.
/// </summary>
public enum DirectSubscriptionNonRenewalStatus
{
    NoActiveSubscription = 0,
    Scheduled = 1,
    AlreadyScheduled = 2,
}
