/*
 * Reads iCalendar text into CalendarEvent objects and writes them back out. Parse joins folded
 * lines and matches each line against the Line pattern to get a name, parameters and a value. It
 * fills an event between BEGIN:VEVENT and END:VEVENT and yields each event as it closes. Time
 * values go through Instant, which uses CalendarMath to turn wall times in the TZID zone into Unix
 * ms. Build writes every line through Fold, and Time picks the UTC, zoned or date form.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using RenteMex.Vault;

namespace RenteMex.Calendar;

/// <summary>iCalendar (RFC 5545) import and export of the fields a CalendarEvent holds.</summary>
public static class Ics
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    // NAME;PARAM=value;PARAM="quoted value":VALUE
    private static readonly Regex Line = new(@"^(?<name>[A-Za-z0-9-]+)(?:;(?<pn>[A-Za-z0-9-]+)=(?<pv>""[^""]*""|[^;:""]*))*:(?<value>.*)$");
    /// <summary>
    /// Only these four recurrence values are read or written: any other FREQ parses as "none", and
    /// Build writes no RRULE for a value outside this list.
    /// </summary>
    private static readonly string[] Frequencies = ["daily", "weekly", "monthly", "yearly"];

    /// <summary>
    /// This is an iterator, so nothing is parsed until it is enumerated; each event gets a new
    /// random Id, while the file's UID goes to SourceEventId.
    /// </summary>
    public static IEnumerable<CalendarEvent> Parse(string text, string calendarId)
    {
        // Unfold: a line break followed by a space or tab continues the line.
        var lines = Regex.Replace(text, @"\r?\n[ \t]", "").Split('\n');
        // ev is null outside a VEVENT, so calendar-level lines are skipped, and an event whose END
        // never comes is never yielded.
        CalendarEvent? ev = null;
        foreach (var raw in lines)
        {
            // Lines are split on '\n' only, so a trailing '\r' is trimmed here; blank or malformed
            // lines fail the match and are skipped.
            var m = Line.Match(raw.TrimEnd('\r'));
            if (!m.Success) continue;
            var name = m.Groups["name"].Value.ToUpperInvariant();
            var value = m.Groups["value"].Value;
            // Parameter names are compared ignoring case, a repeated parameter keeps its last
            // value, and quotes around a value are removed.
            var ps = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < m.Groups["pn"].Captures.Count; i++)
                ps[m.Groups["pn"].Captures[i].Value] = m.Groups["pv"].Captures[i].Value.Trim('"');
            if (name == "BEGIN" && value.Equals("VEVENT", StringComparison.OrdinalIgnoreCase))
                ev = new CalendarEvent { Id = "evt_" + Guid.NewGuid().ToString("N")[..16], CalendarId = calendarId };
            else if (ev == null) continue;
            else if (name == "END" && value.Equals("VEVENT", StringComparison.OrdinalIgnoreCase))
            {
                yield return ev;
                ev = null;
            }
            else if (name == "UID") ev.SourceEventId = value;
            else if (name == "SUMMARY") ev.Title = Unescape(value);
            else if (name == "LOCATION") ev.Location = Unescape(value);
            else if (name == "DESCRIPTION") ev.Notes = Unescape(value);
            else if (name == "ORGANIZER") ev.Organizer = Mailto(value);
            else if (name == "DTSTART")
            {
                // Only DTSTART sets the event's zone; DTEND converts with its own TZID but leaves
                // Timezone unchanged.
                ev.Timezone = ps.GetValueOrDefault("TZID");
                ev.StartMs = Instant(value, ev.Timezone, out var date);
                ev.AllDay = date;
            }
            else if (name == "DTEND") ev.EndMs = Instant(value, ps.GetValueOrDefault("TZID"), out _);
            else if (name == "RRULE")
            {
                // Parts without '=' are dropped, and only FREQ and UNTIL are read, so INTERVAL,
                // COUNT, BYDAY and the like are lost; a date UNTIL uses ev.Timezone, so it follows
                // the zone only when DTSTART came earlier.
                var rule = value.Split(';').Select(p => p.Split('=', 2)).Where(p => p.Length == 2)
                    .ToDictionary(p => p[0].ToUpperInvariant(), p => p[1], StringComparer.OrdinalIgnoreCase);
                var freq = rule.GetValueOrDefault("FREQ", "").ToLowerInvariant();
                ev.Recurrence = Frequencies.Contains(freq) ? freq : "none";
                // A date UNTIL includes that whole day in the event's zone.
                if (rule.TryGetValue("UNTIL", out var until))
                    ev.RecurrenceUntil = Iso(until.Length == 8
                        ? CalendarMath.WallTimeToUtcMs(DateTime.ParseExact(until, "yyyyMMdd", Inv).AddDays(1), ev.Timezone) - 1
                        : Instant(until, ev.Timezone, out _));
            }
            else if (name == "ATTENDEE")
                ev.Attendees.Add(new CalendarAttendee
                {
                    Email = Mailto(value), Name = ps.GetValueOrDefault("CN", ""),
                    Status = ps.GetValueOrDefault("PARTSTAT", "NEEDS-ACTION").ToLowerInvariant(),
                });
        }
    }

    public static string Build(IEnumerable<CalendarEvent> events, string name)
    {
        var sb = new StringBuilder();
        void Add(string line) => Fold(sb, line);
        Add("BEGIN:VCALENDAR");
        Add("VERSION:2.0");
        Add("PRODID:-//SELTANIA//RenteMex for Linux//EN");
        Add("X-WR-CALNAME:" + Escape(name));
        foreach (var ev in events)
        {
            Add("BEGIN:VEVENT");
            // The source UID is preferred, so a file that is re-imported matches the original
            // event; otherwise our own Id is written.
            Add("UID:" + (ev.SourceEventId.Length > 0 ? ev.SourceEventId : ev.Id));
            Add("DTSTAMP:" + Utc(ev.UpdatedAt > 0 ? ev.UpdatedAt : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
            Add("SUMMARY:" + Escape(ev.Title));
            Add("DTSTART" + Time(ev.StartMs, ev));
            // An end that is equal to or before the start is left out.
            if (ev.EndMs > ev.StartMs) Add("DTEND" + Time(ev.EndMs, ev));
            if (Frequencies.Contains(ev.Recurrence))
                Add("RRULE:FREQ=" + ev.Recurrence.ToUpperInvariant()
                    + (CalendarMath.RecurrenceUntilMs(ev) is { } until ? ";UNTIL=" + Utc(until) : ""));
            if (ev.Location.Length > 0) Add("LOCATION:" + Escape(ev.Location));
            if (ev.Notes.Length > 0) Add("DESCRIPTION:" + Escape(ev.Notes));
            if (ev.Organizer.Length > 0) Add("ORGANIZER:mailto:" + ev.Organizer);
            foreach (var a in ev.Attendees)
                Add($"ATTENDEE;CN=\"{a.Name.Replace("\"", "")}\";PARTSTAT={a.Status.ToUpperInvariant()}:mailto:{a.Email}");
            Add("END:VEVENT");
        }
        Add("END:VCALENDAR");
        return sb.ToString();
    }

    // With a zone: its wall time under TZID; without one: UTC with Z. All-day events are dates
    // (the zone is kept too, so a round trip lands on the same instants).
    private static string Time(long ms, CalendarEvent ev)
    {
        // The result starts with ';' or ':' and is appended to DTSTART or DTEND, e.g.
        // ";TZID=zone:yyyyMMddTHHmmss", ";VALUE=DATE:yyyyMMdd", or ":yyyyMMddTHHmmssZ" when there
        // is no zone.
        var tz = string.IsNullOrWhiteSpace(ev.Timezone) ? "" : ";TZID=" + ev.Timezone;
        var wall = CalendarMath.WallTime(ms, ev.Timezone);
        if (ev.AllDay) return tz + ";VALUE=DATE:" + wall.ToString("yyyyMMdd", Inv);
        return tz.Length > 0 ? tz + ":" + wall.ToString("yyyyMMdd'T'HHmmss", Inv) : ":" + Utc(ms);
    }

    /// <summary>
    /// An 8-character value is a date, a trailing Z means UTC, and anything else is a wall time in
    /// the zone; any other layout makes ParseExact throw, which stops Parse's enumeration.
    /// </summary>
    private static long Instant(string value, string? timezone, out bool date)
    {
        date = value.Length == 8;
        if (value.EndsWith('Z'))
            return DateTimeOffset.ParseExact(value, "yyyyMMdd'T'HHmmss'Z'", Inv, DateTimeStyles.AssumeUniversal).ToUnixTimeMilliseconds();
        return CalendarMath.WallTimeToUtcMs(DateTime.ParseExact(value, date ? "yyyyMMdd" : "yyyyMMdd'T'HHmmss", Inv), timezone);
    }

    /// <summary>
    /// Seconds precision: milliseconds are dropped.
    /// </summary>
    private static string Utc(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime.ToString("yyyyMMdd'T'HHmmss'Z'", Inv);

    // The ISO form RecurrenceUntil is written in elsewhere (CalSeriesScope).
    private static string Iso(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", Inv);

    private static string Mailto(string value) => value.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase) ? value[7..] : value;

    /// <summary>
    /// Backslashes are escaped first so the added ones are not doubled, and CRLF becomes LF first
    /// so a line break turns into a single \n.
    /// </summary>
    private static string Escape(string text) =>
        text.Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,").Replace("\r\n", "\n").Replace("\n", "\\n");

    private static string Unescape(string text) =>
        Regex.Replace(text, @"\\([\\;,nN])", m => m.Groups[1].Value is "n" or "N" ? "\n" : m.Groups[1].Value);

    // Lines longer than 75 octets continue on the next line after a space.
    private static void Fold(StringBuilder sb, string line)
    {
        // Counts the octets on the current physical line; after a fold it restarts at 1 for the
        // leading space.
        var width = 0;
        for (var i = 0; i < line.Length; i++)
        {
            var bytes = char.IsSurrogate(line[i]) ? 2 : Encoding.UTF8.GetByteCount(line.AsSpan(i, 1));
            // Each surrogate counts 2, so a pair counts 4 as in UTF-8, and a fold never splits a
            // pair; e.g. 74 ASCII octets followed by "é" (2) would reach 76, so the fold comes
            // before "é".
            if (width + bytes > 75 && !char.IsLowSurrogate(line[i])) { sb.Append("\r\n "); width = 1; }
            sb.Append(line[i]);
            width += bytes;
        }
        sb.Append("\r\n");
    }
}
