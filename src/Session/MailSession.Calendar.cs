using System.Text.Json;
using System.Text.Json.Nodes;
using RenteMex.Conference;
using RenteMex.Vault;

namespace RenteMex.Session;

public sealed partial class MailSession
{
    /// <summary>Ids of organised events whose invitations go out before the next sync.</summary>
    private readonly HashSet<string> _invitesDue = new();

    /// <summary>cal.invite files the organizer's event as our copy (found again by its
    /// SourceEventId, keeping our reply); cal.rsvp sets that attendee's status on our events.</summary>
    private void ApplyCalendarEvent(string type, JsonObject ev)
    {
        var from = (string?)ev["from"] ?? "";
        if (type == "cal.invite" && ev["event"]?.Deserialize<CalendarEvent>(NodeClient.Json) is { } copy)
        {
            var mine = Store.CalendarEvents.FirstOrDefault(e => e.SourceEventId == copy.SourceEventId
                && e.Organizer.Equals(from, StringComparison.OrdinalIgnoreCase));
            copy.Id = mine?.Id ?? "evt_" + Guid.NewGuid().ToString("N")[..16];
            copy.Organizer = from;
            copy.IdentityAddress = (string?)ev["attendee"] ?? Address;
            copy.InvitationState = mine?.InvitationState ?? "received";
            copy.RsvpStatus = mine?.RsvpStatus ?? "needs-action";
            Store.CalendarEvents.RemoveAll(e => e.Id == copy.Id);
            Store.CalendarEvents.Add(copy);
        }
        else if (type == "cal.rsvp")
        {
            var attendee = (string?)ev["attendee"] ?? "";
            foreach (var mine in Store.CalendarEvents.Where(e => e.SourceEventId == (string?)ev["sourceEventId"] && IsOrganiser(e)))
                foreach (var a in mine.Attendees.Where(a => a.Email.Equals(attendee, StringComparison.OrdinalIgnoreCase)))
                    a.Status = (string?)ev["status"] ?? a.Status;
        }
    }

    /// <summary>Before each sync: the due invitations, and the replies set in the agenda that have
    /// not gone out (InvitationState holds the last reply sent).</summary>
    private async Task<bool> SendCalendarAsync()
    {
        var invites = new List<(string Id, JsonNode? Body)>();
        var replies = new List<(CalendarEvent Ev, string Status)>();
        await OnUi(() =>
        {
            lock (_invitesDue)
                invites.AddRange(Store.CalendarEvents.Where(e => _invitesDue.Contains(e.Id)).Select(e => (e.Id, JsonSerializer.SerializeToNode(e, NodeClient.Json))));
            replies.AddRange(Store.CalendarEvents.Where(e => !IsOrganiser(e) && e.RsvpStatus is "accepted" or "tentative" or "declined"
                && e.InvitationState is "received" or "accepted" or "tentative" or "declined" && e.InvitationState != e.RsvpStatus).Select(e => (e, e.RsvpStatus)));
        });
        foreach (var (id, body) in invites)
        {
            await Node.PostAsync("/api/calendar/invite", new { @event = body });
            lock (_invitesDue) _invitesDue.Remove(id);
        }
        foreach (var (ev, status) in replies)
        {
            await SendRsvpAsync(ev, status);
            await OnUi(() => ev.InvitationState = status);
        }
        return replies.Count > 0;
    }

    public void UpsertCalendar(CalendarEvent ev)
    {
        var i = Store.CalendarEvents.FindIndex(e => e.Id == ev.Id);
        if (i >= 0) Store.CalendarEvents[i] = ev;
        else Store.CalendarEvents.Add(ev);
        if (IsOrganiser(ev) && ev.Attendees.Any(a => !a.Email.Equals(Address, StringComparison.OrdinalIgnoreCase)))
            lock (_invitesDue) _invitesDue.Add(ev.Id);
        Commit();
    }

    /// <summary>An imported event updates ours of the same UID (the n-th of a UID in the file our
    /// n-th) in the fields a file carries; one that comes back unchanged is left alone and sends
    /// nothing, so importing our own export changes nothing.</summary>
    public void ImportCalendar(IEnumerable<CalendarEvent> imported)
    {
        var matched = new HashSet<CalendarEvent>();
        foreach (var ev in imported)
        {
            var mine = Store.CalendarEvents.FirstOrDefault(e => (e.SourceEventId.Length > 0 ? e.SourceEventId : e.Id) == ev.SourceEventId && matched.Add(e));
            if (mine == null) { UpsertCalendar(ev); matched.Add(ev); continue; }
            var before = JsonSerializer.Serialize(mine, NodeClient.Json);
            (mine.Title, mine.StartMs, mine.EndMs, mine.AllDay, mine.Timezone, mine.Recurrence, mine.RecurrenceUntil) = (ev.Title, ev.StartMs, ev.EndMs, ev.AllDay, ev.Timezone, ev.Recurrence, ev.RecurrenceUntil);
            (mine.Location, mine.Notes, mine.Organizer, mine.Attendees) = (ev.Location, ev.Notes, ev.Organizer, ev.Attendees);
            if (JsonSerializer.Serialize(mine, NodeClient.Json) != before) UpsertCalendar(mine);
        }
    }

    public void DeleteCalendar(string eventId)
    {
        Store.CalendarEvents.RemoveAll(e => e.Id == eventId);
        Commit();
    }

    /// <summary>Stored only once the node took the reply to the organizer.</summary>
    public async Task RsvpCalendarAsync(CalendarEvent ev, string status)
    {
        await SendRsvpAsync(ev, status);
        ev.RsvpStatus = status;
        ev.InvitationState = status;
        ev.UpdatedAt = Now();
        UpsertCalendar(ev);
    }

    private Task SendRsvpAsync(CalendarEvent ev, string status) =>
        Node.PostAsync("/api/calendar/rsvp", new { organizer = ev.Organizer, sourceEventId = ev.SourceEventId, attendee = ev.IdentityAddress, status });

    /// <summary>Creates the room (or updates its settings) with the options on ev.Meeting, then
    /// stores the event with its join link.</summary>
    public async Task ProvisionCalendarMeetingAsync(CalendarEvent ev, bool update)
    {
        var settings = ev.Meeting?.Settings ?? new CalendarMeetingSettings();
        if (update && ev.Meeting is { RoomId.Length: > 0 } meeting)
            await MeetingClient.UpdateAsync(Node, meeting.RoomId, ev.Title, settings);
        else
            ev.Meeting = await MeetingClient.CreateAsync(Node, ev.Title, settings);
        ev.MeetingUrl = ev.Meeting.JoinUrl;
        UpsertCalendar(ev);
    }

    /// <summary>Cancels the room and stores the event without it; an event without a meeting is
    /// left alone. A link of its own in MeetingUrl stays.</summary>
    public async Task CancelCalendarMeetingAsync(CalendarEvent ev)
    {
        if (ev.Meeting is not { } meeting) return;
        await MeetingClient.CancelAsync(Node, meeting.RoomId);
        if (ev.MeetingUrl == meeting.JoinUrl) ev.MeetingUrl = null;
        ev.Meeting = null;
        UpsertCalendar(ev);
    }

    private bool IsOrganiser(CalendarEvent ev) => ev.Organizer.Equals(Address, StringComparison.OrdinalIgnoreCase);
}
