/*
 * Counts how many of four named accounting history sources are set in a flags value.
 */
using PririVel.Domain.Tenancy;

namespace PririVel.Application.Assistant;

internal static class AccountingHistorySourcesExtensions
{
	public static int CountFlags(this AccountingHistorySources sources)
	{
		// Only these four flags are tested, so any other bits set in sources are not counted.
		return (from flag in new AccountingHistorySources[4]
			{
				AccountingHistorySources.Readiness,
				AccountingHistorySources.Arrivals,
				AccountingHistorySources.Requests,
				AccountingHistorySources.Processing
			}
			where sources.HasFlag(flag)
			select flag).Count();
	}
}
