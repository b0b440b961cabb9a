/*
 * Renders the active mail session's stored calendar events in one of five views, together with a
 * side agenda list, and drives editing, RSVP replies, deletion, reminders and ICS import and
 * export. Three fields hold the view state: _anchor picks the period shown, _selected the
 * highlighted day, and _view the layout. Every path that changes them ends in Rebuild. Rebuild
 * re-filters the events and redraws either the month grid or the hour grid, then the agenda list.
 * The hub's Changed event and a one-minute timer bring in outside changes. The timer also checks
 * reminders.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using RenteMex.Calendar;
using RenteMex.Vault;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using VaultEvent = RenteMex.Vault.CalendarEvent;

namespace RenteMex.Linux.Views;

/// <summary>Native calendar: Month / Work week / Week / Day / Agenda views, invitation replies,
/// reminders and ICS import/export.</summary>
public class CalendarSpace : UserControl, ISpace
{
    /// <summary>
    /// Period anchor: month cells, week starts and the toolbar title are all computed from this
    /// date, and the Previous/Next buttons move it through Cal.ShiftAnchor.
    /// </summary>
    private DateTime _anchor = DateTime.Today;
    /// <summary>
    /// Highlighted day. It picks the agenda day in month view and the single column in day view,
    /// and it is where the New event button puts new events.
    /// </summary>
    private DateTime _selected = DateTime.Today;
    /// <summary>
    /// Compared as a plain string throughout. "agenda" takes Rebuild's non-month branch, so the
    /// hour grid is still rebuilt but stays hidden and only the side list shows.
    /// </summary>
    private string _view = "month";       // month | workweek | week | day | agenda

    private readonly ComboBox _accountPicker = AccountPicker.Create();
    private readonly TextBlock _title = new TextBlock { FontSize = 20, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 12, 0), Foreground = Ui.Solid("#1A1A1A") };
    /// <summary>
    /// Keyed by the same view tag as _view, so Rebuild can bold the button of the active view.
    /// </summary>
    private readonly Dictionary<string, Button> _viewBtns = new();
    private readonly Grid _mainGrid = new();
    /// <summary>
    /// Fixed Sunday-first weekday labels above the month grid; Rebuild hides them in every other
    /// view.
    /// </summary>
    private readonly UniformGrid _weekdays = new() { Rows = 1, Columns = 7 };
    private readonly StackPanel _monthHost = new();
    /// <summary>
    /// Holds the day header band and, when there are any, the all-day row. It sits outside the
    /// scroll viewer so it stays fixed while hours scroll.
    /// </summary>
    private readonly StackPanel _hourHead = new() { Spacing = 0 };
    private readonly Grid _hourRoot = new();
    /// <summary>
    /// Holds the single 24-hour grid that BuildHourGrid creates, inside _hourScroll.
    /// </summary>
    private readonly StackPanel _hourHost = new() { Spacing = 0 };
    private readonly ScrollViewer _hourScroll = new();
    private readonly TextBlock _dayTitle = new TextBlock { Text = "Agenda", FontWeight = FontWeight.SemiBold, Margin = new Thickness(16, 12, 16, 4), Foreground = Ui.Green };
    private readonly StackPanel _eventList = new();

    /// <summary>
    /// Pixels per hour in the hour grid. A full day is 24 × 84 = 2016 px, and a time maps to
    /// minutes / 60 × 84, so 09:30 lands at 798 px.
    /// </summary>
    private const double HourHeight = 84;
    /// <summary>
    /// Width of the hour-label column. The header grid, all-day band and hour grid all reserve this
    /// first column so their day columns line up.
    /// </summary>
    private const double GutterWidth = 56;
    private static readonly IBrush NowBrush = Ui.Solid("#e04955");
    /// <summary>
    /// Fires every 60 s on a thread-pool thread; StartReminderTimer posts each tick to the UI
    /// thread before touching controls or the store.
    /// </summary>
    private readonly System.Timers.Timer _reminderTimer = new(60_000) { AutoReset = true };
    /// <summary>
    /// Keys are event id plus due time in ms, so each reminder toasts once per due time. If an
    /// event's start or reminder changes, it gets a new key and can fire again.
    /// </summary>
    private readonly HashSet<string> _firedReminders = new();
    
    /// <summary>
    /// Active session from the hub; null when no account exists, which every caller checks before
    /// use.
    /// </summary>
    private RenteMex.Session.MailSession? S => State.Hub.Active;

    public CalendarSpace()
    {
        // Two rows: a 52 px toolbar and a body that fills the rest. The whole tree is built once
        // here, and later redraws only replace the children of the host panels.
        var outerHost = new Grid { Background = Ui.Solid("#F3F6F4") };
        outerHost.RowDefinitions.Add(new RowDefinition(new GridLength(52)));
        outerHost.RowDefinitions.Add(new RowDefinition(new GridLength(1, GridUnitType.Star)));

        // ── Toolbar ─────────────────────────────────────────────────────────
        var topBar = new Border { Background = Ui.White, BorderBrush = Ui.Border, BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(12, 8) };
        var tb = new Grid();
        var tbLeft = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        tbLeft.Children.Add(_accountPicker);
        // Today resets both the anchor and the selected day so every view snaps back to the
        // current date.
        tbLeft.Children.Add(Ui.TextButton("Today", () => { _anchor = DateTime.Today; _selected = DateTime.Today; Rebuild(); }));
        tbLeft.Children.Add(MakeNav("\uE76B", "Previous", -1));
        tbLeft.Children.Add(MakeNav("\uE76C", "Next", +1));
        tbLeft.Children.Add(_title);
        // The foreach variable is fresh on each pass, so each button's Click lambda switches to
        // its own tag.
        foreach (var (tag, label) in new[] {
            ("month", "Month"), ("workweek", "Work week"), ("week", "Week"), ("day", "Day"), ("agenda", "Agenda") })
        {
            var b = Ui.TextButton(label);
            b.Tag = tag;
            b.Click += (_, _) => ShowView(tag);
            _viewBtns[tag] = b;
            tbLeft.Children.Add(b);
        }
        tb.Children.Add(tbLeft);
        var tbRight = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        tbRight.Children.Add(Ui.TextButton("Import", OnImportIcs));
        tbRight.Children.Add(Ui.TextButton("Export", OnExportIcs));
        // New events default to 10:00 on the selected day, the same default a double-clicked month
        // cell uses.
        tbRight.Children.Add(Ui.AccentButton("New event", () => OpenEditor(null, _selected.Date.AddHours(10))));
        tb.Children.Add(tbRight);
        topBar.Child = tb;
        Grid.SetRow(topBar, 0);

        outerHost.Children.Add(topBar);

        // ── Body: grid + agenda side panel ──────────────────────────────────
        var body = new Grid();
        body.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
        // The agenda side panel has a fixed 280 px width; the calendar column takes the rest.
        body.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(280)));

        var gridCol = new Border { Background = Ui.White };
        var gridStack = new Grid();
        gridStack.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        // Row 1 is shared by the month host and the hour-grid root; Rebuild makes only one of them
        // visible at a time.
        gridStack.RowDefinitions.Add(new RowDefinition(new GridLength(1, GridUnitType.Star)));

        Grid.SetRow(_weekdays, 0);
        gridStack.Children.Add(_weekdays);

        // Month view areas
        _monthHost.VerticalAlignment = VerticalAlignment.Stretch;
        Grid.SetRow(_monthHost, 1);
        gridStack.Children.Add(_monthHost);

        // Hour-grid (week/day) area: all-day header stays put, events scroll.
        _hourRoot.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        _hourRoot.RowDefinitions.Add(new RowDefinition(new GridLength(1, GridUnitType.Star)));
        Grid.SetRow(_hourHead, 0);
        _hourRoot.Children.Add(_hourHead);
        Grid.SetRow(_hourScroll, 1);
        _hourScroll.Content = _hourHost;
        _hourRoot.Children.Add(_hourScroll);
        Grid.SetRow(_hourRoot, 1);
        gridStack.Children.Add(_hourRoot);

        gridCol.Child = gridStack;
        Grid.SetColumn(gridCol, 0);
        body.Children.Add(gridCol);

        var side = new Border { Background = Ui.White, BorderBrush = Ui.Border, BorderThickness = new Thickness(1, 0, 0, 0) };
        var sideStack = new DockPanel();
        DockPanel.SetDock(_dayTitle, Dock.Top);
        sideStack.Children.Add(_dayTitle);
        sideStack.Children.Add(new ScrollViewer { Content = _eventList });
        side.Child = sideStack;
        Grid.SetColumn(side, 1);
        body.Children.Add(side);

        Grid.SetRow(body, 1);
        outerHost.Children.Add(body);

        Content = outerHost;

        // Rebuild on events.
        State.Hub.Changed += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() => { if (IsVisible) Rebuild(); });
        // Reminders are checked from construction onward, but CheckReminders returns early while
        // the control is hidden or not attached.
        StartReminderTimer();
    }

    /// <summary>
    /// dir is -1 or +1. In day view _selected follows the anchor, because the day column is drawn
    /// from _selected and would otherwise not move.
    /// </summary>
    private Button MakeNav(string glyph, string tooltip, int dir)
    {
        var b = Ui.IconButton(glyph, tooltip, glyphSize: 12);
        b.Padding = new Thickness(8, 6);
        b.Click += (_, _) =>
        {
            _anchor = Cal.ShiftAnchor(_anchor, _view, dir);
            if (_view == "day") _selected = _anchor;
            Rebuild();
        };
        return b;
    }

    /// <summary>
    /// Refresh is the entry point the host uses; it simply redraws from current state.
    /// </summary>
    public void Refresh() => Rebuild();

    /// <summary>Switches the calendar view (used by the view buttons and the keyboard shortcuts).</summary>
    internal void ShowView(string view)
    {
        _view = view;
        // Entering day view shows the anchor's date, not the last tapped month cell, since tapping
        // only changes _selected.
        if (view == "day") _selected = _anchor;
        Rebuild();
    }

    /// <summary>
    /// Runs the fixed order picker, titles, button weights, visibility, event filter, then grid and
    /// agenda. The grids read _view, _anchor and _selected, so these must be set before this call.
    /// </summary>
    private void Rebuild()
    {
        var s = S;
        // The toolbar is built once, so its picker is filled again to follow an account switched
        // elsewhere.
        AccountPicker.Fill(_accountPicker);
        _title.Text = Cal.PeriodTitle(_anchor, _view);
        // Agenda shows a fixed label, the hour views show the period title, and month view shows
        // the selected day as weekday, abbreviated month and day.
        _dayTitle.Text = _view switch { "agenda" => "Agenda", "week" or "workweek" or "day" => Cal.PeriodTitle(_anchor, _view), _ => _selected.ToString("dddd, MMM d") };

        foreach (var kv in _viewBtns)
            kv.Value.FontWeight = kv.Key == _view ? FontWeight.SemiBold : FontWeight.Normal;

        // Work week, week and day share one hour-grid layout; month has its own; agenda hides
        // both.
        var hourView = _view is "week" or "day" or "workweek";
        _weekdays.IsVisible = _view == "month";
        _monthHost.IsVisible = _view == "month";
        _hourRoot.IsVisible = hourView;

        // With no active session everything renders empty rather than failing. The top search box
        // filters the events by title.
        var events = s?.Store.CalendarEvents.Where(e => e.Title.Contains(s.Search.Trim(), StringComparison.OrdinalIgnoreCase)) ?? Enumerable.Empty<VaultEvent>();
        // In month view the side list shows only the selected day's events, via
        // CalAgenda.EventsOnDay.
        if (_view == "month")
        {
            BuildMonth(events);
            _hourHost.Children.Clear();
            AgendaFor(events, CalAgenda.EventsOnDay(events, _selected));
        }
        else
        {
            _monthHost.Children.Clear();
            BuildHourGrid(events);
            // The other views list every occurrence inside the range Cal.RangeForView returns for
            // the anchor and view.
            var (from, to) = Cal.RangeForView(_anchor, _view);
            AgendaFor(events, CalOccurrences.Between(events, from, to));
        }
    }

    // ── Month grid ─────────────────────────────────────────────────────────────
    private void BuildMonth(IEnumerable<VaultEvent> events)
    {
        // The 42 cells form six rows of seven days, starting at RangeForMonth's start. Occurrences
        // are grouped by the day of their start, so an event spanning days appears only in its
        // first cell.
        var cells = MonthCells(_anchor);
        var byDay = CalOccurrences.Between(events, cells[0].Date, cells[0].Date.AddDays(42))
                     .GroupBy(o => Cal.DayKey(o.Start)).ToDictionary(g => g.Key, g => g.ToList());

        PaintWeekdays();

        var grid = new Grid();
        for (var i = 0; i < 7; i++) grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
        for (var i = 0; i < 6; i++) grid.RowDefinitions.Add(new RowDefinition(new GridLength(1, GridUnitType.Star)));

        for (var i = 0; i < 42; i++)
        {
            var day = cells[i];
            // Days without occurrences get an empty list so BuildCell needs no null check.
            var cellEvents = byDay.GetValueOrDefault(Cal.DayKey(day)) ?? new List<Occurrence>();
            var cell = BuildCell(day, cellEvents);
            // Cell index maps to a row-major position: i = 15 goes to row 2, column 1.
            Grid.SetColumn(cell, i % 7);
            Grid.SetRow(cell, i / 7);
            grid.Children.Add(cell);
        }
        _monthHost.Children.Clear();
        _monthHost.Children.Add(grid);
    }

    private Grid MakeHeaderGrid(int days, DateTime start)
    {
        var header = new Grid();
        // First column is the gutter so the day names sit over the hour grid's day columns.
        header.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(GutterWidth)));
        var names = new[] { "Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat" };
        for (var c = 0; c < days; c++)
        {
            header.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
            var d = start.AddDays(c);
            var isToday = d == DateTime.Today;
            // Day view shows only the culture's abbreviated day name. Other views index the fixed
            // English names by DayOfWeek, where Sunday is 0, and add the day number.
            var label = _view == "day" ? d.ToString("ddd") : $"{names[(int)d.DayOfWeek]} {d.Day}";
            var tb = new TextBlock { Text = label, HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = isToday ? Ui.Green : Ui.Muted, FontWeight = isToday ? FontWeight.Bold : FontWeight.Normal,
                FontSize = 12 };
            Grid.SetColumn(tb, c + 1);
            header.Children.Add(tb);
        }
        return header;
    }

    private List<DateTime> MonthCells(DateTime anchor)
    {
        var start = Cal.RangeForMonth(anchor).Start;
        // Always 42 consecutive days, enough to cover any month in six weekly rows.
        return Enumerable.Range(0, 42).Select(i => start.AddDays(i)).ToList();
    }

    private void PaintWeekdays()
    {
        _weekdays.Children.Clear();
        foreach (var d in new[] { "Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat" })
            _weekdays.Children.Add(new TextBlock { Text = d, HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = Ui.Muted, FontSize = 12, FontWeight = FontWeight.SemiBold });
    }

    private Control BuildCell(DateTime day, List<Occurrence> cellEvents)
    {
        // Only the month number is compared, so leading and trailing days from neighbouring months
        // are drawn dimmed at 0.55 opacity unless one is today.
        var inMonth = day.Month == _anchor.Month;
        var isToday = day.Date == DateTime.Today;
        var isSelected = day.Date == _selected.Date;

        var stack = new StackPanel { Spacing = 3 };
        var dayHeader = new Grid();
        // Today's number is drawn in a filled green circle; other days use plain text, greyed when
        // outside the anchor month.
        if (isToday)
        {
            dayHeader.Children.Add(new Border
            {
                Width = 22, Height = 22, CornerRadius = new CornerRadius(11),
                Background = Ui.Green, HorizontalAlignment = HorizontalAlignment.Left,
                Child = new TextBlock { Text = day.Day.ToString(), Foreground = Brushes.White,
                    FontSize = 11, FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            });
        }
        else
        {
            dayHeader.Children.Add(new TextBlock { Text = day.Day.ToString(), FontSize = 12, FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Left,
                Foreground = inMonth ? Ui.Ink : Ui.Solid("#9AA5A0") });
        }
        stack.Children.Add(dayHeader);

        // At most three chips per cell; with five events the cell shows three chips and "+2 more".
        foreach (var occ in cellEvents.Take(3))
        {
            var chip = new Border
            {
                Background = EventBrush(occ.Event.Color), CornerRadius = new CornerRadius(3), Padding = new Thickness(6, 2),
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = new TextBlock { Text = occ.Event.Title, Foreground = Brushes.White, FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis },
            };
            var captured = occ;
            // Marking the tap handled keeps the cell's own Tapped handler from also selecting the
            // day and rebuilding.
            chip.Tapped += (_, e) => { e.Handled = true; _ = OpenEditor(captured.Event, captured.Start); };
            stack.Children.Add(chip);
        }
        if (cellEvents.Count > 3)
            stack.Children.Add(new TextBlock { Text = $"+{cellEvents.Count - 3} more", Foreground = Ui.Green, FontSize = 11 });

        var root = new Border
        {
            Background = isSelected ? Ui.RowSelected : (isToday ? Ui.Page : Ui.White),
            BorderBrush = Ui.Solid("#E3EBE6"), BorderThickness = new Thickness(0, 0, 1, 1),
            Padding = new Thickness(6, 4),
            Opacity = (inMonth || isToday) ? 1 : 0.55,
            MinHeight = 96,
            Child = stack,
        };
        // Double-clicking a cell starts a new event at 10:00 on that day, the same default as the
        // New event button. The first tap rebuilds the month, so the second press of a double-click
        // lands on a new cell and is read from its click count.
        root.PointerPressed += (_, e) => { if (e.ClickCount == 2) _ = OpenEditor(null, day.Date.AddHours(10)); };
        // A tap selects the day and, in month view, redraws so the highlight and side agenda
        // follow it.
        root.Tapped += (_, _) => { _selected = day.Date; if (_view == "month") Rebuild(); };
        return root;
    }

    private static IBrush EventBrush(string color)
    {
        // A null color falls back to a default hex value, and a string Brush.Parse rejects falls
        // back to GreenDeep instead of throwing.
        try { return Brush.Parse(color ?? "#087a55"); } catch { return Ui.GreenDeep; }
    }

    private void BuildHourGrid(IEnumerable<VaultEvent> events)
    {
        _hourHead.Children.Clear();
        _hourHost.Children.Clear();
        // Day view starts at the selected day, the other views at the anchor's week start. Work
        // week skips that first day and shows the next five.
        var start = _view == "day" ? _selected.Date : Cal.StartOfWeek(_anchor);
        var workWeek = _view == "workweek";
        var days = _view == "day" ? 1 : (workWeek ? 5 : 7);
        if (workWeek) start = start.AddDays(1);

        // Day header band stays at the top regardless of scrolling.
        var headBand = new Border { Background = Ui.Panel, Padding = new Thickness(0, 8) };
        headBand.Child = MakeHeaderGrid(days, start);
        _hourHead.Children.Add(headBand);

        // Exclusive end; occurrences touching the range at all are fetched, then split into timed
        // and all-day lists.
        var weekEnd = start.AddDays(days);
        var hits = CalOccurrences.Between(events, start, weekEnd);
        // Sorting by start and then longest first gives the lane layout a stable order for
        // overlapping meetings.
        var timed = hits.Where(h => !h.Event.AllDay)
                .OrderBy(h => h.Start).ThenByDescending(h => h.End).ToList();
        var allDay = hits.Where(h => h.Event.AllDay).ToList();

        if (allDay.Count > 0)
            _hourHead.Children.Add(BuildAllDayRow(allDay, start, days));

        // Hour grid: 24 rows x HourHeight, columns = gutter + days
        var totalH = 24 * HourHeight;
        var grid = new Grid { Height = totalH, Background = Ui.White };
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(GutterWidth)));
        for (var c = 0; c < days; c++) grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));

        for (var h = 0; h < 24; h++)
        {
            // The -0.5 offset centres the 1 px line on the hour boundary; it spans the gutter and
            // every day column.
            var line = new Border { Height = 1, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, h * HourHeight - 0.5, 0, 0), Background = Ui.Solid("#E8F0EB") };
            Grid.SetColumnSpan(line, days + 1);
            grid.Children.Add(line);

            var lab = new TextBlock
            {
                Text = new DateTime(2000, 1, 1, h, 0, 0).ToString("t"),
                Foreground = Ui.Muted, FontSize = 11,
                VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(8, h * HourHeight - 7, 0, 0),
            };
            grid.Children.Add(lab);
        }

        // Empty-slot click surfaces: a new event can be dropped on any day/hour.
        for (var c = 0; c < days; c++)
        {
            var colDate = start.AddDays(c);
            var surface = new Border { Background = Brushes.Transparent };
            Grid.SetColumn(surface, c + 1);
            surface.PointerReleased += (_, e) =>
            {
                var y = e.GetPosition(surface).Y;
                var hour = Math.Clamp((int)(y / HourHeight), 0, 23);
                _ = OpenEditor(null, colDate.AddHours(hour));
            };
            grid.Children.Add(surface);
        }

        for (var c = 0; c < days; c++)
        {
            var dayStart = start.AddDays(c);
            var dayEnd = dayStart.AddDays(1);
            // Each timed occurrence overlapping this day is cut to the day, so 22:00–02:00 draws
            // as 22:00–24:00 in one column and 00:00–02:00 in the next.
            var dayHits = timed
                .Where(h => h.Start < dayEnd && h.End > dayStart)
                .Select(h => ClampOccurrence(h, dayStart, dayEnd))
                .ToList();
            var laid = LayoutChips(dayHits);
            foreach (var (occ, laneCount, lane) in laid)
            {
                var chip = MakeChip(occ, laneCount, lane);
                Control root = chip;
                // Overlapping chips get a wrapper grid of equal lane columns; with three lanes,
                // lane 1 takes the middle third. Math.Min keeps the index inside the wrapper.
                if (laneCount > 1)
                {
                    var wrap = new Grid();
                    for (var i = 0; i < laneCount; i++) wrap.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
                    Grid.SetColumn(chip, Math.Min(lane, laneCount - 1));
                    wrap.Children.Add(chip);
                    root = wrap;
                }
                Grid.SetColumn(root, c + 1);
                grid.Children.Add(root);
            }
        }

        // Now line
        var now = DateTime.Now;
        for (var c = 0; c < days; c++)
        {
            var dayStart = start.AddDays(c);
            if (dayStart.Date != now.Date) continue;
            // 14:30 gives 870 / 60 × 84 = 1218 px. Exactly midnight fails the y > 0 test and draws
            // no line.
            var y = now.TimeOfDay.TotalMinutes / 60 * HourHeight;
            if (y > 0 && y < totalH)
            {
                var nowPanel = new Panel();
                // The -4 margins centre the 8 px dot on the column's left edge and on the line.
                var dot = new Avalonia.Controls.Shapes.Ellipse { Width = 8, Height = 8, Fill = NowBrush, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(-4, y - 4, 0, 0) };
                nowPanel.Children.Add(dot);
                nowPanel.ZIndex = 5;
                Grid.SetColumn(nowPanel, c + 1);
                grid.Children.Add(nowPanel);
                var lineHost = new Panel { ZIndex = 5 };
                lineHost.Children.Add(new Border { Height = 2, Background = NowBrush, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, y - 1, 0, 0) });
                Grid.SetColumn(lineHost, c + 1);
                grid.Children.Add(lineHost);
            }
        }

        _hourHost.Children.Add(grid);
        // Posted at Background priority so the scroll is set after the new grid is laid out.
        // Subtracting 168 px (two hour rows) keeps the current time two hours below the top; at
        // 09:00 the offset is 756 - 168 = 588, and early hours clamp to 0.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            try { _hourScroll.Offset = new Vector(0, Math.Max(0, now.TimeOfDay.TotalMinutes / 60 * HourHeight - 168)); } catch { }
        }, Avalonia.Threading.DispatcherPriority.Background);
    }

    /// <summary>Row of all-day chips above the hour grid so they don't crowd the 00:00 lane.</summary>
    private Grid BuildAllDayRow(List<Occurrence> allDay, DateTime start, int days)
    {
        // Pack all-day events into rows per column (usually small N; no overlap needed).
        var perCol = new Dictionary<int, List<Occurrence>>();
        // Each column collects every all-day occurrence overlapping its day, so a three-day event
        // is repeated in three columns.
        for (var c = 0; c < days; c++)
        {
            var d0 = start.AddDays(c);
            var d1 = d0.AddDays(1);
            var colItems = allDay.Where(a => a.Start < d1 && a.End > d0).ToList();
            if (colItems.Count > 0) perCol[c] = colItems;
        }
        // The band needs as many auto-height rows as the fullest column; with no entries it keeps
        // one row.
        var rowCount = perCol.Count == 0 ? 1 : perCol.Values.Max(v => v.Count);
        var band = new Grid { Background = Ui.Panel, MinHeight = 26, Margin = new Thickness(0, 4, 0, 2) };
        band.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(GutterWidth)));
        for (var c = 0; c < days; c++) band.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
        for (var r = 0; r < rowCount; r++)
            band.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        band.Children.Add(new TextBlock
        {
            Text = "ALL DAY", FontSize = 10, FontWeight = FontWeight.SemiBold, Foreground = Ui.Muted,
            Margin = new Thickness(6, 6, 0, 0),
        });
        // Chips stack top-down in list order within their own column; rows are not shared across
        // columns.
        foreach (var (c, list) in perCol)
        {
            for (var r = 0; r < list.Count; r++)
            {
                var occ = list[r];
                // MakeChip puts all-day chips at top 0 with a 20 px height; the margin set here
                // replaces its hour-grid offset.
                var chip = MakeChip(occ, 1, 0);
                chip.Margin = new Thickness(2, 2, 2, 2);
                chip.VerticalAlignment = VerticalAlignment.Top;
                Grid.SetColumn(chip, c + 1);
                Grid.SetRow(chip, Math.Min(r, rowCount - 1));
                band.Children.Add(chip);
            }
        }
        return band;
    }

    /// <summary>Clamp a local-time occurrence to the visible day so chip math stays inside.</summary>
    private static Occurrence ClampOccurrence(Occurrence h, DateTime dayStart, DateTime dayEnd)
    {
        // Only the times are cut; the occurrence keeps its event reference so taps still open the
        // full event.
        var s = h.Start < dayStart ? dayStart : h.Start;
        var e = h.End > dayEnd ? dayEnd : h.End;
        return new Occurrence(h.Event, s, e);
    }

    /// <summary>
    /// Lane layout for overlapping timed events so concurrent meetings sit side-by-side.
    /// Returns each occurrence with its (laneCount, laneIndex) pair.
    /// </summary>
    private static List<(Occurrence, int laneCount, int lane)> LayoutChips(List<Occurrence> dayHits)
    {
        // Delegates the lane assignment entirely to CalOverlapLanes.Layout.
        return CalOverlapLanes.Layout(dayHits);
    }

    private Border MakeChip(Occurrence occ, int lanes, int lane)
    {
        var ev = occ.Event;
        // Offset is minutes since midnight scaled by HourHeight: 09:15 gives 9.25 × 84 = 777 px.
        // Callers clamp occurrences to the day, so it stays within the 2016 px grid.
        var top = (occ.Start - occ.Start.Date).TotalMinutes / 60 * HourHeight;
        // Height is the duration scaled, minus 2 px to leave a gap between back-to-back chips,
        // with a 22 px floor. 30 minutes gives 42 - 2 = 40, while 10 minutes gives 12 and is
        // raised to 22.
        var height = ev.AllDay ? 20 : Math.Max(22, (occ.End - occ.Start).TotalMinutes / 60 * HourHeight - 2);
        if (ev.AllDay) top = 0;

        var body = new StackPanel { Orientation = Orientation.Vertical, Spacing = 0 };
        // Only timed chips get a start-time line; all-day chips show just the title.
        if (!ev.AllDay) body.Children.Add(new TextBlock { Text = occ.Start.ToString("t"), Foreground = Brushes.White, FontSize = 9, Opacity = 0.85, TextTrimming = TextTrimming.CharacterEllipsis });
        body.Children.Add(new TextBlock { Text = ev.Title, Foreground = Brushes.White, FontSize = 11, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });

        var box = new Border
        {
            Background = EventBrush(ev.Color), CornerRadius = new CornerRadius(3),
            Padding = new Thickness(4, 1, 3, 1),
            Child = body,
            Height = height, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(1, top, 1, 0),
            Cursor = new Cursor(StandardCursorType.Hand),
            ZIndex = 2,
        };
        // The editor opens on the occurrence's start, which for a recurring event is this instance
        // rather than the series start.
        box.Tapped += (_, e) => { e.Handled = true; _ = OpenEditor(ev, occ.Start); };
        return box;
    }

    private void AgendaFor(IEnumerable<VaultEvent> events, IEnumerable<Occurrence> agenda)
    {
        _eventList.Children.Clear();
        // Each row shows the title, then a line with the time or "All day", the RSVP label and the
        // meeting link when present.
        foreach (var occ in agenda)
        {
            var ev = occ.Event;
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 0, 0, 2) };
            var body = new StackPanel { Spacing = 0, VerticalAlignment = VerticalAlignment.Center };
            body.Children.Add(new TextBlock { Text = ev.Title, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
            // No label is added when the status is empty or still "needs-action".
            var rsvp = string.IsNullOrEmpty(ev.RsvpStatus) || ev.RsvpStatus == "needs-action" ? "" : "  ·  " + RsvpLabel(ev.RsvpStatus);
            body.Children.Add(new TextBlock { Text = (ev.AllDay ? "All day" : occ.Start.ToString("t")) + rsvp + (string.IsNullOrWhiteSpace(ev.MeetingUrl) ? "" : "  ·  " + ev.MeetingUrl), Foreground = Ui.Muted, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis });
            row.Children.Add(body);

            // An invitation addressed to us gets RSVP quick actions.
            if (ev.Attendees.Any(a => a.Email.Equals(S?.Address ?? "", StringComparison.OrdinalIgnoreCase)))
            {
                var rsvpBar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Margin = new Thickness(0, 2, 0, 0) };
                foreach (var (status, label) in new[] { ("accepted", "Yes"), ("tentative", "Maybe"), ("declined", "No") })
                {
                    var b = Ui.TextButton(label);
                    b.Padding = new Thickness(6, 2);
                    var captured = status;
                    b.FontSize = 11;
                    b.Click += (_, _) =>
                    {
                        // The reply edits the event object in place, stamps UpdatedAt in Unix
                        // milliseconds, saves through the session and redraws.
                        ev.RsvpStatus = captured;
                        ev.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                        S?.UpsertCalendar(ev);
                        Rebuild();
                    };
                    rsvpBar.Children.Add(b);
                }
                body.Children.Add(rsvpBar);
            }
            var edit = Ui.IconButton("\uE70F", "Edit", () => _ = OpenEditor(ev, occ.Start), glyphSize: 13);
            edit.Padding = new Thickness(6, 4);
            row.Children.Add(edit);
            // The occurrence start is passed so a recurring delete can split the series at this
            // instance.
            var del = Ui.IconButton("\uE74D", "Delete", () => _ = DeleteWithScopeAsync(ev, occ.Start), glyphSize: 13);
            del.Padding = new Thickness(6, 4);
            row.Children.Add(del);

            _eventList.Children.Add(row);
        }
        // Placeholder when the range has no occurrences.
        if (_eventList.Children.Count == 0)
            _eventList.Children.Add(Ui.MutedText("No events.", 12));
    }

    /// <summary>
    /// Any status other than the three reply values maps to an empty label.
    /// </summary>
    private static string RsvpLabel(string status) => status switch
    {
        "accepted" => "Going", "tentative" => "Maybe", "declined" => "Declined", _ => ""
    };

    // ── Reminders (fire while this view is visible) ──
    private void StartReminderTimer()
    {
        // Elapsed runs off the UI thread, so the check is posted to the dispatcher.
        _reminderTimer.Elapsed += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(CheckReminders);
        _reminderTimer.Start();
    }

    private void CheckReminders()
    {
        // Returns when the control is hidden, detached from a window, or has no session.
        if (!IsVisible || VisualRoot is null) return;
        var s = S;
        if (s == null) return;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        foreach (var ev in s.Store.CalendarEvents)
        {
            if (ev.ReminderMinutes <= 0 || ev.StartMs <= 0 || ev.Status == "cancelled") continue;
            // Due time is start minus the lead time: a 15 minute reminder is due 900,000 ms before
            // StartMs.
            var due = ev.StartMs - ev.ReminderMinutes * 60_000L;
            var key = ev.Id + ":" + due;
            if (_firedReminders.Contains(key)) continue;
            // Fires anywhere within 90 s either side of the due time. The timer ticks every 60 s,
            // so at least one tick falls in that window, and the key set stops repeats.
            if (Math.Abs(now - due) > 90_000) continue;
            _firedReminders.Add(key);
            // Leads of 60 minutes or more are shown in whole hours by integer division, so 90
            // minutes reads "1h".
            MainWindow.Instance.ShowErrorToast(ev.Title + " starts "
                + (ev.ReminderMinutes >= 60 ? (ev.ReminderMinutes / 60) + "h" : ev.ReminderMinutes + " min")
                + " soon" + (string.IsNullOrWhiteSpace(ev.MeetingUrl) ? "" : " · " + ev.MeetingUrl));
        }
    }

    // ── Editor launch ─────────────────────────────────────────────────────────
    internal async Task OpenEditor(VaultEvent? existing, DateTime startLocal)
    {
        var s = S;
        // With no account the user gets a notice instead of an editor.
        if (s == null) { ContentDialog.Info("RenteMex", "Add an account first."); return; }
        // The same local time is passed as both start and end; EventWindow receives the session
        // and the event to edit, or null for a new one.
        var win = new EventWindow(s, existing, startLocal, startLocal);
        await win.RunAsync(Ui.Main);
        // Redraws after the window completes, whatever the user did in it.
        Rebuild();
    }

    /// <summary>
    /// Deletes <paramref name="ev"/>; for a recurring event, asks for the apply scope
    /// (this instance / this and following / entire series) and splits the series rather
    /// than wiping it whole.
    /// </summary>
    private async Task DeleteWithScopeAsync(VaultEvent ev, DateTime occurrenceLocal)
    {
        var s = S;
        if (s == null) return;
        if (!CalSeriesScope.IsRecurring(ev))
        {
            // A failed cancellation is ignored so the local delete still happens.
            try { await s.CancelCalendarMeetingAsync(ev); } catch { }
            s.DeleteCalendar(ev.Id);
            Rebuild();
            return;
        }

        // "this" / "following" / "series".
        var dlg = new ContentDialog("Delete recurring event",
            new TextBlock { Text = "What do you want to delete?", Foreground = Ui.Muted },
            "This event", "This and following", "Entire series");
        var result = await dlg.ShowAsync(Ui.Main);
        // Primary maps to this instance and Secondary to this and following; any other result
        // deletes the entire series.
        var scope = result == ContentDialogResult.Primary ? "this"
                  : result == ContentDialogResult.Secondary ? "following" : "series";
        // The clicked occurrence is local wall time. It is converted to UTC milliseconds so it
        // lines up with the series' stored times.
        var selectedMs = RenteMex.Calendar.CalendarMath.WallTimeToUtcMs(occurrenceLocal, null);
        var plan = CalSeriesScope.ApplyDelete(ev, selectedMs, scope);
        // For a recurring event, the plan's Upserts are the series pieces that remain after the
        // split, and keep their meeting; Deletes are the records removed outright.
        foreach (var up in plan.Upserts)
        {
            // Each remaining series piece is saved back through the session.
            s.UpsertCalendar(up);
        }
        foreach (var id in plan.Deletes)
        {
            // Each removed record gets a cancellation attempt for the clicked event, errors
            // ignored, before the local delete.
            try { await s.CancelCalendarMeetingAsync(ev); } catch { }
            s.DeleteCalendar(id);
        }
        Rebuild();
    }

    // ── ICS import / export ──────────────────────────────────────────────────
    private async void OnImportIcs()
    {
        var s = S;
        if (s == null) { ContentDialog.Info("RenteMex", "Add an account first."); return; }
        var file = await Ui.Main.StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = "Import .ics", AllowMultiple = false
        });
        // A cancelled picker returns an empty list and nothing is imported.
        if (file.Count == 0) return;
        try
        {
            var path = file[0].Path.LocalPath;
            if (path == null) return;
            // The whole file is read at once; read or parse errors reach the catch below and are
            // shown in a dialog.
            var text = File.ReadAllText(path);
            // Every event in the file is imported under the "personal" value. An event whose UID
            // matches an existing one updates it rather than being added twice.
            var imported = Ics.Parse(text, "personal").ToList();
            s.ImportCalendar(imported);
            // The footer count uses singular for one event: "Imported 1 event." versus "Imported 3
            // events."
            State.StatusFooterMessage = imported.Count == 0 ? "No events in that file." : $"Imported {imported.Count} event{(imported.Count == 1 ? "" : "s")}.";
            State.Raise();
            Rebuild();
        }
        catch (Exception e)
        {
            ContentDialog.Info("Import failed", e.Message);
        }
    }

    private async void OnExportIcs()
    {
        var s = S;
        // Unlike import, export with no session returns without a message.
        if (s == null) return;
        var file = await Ui.Main.StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
        {
            SuggestedFileName = "seltania-calendar.ics", Title = "Export calendar"
        });
        // A null result means the save picker was cancelled.
        if (file == null) return;
        try
        {
            var path = file.Path.LocalPath;
            if (path == null) return;
            // All stored events are exported, not only those matching the search; the calendar
            // name is the session address plus " calendar".
            var text = Ics.Build(s.Store.CalendarEvents, s.Address + " calendar");
            // WriteAllText replaces any existing file at the chosen path.
            File.WriteAllText(path, text);
            State.StatusFooterMessage = "Calendar exported.";
            State.Raise();
        }
        catch (Exception e)
        {
            ContentDialog.Info("Export failed", e.Message);
        }
    }
}
