// Stand-in for the SELTANIA node: its mailboxes, their event queues and the account endpoints.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace SeltaniaNode;

public sealed class Mailbox
{
    public string Address { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Token { get; set; } = "";
    public string Password { get; set; } = "";
    public string Identity { get; set; } = "";
    public string Credential { get; set; } = "";
    /// <summary>Everything delivered to this mailbox, in order; a client's sync cursor indexes it.</summary>
    public List<JsonObject> Events { get; } = new();
}

public sealed class NodeState
{
    public readonly object Gate = new();
    public Dictionary<string, Mailbox> Mailboxes { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Alias address → owning mailbox address.</summary>
    public Dictionary<string, string> Aliases { get; } = new(StringComparer.OrdinalIgnoreCase);

    public void Add(Mailbox box)
    {
        lock (Gate) Mailboxes[box.Address] = box;
    }

    /// <summary>The mailbox an address reaches, directly or through an alias.</summary>
    public Mailbox? Resolve(string address)
    {
        lock (Gate)
            return Mailboxes.GetValueOrDefault(address)
                ?? (Aliases.TryGetValue(address, out var owner) ? Mailboxes.GetValueOrDefault(owner) : null);
    }

    public Mailbox? Authenticate(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ")) return null;
        var token = header["Bearer ".Length..];
        lock (Gate) return Mailboxes.Values.FirstOrDefault(m => m.Token.Length > 0 && m.Token == token);
    }

    public void Push(Mailbox box, JsonObject ev)
    {
        lock (Gate) box.Events.Add(ev);
    }

    public static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);

    public static string NewToken() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
}

public static class AccountApi
{
    public static void MapAccounts(this WebApplication app, NodeState state)
    {
        app.MapPost("/api/mesh/register", (JsonObject body) =>
        {
            var username = ((string?)body["username"] ?? "").Trim().ToLowerInvariant();
            // The purchase check: this stand-in knows no valid premium code.
            if (!string.IsNullOrEmpty((string?)body["premiumCode"])) return NodeState.Error(402, "That premium code is not valid.");
            if (username.Length == 0 || !username.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or '_'))
                return NodeState.Error(400, "Choose a name of letters, digits, dots or dashes.");
            var box = new Mailbox
            {
                Address = username + "@seltania.com", DisplayName = (string?)body["displayName"] ?? "",
                Identity = (string?)body["identity"] ?? "", Credential = (string?)body["credential"] ?? "", Token = NodeState.NewToken(),
            };
            lock (state.Gate)
            {
                if (state.Resolve(box.Address) is not null) return NodeState.Error(409, $"The name {username} is taken.");
                state.Add(box);
            }
            return Results.Json(new { address = box.Address, token = box.Token });
        });
        app.MapPost("/api/mesh/recover", (JsonObject body) =>
        {
            Mailbox? box;
            lock (state.Gate)
                box = state.Mailboxes.Values.FirstOrDefault(m => m.Identity.Length > 0 && m.Identity == (string?)body["identity"] && m.Credential == (string?)body["credential"]);
            if (box is null) return NodeState.Error(404, "No SELTANIA identity belongs to these words.");
            return Results.Json(new { address = box.Address, displayName = box.DisplayName, token = box.Token });
        });
        app.MapPost("/api/hosted/login", (JsonObject body) =>
        {
            var box = state.Resolve((string?)body["address"] ?? "");
            if (box is null || box.Password.Length == 0 || box.Password != (string?)body["password"])
                return NodeState.Error(401, "Wrong address or password.");
            lock (state.Gate) if (box.Token.Length == 0) box.Token = NodeState.NewToken();
            return Results.Json(new { address = box.Address, displayName = box.DisplayName, token = box.Token });
        });
        // The events delivered to this mailbox since the client's cursor.
        app.MapGet("/api/sync", (HttpRequest request, int cursor) =>
        {
            if (state.Authenticate(request) is not { } box) return NodeState.Error(401, "Sign in again.");
            lock (state.Gate)
                return Results.Json(new { cursor = box.Events.Count, events = new JsonArray(box.Events.Skip(cursor).Select(e => (JsonNode)e.DeepClone()).ToArray()) });
        });
    }
}
