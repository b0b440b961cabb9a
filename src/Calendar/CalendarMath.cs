using System.Globalization;
using RenteMex.Vault;

namespace RenteMex.Calendar;

/// <summary>Instants of an event's series end and of wall times in the event's zone, the way
/// CalOccurrences reads them.</summary>
public static class CalendarMath
{
    /// <summary>RecurrenceUntil in Unix ms; a value with no offset is UTC; null when empty or unreadable.</summary>
    public static long? RecurrenceUntilMs(CalendarEvent ev) =>
        !string.IsNullOrWhiteSpace(ev.RecurrenceUntil) && DateTimeOffset.TryParse(ev.RecurrenceUntil, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var until)
            ? until.ToUnixTimeMilliseconds() : null;

    /// <summary>A wall time in the zone (laptop-local when empty or unknown) as Unix ms. A time in
    /// the spring-forward gap or the repeated autumn hour takes the zone's standard offset.</summary>
    public static long WallTimeToUtcMs(DateTime wall, string? timezone)
    {
        wall = DateTime.SpecifyKind(wall, DateTimeKind.Unspecified);
        return new DateTimeOffset(wall, (ZoneOf(timezone) ?? TimeZoneInfo.Local).GetUtcOffset(wall)).ToUnixTimeMilliseconds();
    }

    /// <summary>The wall time of an instant in the zone, laptop-local when empty or unknown.</summary>
    internal static DateTime WallTime(long ms, string? timezone) =>
        TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(ms), ZoneOf(timezone) ?? TimeZoneInfo.Local).DateTime;

    private static TimeZoneInfo? ZoneOf(string? timezone)
    {
        if (string.IsNullOrWhiteSpace(timezone)) return null;
        // An unknown id falls back to local time, as in CalOccurrences.ZoneOf.
        try { return TimeZoneInfo.FindSystemTimeZoneById(timezone); }
        catch { return null; }
    }
}
