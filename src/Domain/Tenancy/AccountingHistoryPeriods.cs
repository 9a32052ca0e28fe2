/*
 * Models calendar months for accounting history. Each month has a fixed key it can be written to
 * and read back from, can step back a month across year ends, and sorts by year and then month.
 * The readiness, arrival and request-flow records attach monthly figures to these periods.
 */
namespace PririVel.Domain.Tenancy;

public readonly record struct AccountingHistoryPeriod(int Year, int Month) : IComparable<AccountingHistoryPeriod>
{
    /// <summary>
    /// Pads the year to four digits and the month to two, which is the shape TryParse accepts.
    /// </summary>
    public string Key => FormattableString.Invariant($"{Year:D4}-{Month:D2}");

    /// <summary>
    /// January steps back to December of the year before, and every other month just decrements.
    /// </summary>
    public AccountingHistoryPeriod Previous()
        => Month == 1 ? new(Year - 1, 12) : new(Year, Month - 1);

    public int CompareTo(AccountingHistoryPeriod other)
        => Year != other.Year ? Year.CompareTo(other.Year) : Month.CompareTo(other.Month);

    public static bool TryParse(string? key, out AccountingHistoryPeriod period)
    {
        period = default;
        // NumberStyles.None rejects signs and whitespace, so only digits, a dash at index 4 and a
        // month from 1 to 12 pass. On failure, period is left at its default.
        if (key is null
            || key.Length != 7
            || key[4] != '-'
            || !int.TryParse(key.AsSpan(0, 4), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var year)
            || !int.TryParse(key.AsSpan(5, 2), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var month)
            || month is < 1 or > 12)
            return false;
        period = new(year, month);
        return true;
    }

    public static IReadOnlyList<AccountingHistoryPeriod> EndingAt(AccountingHistoryPeriod current, int count)
    {
        // A count below 1 still gives one period, the current one. Filling from the end puts the
        // oldest month at index 0, so month 2 with count 3 gives months 12, 1 and 2, with month 12
        // in the previous year.
        var periods = new AccountingHistoryPeriod[Math.Max(1, count)];
        var period = current;
        for (var index = periods.Length - 1; index >= 0; index--)
        {
            periods[index] = period;
            period = period.Previous();
        }
        return periods;
    }
}

public sealed record AccountingHistoryReadinessPeriod(
    AccountingHistoryPeriod Period,
    AccountingMonthlyReadinessState State,
    IReadOnlyList<AccountingMonthlyReadinessSignal> Signals)
{
    /// <summary>
    /// Returns the first signal of that type, or null if there is none.
    /// </summary>
    public AccountingMonthlyReadinessSignal? Signal(AccountingMonthlyReadinessSignalType type)
        => Signals.FirstOrDefault(s => s.Type == type);
}

public sealed record AccountingDocumentArrivals(AccountingHistoryPeriod Period, int Received, int LagSamples, decimal? MedianLagDays);
public sealed record AccountingRequestFlow(AccountingHistoryPeriod Period, int Opened, int Resolved, int ResolvedSamples, decimal? MedianDaysToResolve);
