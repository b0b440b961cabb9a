using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RenteMex.Vault;

namespace RenteMex.Linux;

// Month-grid calendar math: anchor to Sunday-start weeks (by default),
// 42-day grid, recurrence expansion, view ranges. Times in local time.

public static class Cal
{
    public static DateTime StartOfWeek(DateTime value, int weekStartsOn = 0)
    {
        var day = value.Date;
        // The +7 keeps the modulo operand non-negative. For a Wednesday (3) with weeks starting
        // Monday (1), diff is 2, which steps back to Monday. For a Sunday (0) with weekStartsOn 1,
        // diff is 6.
        var diff = ((int)day.DayOfWeek - weekStartsOn + 7) % 7;
        return day.AddDays(-diff);
    }

    public static DateTime MonthAnchor(DateTime value) => new(value.Year, value.Month, 1);

    public static (DateTime Start, DateTime End) RangeForMonth(DateTime anchor, int weekStartsOn = 0)
    {
        var start = StartOfWeek(MonthAnchor(anchor), weekStartsOn);
        // 42 days is six full weeks, enough for any month wherever its first day falls. End is
        // exclusive, the day after the last grid cell.
        return (start, start.AddDays(42));
    }

    // (from inclusive, to exclusive) for the active view. Day/week/workweek/agenda anchor
    // to the visible block; month keeps the week-start-anchored 42-day grid.
    public static (DateTime From, DateTime To) RangeForView(DateTime anchor, string view, int weekStartsOn = 0)
    {
        var day = anchor.Date;
        return view switch
        {
            "day" => (day, day.AddDays(1)),
            "week" => (StartOfWeek(day, weekStartsOn), StartOfWeek(day, weekStartsOn).AddDays(7)),
            "workweek" => (StartOfWeek(day, weekStartsOn).AddDays(1), StartOfWeek(day, weekStartsOn).AddDays(6)),
            "agenda" => (day, day.AddDays(90)),
            _ => RangeForMonth(anchor, weekStartsOn),
        };
    }

    // Anchor stepping per view: month is month-anchored; day/week/workweek step by one unit;
    // agenda steps by 30 days.
    public static DateTime ShiftAnchor(DateTime anchor, string view, int direction) => view switch
    {
        "day" => anchor.AddDays(direction),
        "week" => anchor.AddDays(7 * direction),
        "workweek" => anchor.AddDays(7 * direction),
        "agenda" => anchor.AddDays(30 * direction),
        _ => MonthAnchor(anchor).AddMonths(direction),
    };

    public static string DayKey(DateTime value) => value.ToString("yyyy-MM-dd");

    // The toolbar title for the current view + anchor.
    public static string PeriodTitle(DateTime anchor, string view = "month")
    {
        return view switch
        {
            "day" => anchor.ToString("dddd, MMMM d"),
            "week" => $"{StartOfWeek(anchor).ToString("MMM d")} – {StartOfWeek(anchor).AddDays(6).ToString("MMM d, yyyy")}",
            "workweek" => $"{StartOfWeek(anchor).AddDays(1).ToString("MMM d")} – {StartOfWeek(anchor).AddDays(5).ToString("MMM d, yyyy")}",
            "agenda" => "Next 90 days",
            _ => anchor.ToString("MMMM yyyy"),
        };
    }
}

// One concrete instance of an event at a wall-clock time.
public readonly record struct Occurrence(CalendarEvent Event, DateTime Start, DateTime End);

public static class CalOccurrences
{
    // Expand all events into occurrences overlapping [start, end). Never slice events
    // before this function — recurring events live under their anchor's startMs, so a
    // window pushed down to occurrence starts silently eats the recurrence base.
    public static IReadOnlyList<Occurrence> Between(IEnumerable<CalendarEvent> events, DateTime start, DateTime end)
    {
        var results = new List<Occurrence>();
        foreach (var ev in events)
        {
            // Events with no positive start instant cannot be placed in time and are skipped.
            if (ev.StartMs <= 0) continue;
            // Recurrence is wall-clock: a "09:00 America/Chicago, daily" review stays 09:00
            // CDT as DST shifts. Step occurrences in event time, then convert each back to
            // local — iterating in local time drifts by an hour.
            var (wallStart, wallEnd) = WallTimes(ev);
            var duration = wallEnd - wallStart;
            // The window [start, end) is local; it is compared in the event's wall time.
            var zone = ZoneOf(ev);
            var (from, to) = (InZone(start, zone), InZone(end, zone));
            if (ev.Recurrence is "daily" or "weekly" or "monthly" or "yearly")
            {
                var until = UntilWall(ev, wallStart);
                var current = wallStart;
                var currentEnd = wallEnd;
                var guard = 0;
                // The guard caps expansion at 400 steps per event, counted from the window start:
                // steps before the window are not counted, so a long-running series still shows.
                while (current < to && (current < from || guard++ < 400))
                {
                    // Until is checked against the occurrence start only, so an occurrence
                    // starting exactly at until is still kept.
                    if (until.HasValue && current > until.Value) break;
                    // Overlap test against [start, end): an occurrence that began before the
                    // window but is still running is included.
                    if (currentEnd > from && current < to)
                        results.Add(new Occurrence(ev, ToLocal(current, zone), ToLocal(currentEnd, zone)));
                    // Start and end step separately so the wall-clock duration is kept. AddMonths
                    // clamps to the month's last day, so Jan 31 steps to Feb 28 or 29.
                    current = Add(current, ev.Recurrence);
                    currentEnd = Add(currentEnd, ev.Recurrence);
                }
            }
            else if (wallEnd > from && wallStart < to)
            {
                results.Add(new Occurrence(ev, ToLocal(wallStart, zone), ToLocal(wallEnd, zone)));
            }
        }
        // Occurrences are collected per event, so this sort merges all events into one
        // start-ordered list.
        return results.OrderBy(o => o.Start).ToList();
    }

