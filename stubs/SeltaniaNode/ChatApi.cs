// Stand-in for the SELTANIA node: chat endpoints.
using System.Text.Json.Nodes;

namespace SeltaniaNode;

public static class ChatApi
{
    public static void MapChat(this WebApplication app, NodeState state)
    {
        // Group id → member addresses (the creator included); call id → its participants.
        var groups = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        var calls = new Dictionary<string, List<string>>();

        IResult Unknown(string address) => NodeState.Error(404, $"No SELTANIA mailbox at {address}.");
        void PushTo(IEnumerable<string> addresses, string except, JsonObject ev)
        {
            foreach (var a in addresses.Where(a => !a.Equals(except, StringComparison.OrdinalIgnoreCase)))
                if (state.Resolve(a) is { } box) state.Push(box, (JsonObject)ev.DeepClone());
        }

        // A message to a peer, or to every member of a group but the sender. "peer" is the thread
        // the receiver files it under: the sender for a direct chat, the group id for a group.
        app.MapPost("/api/chat/send", (HttpRequest request, JsonObject body) =>
        {
            if (state.Authenticate(request) is not { } me) return NodeState.Error(401, "Sign in again.");
            var to = (string?)body["to"] ?? "";
            var message = body["message"]?.DeepClone() as JsonObject ?? new JsonObject();
            message["senderAddress"] = me.Address;
            List<string>? members;
            lock (state.Gate) members = groups.GetValueOrDefault(to)?.ToList();
            if (members is not null)
                PushTo(members, me.Address, new JsonObject { ["type"] = "chat.message", ["peer"] = to, ["group"] = true, ["message"] = message });
            else if (state.Resolve(to) is { } peer)
                state.Push(peer, new JsonObject { ["type"] = "chat.message", ["peer"] = me.Address, ["message"] = message });
            else return Unknown(to);
            return Results.Json(new { ok = true });
        });

        app.MapPost("/api/chat/group", (HttpRequest request, JsonObject body) =>
        {
            if (state.Authenticate(request) is not { } me) return NodeState.Error(401, "Sign in again.");
            var members = new List<string> { me.Address };
            foreach (var m in body["members"]?.AsArray().Select(n => (string?)n ?? "") ?? [])
            {
                if (state.Resolve(m) is not { } box) return Unknown(m);
                if (!members.Contains(box.Address, StringComparer.OrdinalIgnoreCase)) members.Add(box.Address);
            }
            var id = "grp_" + NodeState.NewToken()[..16];
            var name = (string?)body["name"] ?? "";
            lock (state.Gate) groups[id] = members;
            PushTo(members, me.Address, new JsonObject { ["type"] = "chat.group", ["id"] = id, ["name"] = name, ["members"] = new JsonArray(members.Select(m => (JsonNode)m).ToArray()) });
            return Results.Json(new { id, name, members });
        });

        // Rings the peer, or every other member of a group; each gets the thread it knows the call by.
        app.MapPost("/api/call/start", (HttpRequest request, JsonObject body) =>
        {
            if (state.Authenticate(request) is not { } me) return NodeState.Error(401, "Sign in again.");
            var peer = (string?)body["peer"] ?? "";
            List<string>? members;
            lock (state.Gate) members = groups.GetValueOrDefault(peer)?.ToList();
            var isHub = members is not null;
            if (members is null)
            {
                if (state.Resolve(peer) is not { } box) return Unknown(peer);
                members = [me.Address, box.Address];
            }
            var id = "call_" + NodeState.NewToken()[..16];
            lock (state.Gate) calls[id] = members;
            PushTo(members, me.Address, new JsonObject
            {
                ["type"] = "call.ring", ["id"] = id, ["kind"] = (string?)body["kind"] ?? "voice", ["peer"] = isHub ? peer : me.Address,
                ["isHub"] = isHub, ["members"] = new JsonArray(members.Select(m => (JsonNode)m).ToArray()),
            });
            return Results.Json(new { id, isHub, members });
        });

        app.MapPost("/api/call/answer", (HttpRequest request, JsonObject body) => Signal(request, body, "call.answer", false));
        app.MapPost("/api/call/end", (HttpRequest request, JsonObject body) => Signal(request, body, "call.end", true));

        // Tells the call's other participants; ending forgets the call.
        IResult Signal(HttpRequest request, JsonObject body, string type, bool end)
        {
            if (state.Authenticate(request) is not { } me) return NodeState.Error(401, "Sign in again.");
            var id = (string?)body["id"] ?? "";
            List<string>? members;
            lock (state.Gate)
            {
                members = calls.GetValueOrDefault(id);
                if (end) calls.Remove(id);
            }
            if (members is null) return NodeState.Error(404, "That call has ended.");
            PushTo(members, me.Address, new JsonObject { ["type"] = type, ["id"] = id });
            return Results.Json(new { ok = true });
        }
    }
}
