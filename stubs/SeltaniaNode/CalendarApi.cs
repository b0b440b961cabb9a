// Stand-in for the SELTANIA node: calendar endpoints (meeting rooms, their join page, invitations
// and replies).
using System.Net;
using System.Text.Json.Nodes;

namespace SeltaniaNode;

public sealed class MeetingRoom
{
    public string Id { get; set; } = "";
    public string Owner { get; set; } = "";
    public string Title { get; set; } = "";
    /// <summary>lobby, autoAdmitVerified, allowGuestScreenShare.</summary>
    public JsonObject Settings { get; set; } = new();
    public bool Cancelled { get; set; }
}

public static class CalendarApi
{
    public static void MapCalendar(this WebApplication app, NodeState state)
    {
        var rooms = new Dictionary<string, MeetingRoom>();

        // The caller's own room, or the answer that says why not.
        IResult? Owned(HttpRequest request, string roomId, out MeetingRoom room)
        {
            lock (state.Gate) room = rooms.GetValueOrDefault(roomId)!;
            if (state.Authenticate(request) is not { } box) return NodeState.Error(401, "Sign in again.");
            if (room is null || room.Owner != box.Address) return NodeState.Error(404, "No such meeting.");
            return room.Cancelled ? NodeState.Error(410, "This meeting was cancelled.") : null;
        }

        app.MapPost("/api/meetings", (HttpRequest request, JsonObject body) =>
        {
            if (state.Authenticate(request) is not { } box) return NodeState.Error(401, "Sign in again.");
            var room = new MeetingRoom
            {
                Id = NodeState.NewToken()[..16], Owner = box.Address, Title = (string?)body["title"] ?? "",
                Settings = body["settings"]?.DeepClone() as JsonObject ?? new(),
            };
            lock (state.Gate) rooms[room.Id] = room;
            // The join page lives on this node, at the address the client reached it by.
            return Results.Json(new { roomId = room.Id, joinUrl = $"{request.Scheme}://{request.Host}/meet/{room.Id}" });
        });
        app.MapPost("/api/meetings/{roomId}", (HttpRequest request, string roomId, JsonObject body) =>
        {
            if (Owned(request, roomId, out var room) is { } refused) return refused;
            lock (state.Gate)
            {
                room.Title = (string?)body["title"] ?? room.Title;
                room.Settings = body["settings"]?.DeepClone() as JsonObject ?? room.Settings;
            }
            return Results.Json(new { roomId });
        });
        app.MapPost("/api/meetings/{roomId}/cancel", (HttpRequest request, string roomId) =>
        {
            if (Owned(request, roomId, out var room) is { } refused) return refused;
            lock (state.Gate) room.Cancelled = true;
            return Results.Json(new { roomId });
        });
        app.MapGet("/meet/{roomId}", (string roomId) =>
        {
            MeetingRoom? room;
            lock (state.Gate) room = rooms.GetValueOrDefault(roomId);
            if (room is null) return Results.NotFound();
            if (room.Cancelled) return Results.StatusCode(410);
            string On(string key) => (bool?)room.Settings[key] == true ? "on" : "off";
            return Results.Content($"""
                <!doctype html><html><head><meta charset="utf-8"><title>{WebUtility.HtmlEncode(room.Title)}</title></head>
                <body><h1>{WebUtility.HtmlEncode(room.Title)}</h1><p>SELTANIA meeting hosted by {WebUtility.HtmlEncode(room.Owner)}</p>
                <ul><li>Waiting room: {On("lobby")}</li><li>Auto-admit verified guests: {On("autoAdmitVerified")}</li>
                <li>Guests can share screens: {On("allowGuestScreenShare")}</li></ul></body></html>
                """, "text/html");
        });

        // The organizer's event to every attendee that is a mailbox here (other than the organizer).
        app.MapPost("/api/calendar/invite", (HttpRequest request, JsonObject body) =>
        {
            if (state.Authenticate(request) is not { } box) return NodeState.Error(401, "Sign in again.");
            var delivered = 0;
            foreach (var email in body["event"]?["attendees"]?.AsArray().Select(a => (string?)a?["email"] ?? "") ?? [])
            {
                if (state.Resolve(email) is not { } to || to == box) continue;
                state.Push(to, new JsonObject { ["type"] = "cal.invite", ["from"] = box.Address, ["attendee"] = email, ["event"] = body["event"]!.DeepClone() });
                delivered++;
            }
            return Results.Json(new { delivered });
        });
        // An attendee's reply to the organizer, under the address the attendee was invited as
        // when that address is the caller's.
        app.MapPost("/api/calendar/rsvp", (HttpRequest request, JsonObject body) =>
        {
            if (state.Authenticate(request) is not { } box) return NodeState.Error(401, "Sign in again.");
            if (state.Resolve((string?)body["organizer"] ?? "") is not { } organizer) return NodeState.Error(404, "The organizer is not on this node.");
            var attendee = (string?)body["attendee"] ?? "";
            state.Push(organizer, new JsonObject
            {
                ["type"] = "cal.rsvp", ["sourceEventId"] = (string?)body["sourceEventId"],
                ["attendee"] = state.Resolve(attendee) == box ? attendee : box.Address, ["status"] = (string?)body["status"],
            });
            return Results.Json(new { ok = true });
        });
    }
}
