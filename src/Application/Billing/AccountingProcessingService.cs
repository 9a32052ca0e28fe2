/*
 * Tries to charge ingestion credits to a client relationship for the current UTC month. When an
 * entitlement service is supplied, it first tops up the firm's free monthly capacity. If a free
 * monthly allowance is defined, it also makes sure the relationship has a default allowance for
 * the month. The repository's conditional consume then decides whether the charge succeeds, and
 * its result becomes a flag with a reason code.
 */
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Billing;

namespace PririVel.Application.Billing;

/// <summary>
/// Consumes the sponsored-processing ingestion allowance. When the allowance or
/// pool is exhausted it returns a structured denial instead of throwing.
/// </summary>
public sealed class AccountingProcessingService(
    IAccountingProcessingRepository repository,
    AccountingFirmEntitlementService? entitlement = null)
{
    private readonly IAccountingProcessingRepository _repository = repository;
    private readonly AccountingFirmEntitlementService? _entitlement = entitlement;

    public async Task<SponsoredProcessingConsumptionResult> TryConsumeIngestionAsync(
        string relationshipId,
        string accountingTenantId,
        int quantity,
        string referenceId,
        CancellationToken ct)
    {
        // Zero or negative quantities are a caller error and throw, instead of producing a denial
        // result.
        if (quantity <= 0) throw new ArgumentOutOfRangeException(nameof(quantity));
        // One timestamp feeds both the year-month key and the top-up, so a call that crosses
        // midnight at month end still uses a single month.
        var now = DateTime.UtcNow;
        var yearMonth = AccountingFirmEntitlementService.YearMonthOf(now);
        if (_entitlement is not null)
        {
            // Top up the firm's free monthly capacity.
            await _entitlement.EnsureMonthlyFreeCapacityAsync(accountingTenantId, now, ct);
            // Ensure this client's free monthly allowance for the current year-month.
            var monthlyAllowance = await _entitlement.GetFreeMonthlyIngestionAllowanceAsync(accountingTenantId, ct);
            // A null allowance skips the default, so consumption then depends only on an allowance
            // row that already exists.
            if (monthlyAllowance is not null)
            {
                await _repository.EnsureFreeDefaultAllowanceAsync(
                    relationshipId,
                    accountingTenantId,
                    yearMonth,
                    monthlyAllowance.Value,
                    ct);
            }
        }
        var consumed = await _repository.TryConsumeIngestionAsync(
            relationshipId,
            accountingTenantId,
            yearMonth,
            quantity,
            referenceId,
            ct);
        // Denial carries the code "allowance_or_pool_exhausted" and does not say which of the two
        // ran out.
        return consumed
            ? new SponsoredProcessingConsumptionResult(true, null)
            : new SponsoredProcessingConsumptionResult(
                false,
                "allowance_or_pool_exhausted");
    }
}
