using System.Text.Json.Nodes;
using RenteMex.Vault;

namespace RenteMex.Session;

public sealed partial class MailSession
{
    public int UnreadCount => throw new NotImplementedException();
    public IEnumerable<MailConversation> VisibleConversations => throw new NotImplementedException();
    public IReadOnlyList<MailDraft> VisibleDrafts => throw new NotImplementedException();
    public IEnumerable<string> FromAddresses => throw new NotImplementedException();
    public bool CanUndoSend => false;

    private Task<bool> BeforeSyncAsync() => Task.FromResult(false);
    private bool AfterSync() => false;
    private Task AfterSyncAsync() => Task.CompletedTask;
    private void ApplyMailEvent(string type, JsonObject ev) { }

    public MailConversation? Conversation(string threadId) => throw new NotImplementedException();
    public Dictionary<string, int> FolderCounts() => throw new NotImplementedException();
    public void MoveThreads(IEnumerable<string> threadIds, string target) => throw new NotImplementedException();
    public void MarkThreadRead(string threadId, bool unread) => throw new NotImplementedException();
    public void ToggleStar(string threadId) => throw new NotImplementedException();
    public void MuteThread(string threadId, bool muted) => throw new NotImplementedException();
    public void SnoozeThread(string threadId, TimeSpan due) => throw new NotImplementedException();
    public void ToggleLabel(string threadId, string folderId) => throw new NotImplementedException();
    public void PermanentlyDeleteThread(string threadId) => throw new NotImplementedException();
    public void EmptyTrash() => throw new NotImplementedException();
    public void CreateFolder(string name) => throw new NotImplementedException();
    public void RenameFolder(string folderId, string name) => throw new NotImplementedException();
    public void RemoveFolder(string folderId) => throw new NotImplementedException();
    public void SaveDraft(MailDraft draft) => throw new NotImplementedException();
    public void DeleteDraft(string draftId) => throw new NotImplementedException();
    public Task SendAsync(string from, IEnumerable<string> to, IEnumerable<string> cc, IEnumerable<string> bcc, string subject, string html,
        string threadId = "", string replaceDraftId = "", long sendAt = 0, List<MailAttachment>? attachments = null) => throw new NotImplementedException();
    public void UndoSend() => throw new NotImplementedException();
    public Task RecallAsync(string messageId) => throw new NotImplementedException();
    public void BlockSender(string address) => throw new NotImplementedException();
    public void UnblockSender(string address) => throw new NotImplementedException();
    public void AddRule(MailRule rule) => throw new NotImplementedException();
    public void SetVacation(bool enabled, DateTimeOffset start, DateTimeOffset end, string subject, string body) => throw new NotImplementedException();
    public void SetAutoPurgeTrash(int days) => throw new NotImplementedException();
    public Task ClaimAliasAsync(string localPart) => throw new NotImplementedException();
    public Task ReleaseAliasAsync(string address) => throw new NotImplementedException();
    public Task SetAliasDisplayNameAsync(string address, string displayName) => throw new NotImplementedException();
    public string DeviceLinkUrl() => throw new NotImplementedException();
    public static string ExtractUnsubscribe(JsonObject body) => throw new NotImplementedException();
    public static MailAttachment AttachmentFromFile(string path) => throw new NotImplementedException();
}

public static class MailConversationSequence
{
    extension(IEnumerable<MailConversation> conversations)
    {
        /// <summary>The views ask a filtered conversation sequence for its Count.</summary>
        public int Count => Enumerable.Count(conversations);
    }
}
