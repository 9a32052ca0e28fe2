namespace PririVel.Abstractions.Persistence;

public interface IAccountingProcessingRepository
{
    /// <summary>
    /// yearMonth identifies the monthly allowance; the default limit only applies where no
    /// allowance exists yet.
    /// </summary>
    Task EnsureFreeDefaultAllowanceAsync(
        string relationshipId,
        string accountingTenantId,
        string yearMonth,
        int ingestionCreditLimit,
        CancellationToken ct);

    /// <summary>
    /// Consumo atómico e idempotente por referência: debita a quantidade pedida
    /// ou não debita nada.
    /// </summary>
    Task<bool> TryConsumeIngestionAsync(
        string relationshipId,
        string accountingTenantId,
        string yearMonth,
        int quantity,
        string referenceId,
        CancellationToken ct);
}
