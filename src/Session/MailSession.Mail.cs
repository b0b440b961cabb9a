/*
 * Keeps one mailbox's mail in its vault store: views that sort messages into folders, threads and
 * counts, and user actions that change messages, drafts, labels, blocking, rules, vacation, trash
 * purging and aliases, most of them ending in Commit to save and notify the views. Outgoing mail
 * is only queued here by QueueMail, into "outbox" for the undo window or "scheduled" for later.
 * SendDueMailAsync runs before and after each sync pass and posts whatever is due to the node.
 * Incoming node events reach ApplyMailEvent. Which folder a message shows in is worked out by
 * InMailFolder from its Trash, SnoozedUntil, Starred, Folder and label fields.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using RenteMex.Linux;
using RenteMex.Linux.Views;
using RenteMex.Vault;

namespace RenteMex.Session;

public sealed partial class MailSession
{
    /// <summary>
    /// 8000 ms, so an immediate send sits in the outbox with SendAt = Now() + 8000; CanUndoSend and
    /// UndoSend look for outbox messages whose SendAt is still in the future.
    /// </summary>
    private const long UndoWindowMs = 8000;
    /// <summary>
    /// The keys FolderCounts reports besides custom labels; "outbox" is not among them.
    /// </summary>
    private static readonly string[] SystemFolders = ["inbox", "starred", "snoozed", "scheduled", "sent", "drafts", "archive", "junk", "trash"];

    /// <summary>
    /// Counts messages, not threads; InMailFolder leaves out snoozed and trashed inbox messages.
    /// </summary>
    public int UnreadCount => Store.Messages.Count(m => !m.Read && InMailFolder(m, "inbox"));

    /// <summary>The current folder's messages grouped into threads, newest first, filtered by Search.</summary>
    public IEnumerable<MailConversation> VisibleConversations =>
        Store.Messages.Where(m => InMailFolder(m, Folder)).GroupBy(m => m.ThreadId)
            .Select(g => new MailConversation(g.Key, g.ToList()) { AliasChip = AliasChipOf(g) })
            .Where(c => c.Messages.Any(MatchesSearch))
            .OrderByDescending(c => c.SortAt).ToList();

    /// <summary>
    /// Not narrowed by Folder or Search.
    /// </summary>
    public IReadOnlyList<MailDraft> VisibleDrafts => Store.Drafts.OrderByDescending(d => d.UpdatedAt).ToList();
    /// <summary>
    /// The account's own address comes first, then the aliases in store order.
    /// </summary>
    public IEnumerable<string> FromAddresses => Store.Aliases.Select(a => a.Address).Prepend(Address);
    /// <summary>
    /// Now() is read again on each access, so this turns false once the window has passed, even
    /// before any sync runs.
    /// </summary>
    public bool CanUndoSend => Store.Messages.Any(m => m.Folder == "outbox" && m.SendAt > Now());

    /// <summary>
    /// Due mail goes out before the node's events are fetched; the bool tells CatchUpAsync whether
    /// the pass changed anything.
    /// </summary>
    private Task<bool> BeforeSyncAsync() => SendDueMailAsync();
    // Automatic replies queued while applying this pass go out at once.
    private Task AfterSyncAsync() => SendDueMailAsync();

    /// <summary>Hands the queued messages whose time has come to the node; they land in Sent.</summary>
    private async Task<bool> SendDueMailAsync()
    {
        // Filled on the UI thread, where the views read the vault.
        var due = new List<MailMessage>();
        // Covers immediate sends whose undo window is over and scheduled ones whose time has come;
        // trashed messages stay put.
        await OnUi(() => due = Store.Messages.Where(m => m.Folder is "outbox" or "scheduled" && !m.Trash && m.SendAt <= Now()).ToList());
        foreach (var m in due)
        {
            // Posts one at a time; if a post throws, the loop stops, and that message and the rest
            // keep their folder and are picked up on a later pass.
            await Node.PostAsync("/api/mail/send", new
            {
                message = new { m.Id, m.ThreadId, m.FromName, m.FromAddress, m.To, m.Cc, m.Bcc, m.Subject, m.Html, m.Text, m.Attachments, m.CreatedAt },
            });
            // Moved and saved only after the node accepted it, one at a time, so an error later in
            // the loop keeps the moves already made.
            await OnUi(() => { m.Folder = "sent"; Store.Save(); });
        }
        // True when at least one message was due.
        return due.Count > 0;
    }

    /// <summary>Wakes snoozed threads that are due and purges old trash.</summary>
    private bool AfterSync()
    {
        // Now() is read once, so the wake and purge tests in this pass share one instant.
        var now = Now();
        var woke = Store.Messages.Where(m => m.SnoozedUntil > 0 && m.SnoozedUntil <= now).ToList();
        // A woken message lands in the inbox unread, whatever folder it was in before.
        foreach (var m in woke) { m.SnoozedUntil = 0; m.Folder = "inbox"; m.Read = false; }
        var days = Store.Settings.AutoPurgeTrashAfterDays;
        // Age limit in ms; for example, 30 days gives 30 × 86,400,000 = 2,592,000,000. A value of
        // 0 or less turns purging off.
        var purged = days > 0 ? Store.Messages.RemoveAll(m => m.Trash && m.TrashedAt < now - days * 86_400_000L) : 0;
        // Tells CatchUpAsync whether the store needs saving.
        return woke.Count + purged > 0;
    }

    /// <summary>
    /// Handles "mail.recall" and "mail.new"; any other mail event type is ignored.
    /// </summary>
    private void ApplyMailEvent(string type, JsonObject ev)
    {
        if (type == "mail.recall")
        {
            // Removes only received copies with that id; the account's own outgoing copies stay.
            Store.Messages.RemoveAll(m => m.Id == (string?)ev["messageId"] && !m.Outgoing);
            return;
        }
        // Returns if there is no message object or it fails to deserialize.
        if (type != "mail.new" || ev["message"] is not { } node || JsonSerializer.Deserialize<MailMessage>(node, NodeClient.Json) is not { } m) return;
        // A repeated id is dropped, so applying the same event twice adds nothing; blocked senders
        // are dropped without being stored, whatever their case.
        if (Store.Messages.Any(x => x.Id == m.Id) || Store.Settings.BlockedSenders.Contains(m.FromAddress, StringComparer.OrdinalIgnoreCase)) return;
        // The first rule whose non-empty FromContains occurs in the sender address wins, so rule
        // order matters.
        var rule = Store.Settings.Rules.FirstOrDefault(r => r.FromContains.Length > 0 && m.FromAddress.Contains(r.FromContains, StringComparison.OrdinalIgnoreCase));
        // A "trash" rule only sets the Trash flag and leaves Folder as it was; other MoveTo values
        // do nothing.
        if (rule?.MoveTo == "trash") { m.Trash = true; m.TrashedAt = Now(); }
        else if (rule?.MoveTo == "archive") m.Folder = "archive";
        // Checked before the add, so a thread counts as muted only through a message already
        // stored; the new one is archived and marked read.
        if (Store.Messages.Any(x => x.ThreadId == m.ThreadId && x.Muted)) { m.Muted = true; m.Folder = "archive"; m.Read = true; }
        Store.Messages.Add(m);

        // Every condition must hold: vacation on, now within StartAt..EndAt, message not trashed,
        // sender not this account or an alias, and sender not answered yet.
        var away = Store.Settings.Vacation;
        var now = Now();
        if (away.Enabled && now >= away.StartAt && now <= away.EndAt && !m.Trash && !IsMine(m.FromAddress)
            && !away.RepliedTo.Contains(m.FromAddress, StringComparer.OrdinalIgnoreCase))
        {
            // Recorded before queuing, so each sender gets one reply while these settings last.
            away.RepliedTo.Add(m.FromAddress);
            // Queued in the outbox with SendAt = now, so it is due at once and AfterSyncAsync
            // sends it in the same pass; with no vacation subject it uses "Re: " plus the incoming
            // subject.
            QueueMail(Address, [m.FromAddress], [], [], away.Subject.Length > 0 ? away.Subject : "Re: " + m.Subject, away.Html, m.ThreadId, "outbox", now, null);
        }
    }

    /// <summary>
    /// Null for an unknown thread; unlike VisibleConversations it takes every message of the
    /// thread, whatever the folder or Search.
    /// </summary>
    public MailConversation? Conversation(string threadId)
    {
        var messages = ThreadMessages(threadId);
        return messages.Count == 0 ? null : new MailConversation(threadId, messages) { AliasChip = AliasChipOf(messages) };
    }

    /// <summary>System folders count unread mail, Drafts and Scheduled what they hold; labels are "custom:&lt;id&gt;".</summary>
    public Dictionary<string, int> FolderCounts()
    {
        // Starts every key, system folder and "custom:<id>" label alike, with its unread count.
        var counts = SystemFolders.Concat(Store.Folders.Select(f => "custom:" + f.Id))
            .ToDictionary(k => k, k => Store.Messages.Count(m => !m.Read && InMailFolder(m, k)));
        // Drafts and Scheduled then get totals instead; queued messages are created with Read =
        // true, so an unread count for Scheduled would stay 0.
        counts["drafts"] = Store.Drafts.Count;
        counts["scheduled"] = Store.Messages.Count(m => InMailFolder(m, "scheduled"));
        return counts;
    }

    /// <summary>
    /// Targets other than a label, "trash", "archive", "inbox" or "junk" change nothing, but the
    /// store is still committed.
    /// </summary>
    public void MoveThreads(IEnumerable<string> threadIds, string target)
    {
        // A set, so repeated thread ids are handled once.
        var ids = threadIds.ToHashSet();
        foreach (var m in Store.Messages.Where(m => ids.Contains(m.ThreadId)))
        {
            // Dropping onto a label applies the label.
            if (target.StartsWith("custom:")) { if (!HasLabel(m, target[7..])) m.CustomFolderIds.Add(target[7..]); }
            else if (target == "trash") { m.Trash = true; m.TrashedAt = Now(); }
            else if (target is "archive" or "inbox" or "junk")
            {
                // Moving out of trash just clears the flag; TrashedAt keeps its old value.
                m.Trash = false;
                // Own copies stay in Sent.
                if (!m.Outgoing) m.Folder = target;
            }
        }
        Commit();
    }

    /// <summary>
    /// Pass unread = true to mark the thread unread.
    /// </summary>
    public void MarkThreadRead(string threadId, bool unread)
    {
        foreach (var m in ThreadMessages(threadId)) m.Read = !unread;
        Commit();
    }

    public void ToggleStar(string threadId)
    {
        var messages = ThreadMessages(threadId);
        // Stars every message when none is starred, otherwise clears every star.
        var on = !messages.Any(m => m.Starred);
        foreach (var m in messages) m.Starred = on;
        Commit();
    }

    public void MuteThread(string threadId, bool muted)
    {
        foreach (var m in ThreadMessages(threadId)) m.Muted = muted;
        Commit();
    }

    public void SnoozeThread(string threadId, TimeSpan due)
    {
        // Absolute wake time in ms; for example, a 2-hour TimeSpan gives Now() + 7,200,000.
        var until = Now() + (long)due.TotalMilliseconds;
        // Own outgoing copies are not snoozed, so they stay visible in Sent.
        foreach (var m in ThreadMessages(threadId).Where(m => !m.Outgoing)) m.SnoozedUntil = until;
        Commit();
    }

    public void ToggleLabel(string threadId, string folderId)
    {
        var messages = ThreadMessages(threadId);
        // Toggles the whole thread at once: if any message has the label, every message loses it.
        var had = messages.Any(m => HasLabel(m, folderId));
        foreach (var m in messages)
        {
            // Removing before adding keeps a message from holding the id twice and clears the
            // single CustomFolderId field as well.
            RemoveLabel(m, folderId);
            if (!had) m.CustomFolderIds.Add(folderId);
        }
        Commit();
    }

    public void PermanentlyDeleteThread(string threadId)
    {
        // Only the thread's trashed messages are deleted; copies still in other folders stay.
        Store.Messages.RemoveAll(m => m.ThreadId == threadId && m.Trash);
        Commit();
    }

    public void EmptyTrash()
    {
        Store.Messages.RemoveAll(m => m.Trash);
        Commit();
    }

    public void CreateFolder(string name)
    {
        // An empty id excludes no folder from the duplicate-name check.
        CheckLabelName(name, "");
        // The id is "fld_" plus the first 12 hex digits of a new Guid; the stored name is trimmed.
        Store.Folders.Add(new MailFolder { Id = "fld_" + Guid.NewGuid().ToString("N")[..12], Name = name.Trim() });
        Commit();
    }

    public void RenameFolder(string folderId, string name)
    {
        CheckLabelName(name, folderId);
        // An unknown id is ignored.
        if (Store.Folders.FirstOrDefault(f => f.Id == folderId) is { } folder) folder.Name = name.Trim();
        Commit();
    }

    public void RemoveFolder(string folderId)
    {
        Store.Folders.RemoveAll(f => f.Id == folderId);
        // Every message loses the label, and a view showing it falls back to the inbox.
        foreach (var m in Store.Messages) RemoveLabel(m, folderId);
        if (Folder == "custom:" + folderId) Folder = "inbox";
        Commit();
    }

    public void SaveDraft(MailDraft draft)
    {
        // Save by replacing: any draft with the same Id is removed, then this one is appended.
        Store.Drafts.RemoveAll(d => d.Id == draft.Id);
        Store.Drafts.Add(draft);
        Commit();
    }

    public void DeleteDraft(string draftId)
    {
        Store.Drafts.RemoveAll(d => d.Id == draftId);
        Commit();
    }

    /// <summary>Queues the message: in the outbox for the undo window, or in Scheduled until sendAt;
    /// the sync pass hands it to the node.</summary>
    public Task SendAsync(string from, IEnumerable<string> to, IEnumerable<string> cc, IEnumerable<string> bcc, string subject, string html,
        string threadId = "", string replaceDraftId = "", long sendAt = 0, List<MailAttachment>? attachments = null)
    {
        // The recipient sequences are read once here.
        List<string> toList = [.. to], ccList = [.. cc], bccList = [.. bcc];
        // Throws before anything is queued or the draft is removed.
        if (toList.Count + ccList.Count + bccList.Count == 0) throw new InvalidOperationException("Add at least one recipient.");
        // A sendAt of 0 or in the past is an immediate send; for example, sendAt = 0 goes to
        // "outbox" with SendAt = Now() + 8000.
        var scheduled = sendAt > Now();
        QueueMail(from, toList, ccList, bccList, subject, html, threadId, scheduled ? "scheduled" : "outbox",
            scheduled ? sendAt : Now() + UndoWindowMs, attachments);
        // The draft is removed only after the message is queued.
        if (replaceDraftId.Length > 0) Store.Drafts.RemoveAll(d => d.Id == replaceDraftId);
        Commit();
        // Nothing is awaited here; the next sync pass does the sending.
        return Task.CompletedTask;
    }

    /// <summary>Takes the newest message still inside its undo window back into Drafts.</summary>
    public void UndoSend()
    {
        // Only the newest outbox message still in its window, by CreatedAt; scheduled messages are
        // not taken back here.
        var m = Store.Messages.Where(m => m.Folder == "outbox" && m.SendAt > Now()).MaxBy(m => m.CreatedAt);
        if (m is null) return;
        Store.Messages.Remove(m);
        // The new draft gets the message's From, To, Cc, Subject, Html and ThreadId, with a "dft_"
        // id of 16 hex digits.
        Store.Drafts.Add(new MailDraft
        {
            Id = "dft_" + Guid.NewGuid().ToString("N")[..16], From = m.FromAddress, To = string.Join(", ", m.To), Cc = string.Join(", ", m.Cc),
            Subject = m.Subject, Html = m.Html, ThreadId = m.ThreadId, UpdatedAt = Now(),
        });
        Commit();
    }

    /// <summary>
    /// Only asks the node; the local store is not changed.
    /// </summary>
    public Task RecallAsync(string messageId) => Node.PostAsync("/api/mail/recall", new { messageId });

    public void BlockSender(string address)
    {
        address = address.Trim();
        // A blank or already-blocked address, in any case, returns without committing.
        if (address.Length == 0 || Store.Settings.BlockedSenders.Contains(address, StringComparer.OrdinalIgnoreCase)) return;
        Store.Settings.BlockedSenders.Add(address);
        Commit();
    }

    public void UnblockSender(string address)
    {
        // Matches in any case but does not trim, unlike BlockSender.
        Store.Settings.BlockedSenders.RemoveAll(b => b.Equals(address, StringComparison.OrdinalIgnoreCase));
        Commit();
    }

    public void AddRule(MailRule rule)
    {
        // Appended last, so earlier rules win in ApplyMailEvent.
        Store.Settings.Rules.Add(rule);
        Commit();
    }

    /// <summary>A new vacation forgets who was already answered.</summary>
    public void SetVacation(bool enabled, DateTimeOffset start, DateTimeOffset end, string subject, string body)
    {
        // Start and end become Unix ms to compare with Now(); the plain-text body is HTML-encoded
        // and wrapped in one paragraph.
        Store.Settings.Vacation = new VacationSettings
        {
            Enabled = enabled, StartAt = start.ToUnixTimeMilliseconds(), EndAt = end.ToUnixTimeMilliseconds(),
            Subject = subject, Html = "<p>" + WebUtility.HtmlEncode(body) + "</p>",
        };
        Commit();
    }

    public void SetAutoPurgeTrash(int days)
    {
        // 0 turns off the purge in AfterSync.
        Store.Settings.AutoPurgeTrashAfterDays = days;
        Commit();
    }

    public async Task ClaimAliasAsync(string localPart)
    {
        // The node picks the final address; if the call throws, nothing local changes.
        var reply = await Node.PostAsync("/api/alias/claim", new { localPart });
        Store.Aliases.Add(new MailAlias { Address = (string)reply["address"]! });
        Commit();
    }

    public async Task ReleaseAliasAsync(string address)
    {
        // The alias is removed locally only after the node call returns.
        await Node.PostAsync("/api/alias/release", new { address });
        Store.Aliases.RemoveAll(a => a.Address.Equals(address, StringComparison.OrdinalIgnoreCase));
        Commit();
    }

    public async Task SetAliasDisplayNameAsync(string address, string displayName)
    {
        await Node.PostAsync("/api/alias/name", new { address, displayName });
        // Renamed locally only after the node accepts, matching the address in any case.
        foreach (var a in Store.Aliases.Where(a => a.Address.Equals(address, StringComparison.OrdinalIgnoreCase))) a.DisplayName = displayName;
        Commit();
    }

    /// <summary>What a phone scans to join: the node, the address and a one-time code, never the words or the token.</summary>
    public string DeviceLinkUrl() =>
        $"{Node.BaseUrl}/join?address={Uri.EscapeDataString(Address)}&code={Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16))}";

    /// <summary>The href of a link whose text or URL mentions unsubscribe, else a URL or mailto: after
    /// the word unsubscribe in the text, else "".</summary>
    public static string ExtractUnsubscribe(JsonObject body)
    {
        // A missing html or text field reads as empty.
        var html = (string?)body["html"] ?? "";
        var text = (string?)body["text"] ?? "";
        // Captures the quoted href and the link text; the first link where either one mentions
        // "unsubscribe" wins.
        foreach (Match a in Regex.Matches(html, @"<a\b[^>]*\bhref\s*=\s*[""']([^""']+)[""'][^>]*>(.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
            if ((a.Groups[1].Value + " " + a.Groups[2].Value).Contains("unsubscribe", StringComparison.OrdinalIgnoreCase))
                return WebUtility.HtmlDecode(a.Groups[1].Value);
        // With no plain text, the HTML has its tags turned into spaces and its entities decoded.
        if (text.Length == 0) text = WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]+>", " "));
        // The lazy ".*?" takes the first http(s) or mailto: link after the first "unsubscribe".
        var found = Regex.Match(text, @"unsubscribe.*?((?:https?://|mailto:)[^\s<>""]+)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        // Trailing ". , ) ;" are trimmed, so a link that ends a sentence with ")." loses both
        // characters.
        return found.Success ? found.Groups[1].Value.TrimEnd('.', ',', ')', ';') : "";
    }

    public static MailAttachment AttachmentFromFile(string path)
    {
        // Reads the whole file into memory; Size is the raw byte count, before base64.
        var bytes = File.ReadAllBytes(path);
        // The type comes from the lower-cased extension, and unknown extensions get
        // application/octet-stream.
        return new MailAttachment
        {
            Name = Path.GetFileName(path),
            Type = Path.GetExtension(path).ToLowerInvariant() switch
            {
                ".pdf" => "application/pdf",
                ".png" => "image/png",
                ".jpg" or ".jpeg" => "image/jpeg",
                ".gif" => "image/gif",
                ".txt" => "text/plain",
                ".csv" => "text/csv",
                ".zip" => "application/zip",
                ".ics" => "text/calendar",
                _ => "application/octet-stream",
            },
            Size = bytes.Length,
            DataB64 = Convert.ToBase64String(bytes),
        };
    }

    private void QueueMail(string from, List<string> to, List<string> cc, List<string> bcc, string subject, string html,
        string threadId, string folder, long sendAt, List<MailAttachment>? attachments)
    {
        // The from address is matched to an alias in any case; with no match the message goes out
        // from the account's own address.
        var alias = Store.Aliases.FirstOrDefault(a => a.Address.Equals(from, StringComparison.OrdinalIgnoreCase));
        // An empty threadId starts a new "thr_" thread; the sender name is the alias's display
        // name when it has one, else the account's. Outgoing and Read are set, so the message
        // never counts as unread.
        Store.Messages.Add(new MailMessage
        {
            Id = "msg_" + Guid.NewGuid().ToString("N"),
            ThreadId = threadId.Length > 0 ? threadId : "thr_" + Guid.NewGuid().ToString("N"),
            FromName = alias is { DisplayName.Length: > 0 } ? alias.DisplayName : DisplayName,
            FromAddress = alias?.Address ?? Address,
            To = to, Cc = cc, Bcc = bcc, Subject = subject, Html = html, Attachments = attachments ?? new(),
            // A scheduled message is dated when it goes out.
            CreatedAt = folder == "scheduled" ? sendAt : Now(),
            Folder = folder, SendAt = sendAt, Outgoing = true, Read = true,
        });
    }

    /// <summary>
    /// A copy, so callers can change messages while they loop over it.
    /// </summary>
    private List<MailMessage> ThreadMessages(string threadId) => Store.Messages.Where(m => m.ThreadId == threadId).ToList();

    private static bool InMailFolder(MailMessage m, string key)
    {
        // Trash excludes everything else: a trashed message appears only under "trash", and
        // "trash" holds only trashed messages.
        if (key == "trash" || m.Trash) return key == "trash" && m.Trash;
        // Worked out live against Now(), so a due snooze reappears even before AfterSync clears
        // it.
        var snoozed = m.SnoozedUntil > Now();
        // Inbox and Archive hide snoozed mail, Starred spans folders, labels are matched by id,
        // and any other key, such as "sent", "junk" or "scheduled", is compared with Folder
        // directly.
        return key switch
        {
            "inbox" or "archive" => m.Folder == key && !snoozed,
            "starred" => m.Starred,
            "snoozed" => snoozed,
            _ when key.StartsWith("custom:") => HasLabel(m, key[7..]),
            _ => m.Folder == key,
        };
    }

    /// <summary>
    /// A label may sit in the single CustomFolderId field or in the CustomFolderIds list.
    /// </summary>
    private static bool HasLabel(MailMessage m, string folderId) => m.CustomFolderId == folderId || m.CustomFolderIds.Contains(folderId);

    private static void RemoveLabel(MailMessage m, string folderId)
    {
        m.CustomFolderIds.Remove(folderId);
        // Both places are cleared, so HasLabel is false afterwards.
        if (m.CustomFolderId == folderId) m.CustomFolderId = "";
    }

    private void CheckLabelName(string name, string folderId)
    {
        // Checked in trimmed form, the form the callers store.
        name = name.Trim();
        if (name.Length == 0) throw new ArgumentException("Give the label a name.");
        if (MainWindow.ReservedNames.Contains(name)) throw new ArgumentException($"{name} is a system folder. Pick another name.");
        // The folder being renamed is left out, so it may keep its own name or change only its
        // case.
        if (Store.Folders.Any(f => f.Id != folderId && f.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            throw new ArgumentException($"There is already a label named {name}.");
    }

    private bool MatchesSearch(MailMessage m)
    {
        // An empty query matches every message.
        var q = Search.Trim();
        // Case-insensitive substring search over subject, sender name, sender address and
        // HtmlText.FullText(m).
        return q.Length == 0 || new[] { m.Subject, m.FromName, m.FromAddress, HtmlText.FullText(m) }.Any(s => s.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Used by the vacation reply so it never answers this account or its aliases.
    /// </summary>
    private bool IsMine(string address) =>
        address.Equals(Address, StringComparison.OrdinalIgnoreCase) || Store.Aliases.Any(a => a.Address.Equals(address, StringComparison.OrdinalIgnoreCase));

    /// <summary>"for &lt;local part&gt;" when a message of the thread came in through one of this mailbox's aliases.</summary>
    private string AliasChipOf(IEnumerable<MailMessage> messages) =>
        Store.Aliases.FirstOrDefault(a => messages.Any(m => !m.Outgoing && m.To.Concat(m.Cc).Contains(a.Address, StringComparer.OrdinalIgnoreCase)))
            is { } alias ? "for " + alias.LocalPart : "";
}

/// <summary>
/// Gives conversation sequences a Count property; each read enumerates the whole sequence again.
/// </summary>
public static class MailConversationSequence
{
    extension(IEnumerable<MailConversation> conversations)
    {
        /// <summary>The views ask a filtered conversation sequence for its Count.</summary>
        public int Count => Enumerable.Count(conversations);
    }
}
