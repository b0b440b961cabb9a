using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using RenteMex.Calendar;
using RenteMex.Conference;
using RenteMex.Vault;
using System.Text.Json;
using CalType = RenteMex.Vault.CalendarEvent;

namespace RenteMex.Linux.Views;

/// <summary>Reine Serien-Mechanik: Bearbeiten und Löschen wiederkehrender
/// Termine nach Umfang (this / following / series).</summary>
public static class CalSeriesScope
{
    /// <summary>
    /// Sentinel values for the scope argument; any value other than This or Series is handled as
    /// Following.
    /// </summary>
    public const string This = "this";
    public const string Following = "following";
    public const string Series = "series";

    /// <summary>
    /// Null, empty and the literal "none" all mean a single, non-repeating event.
    /// </summary>
    public static bool IsRecurring(CalType ev)
    {
        var rec = ev.Recurrence;
        return !string.IsNullOrEmpty(rec) && rec != "none";
    }

    /// <summary>
    /// Upserts are events to write and Deletes are ids to remove; a caller applies both lists.
    /// </summary>
    public sealed record ScopePlan(List<CalType> Upserts, List<string> Deletes)
    {
        public static readonly ScopePlan None = new(new List<CalType>(), new List<string>());
    }

    /// <summary>
    /// For a non-recurring event, or when the whole series is chosen, the edited copy replaces the
    /// stored event unchanged.
    /// </summary>
    public static ScopePlan ApplyEdit(CalType series, CalType edited, long occurrenceStartMs, string scope)
    {
        if (!IsRecurring(series) || scope == Series)
            return new ScopePlan(new List<CalType> { edited }, new List<string>());

        long seriesStart = series.StartMs;
        switch (scope)
        {
            case This:
            {
                var truncated = Clone(series);
                // The series ends one minute before the chosen occurrence. An occurrence at
                // 10:00:00 gives an until of 09:59:00.000Z. If the occurrence is the first one,
                // the existing until is kept and the series starts one step later instead.
                truncated.RecurrenceUntil = occurrenceStartMs > seriesStart
                    ? UntilIso(occurrenceStartMs - 60_000)
                    : series.RecurrenceUntil;
                if (occurrenceStartMs <= seriesStart)
                    (truncated.StartMs, truncated.EndMs) = (NextMs(series, series.StartMs), NextMs(series, series.EndMs));
                // Sequence and UpdatedAt change on every rewritten event so other copies can tell
                // it is newer.
                truncated.Sequence += 1;
                truncated.UpdatedAt = Now();

                var exception = Clone(edited);
                // The edited occurrence becomes its own non-repeating event under a fresh id and a
                // source id of its own, as a new event gets, so it never shares either with the
                // series (attendees' copies are matched by the source id).
                exception.Id = NewId();
                exception.SourceEventId = exception.Id + "@seltania.com";
                exception.Recurrence = "none";
                exception.RecurrenceUntil = "";
                exception.CreatedAt = Now();
                exception.UpdatedAt = exception.CreatedAt;
                // After a later occurrence, the occurrences after it go on as a series of their own.
                return new ScopePlan(new List<CalType> { truncated, exception }.Concat(occurrenceStartMs > seriesStart ? Tail(series, occurrenceStartMs) : new()).ToList(), new List<string>());
            }
            default:
            {
                // Editing "following" from the first occurrence covers every occurrence, so it is
                // a plain replacement.
                if (occurrenceStartMs <= seriesStart)
                    return new ScopePlan(new List<CalType> { edited }, new List<string>());
                var truncated = Clone(series);
                truncated.RecurrenceUntil = UntilIso(occurrenceStartMs - 60_000);
                truncated.Sequence += 1;
                truncated.UpdatedAt = Now();

                var branch = Clone(edited);
                branch.Id = NewId();
                // The tail keeps a link to the source event through a derived SourceEventId, and
                // it is not the same id as the truncated head.
                branch.SourceEventId = series.SourceEventId + "-tail";
                branch.Sequence += 1;
                branch.CreatedAt = Now();
                branch.UpdatedAt = branch.CreatedAt;
                return new ScopePlan(new List<CalType> { truncated, branch }, new List<string>());
            }
        }
    }

