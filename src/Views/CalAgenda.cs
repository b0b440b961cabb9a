using RenteMex.Vault;

namespace RenteMex.Linux.Views;

/// <summary>Agenda pane helpers.</summary>
internal static class CalAgenda
{
    /// <summary>Occurrences of <paramref name="events"/> between the start of
    /// <paramref name="day"/> and the start of the following day.</summary>
    public static IEnumerable<Occurrence> EventsOnDay(IEnumerable<CalendarEvent> events, DateTime day)
        => CalOccurrences.Between(events, day.Date, day.Date.AddDays(1));
}
