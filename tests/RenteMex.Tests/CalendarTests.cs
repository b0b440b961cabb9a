/*
 * Covers the calendar from storage to UI. It tests MailSession's upserts, deletes and imports, and
 * meeting provisioning checked by fetching the join page over HTTP. It tests invitations and
 * replies carried between two mailboxes by CatchUpAsync, and the Ics builder and parser. It also
 * tests zone and recurrence math in CalendarMath, series splitting in CalSeriesScope, and
 * occurrence expansion in CalOccurrences. Times are built as Unix milliseconds through Utc.
 * EventWindow, CalendarSpace and MailSession are partly driven through private members found by
 * reflection, so renaming those members breaks these tests at run time, not at compile time.
 */
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using RenteMex.Calendar;
using RenteMex.Linux;
using RenteMex.Linux.Views;
using RenteMex.Session;
using RenteMex.Vault;

namespace RenteMex.Tests;

public sealed class CalendarTests
{
    /// <summary>
    /// One shared client fetches meeting join pages directly, to check what the node serves for a
    /// meeting.
    /// </summary>
    private static readonly HttpClient Http = new();

    /// <summary>
    /// xUnit builds a new instance for every test, so each test starts from a fresh home.
    /// </summary>
    public CalendarTests() => TestNode.UseFreshHome();

    /// <summary>
    /// Gives milliseconds since the Unix epoch for a UTC wall time. For example, Utc(2026, 3, 5, 9)
    /// is 09:00 UTC on 5 March 2026.
    /// </summary>
    private static long Utc(int y, int mo, int d, int h = 0, int mi = 0) => new DateTimeOffset(y, mo, d, h, mi, 0, TimeSpan.Zero).ToUnixTimeMilliseconds();

    /// <summary>
    /// Builds a one-hour event (3,600,000 ms) with an "evt_" id of 16 random hex digits. Its
    /// SourceEventId is derived from the title, so two events with the same title share one.
    /// </summary>
    private static CalendarEvent Event(string title, long start) =>
        new() { Id = "evt_" + Guid.NewGuid().ToString("N")[..16], Title = title, StartMs = start, EndMs = start + 3_600_000, SourceEventId = title + "@seltania.com" };

    [AvaloniaFact]
    public async Task EventIsUpsertedAndDeleted()
    {
        var s = await TestNode.NewMailboxAsync();
        var ev = Event("Dentist", Utc(2026, 5, 4, 9));
        s.UpsertCalendar(ev);
        // A second upsert with the same Id replaces the event: one event remains, carrying the new
        // title.
        s.UpsertCalendar(new CalendarEvent { Id = ev.Id, Title = "Dentist, moved", StartMs = ev.StartMs });
        Assert.Equal("Dentist, moved", Assert.Single(s.Store.CalendarEvents).Title);
        s.DeleteCalendar(ev.Id);
        Assert.Empty(s.Store.CalendarEvents);
    }

    [AvaloniaFact]
    public async Task MeetingIsProvisionedUpdatedAndCancelled()
    {
        var s = await TestNode.NewMailboxAsync();
        var ev = Event("Review", Utc(2026, 5, 4, 9));
        ev.Meeting = new CalendarMeeting { Settings = new CalendarMeetingSettings { Lobby = true } };
        // The first call provisions a room and sets JoinUrl. The stored event's MeetingUrl must
        // equal it. The page reflects the settings: lobby on, and guest screen sharing off by
        // default.
        await s.ProvisionCalendarMeetingAsync(ev, false);
        var page = await Http.GetStringAsync(ev.Meeting!.JoinUrl);
        Assert.Equal(ev.Meeting.JoinUrl, Assert.Single(s.Store.CalendarEvents).MeetingUrl);
        Assert.Contains("Waiting room: on", page);
        Assert.Contains("Guests can share screens: off", page);

        var room = ev.Meeting.RoomId;
        ev.Meeting.Settings = new CalendarMeetingSettings { AllowGuestScreenShare = true };
        // The update call keeps the RoomId. The page now shows the new settings, where the lobby
        // falls back to off.
        await s.ProvisionCalendarMeetingAsync(ev, true);
        Assert.Equal(room, ev.Meeting.RoomId);
        page = await Http.GetStringAsync(ev.Meeting.JoinUrl);
        Assert.Contains("Waiting room: off", page);
        Assert.Contains("Guests can share screens: on", page);

        var url = ev.Meeting.JoinUrl;
        await s.CancelCalendarMeetingAsync(ev);
        // After cancelling, the old join URL answers 410 Gone. The stored event keeps no meeting
        // and no MeetingUrl.
        Assert.Equal(HttpStatusCode.Gone, (await Http.GetAsync(url)).StatusCode);
        var stored = Assert.Single(s.Store.CalendarEvents);
        Assert.Null(stored.Meeting);
        Assert.Null(stored.MeetingUrl);
    }

