using System.Text.Json;
using System.Text.Json.Nodes;
using RenteMex.Vault;

namespace RenteMex.Session;

/// <summary>A call of this mailbox while it rings or runs.</summary>
public sealed class CallState
{
    public string Id { get; set; } = "";
    /// <summary>incoming or outgoing.</summary>
    public string Direction { get; set; } = "";
    /// <summary>ringing or connected.</summary>
    public string Status { get; set; } = "";
    /// <summary>voice or video.</summary>
    public string Kind { get; set; } = "voice";
    public string Peer { get; set; } = "";
    public bool IsHub { get; set; }
    /// <summary>The other members of a group call.</summary>
    public List<string> Legs { get; set; } = new();
}

public sealed partial class MailSession
{
    public CallState? ActiveCall { get; private set; }

    /// <summary>chat.group adds a group thread; chat.message files a message from the other side
    /// under its thread (created if missing) as unread. The pump saves and tells the views.</summary>
    private void ApplyChatEvent(string type, JsonObject ev)
    {
        if (type == "chat.group")
        {
            var id = (string?)ev["id"] ?? "";
            if (FindThread(id) is null)
                Store.ChatThreads.Add(new ChatThread
                {
                    Id = id, PeerAddress = id, PeerName = (string?)ev["name"], IsGroup = true, UpdatedAt = Now(),
                    Members = ev["members"]?.Deserialize<List<string>>(NodeClient.Json) ?? new(),
                });
        }
        else if (type == "chat.message" && ev["message"]?.Deserialize<ChatMessage>(NodeClient.Json) is { } message)
        {
            var peer = (string?)ev["peer"] ?? "";
            var thread = FindThread(peer) ?? AddThread(peer, (bool?)ev["group"] ?? false);
            message.ThreadId = thread.Id;
            message.Outgoing = false;
            Store.ChatMessages.Add(message);
            Touch(thread, message);
            thread.Unread++;
        }
    }

    /// <summary>call.ring starts an incoming call unless one is live; call.answer connects the
    /// caller; call.end ends it here too.</summary>
    private void ApplyCallEvent(string type, JsonObject ev)
    {
        var id = (string?)ev["id"] ?? "";
        if (type == "call.ring")
            ActiveCall ??= NewCall(id, "incoming", (string?)ev["kind"] ?? "voice", (string?)ev["peer"] ?? "", ev);
        else if (ActiveCall?.Id != id) return;
        else if (type == "call.answer" && ActiveCall.Direction == "outgoing") ActiveCall.Status = "connected";
        else if (type == "call.end") EndLocally();
    }

    public void UpsertContact(MailContact contact)
    {
        Store.Contacts.RemoveAll(c => c.Address.Equals(contact.Address, StringComparison.OrdinalIgnoreCase));
        Store.Contacts.Add(contact);
        Commit();
    }

    public void DeleteContact(string address)
    {
        Store.Contacts.RemoveAll(c => c.Address.Equals(address, StringComparison.OrdinalIgnoreCase));
        Commit();
    }

    public ChatThread EnsureChatThread(string peerAddress)
    {
        if (FindThread(peerAddress) is { } thread) return thread;
        thread = AddThread(peerAddress, false);
        Commit();
        return thread;
    }

    /// <summary>A thread with yourself, kept on this PC only.</summary>
    public ChatThread EnsureNotesToSelf()
    {
        if (FindThread(Address) is { } thread) return thread;
        thread = new ChatThread { Id = "self_" + NewId(), PeerAddress = Address, PeerName = "Notes", UpdatedAt = Now() };
        Store.ChatThreads.Add(thread);
        Commit();
        return thread;
    }

    public void MarkChatRead(string peerAddress)
    {
        if (FindThread(peerAddress) is not { } thread) return;
        thread.Unread = 0;
        Commit();
    }

    /// <summary>To a peer or a group through the node, to yourself only into the vault; stored as
    /// outgoing once the node took it.</summary>
    public async Task SendChatAsync(string peer, string text, IEnumerable<MailAttachment>? attachments = null)
    {
        var thread = FindThread(peer) ?? AddThread(peer, false);
        var message = new ChatMessage
        {
            Id = "cm_" + NewId(), ThreadId = thread.Id, SenderAddress = Address, SenderName = DisplayName,
            Text = text, Attachments = attachments?.ToList() ?? new(), Outgoing = true, CreatedAt = Now(),
        };
        if (!peer.Equals(Address, StringComparison.OrdinalIgnoreCase))
            await Node.PostAsync("/api/chat/send", new { to = thread.PeerAddress, message });
        Store.ChatMessages.Add(message);
        Touch(thread, message);
        Commit();
    }

    /// <summary>The node makes the group and gives every other member its thread; ours is added here.</summary>
    public async Task CreateGroupAsync(string name, IEnumerable<string> members)
    {
        var reply = await Node.PostAsync("/api/chat/group", new { name, members });
        ApplyChatEvent("chat.group", reply);
        Commit();
    }

    /// <summary>Rings a peer, or the other members of a group, through the node.</summary>
    public async Task StartCallAsync(string peer, string kind)
    {
        var reply = await Node.PostAsync("/api/call/start", new { peer, kind });
        ActiveCall = NewCall((string?)reply["id"] ?? "", "outgoing", kind, peer, reply);
        Commit();
    }

    public async Task AnswerCallAsync()
    {
        if (ActiveCall is not { Direction: "incoming", Status: "ringing" } call) return;
        await Node.PostAsync("/api/call/answer", new { id = call.Id });
        call.Status = "connected";
        Commit();
    }

    /// <summary>Ends the call here even when the node cannot be told.</summary>
    public async Task EndCallAsync(CancellationToken cancellationToken)
    {
        if (ActiveCall is not { } call) return;
        try { await Node.PostAsync("/api/call/end", new { id = call.Id }).WaitAsync(cancellationToken); }
        finally
        {
            EndLocally();
            Commit();
        }
    }

    private CallState NewCall(string id, string direction, string kind, string peer, JsonObject info)
    {
        var isHub = (bool?)info["isHub"] ?? false;
        var members = info["members"]?.Deserialize<List<string>>(NodeClient.Json) ?? new();
        return new CallState
        {
            Id = id, Direction = direction, Status = "ringing", Kind = kind, Peer = peer, IsHub = isHub,
            Legs = isHub ? members.Where(m => !m.Equals(Address, StringComparison.OrdinalIgnoreCase)).ToList() : new(),
        };
    }

    /// <summary>The ended status stays in Status for the call banner's hold.</summary>
    private void EndLocally()
    {
        ActiveCall = null;
        Status = "Call ended";
    }

    private ChatThread? FindThread(string peerAddress) =>
        Store.ChatThreads.FirstOrDefault(t => t.PeerAddress.Equals(peerAddress, StringComparison.OrdinalIgnoreCase));

    private ChatThread AddThread(string peerAddress, bool isGroup)
    {
        var thread = new ChatThread { Id = "chat_" + NewId(), PeerAddress = peerAddress, IsGroup = isGroup, UpdatedAt = Now() };
        Store.ChatThreads.Add(thread);
        return thread;
    }

    /// <summary>The rail shows the newest message; a file-only one previews as its file names.</summary>
    private static void Touch(ChatThread thread, ChatMessage message)
    {
        thread.LastPreview = message.Text.Length > 0 ? message.Text : string.Join(", ", message.Attachments.Select(a => a.Name));
        thread.UpdatedAt = message.CreatedAt;
    }

    private static string NewId() => Guid.NewGuid().ToString("N")[..16];
}