    internal static DateTime Add(DateTime value, string recurrence) => recurrence switch
    {
        "daily" => value.AddDays(1),
        "weekly" => value.AddDays(7),
        "monthly" => value.AddMonths(1),
        _ => value.AddYears(1),
    };

    // The event's own wall-clock window, in the event's zone; laptop-local when no
    // timezone is set.
    internal static (DateTime Start, DateTime End) WallTimes(CalendarEvent ev)
    {
        var startDto = DateTimeOffset.FromUnixTimeMilliseconds(ev.StartMs);
        // A missing or non-positive duration defaults to one hour, so the event still renders and
        // overlaps its own slot.
        var endDto = ev.EndMs > ev.StartMs ? DateTimeOffset.FromUnixTimeMilliseconds(ev.EndMs) : startDto.AddHours(1);
        var zone = ZoneOf(ev);
        return zone == null
            ? (startDto.LocalDateTime, endDto.LocalDateTime)
            : (TimeZoneInfo.ConvertTime(startDto, zone).DateTime, TimeZoneInfo.ConvertTime(endDto, zone).DateTime);
    }

    // A local time as wall time in the zone, and back; laptop-local stays as it is.
    private static DateTime InZone(DateTime local, TimeZoneInfo? zone) =>
        zone == null ? local : TimeZoneInfo.ConvertTime(new DateTimeOffset(local), zone).DateTime;

    private static DateTime ToLocal(DateTime wall, TimeZoneInfo? zone) =>
        zone == null ? wall : DateTimeOffset.FromUnixTimeMilliseconds(RenteMex.Calendar.CalendarMath.WallTimeToUtcMs(wall, zone.Id)).LocalDateTime;

    internal static TimeZoneInfo? ZoneOf(CalendarEvent ev)
    {
        if (string.IsNullOrWhiteSpace(ev.Timezone)) return null;
        // An unknown or invalid zone id falls back to local time instead of failing the whole
        // expansion.
        try { return TimeZoneInfo.FindSystemTimeZoneById(ev.Timezone!); }
        catch { return null; }
    }

    // recurrence_until is an absolute instant; compare in wall time.
    private static DateTime? UntilWall(CalendarEvent ev, DateTime evWallStart)
    {
        if (string.IsNullOrWhiteSpace(ev.RecurrenceUntil)) return null;
        // A value with no offset is read as UTC, then shifted into the event's zone like the
        // start.
        if (!DateTimeOffset.TryParse(ev.RecurrenceUntil, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var until))
            return null;
        var zone = ZoneOf(ev);
        return zone == null ? until.LocalDateTime : TimeZoneInfo.ConvertTime(until, zone).DateTime;
    }
}

// Overlap lanes: events in an overlapping cluster get side-by-side lanes so same-slot
// events stay both visible and clickable.
public static class CalOverlapLanes
{
    // Per day: assign each occurrence a lane within its overlap cluster.
    // Returns (occurrence, lane count in its cluster, lane index).
    public static List<(Occurrence Occ, int Lanes, int Lane)> Layout(List<Occurrence> dayHits)
    {
        var results = new List<(Occurrence, int, int)>();
        var cluster = new List<Occurrence>();
        DateTime? clusterEnd = null;
        void FlushCluster()
        {
            if (cluster.Count == 0) return;
            var lanes = new List<DateTime>();           // end time per lane
            var lane = new Dictionary<Occurrence, int>();
            foreach (var o in cluster.OrderBy(o => o.Start).ThenByDescending(o => o.End))
            {
                // First-fit: an occurrence reuses the lowest lane whose last event has ended. For
                // 9–10, 9–11 and 10–11, the 9–11 takes lane 0, 9–10 takes lane 1, and 10–11 reuses
                // lane 1.
                var idx = lanes.FindIndex(end => o.Start >= end);
                if (idx < 0) { lanes.Add(o.End); idx = lanes.Count - 1; } else lanes[idx] = o.End;
                lane[o] = idx;
            }
            // Every member of a cluster reports the same lane count, so widths match across the
            // whole overlap group.
            foreach (var o in cluster) results.Add((o, lanes.Count, lane[o]));
            cluster.Clear();
            clusterEnd = null;
        }
        // Same ordering as inside the cluster: at equal starts the longer event comes first and
        // claims the lower lane.
        foreach (var occ in dayHits.OrderBy(o => o.Start).ThenByDescending(o => o.End))
        {
            // A cluster closes only when the next start reaches the latest end seen so far, so
            // chains of pairwise overlaps share one cluster.
            if (cluster.Count > 0 && clusterEnd is { } ce && occ.Start >= ce) FlushCluster();
            cluster.Add(occ);
            // Tracks the maximum end across the cluster, not the last added end, since the longest
            // event may come first.
            clusterEnd = clusterEnd is { } e ? (e < occ.End ? occ.End : e) : occ.End;
        }
        FlushCluster();
        return results;
    }
}