    [AvaloniaFact]
    public async Task InvitationIsAnsweredAcrossMailboxes()
    {
        var a = await TestNode.NewMailboxAsync();
        var b = await TestNode.NewMailboxAsync();
        var ev = Event("Planning", Utc(2026, 5, 4, 9));
        ev.Organizer = a.Address;
        ev.Attendees.Add(new CalendarAttendee { Email = b.Address, Name = "B" });
        a.UpsertCalendar(ev);
        // A's sync sends the invitation and B's sync receives it. B's copy keeps A as organizer
        // and starts as "received" with reply "needs-action".
        await a.CatchUpAsync();
        await b.CatchUpAsync();
        var copy = Assert.Single(b.Store.CalendarEvents);
        Assert.Equal(("Planning", a.Address, "received", "needs-action"), (copy.Title, copy.Organizer, copy.InvitationState, copy.RsvpStatus));

        // B's reply lands on the single attendee of A's event once A catches up.
        await b.RsvpCalendarAsync(copy, "accepted");
        await a.CatchUpAsync();
        Assert.Equal("accepted", a.Store.CalendarEvents.Single().Attendees.Single().Status);

        // A repeat updates B's copy and keeps the reply; an agenda reply goes out at B's next sync.
        ev.Title = "Planning, room 2";
        a.UpsertCalendar(ev);
        await a.CatchUpAsync();
        await b.CatchUpAsync();
        copy = Assert.Single(b.Store.CalendarEvents);
        Assert.Equal(("Planning, room 2", "accepted"), (copy.Title, copy.RsvpStatus));
        copy.RsvpStatus = "tentative";
        // Changing the reply by an upsert, rather than through RsvpCalendarAsync, reaches A only
        // after B's next sync.
        b.UpsertCalendar(copy);
        await b.CatchUpAsync();
        await a.CatchUpAsync();
        Assert.Equal("tentative", a.Store.CalendarEvents.Single().Attendees.Single().Status);
    }

    [Fact]
    public void IcsRoundTripKeepsTheEvents()
    {
        // The all-day event uses local midnight, and must still come out as a bare date,
        // DTSTART;VALUE=DATE:20260310.
        var day = new DateTimeOffset(new DateTime(2026, 3, 10)).ToUnixTimeMilliseconds();
        var allDay = Event("Holiday", day);
        allDay.AllDay = true;
        allDay.EndMs = new DateTimeOffset(new DateTime(2026, 3, 11)).ToUnixTimeMilliseconds();
        // The title is longer than 75 octets, so the builder must fold it. The test checks for a
        // fold, a CRLF followed by a space.
        var series = Event("Weekly sync; with a title long enough to be folded, and a comma, more than 75 octets", Utc(2026, 3, 10, 13));
        series.Timezone = "America/New_York";
        // 13:00 UTC on 10 March 2026 falls after New York's switch to daylight time on 8 March
        // (UTC-4). It is therefore written as 09:00 with the zone, as the assertion below expects.
        series.Recurrence = "weekly";
        series.RecurrenceUntil = "2026-06-30T13:00:00.000Z";
        series.Location = "Room 4";
        // The newline, backslash and comma in the notes and attendee name must survive escaping on
        // the round trip.
        series.Notes = "Agenda:\nback\\slash";
        series.Organizer = "ada@mail.example";
        series.Attendees.Add(new CalendarAttendee { Email = "bo@seltania.com", Name = "Bo, Jr.", Status = "accepted" });
        series.Attendees.Add(new CalendarAttendee { Email = "cy@seltania.com", Name = "Cy", Status = "tentative" });
        var utc = Event("Call", Utc(2026, 4, 1, 15, 30));

        var text = Ics.Build([allDay, series, utc], "Mine");
        Assert.Contains("DTSTART;VALUE=DATE:20260310", text);
        Assert.Contains("DTSTART;TZID=America/New_York:20260310T090000", text);
        Assert.Contains("\r\n ", text);
        var back = Ics.Parse(text, "personal").ToList();
        // Compares every field except Id. Parse gives each event an id of the form "evt_" plus 16
        // hex digits, checked separately below.
        string Fields(CalendarEvent e) => string.Join("|", e.SourceEventId, e.Title, e.StartMs, e.EndMs, e.AllDay, e.Timezone, e.Recurrence,
            e.RecurrenceUntil, e.Location, e.Notes, e.Organizer, string.Join(",", e.Attendees.Select(a => a.Email + "/" + a.Name + "/" + a.Status)));
        Assert.Equal(new[] { allDay, series, utc }.Select(Fields), back.Select(Fields));
        Assert.All(back, e => Assert.Matches("^evt_[0-9a-f]{16}$", e.Id));
    }