    /// <summary>
    /// Deleting a non-recurring event, or the whole series, removes it by id and writes nothing.
    /// </summary>
    public static ScopePlan ApplyDelete(CalType series, long occurrenceStartMs, string scope)
    {
        if (!IsRecurring(series) || scope == Series)
            return new ScopePlan(new List<CalType>(), new List<string> { series.Id });

        switch (scope)
        {
            case This:
            {
                // A series with no until counts as unbounded, so the occurrence start decides the
                // cut.
                long until = RenteMex.Calendar.CalendarMath.RecurrenceUntilMs(series) ?? long.MaxValue;
                // The cut is 1 ms before the occurrence and never later than the existing until.
                // An occurrence at 10:00:00.000 gives an until of 09:59:59.999.
                long truncateAt = Math.Min(until, occurrenceStartMs - 1);
                // A cut before the series start leaves nothing before the occurrence, so the series
                // starts one step later; with no occurrence left the whole series is deleted.
                if (truncateAt < series.StartMs)
                    return After(series, occurrenceStartMs) is { } rest
                        ? new ScopePlan(new List<CalType> { rest }, new List<string>())
                        : new ScopePlan(new List<CalType>(), new List<string> { series.Id });
                var truncated = Clone(series);
                truncated.RecurrenceUntil = UntilIso(truncateAt);
                truncated.Sequence += 1;
                truncated.UpdatedAt = Now();
                // The occurrences after the deleted one go on as a series of their own.
                return new ScopePlan(new List<CalType> { truncated }.Concat(Tail(series, occurrenceStartMs)).ToList(), new List<string>());
            }
            default:
            {
                // From the first occurrence on nothing would remain, so the whole series is deleted.
                if (occurrenceStartMs <= series.StartMs)
                    return new ScopePlan(new List<CalType>(), new List<string> { series.Id });
                var truncated = Clone(series);
                // Clamped at 0 so an occurrence in the first minute after the epoch cannot give a
                // negative time.
                truncated.RecurrenceUntil = UntilIso(Math.Max(0, occurrenceStartMs - 60_000));
                truncated.Sequence += 1;
                truncated.UpdatedAt = Now();
                return new ScopePlan(new List<CalType> { truncated }, new List<string>());
            }
        }
    }

    /// <summary>Nur bei bestehenden wiederkehrenden Terminen wird nach dem Umfang gefragt.</summary>
    public static bool NeedsScopePrompt(CalType? existing)
        => existing != null && IsRecurring(existing);

    private static string UntilIso(long unixMs)
    {
        // Written in UTC with a literal Z and millisecond precision, for example
        // 2024-01-01T08:59:00.000Z.
        var dto = DateTimeOffset.FromUnixTimeMilliseconds(unixMs).ToUniversalTime();
        return dto.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>The instant one recurrence step after <paramref name="unixMs"/>, stepped in the
    /// series' wall time as CalOccurrences steps it.</summary>
    private static long NextMs(CalType series, long unixMs)
    {
        var wall = CalendarMath.WallTime(unixMs, series.Timezone);
        return CalendarMath.WallTimeToUtcMs(CalOccurrences.Add(wall, series.Recurrence), series.Timezone);
    }

    /// <summary>
    /// The series from the occurrence after the one at <paramref name="occurrenceStartMs"/> on: a
    /// copy one step later with the same until, or null when no occurrence is left.
    /// </summary>
    private static CalType? After(CalType series, long occurrenceStartMs)
    {
        var rest = Clone(series);
        (rest.StartMs, rest.EndMs) = (NextMs(series, occurrenceStartMs), NextMs(series, occurrenceStartMs + series.EndMs - series.StartMs));
        rest.Sequence += 1;
        rest.UpdatedAt = Now();
        return rest.StartMs <= (CalendarMath.RecurrenceUntilMs(series) ?? long.MaxValue) ? rest : null;
    }

    /// <summary>
    /// <see cref="After"/> as a series of its own: a fresh id and source id, as a new event gets,
    /// so each piece reaches attendees as an event of its own. Empty when no occurrence is left.
    /// </summary>
    private static List<CalType> Tail(CalType series, long occurrenceStartMs)
    {
        if (After(series, occurrenceStartMs) is not { } tail) return new List<CalType>();
        tail.Id = NewId();
        tail.SourceEventId = tail.Id + "@seltania.com";
        tail.CreatedAt = tail.UpdatedAt;
        return new List<CalType> { tail };
    }

    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    /// <summary>
    /// 16 hex characters of a GUID, with an "evt_" prefix.
    /// </summary>
    private static string NewId() => "evt_" + Guid.NewGuid().ToString("N")[..16];

    /// <summary>
    /// Attendees are copied one by one so that editing the clone does not change the source's
    /// attendee list.
    /// </summary>
    public static CalType Clone(CalType source) => new()
    {
        Id = source.Id,
        CalendarId = source.CalendarId,
        Title = source.Title,
        StartMs = source.StartMs,
        EndMs = source.EndMs,
        MeetingUrl = source.MeetingUrl,
        Notes = source.Notes,
        Location = source.Location,
        AllDay = source.AllDay,
        Recurrence = source.Recurrence,
        Color = source.Color,
        Attendees = source.Attendees.Select(a => new CalendarAttendee
        {
            Email = a.Email, Name = a.Name, Status = a.Status, Role = a.Role,
            InvitationId = a.InvitationId, Verified = a.Verified
        }).ToList(),
        Meeting = source.Meeting,
        Organizer = source.Organizer,
        IdentityAddress = source.IdentityAddress,
        Timezone = source.Timezone,
        RecurrenceUntil = source.RecurrenceUntil,
        ReminderMinutes = source.ReminderMinutes,
        Status = source.Status,
        Source = source.Source,
        SourceEventId = source.SourceEventId,
        InvitationState = source.InvitationState,
        RsvpStatus = source.RsvpStatus,
        CreatedAt = source.CreatedAt,
        UpdatedAt = source.UpdatedAt,
        Sequence = source.Sequence
    };
}
