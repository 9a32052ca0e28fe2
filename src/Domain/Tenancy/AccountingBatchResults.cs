namespace PririVel.Domain.Tenancy;

/// <summary>
/// One result per batch item, with a reason code for its status (none for a success).
/// </summary>
public sealed record AccountingBatchItemResult(
    string ItemId,
    AccountingBatchItemStatus Status,
    string? ReasonCode = null);