    [AvaloniaFact]
    public async Task ReimportedExportChangesNothingAndAnEditedCopyUpdatesByUid()
    {
        var s = await TestNode.NewMailboxAsync();
        var series = Event("Standup", Utc(2026, 5, 4, 9));
        (series.Recurrence, series.Timezone, series.Color, series.Organizer) = ("daily", "Europe/Berlin", "#1a73e8", s.Address);
        series.Attendees.Add(new CalendarAttendee { Email = "bo@mail.example" });
        // A "This event" copy keeps the series' UID.
        var exception = CalSeriesScope.Clone(series);
        (exception.Id, exception.Recurrence, exception.StartMs, exception.EndMs) = ("evt_exception", "none", Utc(2026, 5, 9, 9), Utc(2026, 5, 9, 10));
        s.UpsertCalendar(series);
        s.UpsertCalendar(exception);
        // The organizer's event has an attendee, so this sync clears the invitations due before
        // the snapshot is taken.
        await s.CatchUpAsync();
        var stored = JsonSerializer.Serialize(s.Store.CalendarEvents);
        var text = Ics.Build(s.Store.CalendarEvents, "Mine");

        s.ImportCalendar(Ics.Parse(text, "personal"));
        // Importing the unchanged export must leave the serialized store identical and queue no
        // invitation. The second check reads the private _invitesDue set.
        Assert.Equal(stored, JsonSerializer.Serialize(s.Store.CalendarEvents));
        Assert.Empty((HashSet<string>)typeof(MailSession).GetField("_invitesDue", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(s)!);

        // Replace changes both SUMMARY lines, since both events are titled "Standup". Import
        // matches them by UID, updates their titles, and keeps their ids and colour instead of
        // adding events.
        s.ImportCalendar(Ics.Parse(text.Replace("SUMMARY:Standup", "SUMMARY:Standup, room 2"), "personal"));
        Assert.Equal(new (string, string, string?)[] { (series.Id, "Standup, room 2", "#1a73e8"), ("evt_exception", "Standup, room 2", "#1a73e8") },
            s.Store.CalendarEvents.Select(e => (e.Id, e.Title, e.Color)));
    }

    [Fact]
    public void CalendarMathFollowsTheZoneAcrossDst()
    {
        // On 7 March 2026 New York is on UTC-5, so 09:00 is 14:00 UTC. On 8 March it is on UTC-4
        // after the 02:00 switch, so 09:00 is 13:00 UTC.
        Assert.Equal(Utc(2026, 3, 7, 14), CalendarMath.WallTimeToUtcMs(new DateTime(2026, 3, 7, 9, 0, 0), "America/New_York"));
        Assert.Equal(Utc(2026, 3, 8, 13), CalendarMath.WallTimeToUtcMs(new DateTime(2026, 3, 8, 9, 0, 0), "America/New_York"));
        var wall = new DateTime(2026, 3, 8, 9, 0, 0);
        // An unknown zone falls back to the machine's local offset for the same wall time.
        Assert.Equal(new DateTimeOffset(wall).ToUnixTimeMilliseconds(), CalendarMath.WallTimeToUtcMs(wall, "Nowhere/Unknown"));

        Assert.Null(CalendarMath.RecurrenceUntilMs(new CalendarEvent()));
        // A missing or unparsable until gives null.
        Assert.Null(CalendarMath.RecurrenceUntilMs(new CalendarEvent { RecurrenceUntil = "soon" }));
        // An until without an offset is read as UTC. "02:00+02:00" is the same instant, midnight
        // UTC.
        Assert.Equal(Utc(2026, 3, 31), CalendarMath.RecurrenceUntilMs(new CalendarEvent { RecurrenceUntil = "2026-03-31T00:00:00" }));
        Assert.Equal(Utc(2026, 3, 31), CalendarMath.RecurrenceUntilMs(new CalendarEvent { RecurrenceUntil = "2026-03-31T02:00:00+02:00" }));
    }

    [Fact]
    public void SeriesScopesSplitTheSeries()
    {
        var series = Event("Daily", Utc(2026, 3, 1, 9));
        series.Recurrence = "daily";
        var edited = CalSeriesScope.Clone(series);
        edited.Title = "Daily, moved";
        var occurrence = Utc(2026, 3, 5, 9);

        // Editing "this" occurrence gives three upserts. The original is cut off one minute before
        // the 5 March occurrence (08:59 UTC). A one-off copy gets the edit, a new Id and a new
        // SourceEventId. The rest of the series restarts on 6 March at 09:00 with the old title.
        var plan = CalSeriesScope.ApplyEdit(series, edited, occurrence, CalSeriesScope.This);
        Assert.Equal("2026-03-05T08:59:00.000Z", plan.Upserts[0].RecurrenceUntil);
        Assert.Equal(("none", "Daily, moved"), (plan.Upserts[1].Recurrence, plan.Upserts[1].Title));
        Assert.NotEqual(series.Id, plan.Upserts[1].Id);
        Assert.NotEqual(series.SourceEventId, plan.Upserts[1].SourceEventId);
        Assert.Equal((Utc(2026, 3, 6, 9), "Daily"), (plan.Upserts[2].StartMs, plan.Upserts[2].Title));

        // "Following" cuts the original the same way. The edited tail stays daily, with the source
        // id suffixed "-tail".
        plan = CalSeriesScope.ApplyEdit(series, edited, occurrence, CalSeriesScope.Following);
        Assert.Equal("2026-03-05T08:59:00.000Z", plan.Upserts[0].RecurrenceUntil);
        Assert.Equal(("daily", series.SourceEventId + "-tail"), (plan.Upserts[1].Recurrence, plan.Upserts[1].SourceEventId));

        // Editing the whole series upserts the edited object itself, the same reference, and
        // nothing else.
        Assert.Same(edited, Assert.Single(CalSeriesScope.ApplyEdit(series, edited, occurrence, CalSeriesScope.Series).Upserts));

        // "This event" keeps the occurrences after it as a series of their own.
        plan = CalSeriesScope.ApplyDelete(series, occurrence, CalSeriesScope.This);
        Assert.Equal(occurrence - 1, CalendarMath.RecurrenceUntilMs(plan.Upserts[0]));
        Assert.Equal((Utc(2026, 3, 6, 9), Utc(2026, 3, 6, 10), "daily", ""), (plan.Upserts[1].StartMs, plan.Upserts[1].EndMs, plan.Upserts[1].Recurrence, plan.Upserts[1].RecurrenceUntil));
        Assert.NotEqual(series.Id, plan.Upserts[1].Id);
        Assert.NotEqual(series.SourceEventId, plan.Upserts[1].SourceEventId);
        plan = CalSeriesScope.ApplyDelete(series, occurrence, CalSeriesScope.Following);
        Assert.Equal("2026-03-05T08:59:00.000Z", Assert.Single(plan.Upserts).RecurrenceUntil);
        // Deleting the whole series deletes only the series' own Id.
        Assert.Equal(series.Id, Assert.Single(CalSeriesScope.ApplyDelete(series, occurrence, CalSeriesScope.Series).Deletes));

        // From the first occurrence: "following" deletes the series, "this" starts it a day later.
        plan = CalSeriesScope.ApplyDelete(series, series.StartMs, CalSeriesScope.This);
        // Deleting the first occurrence alone moves the start of the same event to 2 March and
        // deletes nothing.
        Assert.Equal((series.Id, Utc(2026, 3, 2, 9), 0), (Assert.Single(plan.Upserts).Id, plan.Upserts[0].StartMs, plan.Deletes.Count));
        plan = CalSeriesScope.ApplyDelete(series, series.StartMs, CalSeriesScope.Following);
        Assert.Equal((0, series.Id), (plan.Upserts.Count, Assert.Single(plan.Deletes)));
        // Editing the first occurrence alone moves the series to 2 March, 09:00–10:00, still
        // without an until.
        plan = CalSeriesScope.ApplyEdit(series, edited, series.StartMs, CalSeriesScope.This);
        Assert.Equal((Utc(2026, 3, 2, 9), Utc(2026, 3, 2, 10), ""), (plan.Upserts[0].StartMs, plan.Upserts[0].EndMs, plan.Upserts[0].RecurrenceUntil));

        // The until is ISO whatever the culture's calendar.
        var culture = CultureInfo.CurrentCulture;
        // th-TH formats dates with the Thai Buddhist calendar by default. The until must still
        // read 2026, and the finally block restores the culture for later tests.
        CultureInfo.CurrentCulture = new CultureInfo("th-TH");
        try { Assert.Equal("2026-03-05T08:59:00.000Z", CalSeriesScope.ApplyDelete(series, occurrence, CalSeriesScope.Following).Upserts[0].RecurrenceUntil); }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    /// <summary>
    /// Picks a zone that differs from the machine's own, so the occurrence tests always cross
    /// zones.
    /// </summary>
    private static string OtherZone() => TimeZoneInfo.Local.Id == "Asia/Tokyo" ? "Europe/Lisbon" : "Asia/Tokyo";

    [Fact]
    public void OccurrencesAreInLocalTimeAndOldSeriesReachTheWindow()
    {
        var zoned = Event("Zoned", Utc(2026, 3, 2));
        (zoned.Recurrence, zoned.Timezone) = ("daily", OtherZone());
        var old = Event("Old", Utc(2024, 1, 1));
        old.Recurrence = "daily";
        // 5 March 00:00 UTC as local time. The window is that whole local day.
        var at = DateTimeOffset.FromUnixTimeMilliseconds(Utc(2026, 3, 5)).LocalDateTime;
        var hits = CalOccurrences.Between([zoned, old], at.Date, at.Date.AddDays(1));
        // Both candidate zones have no daylight shift on 5 March 2026, so the zoned series' daily
        // midnight UTC lands exactly at that local time.
        Assert.Equal(at, hits.Single(h => h.Event == zoned).Start);
        // A daily series begun in 2024 must still give exactly one hit in a 2026 window.
        Assert.Single(hits, h => h.Event == old);
    }

    [AvaloniaFact]
    public async Task DeletingTheRestOfAMeetingSeriesKeepsItsMeeting()
    {
        var s = await TestNode.SignInAppAsync();
        var series = Event("Review", Utc(2026, 3, 2));
        (series.Recurrence, series.Timezone, series.Meeting) = ("daily", OtherZone(), new CalendarMeeting());
        await s.ProvisionCalendarMeetingAsync(series, false);
        var occurrence = DateTimeOffset.FromUnixTimeMilliseconds(Utc(2026, 3, 5)).LocalDateTime;
        Window? dialog = null;
        // The class handler captures the scope dialog as it opens. The using declaration
        // unsubscribes it when the test ends.
        using var opened = Window.WindowOpenedEvent.AddClassHandler<Window>((w, _) => dialog = w);
        // DeleteWithScopeAsync waits for a choice in the scope dialog. The loop runs UI jobs until
        // the dialog has opened and been captured.
        var delete = (Task)typeof(CalendarSpace).GetMethod("DeleteWithScopeAsync", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(new CalendarSpace(), [series, occurrence])!;
        while (dialog is null) { await Task.Delay(10); Dispatcher.UIThread.RunJobs(); }
        dialog.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == "This and following").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await delete;
        var kept = Assert.Single(s.Store.CalendarEvents);
        // "This and following" from 5 March keeps one event, whose until is one minute before the
        // occurrence.
        Assert.Equal(Utc(2026, 3, 5) - 60_000, CalendarMath.RecurrenceUntilMs(kept));
        // The kept event's meeting still answers 200.
        Assert.Equal(HttpStatusCode.OK, (await Http.GetAsync(kept.Meeting!.JoinUrl)).StatusCode);
    }

    [AvaloniaFact]
    public async Task EventWindowKeepsMeetingOptionsAndOtherLink()
    {
        var s = await TestNode.NewMailboxAsync();
        await Save(s, w =>
        {
            Field<TextBox>(w, "_title").Text = "Standup";
            Field<CheckBox>(w, "_meeting").IsChecked = true;
            Field<CheckBox>(w, "_lobby").IsChecked = true;
            Field<CheckBox>(w, "_guestShare").IsChecked = true;
        });
        var meeting = Assert.Single(s.Store.CalendarEvents).Meeting!;
        // The three checkboxes give lobby on, auto-admit of verified users off, and guest screen
        // sharing on.
        Assert.Equal((true, false, true), (meeting.Settings.Lobby, meeting.Settings.AutoAdmitVerified, meeting.Settings.AllowGuestScreenShare));
        Assert.Contains("Waiting room: on", await Http.GetStringAsync(meeting.JoinUrl));

        await Save(s, w =>
        {
            Field<TextBox>(w, "_title").Text = "Vendor call";
            Field<TextBox>(w, "_otherLink").Text = " https://zoom.example/j/42 ";
        });
        var plain = s.Store.CalendarEvents.Single(e => e.Title == "Vendor call");
        // The other link is stored trimmed as MeetingUrl, with no provisioned meeting.
        Assert.Equal("https://zoom.example/j/42", plain.MeetingUrl);
        Assert.Null(plain.Meeting);
    }

    [AvaloniaFact]
    public async Task EventWindowEditsTheOpenedOccurrence()
    {
        var s = await TestNode.NewMailboxAsync();
        var series = Event("Daily", new DateTimeOffset(new DateTime(2026, 12, 1, 9, 0, 0)).ToUnixTimeMilliseconds());
        series.Recurrence = "daily";
        s.UpsertCalendar(series);
        var occurrence = new DateTime(2026, 12, 17, 9, 0, 0);
        long Ms(DateTime local) => new DateTimeOffset(local).ToUnixTimeMilliseconds();

        await Save(s, w =>
        {
            // Opening the 17 December occurrence puts its date in the start picker.
            Assert.Equal(occurrence.Date, Field<DatePicker>(w, "_startDate").SelectedDate);
            Field<TimePicker>(w, "_startTime").SelectedTime = new TimeSpan(11, 0, 0);
            Field<TimePicker>(w, "_endTime").SelectedTime = new TimeSpan(12, 0, 0);
        }, series, occurrence, CalSeriesScope.Series);
        var stored = Assert.Single(s.Store.CalendarEvents);
        // With Series scope, the new times move the whole series but keep its first day. The
        // result is 11:00–12:00 on 1 December, in local time.
        Assert.Equal((Ms(new DateTime(2026, 12, 1, 11, 0, 0)), Ms(new DateTime(2026, 12, 1, 12, 0, 0))), (stored.StartMs, stored.EndMs));

        // The stored series now runs at 11:00, so the occurrence is opened two hours later. "This"
        // then yields a copy on 17 December, 11:00–12:00.
        await Save(s, w => Field<TextBox>(w, "_title").Text = "Daily, moved", stored, occurrence.AddHours(2), CalSeriesScope.This);
        var copy = s.Store.CalendarEvents.Single(e => e.Title == "Daily, moved");
        Assert.Equal((Ms(new DateTime(2026, 12, 17, 11, 0, 0)), Ms(new DateTime(2026, 12, 17, 12, 0, 0))), (copy.StartMs, copy.EndMs));
    }

    private static async Task Save(MailSession s, Action<EventWindow> fill, CalendarEvent? existing = null, DateTime? occurrence = null, string scope = CalSeriesScope.Series)
    {
        // The window is built with 4 May 2026 10:00 as its default start.
        var w = new EventWindow(s, existing, new DateTime(2026, 5, 4, 10, 0, 0), occurrence);
        // The scope is set on the private _scope field. Then fill runs, and the private SaveAsync
        // is invoked with an empty attendee list and awaited.
        typeof(EventWindow).GetField("_scope", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(w, scope);
        fill(w);
        var save = typeof(EventWindow).GetMethod("SaveAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;
        await (Task)save.Invoke(w, [new List<CalendarAttendee>()])!;
    }

    /// <summary>
    /// Reads a private field of the window by name. A wrong name makes GetField return null, and
    /// the call then fails with a NullReferenceException.
    /// </summary>
    private static T Field<T>(EventWindow w, string name) =>
        (T)typeof(EventWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(w)!;
}
