using PririVel.Common.Time;

namespace PririVel.Application.Assistant;

/// <summary>
/// The assistant's "now": the Lisbon wall clock in which the clients' periods («este mês», «hoje»)
/// are read.
/// </summary>
internal static class ClientAwareAssistantClock
{
    public static DateTimeOffset Now(DateTimeOffset utcNow) =>
        TimeZoneInfo.ConvertTime(utcNow, LisbonTime.GetTimeZone());
}
