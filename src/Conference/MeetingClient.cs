/*
 * Wraps the node's meeting-room endpoints in three POST calls: create builds a CalendarMeeting
 * from the reply's roomId and joinUrl plus the settings that were sent, while update and cancel
 * ignore the reply.
 */
using RenteMex.Session;
using RenteMex.Vault;

namespace RenteMex.Conference;

/// <summary>SELTANIA meeting rooms on the node: create, change the settings, cancel.</summary>
public static class MeetingClient
{
    public static async Task<CalendarMeeting> CreateAsync(NodeClient node, string title, CalendarMeetingSettings settings)
    {
        var reply = await node.PostAsync("/api/meetings", new { title, settings });
        // A missing roomId becomes "", while JoinUrl can stay null.
        return new CalendarMeeting { RoomId = (string?)reply["roomId"] ?? "", JoinUrl = (string?)reply["joinUrl"], Settings = settings };
    }

    public static Task UpdateAsync(NodeClient node, string roomId, string title, CalendarMeetingSettings settings) =>
        node.PostAsync($"/api/meetings/{roomId}", new { title, settings });

    public static Task CancelAsync(NodeClient node, string roomId) => node.PostAsync($"/api/meetings/{roomId}/cancel", new { });
}
