/*
 * Normalizes paging: a negative skip becomes 0, and take is held within 1..100.
 */
namespace PririVel.Application.Platform;

public static class PlatformPaging
{
	public const int MaxTake = 100;
	public static (int Skip, int Take) Clamp(int skip, int take)
	{
		return (Math.Max(0, skip), Math.Clamp(take, 1, MaxTake));
	}
}
