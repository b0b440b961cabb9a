// Stand-in for the SELTANIA node: mail endpoints.
using System.Text.Json.Nodes;

namespace SeltaniaNode;

public static class MailApi
{
    public static void MapMail(this WebApplication app, NodeState state)
    {
        // Sent message id → its sender and the mailboxes that got a copy, for recall.
        var sent = new Dictionary<string, (Mailbox Sender, List<Mailbox> Boxes)>();

        bool Owns(Mailbox box, string alias)
        {
            lock (state.Gate) return state.Aliases.TryGetValue(alias, out var owner) && owner.Equals(box.Address, StringComparison.OrdinalIgnoreCase);
        }

        // A copy to every To/Cc/Bcc address this node resolves; outside addresses are not delivered.
        app.MapPost("/api/mail/send", (HttpRequest request, JsonObject body) =>
        {
            if (state.Authenticate(request) is not { } me) return NodeState.Error(401, "Sign in again.");
            if (body["message"] is not JsonObject message) return NodeState.Error(400, "No message to send.");
            var from = (string?)message["fromAddress"] ?? "";
            if (state.Resolve(from) != me) return NodeState.Error(403, $"This mailbox cannot send as {from}.");
            var boxes = new[] { "to", "cc", "bcc" }.SelectMany(k => message[k] as JsonArray ?? new JsonArray())
                .Select(a => state.Resolve((string?)a ?? "")).OfType<Mailbox>().Distinct().ToList();
            var copy = (JsonObject)message.DeepClone();
            // Recipients never see the Bcc line.
            copy.Remove("bcc");
            foreach (var box in boxes) state.Push(box, new JsonObject { ["type"] = "mail.new", ["message"] = copy.DeepClone() });
            lock (state.Gate) sent[(string?)message["id"] ?? ""] = (me, boxes);
            return Results.Json(new { delivered = boxes.Count });
        });

        app.MapPost("/api/mail/recall", (HttpRequest request, JsonObject body) =>
        {
            if (state.Authenticate(request) is not { } me) return NodeState.Error(401, "Sign in again.");
            var id = (string?)body["messageId"] ?? "";
            List<Mailbox>? boxes;
            lock (state.Gate) boxes = sent.TryGetValue(id, out var s) && s.Sender == me ? s.Boxes : null;
            if (boxes is null) return NodeState.Error(404, "This mailbox sent no such message.");
            foreach (var box in boxes) state.Push(box, new JsonObject { ["type"] = "mail.recall", ["messageId"] = id });
            return Results.Json(new { recalled = boxes.Count });
        });

        // An alias is localPart@ the mailbox's own domain; RENTEMEX_ALIAS_MAX (default 3) caps each mailbox.
        app.MapPost("/api/alias/claim", (HttpRequest request, JsonObject body) =>
        {
            if (state.Authenticate(request) is not { } me) return NodeState.Error(401, "Sign in again.");
            var local = ((string?)body["localPart"] ?? "").Trim().ToLowerInvariant();
            if (local.Length == 0 || !local.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or '_'))
                return NodeState.Error(400, "Choose an alias of letters, digits, dots or dashes.");
            var address = local + "@" + me.Address.Split('@')[1];
            var max = int.TryParse(Environment.GetEnvironmentVariable("RENTEMEX_ALIAS_MAX"), out var cap) ? cap : 3;
            lock (state.Gate)
            {
                if (state.Resolve(address) is not null) return NodeState.Error(409, $"{address} is taken.");
                if (state.Aliases.Values.Count(o => o.Equals(me.Address, StringComparison.OrdinalIgnoreCase)) >= max)
                    return NodeState.Error(403, $"This mailbox already has {max} aliases, the most it can have.");
                state.Aliases[address] = me.Address;
            }
            return Results.Json(new { address });
        });

        app.MapPost("/api/alias/release", (HttpRequest request, JsonObject body) =>
        {
            if (state.Authenticate(request) is not { } me) return NodeState.Error(401, "Sign in again.");
            var address = (string?)body["address"] ?? "";
            if (!Owns(me, address)) return NodeState.Error(404, $"{address} is not an alias of this mailbox.");
            lock (state.Gate) state.Aliases.Remove(address);
            return Results.Json(new { address });
        });

        app.MapPost("/api/alias/name", (HttpRequest request, JsonObject body) =>
        {
            if (state.Authenticate(request) is not { } me) return NodeState.Error(401, "Sign in again.");
            var address = (string?)body["address"] ?? "";
            if (!Owns(me, address)) return NodeState.Error(404, $"{address} is not an alias of this mailbox.");
            return Results.Json(new { address, displayName = (string?)body["displayName"] ?? "" });
        });
    }
}
