namespace RenteMex.Vault;

public enum AccountKind { SeltaniaMesh, SeltaniaHosted }

/// <summary>An account of this PC, kept beside its vault in accounts/&lt;id&gt;/account.json.</summary>
public sealed class MailAccount
{
    public string AccountId { get; set; } = "";
    public string Address { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public AccountKind Kind { get; set; }
    public string Token { get; set; } = "";
    /// <summary>The vault key sealed under the identity key (base64).</summary>
    public string WrappedKey { get; set; } = "";
}

public sealed class MailAttachment
{
    public string Name { get; set; } = "";
    public string Type { get; set; } = "application/octet-stream";
    public long Size { get; set; }
    public string DataB64 { get; set; } = "";
    public string LocalPath { get; set; } = "";
    public Dictionary<int, string> Chunks { get; set; } = new();
    public bool HasInline => DataB64.Length > 0;
}

public sealed class MailMessage
{
    public string Id { get; set; } = "";
    public string ThreadId { get; set; } = "";
    public string FromName { get; set; } = "";
    public string FromAddress { get; set; } = "";
    public List<string> To { get; set; } = new();
    public List<string> Cc { get; set; } = new();
    public List<string> Bcc { get; set; } = new();
    public string Subject { get; set; } = "";
    public string Html { get; set; } = "";
    public string Text { get; set; } = "";
    public string ListUnsubscribe { get; set; } = "";
    public List<MailAttachment> Attachments { get; set; } = new();
    public long CreatedAt { get; set; }
    /// <summary>inbox, sent, archive, junk, scheduled or outbox; trash is the Trash flag.</summary>
    public string Folder { get; set; } = "inbox";
    public bool Outgoing { get; set; }
    public bool Read { get; set; }
    public bool Starred { get; set; }
    public bool Muted { get; set; }
    public bool Trash { get; set; }
    public long TrashedAt { get; set; }
    public long SnoozedUntil { get; set; }
    public long SendAt { get; set; }
    public string CustomFolderId { get; set; } = "";
    public List<string> CustomFolderIds { get; set; } = new();
}

public sealed class MailDraft
{
    public string Id { get; set; } = "";
    public string From { get; set; } = "";
    public string To { get; set; } = "";
    public string Cc { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Html { get; set; } = "";
    public string ThreadId { get; set; } = "";
    public long UpdatedAt { get; set; }
}

/// <summary>The messages of one thread, oldest first.</summary>
public sealed class MailConversation
{
    public MailConversation(string threadId, List<MailMessage> messages)
    {
        ThreadId = threadId;
        Messages = messages.OrderBy(m => m.CreatedAt).ToList();
    }

    public string ThreadId { get; }
    public List<MailMessage> Messages { get; }
    public MailMessage Latest => Messages[^1];
    /// <summary>The newest message from someone else, else the newest one.</summary>
    public MailMessage Head => Messages.LastOrDefault(m => !m.Outgoing) ?? Latest;
    public int Count => Messages.Count;
    public bool Unread => Messages.Any(m => !m.Read);
    public bool Starred => Messages.Any(m => m.Starred);
    public long SortAt => Latest.CreatedAt;
    public string Subject => Messages[0].Subject.Length > 0 ? Messages[0].Subject : "(no subject)";
    public string FromLine => string.IsNullOrWhiteSpace(Head.FromName) ? Head.FromAddress : Head.FromName;
    public string Preview
    {
        get
        {
            var text = RenteMex.Linux.HtmlText.FullText(Latest).ReplaceLineEndings(" ").Trim();
            return text.Length > 120 ? text[..120] : text;
        }
    }
    /// <summary>Set by the session when the thread came in through one of the mailbox's aliases.</summary>
    public string AliasChip { get; set; } = "";
}

public sealed class MailContact
{
    public string Name { get; set; } = "";
    public string Address { get; set; } = "";
    public string Company { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Notes { get; set; } = "";
    public long UpdatedAt { get; set; }
}

public sealed class MailFolder
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}

public sealed class MailAlias
{
    public string Address { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Status { get; set; } = "active";
    public string LocalPart => Address.Split('@')[0];
}

public sealed class MailRule
{
    public string Id { get; set; } = "";
    public string FromContains { get; set; } = "";
    public string MoveTo { get; set; } = "";
}

public sealed class VacationSettings
{
    public bool Enabled { get; set; }
    public long StartAt { get; set; }
    public long EndAt { get; set; }
    public string Subject { get; set; } = "";
    public string Html { get; set; } = "";
    /// <summary>Senders already answered during this vacation.</summary>
    public List<string> RepliedTo { get; set; } = new();
    public string StatusLine => Enabled ? "On" : "Off";
}

public sealed class VaultSettings
{
    public VacationSettings Vacation { get; set; } = new();
    public List<string> BlockedSenders { get; set; } = new();
    public List<MailRule> Rules { get; set; } = new();
    public int AutoPurgeTrashAfterDays { get; set; }
    /// <summary>How many of the node's events for this mailbox are already applied.</summary>
    public long SyncCursor { get; set; }
}

public sealed class ChatThread
{
    public string Id { get; set; } = "";
    public string PeerAddress { get; set; } = "";
    public string? PeerName { get; set; }
    public bool IsGroup { get; set; }
    public List<string> Members { get; set; } = new();
    public string? LastPreview { get; set; }
    public int Unread { get; set; }
    public long UpdatedAt { get; set; }
}

public sealed class ChatMessage
{
    public string Id { get; set; } = "";
    public string ThreadId { get; set; } = "";
    public string SenderAddress { get; set; } = "";
    public string SenderName { get; set; } = "";
    public string Text { get; set; } = "";
    public List<MailAttachment> Attachments { get; set; } = new();
    public bool Outgoing { get; set; }
    public long CreatedAt { get; set; }
}
