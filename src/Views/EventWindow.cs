/*
 * Builds a dialog that creates or edits one calendar event. It fills its controls from the stored
 * event, or from a given start time, and on save turns the control values back into a
 * CalendarEvent. RunAsync shows the dialog and completes with whether anything was stored once the
 * window closes. For events that the series-scope helper flags, it also asks, alongside the
 * editor, which part of the series an edit affects, and saving waits for that answer through
 * _scopePending. Save, delete and the invitation replies all go through the MailSession, set
 * _saved and close the window, so the owner reads the outcome from the returned task.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using RenteMex.Calendar;
using RenteMex.Session;
using RenteMex.Vault;

namespace RenteMex.Linux.Views;

/// <summary>Create or edit a calendar event including complete local recurrence choices.</summary>
public class EventWindow : Window
{
    private readonly MailSession _s;
    /// <summary>
    /// Null when a new event is being created; every "edit" branch below tests it.
    /// </summary>
    private readonly CalendarEvent? _existing;
    /// <summary>
    /// Local wall-clock start of the occurrence that was opened, if any; read only through
    /// OccurrenceStartMs.
    /// </summary>
    private readonly DateTime? _occurrenceStart;

    /// <summary>
    /// Stays "series" unless PromptScopeAsync answers "this" or "following"; SaveAsync runs the
    /// partial-series rewrite only for those two.
    /// </summary>
    private string _scope = "series";
    /// <summary>
    /// Created by RunAsync and completed from the Closed handler with _saved.
    /// </summary>
    private TaskCompletionSource<bool>? _done;
    private readonly TextBox _title = new() { Watermark = "Event title", MaxLength = 180 };
    private readonly DatePicker _startDate = new();
    private readonly TimePicker _startTime = new();
    private readonly DatePicker _endDate = new();
    private readonly TimePicker _endTime = new();
    private readonly CheckBox _allDay = new() { Content = "All day" };
    private readonly CheckBox _recurring = new() { Content = "Make recurring" };
    private readonly ComboBox _recur = new() { IsEnabled = false };
    private readonly DatePicker _recurUntil = new();
    private readonly ComboBox _timezone = new();
    private readonly TextBox _location = new() { Watermark = "Add a location", MaxLength = 300 };
    private readonly CheckBox _meeting = new() { Content = "Add SELTANIA meeting" };
    private readonly StackPanel _meetingExtra;
    private readonly CheckBox _lobby = new() { Content = "Waiting room" };
    private readonly CheckBox _autoAdmit = new() { Content = "Auto-admit verified guests" };
    private readonly CheckBox _guestShare = new() { Content = "Guests can share screens" };
    private readonly TextBox _otherLink = new() { Watermark = "Optional Zoom, Teams, or other link", MaxLength = 2048 };
    private readonly TextBox _notes = new() { Watermark = "Agenda, preparation, or notes", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 90, MaxLength = 12000 };
    private readonly ListBox _attendeeList = new() { Height = 90 };
    private readonly TextBox _attendeeAdd = new() { Watermark = "name@example.com" };
    private readonly ComboBox _reminder = new();
    private readonly StackPanel _colorRow = new() { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Colour that is saved; it is replaced by the stored colour in the constructor and by swatch
    /// clicks.
    /// </summary>
    private string _chosenColor = "#087a55";
    private readonly TextBlock _statusBlock = new() { Foreground = Ui.Danger, TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// True while the scope question is open. SaveAsync refuses to save until PromptScopeAsync
    /// clears it.
    /// </summary>
    private volatile bool _scopePending;
    /// <summary>
    /// Set only after a successful reply, delete or save, just before Close, so cancelling or
    /// closing the window yields false.
    /// </summary>
    private bool _saved;

    public EventWindow(MailSession session, CalendarEvent? existing, DateTime startLocal, DateTime? occurrenceStart = null)
    {
        _s = session;
        _existing = existing;
        _occurrenceStart = occurrenceStart;
        Title = existing == null ? "New event" : "Edit event";
        Width = 620;
        Height = 720;
        MinWidth = 560;
        MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        CanResize = true;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // An opened occurrence of a series shows its own start, with the series' length.
        DateTime start = existing != null && existing.StartMs > 0
            ? DateTimeOffset.FromUnixTimeMilliseconds(CalSeriesScope.IsRecurring(existing) ? OccurrenceStartMs : existing.StartMs).LocalDateTime : startLocal;
        // A stored end that is missing or not after the start falls back to a one-hour event;
        // otherwise the stored length is kept from the shown start.
        DateTime end = existing != null && existing.EndMs > 0 && existing.EndMs > existing.StartMs
            ? start.AddMilliseconds(existing.EndMs - existing.StartMs) : start.AddHours(1);
        CalendarMeetingSettings settings = existing?.Meeting?.Settings ?? new CalendarMeetingSettings();

        _title.Text = existing?.Title ?? "";
        _startDate.SelectedDate = start.Date;
        _startTime.SelectedTime = start.TimeOfDay;
        _endDate.SelectedDate = end.Date;
        _endTime.SelectedTime = end.TimeOfDay;
        _allDay.IsChecked = existing?.AllDay ?? false;
        // Recurring only when the stored rule is non-empty and not "none".
        _recurring.IsChecked = !string.IsNullOrEmpty(existing?.Recurrence) && existing!.Recurrence != "none";
        foreach ((string key, string label) in new[] { ("none", "Does not repeat"), ("daily", "Daily"), ("weekly", "Weekly"), ("monthly", "Monthly"), ("yearly", "Yearly") })
            _recur.Items.Add(new ComboBoxItem { Content = label, Tag = key });
        // Indexes follow the order of the items added above; an unknown rule shows "Does not
        // repeat".
        _recur.SelectedIndex = existing?.Recurrence switch { "daily" => 1, "weekly" => 2, "monthly" => 3, "yearly" => 4, _ => 0 };

        foreach ((int value, string label) in new[] { (0, "None"), (5, "5 minutes"), (15, "15 minutes"), (30, "30 minutes"), (60, "1 hour"), (1440, "1 day") })
            _reminder.Items.Add(new ComboBoxItem { Content = label, Tag = value });
        // Maps stored minutes to the item order above, e.g. 30 selects index 3 ("30 minutes");
        // values not in the list, such as 10, show "None" and would save as 0.
        _reminder.SelectedIndex = existing?.ReminderMinutes switch { 5 => 1, 15 => 2, 30 => 3, 60 => 4, 1440 => 5, _ => 0 };

        string localTimezone = TimeZoneInfo.Local.Id;
        List<string> timezones = TimeZoneInfo.GetSystemTimeZones()
            .Select(z => z.Id)
            .OrderBy(x => x)
            .ToList();
        // A stored zone wins over the machine's zone. If neither id is in the system list, the
        // index stays 0 and the first zone alphabetically is shown.
        string selectedTimezone = existing?.Timezone is { Length: > 0 } storedTimezone ? storedTimezone : localTimezone;
        int timezoneIndex = 0;
        for (int i = 0; i < timezones.Count; i++)
        {
            // The Tag keeps the real id for saving; only the shown text has underscores replaced
            // by spaces.
            _timezone.Items.Add(new ComboBoxItem { Content = timezones[i].Replace('_', ' '), Tag = timezones[i] });
            if (timezones[i] == selectedTimezone) timezoneIndex = i;
        }
        _timezone.SelectedIndex = timezoneIndex;

        // A missing or unparsable end date leaves the picker empty, which SaveAsync stores as no
        // end.
        if (DateTimeOffset.TryParse(existing?.RecurrenceUntil, out DateTimeOffset until))
            _recurUntil.SelectedDate = until.LocalDateTime.Date;

        _location.Text = existing?.Location ?? "";
        _meeting.IsChecked = existing?.Meeting != null;
        _lobby.IsChecked = settings.Lobby;
        _autoAdmit.IsChecked = settings.AutoAdmitVerified;
        _guestShare.IsChecked = settings.AllowGuestScreenShare;
        _meetingExtra = new StackPanel { Spacing = 6, Margin = new Thickness(28, 6, 0, 0), IsVisible = existing?.Meeting != null };
        _meetingExtra.Children.Add(_lobby);
        _meetingExtra.Children.Add(_autoAdmit);
        _meetingExtra.Children.Add(_guestShare);
        _meeting.Checked += (_, _) => _meetingExtra.IsVisible = true;
        _meeting.Unchecked += (_, _) => _meetingExtra.IsVisible = false;
        // The other-link box is filled only for events without a built-in meeting, matching
        // SaveAsync, which writes MeetingUrl only on that path.
        _otherLink.Text = existing?.Meeting == null ? (existing?.MeetingUrl ?? "") : "";

        // A copy of the list, so adding and removing names here does not change the stored event's
        // list until SaveAsync assigns this one.
        var attendees = new List<CalendarAttendee>(existing?.Attendees ?? []);
        RefreshAttendees(attendees);

        string[] swatches = ["#087a55", "#1a73e8", "#ea4335", "#f9ab00", "#9334e6", "#d93025", "#188038", "#202124"];
        // A stored colour that is not one of the swatches is kept, but then no swatch shows a
        // border.
        _chosenColor = existing?.Color ?? swatches[0];
        foreach (string c in swatches)
        {
            var btn = new Button { Width = 24, Height = 24, Padding = new Thickness(0), Background = Ui.Solid(c), CornerRadius = new CornerRadius(12), Tag = c, BorderThickness = c == _chosenColor ? new Thickness(2) : new Thickness(0), BorderBrush = Brushes.Black };
            btn.Click += (_, _) =>
            {
                _chosenColor = c;
                // Clears every swatch border so only the clicked one is marked.
                foreach (var child in _colorRow.Children.OfType<Button>()) child.BorderThickness = new Thickness(0);
                btn.BorderThickness = new Thickness(2);
            };
            _colorRow.Children.Add(btn);
        }
        _notes.Text = existing?.Notes ?? "";

        _recurring.Checked += (_, _) => _recur.IsEnabled = true;
        _recurring.Unchecked += (_, _) => _recur.IsEnabled = false;
        // The Checked and Unchecked handlers fire only on later changes, so the starting enabled
        // states are set here by hand.
        _recur.IsEnabled = _recurring.IsChecked == true;
        _allDay.Checked += (_, _) => { _startTime.IsEnabled = false; _endTime.IsEnabled = false; };
        _allDay.Unchecked += (_, _) => { _startTime.IsEnabled = true; _endTime.IsEnabled = true; };
        _startTime.IsEnabled = _allDay.IsChecked != true;
        _endTime.IsEnabled = _allDay.IsChecked != true;

        var timing = new StackPanel { Spacing = 6 };
        timing.Children.Add(Pair(_startDate, _startTime));
        timing.Children.Add(Pair(_endDate, _endTime));
        var options = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
        options.Children.Add(_allDay);
        options.Children.Add(_recurring);
        timing.Children.Add(options);
        timing.Children.Add(_recur);
        timing.Children.Add(_recurUntil);
        timing.Children.Add(_timezone);

        var body = new StackPanel { Spacing = 10 };
        body.Children.Add(_title);
        body.Children.Add(timing);
        body.Children.Add(_location);
        body.Children.Add(_meeting);
        body.Children.Add(_meetingExtra);
        body.Children.Add(_otherLink);

        var attendeesPanel = new StackPanel { Spacing = 6 };
        attendeesPanel.Children.Add(new TextBlock { Text = "Attendees", FontWeight = FontWeight.SemiBold });
        attendeesPanel.Children.Add(_attendeeList);
        var addRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var addButton = Ui.TextButton("Add", null);
        addButton.Click += (_, _) =>
        {
            // Addresses are trimmed and lower-cased; duplicates are found ignoring case, as stored
            // attendees may carry capitals, and adding the same address again only clears the box.
            string email = (_attendeeAdd.Text ?? "").Trim().ToLowerInvariant();
            // Anything without an '@' is ignored without a message.
            if (email.Length == 0 || !email.Contains('@')) return;
            // A duplicate address, in any case, is not added again; the box is simply cleared.
            if (attendees.Any(a => a.Email.Equals(email, StringComparison.OrdinalIgnoreCase))) { _attendeeAdd.Text = ""; return; }
            attendees.Add(new CalendarAttendee { Email = email, Status = "needs-action", Role = "required" });
            RefreshAttendees(attendees);
            _attendeeAdd.Text = "";
        };
        addRow.Children.Add(_attendeeAdd);
        addRow.Children.Add(addButton);
        attendeesPanel.Children.Add(addRow);
        Button removeButton = Ui.TextButton("Remove selected", null);
        removeButton.Click += (_, _) =>
        {
            // List items are the plain strings built by RefreshAttendees.
            if (_attendeeList.SelectedItem is not string selected) return;
            // The address is taken from the text after the last '<' in the "Name <email>" line
            // that RefreshAttendees builds. Every attendee with that address, in any case, is removed.
            string email = selected.Split('<').LastOrDefault()?.TrimEnd('>').Trim() ?? "";
            attendees.RemoveAll(c => c.Email.Equals(email, StringComparison.OrdinalIgnoreCase));
            RefreshAttendees(attendees);
        };
        attendeesPanel.Children.Add(removeButton);
        body.Children.Add(attendeesPanel);
        // An event organized by someone else, where we are invited or listed as an attendee,
        // offers reply buttons and shows the current response.
        bool invited = existing != null
            && !string.Equals(existing.Organizer, _s.Address, StringComparison.OrdinalIgnoreCase)
            && (existing.InvitationState is "received" or "needs-action" or "accepted" or "tentative" or "declined"
                || existing.Attendees.Any(a => a.Email.Equals(_s.Address, StringComparison.OrdinalIgnoreCase)));
        if (invited)
        {
            body.Children.Add(new TextBlock { Text = "Respond to invitation", FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 8, 0, 0) });
            var rsvpRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            rsvpRow.Children.Add(RsvpButton("accepted", "Accept"));
            rsvpRow.Children.Add(RsvpButton("tentative", "Tentative"));
            rsvpRow.Children.Add(RsvpButton("declined", "Decline"));
            rsvpRow.Children.Add(new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Ui.Muted,
                Text = "Your response: " + existing!.RsvpStatus switch
                {
                    "accepted" => "Accepted",
                    "declined" => "Declined",
                    "tentative" => "Tentative",
                    _ => "Needs response"
                }
            });
            body.Children.Add(rsvpRow);
        }
        body.Children.Add(_reminder);
        body.Children.Add(_colorRow);
        body.Children.Add(_notes);

        var scroller = new ScrollViewer
        {
            Content = body,
            MaxHeight = 470,
            VerticalAlignment = VerticalAlignment.Top
        };

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 14, 0, 0) };
        var save = Ui.AccentButton(existing == null ? "Create" : "Save");
        // The same attendees list that the add and remove handlers edit is handed to the save.
        save.Click += async (_, _) => await SaveAsync(attendees);
        buttons.Children.Add(save);
        // Cancel only closes; _saved stays false, so RunAsync completes with false.
        buttons.Children.Add(Ui.TextButton("Cancel", Close));
        if (existing != null)
        {
            var del = Ui.TextButton("Delete");
            del.Foreground = Ui.Danger;
            del.Click += async (_, _) => await DeleteAsync();
            buttons.Children.Add(del);
        }
        // The join button is added only when the built-in meeting has a join address.
        if (!string.IsNullOrEmpty(existing?.Meeting?.JoinUrl))
        {
            string url = existing!.Meeting!.JoinUrl!;
            Button join = Ui.TextButton("Join meeting");
            join.Click += (_, _) =>
            {
                // Only absolute http or https addresses are handed to the shell; anything else
                // does nothing, and a failed launch is ignored.
                if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? joinUri)
                    || (joinUri.Scheme != Uri.UriSchemeHttps && joinUri.Scheme != Uri.UriSchemeHttp)) return;
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
            };
            buttons.Children.Add(join);
        }

        var root = new StackPanel { Margin = new Thickness(20) };
        root.Children.Add(scroller);
        root.Children.Add(buttons);
        root.Children.Add(_statusBlock);
        Content = root;
    }

    /// <summary>One reply button per status.</summary>
    private Button RsvpButton(string status, string label)
    {
        Button button = Ui.TextButton(label);
        button.Click += async (_, _) => await SendRsvpAsync(status);
        return button;
    }

    /// <summary>
    /// Shows the editor and returns whether anything was saved. For a recurring event the
    /// scope question is shown alongside the editor; saving waits until it is answered.
    /// </summary>
    public Task<bool> RunAsync(Window owner)
    {
        // The Closed handler completes this task with the value of _saved at close time.
        _done = new TaskCompletionSource<bool>();
        Closed += (_, _) => _done.TrySetResult(_saved);
        if (CalSeriesScope.NeedsScopePrompt(_existing))
            _ = PromptScopeAsync(owner);
        ShowDialog(owner);
        return _done.Task;
    }

    private async Task PromptScopeAsync(Window owner)
    {
        // Set before the dialog opens, so a save attempted while it is up is refused.
        _scopePending = true;
        var dialog = new ContentDialog("Recurring event",
            new TextBlock { Text = "What do you want to change?", Foreground = Ui.Muted, TextWrapping = TextWrapping.Wrap },
            "This event", "This and following", "Entire series");
        ContentDialogResult result = await dialog.ShowAsync(owner);
        // Any answer other than the first two buttons, including closing the dialog, means the
        // whole series.
        _scope = result switch
        {
            ContentDialogResult.Primary => "this",
            ContentDialogResult.Secondary => "following",
            _ => "series"
        };
        _scopePending = false;
    }

    private long OccurrenceStartMs
    {
        get
        {
            // Zero for a new event; the constructor reads this only when an existing event is
            // present.
            if (_existing == null) return 0;
            // A given occurrence start is a local wall time, as CalOccurrences gives it. Without
            // one, or with DateTime.MinValue, the series start is used.
            if (_occurrenceStart is { } start && start > DateTime.MinValue)
                return CalendarMath.WallTimeToUtcMs(start, null);
            // For example, an occurrence opened with no start given addresses the series' first
            // occurrence.
            return _existing.StartMs;
        }
    }

    private static StackPanel Pair(Control left, Control right)
    {
        // Two equal star columns, so the date and time pickers share the row width evenly.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
        Grid.SetColumn(left, 0);
        Grid.SetColumn(right, 1);
        row.Children.Add(left);
        row.Children.Add(right);
        var panel = new StackPanel();
        panel.Children.Add(row);
        return panel;
    }

    private void RefreshAttendees(List<CalendarAttendee> attendees)
    {
        // A new list each time, so the ListBox shows the current state of the list; a null name
        // gives a line like " <a@b>", which the remove handler still parses.
        _attendeeList.ItemsSource = attendees.Select(a => a.Name + " <" + a.Email + ">").ToList();
    }

    private async Task SendRsvpAsync(string status)
    {
        // Reply buttons exist only for existing events, so this guard covers direct calls only.
        if (_existing == null) return;
        try
        {
            await _s.RsvpCalendarAsync(_existing, status);
            // A reply counts as a change, so the owner sees true.
            _saved = true;
            Close();
        }
        catch (Exception ex)
        {
            // On failure the window stays open with the error shown, and _saved keeps its value.
            _statusBlock.Foreground = Ui.Danger;
            _statusBlock.Text = "Could not send response: " + ex.Message;
        }
    }

    private async Task DeleteAsync()
    {
        // Delete buttons are created only when an existing event is present.
        CalendarEvent ev = _existing!;
        if (CalSeriesScope.IsRecurring(ev))
        {
            var dialog = new ContentDialog("Delete recurring event",
                new TextBlock { Text = "What do you want to delete?", Foreground = Ui.Muted },
                "This event", "This and following", "Entire series");
            ContentDialogResult r = await dialog.ShowAsync(this);
            // As with the edit prompt, any other result, including dismissing, deletes the whole
            // series.
            string scope = r switch { ContentDialogResult.Primary => "this", ContentDialogResult.Secondary => "following", _ => "series" };
            // The plan lists the events to rewrite (what remains of the series) and the ids to
            // remove, measured from the opened occurrence.
            CalSeriesScope.ScopePlan plan = CalSeriesScope.ApplyDelete(ev, OccurrenceStartMs, scope);
            foreach (CalendarEvent upsert in plan.Upserts)
            {
                // The rewritten events are what remains of the series, so their meeting stays.
                _s.UpsertCalendar(upsert);
            }
            foreach (string id in plan.Deletes)
            {
                try { await _s.CancelCalendarMeetingAsync(ev); } catch { }   // cancels the whole live meeting
                _s.DeleteCalendar(id);
            }
            // The window closes and reports a change for every answer, since the dialog has no
            // cancel path here.
            _saved = true;
            Close();
            return;
        }

        // Cancel the live meeting (best effort) before removing the local event.
        try { await _s.CancelCalendarMeetingAsync(ev); } catch { }
        _s.DeleteCalendar(ev.Id);
        _saved = true;
        Close();
    }

    private async Task SaveAsync(List<CalendarAttendee> attendees)
    {
        // The muted colour marks these as hints, not errors.
        if (string.IsNullOrWhiteSpace(_title.Text))
        {
            _statusBlock.Foreground = Ui.Muted;
            _statusBlock.Text = "Enter a title.";
            return;
        }
        // Only reached while the scope question is still open; once it is answered, pressing Save
        // again proceeds.
        if (_existing != null && CalSeriesScope.IsRecurring(_existing) && _scopePending)
        {
            _statusBlock.Foreground = Ui.Muted;
            _statusBlock.Text = "Choose This event, This and following, or Entire series first.";
            return;
        }
        try
        {
            bool allDay = _allDay.IsChecked == true;
            // With no date picked, the start falls back to today and the end to the start date.
            DateTime startDate = _startDate.SelectedDate?.DateTime.Date ?? DateTime.Today;
            DateTime endDate = _endDate.SelectedDate?.DateTime.Date ?? startDate;
            // All-day events ignore the time pickers and run from midnight of the start date.
            DateTime startTimeDate = allDay ? startDate : startDate.Date.Add(_startTime.SelectedTime ?? TimeSpan.Zero);
            // All-day ends are exclusive: an event on one date ends at midnight at the start of
            // the next day.
            DateTime endTimeDate = allDay ? endDate.Date.AddDays(1) : endDate.Date.Add(_endTime.SelectedTime ?? TimeSpan.Zero);
            // The editor shows the opened occurrence, so "Entire series" moves the dates back by
            // as many days as lie between the series' first date and that occurrence.
            if (_scope == "series" && _existing != null && CalSeriesScope.IsRecurring(_existing))
            {
                TimeSpan back = DateTimeOffset.FromUnixTimeMilliseconds(_existing.StartMs).LocalDateTime.Date - DateTimeOffset.FromUnixTimeMilliseconds(OccurrenceStartMs).LocalDateTime.Date;
                // For example, if the series' first date is 14 days before the opened occurrence,
                // back is minus 14 days, so a start moved one day later in the editor becomes one
                // day after the series' first date.
                startTimeDate += back;
                endTimeDate += back;
            }
            // The picker dates have no time zone attached, so DateTimeOffset treats them as
            // machine-local time when converting to Unix milliseconds.
            long start = new DateTimeOffset(startTimeDate).ToUnixTimeMilliseconds();
            long end = new DateTimeOffset(endTimeDate).ToUnixTimeMilliseconds();
            // An end that is not after the start, e.g. an end time set earlier on the same day,
            // becomes start plus one hour (3,600,000 ms).
            if (end <= start) end = start + 3600000;
            bool meeting = _meeting.IsChecked == true;
            bool repeats = _recurring.IsChecked == true;
            // A rule is saved only when the box is checked and a real rule other than "none" is
            // selected; otherwise the event is stored as "none".
            string recurrence = repeats && _recur.SelectedItem is ComboBoxItem recurItem && recurItem.Tag?.ToString() is { Length: > 0 } recurValue && recurValue != "none"
                ? recurValue : "none";
            // The end date is taken at local midnight; zero means no end date and gives an empty
            // RecurrenceUntil below.
            long recurrenceUntilMs = _recurUntil.SelectedDate is { } recurUntilDate ? new DateTimeOffset(recurUntilDate.DateTime.Date).ToUnixTimeMilliseconds() : 0;
            // New ids are "evt_" followed by the first 16 hex characters of a new GUID; existing
            // events are edited on a clone, so the stored object is not changed if saving throws.
            CalendarEvent ev = _existing != null ? CalSeriesScope.Clone(_existing) : new CalendarEvent { Id = "evt_" + Guid.NewGuid().ToString("N")[..16] };
            // A second clone keeps the event as it was before editing, for the partial-series
            // rewrite at the end.
            CalendarEvent? untouchedCopy = _existing != null ? CalSeriesScope.Clone(_existing) : null;
            // New events go to the "personal" calendar; existing ones keep theirs.
            ev.CalendarId = _existing?.CalendarId ?? "personal";
            ev.Title = _title.Text.Trim();
            ev.StartMs = start;
            ev.EndMs = end;
            ev.AllDay = allDay;
            ev.Recurrence = recurrence;
            // Stored as a UTC timestamp text with milliseconds and a trailing Z, formatted with
            // the invariant culture so the text does not depend on the user's locale.
            ev.RecurrenceUntil = recurrenceUntilMs > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(recurrenceUntilMs).ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture) : "";
            ev.Location = _location.Text?.Trim() ?? "";
            ev.Notes = _notes.Text?.Trim() ?? "";
            // Tags hold boxed ints from the constructor, so the pattern match reads the minutes
            // directly; no selection gives 0.
            ev.ReminderMinutes = _reminder.SelectedItem is ComboBoxItem reminder && reminder.Tag is int value ? value : 0;
            ev.Color = _chosenColor;
            // With no selection the machine's zone id is saved.
            ev.Timezone = _timezone.SelectedItem is ComboBoxItem timezone && timezone.Tag?.ToString() is { } timezoneId
                ? timezoneId
                : TimeZoneInfo.Local.Id;
            ev.Attendees = attendees;
            ev.IdentityAddress = _s.Address;
            ev.Organizer = _s.Address;
            // New events get an id derived from their own id; existing ones keep the stored one.
            ev.SourceEventId = _existing?.SourceEventId ?? ev.Id + "@seltania.com";
            ev.CreatedAt = _existing?.CreatedAt ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            ev.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Bumped on every save, e.g. a stored 3 becomes 4 and a new event starts at 1.
            ev.Sequence = (_existing?.Sequence ?? 0) + 1;
            // Plain events are "sent" with attendees or "draft" without; meeting events are
            // "updated" if they already had a meeting, else "sending".
            ev.InvitationState = !meeting ? (attendees.Count > 0 ? "sent" : "draft") : (_existing?.Meeting != null ? "updated" : "sending");
            ev.Status = "confirmed";
            // Whether the event already has a meeting decides between a new meeting and an update;
            // either way the meeting carries the options (on a new CalendarMeeting, as the clone
            // shares the stored one). Turning the option off cancels the meeting. A plain event
            // keeps the other link. Only the plain path stores the event here directly.
            if (!meeting) ev.MeetingUrl = string.IsNullOrWhiteSpace(_otherLink.Text) ? null : _otherLink.Text.Trim();
            if (meeting)
            {
                bool update = ev.Meeting != null;
                // Keeps the stored room id and join address for an update, so an existing meeting
                // is changed rather than replaced.
                ev.Meeting = new CalendarMeeting { RoomId = ev.Meeting?.RoomId ?? "", JoinUrl = ev.Meeting?.JoinUrl, Settings = new CalendarMeetingSettings { Lobby = _lobby.IsChecked == true, AutoAdmitVerified = _autoAdmit.IsChecked == true, AllowGuestScreenShare = _guestShare.IsChecked == true } };
                await _s.ProvisionCalendarMeetingAsync(ev, update);
            }
            else if (ev.Meeting != null)   // toggled off — cancel the live meeting
                await _s.CancelCalendarMeetingAsync(ev);
            else
                _s.UpsertCalendar(ev);
            // "This event"/"This and following" rewrites a range of occurrences, not just
            // this one event — handle it before closing.
            if (_scope != "series" && untouchedCopy != null)
            {
                // Uses the pre-edit copy and the edited event to rewrite the affected occurrences
                // from the opened one, and stores each rewritten event after the edited event
                // itself.
                var plan = CalSeriesScope.ApplyEdit(untouchedCopy, ev, OccurrenceStartMs, _scope);
                foreach (CalendarEvent upsert in plan.Upserts) _s.UpsertCalendar(upsert);
            }
            // Reached only after every session call above finished without throwing.
            _saved = true;
            Close();
        }
        catch (Exception ex)
        {
            // Any failure leaves the window open and the editor contents intact, so the user can
            // change them and press Save again.
            _statusBlock.Foreground = Ui.Danger;
            _statusBlock.Text = "Save failed: " + ex.Message;
        }
    }
}
