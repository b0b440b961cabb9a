using System.Text.Json.Nodes;
using RenteMex.Vault;

namespace RenteMex.Session;

public sealed partial class MailSession
{
    private void ApplyCalendarEvent(string type, JsonObject ev) { }
    private Task<bool> SendCalendarAsync() => Task.FromResult(false);

    public void UpsertCalendar(CalendarEvent ev) => throw new NotImplementedException();
    public void DeleteCalendar(string eventId) => throw new NotImplementedException();
    public Task RsvpCalendarAsync(CalendarEvent ev, string status) => throw new NotImplementedException();
    public Task ProvisionCalendarMeetingAsync(CalendarEvent ev, bool update) => throw new NotImplementedException();
    public Task CancelCalendarMeetingAsync(CalendarEvent ev) => throw new NotImplementedException();
}
