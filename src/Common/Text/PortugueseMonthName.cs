/*
 * Maps a month number to its Portuguese name by indexing month - 1 into a fixed array; values
 * outside 1–12 throw ArgumentOutOfRangeException, and FromDate uses the date's Month.
 */
using System;

namespace PririVel.Common.Text;

public static class PortugueseMonthName
{
    private static readonly string[] Names =
    [
        "Janeiro",
        "Fevereiro",
        "Março",
        "Abril",
        "Maio",
        "Junho",
        "Julho",
        "Agosto",
        "Setembro",
        "Outubro",
        "Novembro",
        "Dezembro"
    ];

    public static string FromMonth(int month)
    {
        if (month is < 1 or > 12)
        {
            throw new ArgumentOutOfRangeException(nameof(month), month, "A month must be between 1 and 12.");
        }

        return Names[month - 1];
    }

    public static string FromDate(DateTime date)
        => FromMonth(date.Month);
}
