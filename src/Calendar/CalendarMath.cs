using RenteMex.Vault;

namespace RenteMex.Calendar;

public static class CalendarMath
{
    public static long? RecurrenceUntilMs(CalendarEvent ev) => throw new NotImplementedException();
    public static long WallTimeToUtcMs(DateTime wall, string? timezone) => throw new NotImplementedException();
}
