/*
 * Builds the platform configuration view for Support and above: it refreshes the subscription plan
 * catalog, then maps each purchasable plan into a view and adds the per-call pool grant limit.
 */
using PririVel.Application.Billing;
using PririVel.Domain.Platform;

namespace PririVel.Application.Platform;

public class PlatformConfigurationService
{
	private readonly PlatformAccessService _access;
	private readonly AccountingSubscriptionPlanCatalog _catalog;
	public PlatformConfigurationService(PlatformAccessService access, AccountingSubscriptionPlanCatalog catalog)
	{
		_access = access;
		_catalog = catalog;
	}


	public virtual async Task<PlatformConfiguration> GetAsync(string actorUserId, CancellationToken ct)
	{
		await _access.RequireAsync(actorUserId, PlatformAdminRole.Support, ct);
		// Runs before Purchasable is read below.
		await _catalog.EnsureFreshAsync(ct);
		return new PlatformConfiguration(
			_catalog.Purchasable.Select(p => new PlatformPlanView(
				p.Key.Trim(),
				p.Label,
				p.MonthlyIngestionCredits,
				p.MonthlyReprocessCredits,
				p.PriceAmount,
				p.Currency)).ToList(),
			true,
			PlatformFirmService.MaxPoolGrantPerCall);
	}

}
