/*
 * Marks timestamps read from the database as UTC offsets.
 */
namespace PririVel.Infrastructure.Persistence;

internal static class OAuthSql
{
    internal static DateTimeOffset Utc(DateTime value)
    {
        // SpecifyKind relabels the kind without shifting the clock value.
        return new DateTimeOffset(DateTime.SpecifyKind(value, DateTimeKind.Utc));
    }

    internal static DateTimeOffset? Utc(DateTime? value)
    {
        return value is null ? null : Utc(value.Value);
    }
}
