namespace RenteMex.Vault;

public sealed class CalendarEvent
{
    public string Id { get; set; } = "";
    public string CalendarId { get; set; } = "personal";
    public string Title { get; set; } = "";
    public long StartMs { get; set; }
    public long EndMs { get; set; }
    public bool AllDay { get; set; }
    public string? Timezone { get; set; }
    /// <summary>none, daily, weekly, monthly or yearly.</summary>
    public string Recurrence { get; set; } = "none";
    /// <summary>An ISO-8601 instant, empty when the series has no end.</summary>
    public string RecurrenceUntil { get; set; } = "";
    public string Location { get; set; } = "";
    public string Notes { get; set; } = "";
    public string? MeetingUrl { get; set; }
    public CalendarMeeting? Meeting { get; set; }
    public string? Color { get; set; }
    public List<CalendarAttendee> Attendees { get; set; } = new();
    public string Organizer { get; set; } = "";
    public string IdentityAddress { get; set; } = "";
    public int ReminderMinutes { get; set; }
    public string Status { get; set; } = "confirmed";
    public string Source { get; set; } = "";
    public string SourceEventId { get; set; } = "";
    public string InvitationState { get; set; } = "";
    public string RsvpStatus { get; set; } = "";
    public long CreatedAt { get; set; }
    public long UpdatedAt { get; set; }
    public int Sequence { get; set; }
}

public sealed class CalendarAttendee
{
    public string Email { get; set; } = "";
    public string Name { get; set; } = "";
    public string Status { get; set; } = "needs-action";
    public string Role { get; set; } = "required";
    public string InvitationId { get; set; } = "";
    public bool Verified { get; set; }
}

/// <summary>A SELTANIA meeting room provisioned on the node for an event.</summary>
public sealed class CalendarMeeting
{
    public string RoomId { get; set; } = "";
    public string? JoinUrl { get; set; }
    public CalendarMeetingSettings Settings { get; set; } = new();
}

public sealed class CalendarMeetingSettings
{
    public bool Lobby { get; set; }
    public bool AutoAdmitVerified { get; set; }
    public bool AllowGuestScreenShare { get; set; }
}
