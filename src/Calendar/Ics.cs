using RenteMex.Vault;

namespace RenteMex.Calendar;

public static class Ics
{
    public static IEnumerable<CalendarEvent> Parse(string text, string calendarId) => throw new NotImplementedException();
    public static string Build(IEnumerable<CalendarEvent> events, string name) => throw new NotImplementedException();
}
