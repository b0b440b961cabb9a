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

    private void ApplyChatEvent(string type, JsonObject ev) { }
    private void ApplyCallEvent(string type, JsonObject ev) { }

    public void UpsertContact(MailContact contact) => throw new NotImplementedException();
    public void DeleteContact(string address) => throw new NotImplementedException();
    public ChatThread EnsureChatThread(string peerAddress) => throw new NotImplementedException();
    public ChatThread EnsureNotesToSelf() => throw new NotImplementedException();
    public void MarkChatRead(string peerAddress) => throw new NotImplementedException();
    public Task SendChatAsync(string peer, string text, IEnumerable<MailAttachment>? attachments = null) => throw new NotImplementedException();
    public Task CreateGroupAsync(string name, IEnumerable<string> members) => throw new NotImplementedException();
    public Task StartCallAsync(string peer, string kind) => throw new NotImplementedException();
    public Task AnswerCallAsync() => throw new NotImplementedException();
    public Task EndCallAsync(CancellationToken cancellationToken) => throw new NotImplementedException();
}
