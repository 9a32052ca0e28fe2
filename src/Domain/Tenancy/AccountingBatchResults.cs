namespace PririVel.Domain.Tenancy;

public enum AccountingBatchItemStatus
{
    Succeeded,
    Failed,
    Unknown,
    Stale
}

/// <summary>
/// One result per batch item, with a reason code for its status.
/// </summary>
public sealed record AccountingBatchItemResult(
    string ItemId,
    AccountingBatchItemStatus Status,
    string ReasonCode);
