namespace PririVel.Domain.Tenancy;

// Per-client outcome of one item in a staff batch action.
public enum AccountingBatchItemStatus
{
    /// <summary>
    /// Skipped is kept apart from Failed, so a no-op item is not counted as an error.
    /// </summary>
    Succeeded,
    Skipped,
    Failed,
}
