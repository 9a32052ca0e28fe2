namespace PririVel.Domain.Invoices;

public enum InvoiceAttemptGateStatus
{
    CanProcess = 0,
    AlreadyProcessing = 1,
    AlreadyPersisted = 2,
    MaxAttemptsReached = 3,
}

/// <summary>
/// Outcome of gating one processing attempt of a document. When Status is CanProcess, Id is the
/// document row and AttemptCount the number of the attempt just begun.
/// </summary>
public sealed record InvoiceAttemptGate(InvoiceAttemptGateStatus Status, Guid? Id = null, int AttemptCount = 0)
{
    /// <summary>
    /// For gates that only report whether the claim was taken; a refused claim reads as
    /// AlreadyProcessing.
    /// </summary>
    public InvoiceAttemptGate(Guid Id, bool CanProcess, int AttemptCount)
        : this(CanProcess ? InvoiceAttemptGateStatus.CanProcess : InvoiceAttemptGateStatus.AlreadyProcessing, Id, AttemptCount)
    {
    }

    /// <summary>
    /// For gates that report the row's status and, when refused, a reason such as "persisted" or
    /// "max_attempts_reached:3"; other reasons read as AlreadyProcessing.
    /// </summary>
    public InvoiceAttemptGate(bool claimed, Guid? id, int attemptCount, InvoiceFileStatus? fileStatus, string? reason = null)
        : this(
            claimed ? InvoiceAttemptGateStatus.CanProcess
            : reason == "persisted" ? InvoiceAttemptGateStatus.AlreadyPersisted
            : reason?.StartsWith("max_attempts_reached", StringComparison.Ordinal) == true ? InvoiceAttemptGateStatus.MaxAttemptsReached
            : InvoiceAttemptGateStatus.AlreadyProcessing,
            id,
            attemptCount)
    {
        FileStatus = fileStatus;
        Reason = reason;
    }

    public bool CanProcess => Status == InvoiceAttemptGateStatus.CanProcess;
    public InvoiceFileStatus? FileStatus { get; init; }
    public string? Reason { get; init; }
}
