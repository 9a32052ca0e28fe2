/*
 * Administrative credit controls: adding ingestion and reprocess credits to a firm's pool, and
 * setting a relationship's monthly ingestion allowance for a year-month.
 */
namespace PririVel.Abstractions.Persistence;

public interface IAccountingProcessingAdministrationRepository
{
    Task CreditPoolAsync(string accountingTenantId, int ingestionCredits, int reprocessCredits, CancellationToken ct);

    Task<bool> SetMonthlyIngestionAllowanceAsync(
        string accountingRelationshipId,
        string accountingTenantId,
        string yearMonth,
        int ingestionCreditLimit,
        CancellationToken ct);
}
