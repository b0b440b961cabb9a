/*
 * Sends JSON requests to a node and returns the reply as a JSON object. GetAsync and PostAsync
 * both go through SendAsync, which adds the bearer token and turns an unreachable node or a failed
 * status into an InvalidOperationException with a message fit to show.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RenteMex.Session;

/// <summary>JSON over HTTP to a SELTANIA node. Errors come back as exceptions whose message can be
/// shown as it is.</summary>
public sealed class NodeClient
{
    /// <summary>
    /// Web defaults, camelCase with case-insensitive matching, also used by the hub for
    /// account.json.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// One client shared by every instance; when the 20-second timeout runs out, the request
    /// surfaces as unreachable.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public NodeClient(string baseUrl, string token = "")
    {
        // The trailing slash is dropped because the paths passed in start with "/".
        BaseUrl = baseUrl.TrimEnd('/');
        Token = token;
    }

    public string BaseUrl { get; }
    public string Token { get; set; }

    /// <summary>RENTEMEX_NODE when set, else the hosted domain's node, else the mesh's.</summary>
    public static string ResolveBase(string? hostedDomain) =>
        Environment.GetEnvironmentVariable("RENTEMEX_NODE") is { Length: > 0 } node ? node
        : string.IsNullOrEmpty(hostedDomain) ? "https://seltania.com" : "https://" + hostedDomain;

    public Task<JsonObject> GetAsync(string path) => SendAsync(new HttpRequestMessage(HttpMethod.Get, BaseUrl + path));

    public Task<JsonObject> PostAsync(string path, object body) =>
        SendAsync(new HttpRequestMessage(HttpMethod.Post, BaseUrl + path) { Content = JsonContent.Create(body, options: Json) });

    private async Task<JsonObject> SendAsync(HttpRequestMessage request)
    {
        // With an empty token, as in register, recover and login, no Authorization header is sent.
        if (Token.Length > 0) request.Headers.Authorization = new("Bearer", Token);
        HttpResponseMessage response;
        try { response = await Http.SendAsync(request); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Wraps transport errors and timeouts with the node's base URL.
            throw new InvalidOperationException($"The SELTANIA node at {BaseUrl} cannot be reached.", ex);
        }
        using (response)
        {
            var text = await response.Content.ReadAsStringAsync();
            JsonObject? body = null;
            // An empty body, invalid JSON or a non-object reply leaves body null.
            try { body = text.Length > 0 ? JsonNode.Parse(text) as JsonObject : null; } catch (JsonException) { }
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException(body?["error"]?.GetValue<string>() ?? $"The node answered {(int)response.StatusCode}.");
            // An empty success reply comes back as an empty object, so callers' lookups give null
            // instead of throwing.
            return body ?? new JsonObject();
        }
    }
}
