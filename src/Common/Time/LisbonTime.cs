/*
 * Resolves Lisbon's time zone with the Windows or IANA id chosen by operating system and converts
 * UTC instants to Lisbon local time or calendar date.
 */
using System;

namespace PririVel.Common.Time;

public static class LisbonTime
{
    public const string IanaZone = "Europe/Lisbon";
    public const string WindowsZone = "GMT Standard Time";

    public static TimeZoneInfo GetTimeZone()
    {
        return TimeZoneInfo.FindSystemTimeZoneById(OperatingSystem.IsWindows() ? WindowsZone : IanaZone);
    }

    public static DateTimeOffset UtcNowToLisbon()
    {
        return TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, GetTimeZone());
    }

    public static DateTime UtcToLisbonDate(DateTime utcDateTime)
    {
        // SpecifyKind relabels without shifting, so any input is read as UTC; 23:30 UTC in summer
        // is 00:30 in Lisbon and yields the next day's date.
        var normalizedUtc = DateTime.SpecifyKind(utcDateTime, DateTimeKind.Utc);
        var lisbonNow = TimeZoneInfo.ConvertTimeFromUtc(normalizedUtc, GetTimeZone());
        return lisbonNow.Date;
    }
}
