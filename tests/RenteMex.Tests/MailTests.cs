/*
 * Headless tests of MailSession's mail side: delivery between two mailboxes, undo-send and
 * scheduled sending, system folders and labels, drafts, aliases, vacation replies, blocking,
 * rules, muting, recall, snooze and trash purge, plus the MainWindow and ComposeWindow built on
 * them. A sent message is queued in the sender's store with a SendAt time and is handed on only
 * during a later CatchUpAsync. The receiver sees it after its own catch-up. MailAsync zeroes
 * SendAt so a send goes out on the next pass, and Seed writes messages straight into the store so
 * folder and search logic can be tested without the node.
 */
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using RenteMex.Crypto;
using RenteMex.Linux;
using RenteMex.Linux.Views;
using RenteMex.Session;
using RenteMex.Vault;

namespace RenteMex.Tests;

public sealed class MailTests
{
    /// <summary>
    /// Unix milliseconds, the same unit the tests use when setting and comparing CreatedAt, SendAt
    /// and TrashedAt.
    /// </summary>
    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    private static async Task<(MailSession A, MailSession B)> TwoMailboxesAsync()
    {
        TestNode.UseFreshHome();
        return (await TestNode.NewMailboxAsync(), await TestNode.NewMailboxAsync());
    }

    /// <summary>Ends the undo window of what was queued (the first test waits it out for real), then
    /// runs the pass that hands it to the node; returns the thread id.</summary>
    internal static async Task<string> MailAsync(MailSession from, string to, string subject, string threadId = "")
    {
        await from.SendAsync(from.Address, [to], [], [], subject, "<p>Hi</p>", threadId);
        // SendAsync appends the queued message, so the last stored message is the one just sent.
        var queued = from.Store.Messages.Last();
        queued.SendAt = 0;
        await from.CatchUpAsync();
        return queued.ThreadId;
    }

    /// <summary>A message already in the vault's inbox.</summary>
    private static string Seed(MailSession s, string subject)
    {
        // A fresh GUID in "N" form gives each seed its own message and thread id. No folder is
        // set, yet seeds count in the inbox. They also count as read: later tests must mark a seed
        // unread before unread counts change.
        var m = new MailMessage
        {
            Id = "msg_" + Guid.NewGuid().ToString("N"), ThreadId = "thr_" + Guid.NewGuid().ToString("N"),
            FromAddress = "news@mail.example", Subject = subject, Html = "<p>About " + subject + "</p>", CreatedAt = Now(),
        };
        s.Store.Messages.Add(m);
        return m.ThreadId;
    }

    [AvaloniaFact]
    public async Task Mail_sent_to_another_mailbox_arrives_after_it_syncs()
    {
        var (a, b) = await TwoMailboxesAsync();
        // Writes a three-byte file so the arrival check can compare the attachment's name, type,
        // size and data.
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "plan.pdf");
        File.WriteAllBytes(file, [1, 2, 3]);
        await a.SendAsync(a.Address, [b.Address], [], [], "Plan", "<p>See the plan</p>", attachments: [MailSession.AttachmentFromFile(file)]);
        Assert.True(a.CanUndoSend);
        // Waits out the real undo window. CanUndoSend is false after 8.5 s, so the window is
        // shorter than that.
        await Task.Delay(8500);
        Assert.False(a.CanUndoSend);
        await a.CatchUpAsync();
        a.Folder = "sent";
        // In the sent folder, the new conversation has a generated thread id with the "thr_"
        // prefix.
        var sent = Assert.Single(a.VisibleConversations);
        Assert.StartsWith("thr_", sent.ThreadId);

        await b.CatchUpAsync();
        var got = Assert.Single(b.VisibleConversations);
        // The recipient gets the same thread id, the subject and the sender, with one unread
        // message.
        Assert.Equal((sent.ThreadId, "Plan", a.Address, 1), (got.ThreadId, got.Subject, got.Head.FromAddress, b.UnreadCount));
        var att = got.Latest.Attachments.Single();
        // The type is derived from the .pdf extension, the size is the three bytes, and the data
        // is the encoded form that was asserted.
        Assert.Equal(("plan.pdf", "application/pdf", 3L, "AQID"), (att.Name, att.Type, att.Size, att.DataB64));

        // A reply keeps the thread.
        await MailAsync(b, a.Address, "Re: Plan", got.ThreadId);
        await a.CatchUpAsync();
        // The reply joins the sender's conversation, which now holds two messages. The only unread
        // one is the reply in the inbox.
        Assert.Equal(2, a.Conversation(sent.ThreadId)!.Count);
        a.Folder = "inbox";
        Assert.Equal(1, a.UnreadCount);
    }

    [AvaloniaFact]
    public async Task Threads_are_read_starred_moved_trashed_and_emptied()
    {
        var a = await TestNode.NewMailboxAsync();
        var t1 = Seed(a, "Invoice");
        var t2 = Seed(a, "Zeppelin tour");
        var counts = a.FolderCounts();
        // FolderCounts lists the nine system folders in this fixed order, and both seeds count in
        // the inbox.
        Assert.Equal(["inbox", "starred", "snoozed", "scheduled", "sent", "drafts", "archive", "junk", "trash"], counts.Keys);
        Assert.Equal(2, counts["inbox"]);

        // Marking one seed unread brings UnreadCount to 1, since the other seed stays read.
        a.MarkThreadRead(t1, false);
        Assert.Equal(1, a.UnreadCount);
        a.MarkThreadRead(t1, true);
        a.ToggleStar(t1);
        Assert.Equal(1, a.FolderCounts()["starred"]);
        // Search matches subjects regardless of case. An empty search restores the full list.
        a.Search = "ZEPPELIN";
        Assert.Equal(t2, Assert.Single(a.VisibleConversations).ThreadId);
        a.Search = "invoice";
        Assert.Equal(t1, Assert.Single(a.VisibleConversations).ThreadId);
        a.Search = "";

        // Archiving removes the thread from the inbox view, which then shows only the other seed.
        a.MoveThreads([t1], "archive");
        Assert.Equal(t2, Assert.Single(a.VisibleConversations).ThreadId);
        Assert.Equal(1, a.FolderCounts()["archive"]);
        a.MoveThreads([t1, t2], "trash");
        Assert.Empty(a.VisibleConversations);
        // Moving to trash flags each message and stamps TrashedAt. The purge test relies on that
        // stamp.
        Assert.True(a.Store.Messages.All(m => m.Trash && m.TrashedAt > 0));
        a.PermanentlyDeleteThread(t1);
        Assert.Null(a.Conversation(t1));
        // PermanentlyDeleteThread removes one thread, and EmptyTrash removes the rest of the
        // trash.
        a.EmptyTrash();
        Assert.Empty(a.Store.Messages);
    }

    [AvaloniaFact]
    public async Task Drafts_are_listed_newest_first_shown_and_reopened()
    {
        var s = await TestNode.SignInAppAsync();
        // Saving dft_1 again replaces it instead of adding a third draft. The list is ordered by
        // UpdatedAt descending: 3, then 2.
        s.SaveDraft(new MailDraft { Id = "dft_1", To = "bo@x.example", Subject = "Old", UpdatedAt = 1 });
        s.SaveDraft(new MailDraft { Id = "dft_2", Subject = "Agenda", UpdatedAt = 2 });
        s.SaveDraft(new MailDraft { Id = "dft_1", To = "bo@x.example", Subject = "Budget", UpdatedAt = 3 });
        Assert.Equal(["Budget", "Agenda"], s.VisibleDrafts.Select(d => d.Subject));

        // With the folder set to drafts, MailSpace lists the drafts, so the replaced subject shows
        // up.
        s.Folder = "drafts";
        var view = new MailSpace();
        var window = new Window { Content = view };
        window.Show();
        view.Refresh();
        Dispatcher.UIThread.RunJobs();
        Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Budget");
        window.Close();

        // replaceDraftId removes only the draft being sent, and dft_2 remains.
        await s.SendAsync(s.Address, ["bo@x.example"], [], [], "Budget", "<p></p>", replaceDraftId: "dft_1");
        Assert.Equal("dft_2", Assert.Single(s.VisibleDrafts).Id);
        s.DeleteDraft("dft_2");
        Assert.Empty(s.VisibleDrafts);
    }

    [AvaloniaFact]
    public async Task The_window_keeps_the_saved_arrange_opens_each_clicked_row_and_its_menu_pops_out_a_reply_and_deletes_a_draft()
    {
        var s = await TestNode.SignInAppAsync();
        // Three messages made 3000, 2000 and 1000 ms ago. Each uses its age as its id and thread
        // id, so the threads can be looked up as thr_<age>.
        foreach (var (from, subject, age) in new[] { ("bo@x.example", "Bo old", 3000), ("cy@x.example", "Cy mid", 2000), ("bo@x.example", "Bo new", 1000) })
            s.Store.Messages.Add(new MailMessage { Id = "msg_" + age, ThreadId = "thr_" + age, FromAddress = from, Subject = subject, Html = "<p>Hi</p>", CreatedAt = Now() - age });
        // The arrange preference is saved before the window is built, so the window starts with
        // it.
        new UiPrefs { Arrange = "from" }.Save();
        var window = new MainWindow();
        window.Show();
        Dispatcher.UIThread.RunJobs();
        // Local helpers: find a shown text, get its top in window coordinates, and click it with a
        // press and a release.
        Control Shown(string text) => window.GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == text);
        double Top(string text) => Shown(text).TranslatePoint(default, window)!.Value.Y;
        void Click(Control c)
        {
            // The headless hit test reads the last rendered frame.
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            var p = c.TranslatePoint(new Point(2, 2), window)!.Value;
            window.MouseDown(p, MouseButton.Left);
            window.MouseUp(p, MouseButton.Left);
            Dispatcher.UIThread.RunJobs();
        }
        // By sender, newest first within one sender.
        Assert.True(Top("Bo new") < Top("Bo old") && Top("Bo old") < Top("Cy mid"));

        // Opening the second row marks its thread read, and that thread stays open for the Ctrl+R
        // reply.
        Click(Shown("Bo new"));
        Click(Shown("Cy mid"));
        Assert.False(s.Conversation("thr_2000")!.Unread);
        // Ctrl+R replies to the open conversation, so a field shows its subject with "Re: " in
        // front.
        window.KeyPress(Key.R, RawInputModifiers.Control, PhysicalKey.R, "r");
        Dispatcher.UIThread.RunJobs();
        Assert.Contains(window.GetVisualDescendants().OfType<TextBox>(), t => t.Text == "Re: Cy mid");

        // With Cy mid open, another row's menu acts on that row.
        ContextMenu? menu = null;
        // Captures the context menu when it opens. The handler is removed when the scope ends.
        using var menuOpened = MenuBase.OpenedEvent.AddClassHandler<ContextMenu>((m, _) => menu = m);
        // Forces a frame before the right-click so the hit test finds the row.
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        var bo = Shown("Bo new").TranslatePoint(new Point(2, 2), window)!.Value;
        window.MouseDown(bo, MouseButton.Right);
        window.MouseUp(bo, MouseButton.Right);
        Dispatcher.UIThread.RunJobs();
        Assert.True(menu!.IsOpen);
        menu.Items.OfType<MenuItem>().Single(i => i.Header as string == "Toggle star").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        // The star lands on thr_1000, the row that was right-clicked, and not on the open
        // thr_2000.
        Assert.True(s.Conversation("thr_1000")!.Starred);

        // The reply pops out with what was typed, and is sent in its thread.
        window.GetVisualDescendants().OfType<TextBox>().Single(t => t.AcceptsReturn && t.IsVisible).Text = "See you";
        window.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == "Pop out").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Pop out opens an owned ComposeWindow that carries the recipient, the subject and the
        // typed body.
        var popped = window.OwnedWindows.OfType<ComposeWindow>().Single();
        Assert.Equal(["cy@x.example", "Re: Cy mid", "See you"], popped.GetVisualDescendants().OfType<TextBox>().Select(t => t.Text).Where(t => t is "cy@x.example" or "Re: Cy mid" or "See you"));
        // The send button has no caption and is found by its tooltip. The last stored message is
        // then the reply, filed in the open thread.
        popped.GetVisualDescendants().OfType<Button>().First(b => ToolTip.GetTip(b) as string == "Send (Ctrl+Enter)").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(("Re: Cy mid", "thr_2000"), (s.Store.Messages.Last().Subject, s.Store.Messages.Last().ThreadId));

        s.SaveDraft(new MailDraft { Id = "dft_1", To = "bo@x.example", Subject = "Plan", UpdatedAt = 1 });
        // State.Raise followed by RunJobs makes the window pick up the draft saved behind its
        // back.
        State.Raise();
        Dispatcher.UIThread.RunJobs();
        Click(Shown("Drafts"));
        Click(Shown("Plan"));
        // Del, with the focus out of the docked composer's fields.
        window.FocusManager!.ClearFocus();
        window.KeyPress(Key.Delete, RawInputModifiers.None, PhysicalKey.Delete, null);
        Assert.Empty(s.VisibleDrafts);
        window.Close();
    }

    [AvaloniaFact]
    public async Task The_compose_window_names_the_replied_subject_keeps_one_draft_bolds_a_backwards_selection_and_sends_bcc()
    {
        var (a, b) = await TwoMailboxesAsync();
        var thread = Seed(a, "Lunch");
        // Reads one of ComposeWindow's private instance fields by name through reflection.
        T Field<T>(ComposeWindow w, string name) => (T)typeof(ComposeWindow).GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(w)!;
        // A reply window opened on a seeded thread fills its subject from that thread's subject,
        // with "Re: " in front.
        Assert.Equal("Re: Lunch", Field<TextBox>(new ComposeWindow(a, "reply", "news@mail.example", threadId: thread), "_subject").Text);

        var w = new ComposeWindow(a, "new");
        w.Show();
        Field<TextBox>(w, "_to").Text = "cy@x.example";
        Field<TextBox>(w, "_bcc").Text = b.Address;
        Field<TextBox>(w, "_subject").Text = "Plan";
        var body = Field<TextBox>(w, "_body");
        body.Text = "hello world";
        (body.SelectionStart, body.SelectionEnd) = (11, 6);
        w.KeyPress(Key.B, RawInputModifiers.Control, PhysicalKey.B, "b");
        Assert.Equal("hello **world**", body.Text);
        // Saving twice updates a single draft rather than adding a second one.
        w.KeyPress(Key.S, RawInputModifiers.Control, PhysicalKey.S, "s");
        w.KeyPress(Key.S, RawInputModifiers.Control, PhysicalKey.S, "s");
        Assert.Single(a.VisibleDrafts);

        // Calls the window's private SendAsync through reflection. Sending removes the draft, and
        // zeroing SendAt lets the next catch-up deliver the message.
        await (Task)typeof(ComposeWindow).GetMethod("SendAsync", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(w, [])!;
        Assert.Empty(a.VisibleDrafts);
        a.Store.Messages.Last().SendAt = 0;
        await a.CatchUpAsync();
        await b.CatchUpAsync();
        // The only recipient outside To was the Bcc address, and that mailbox receives the
        // message.
        Assert.Equal("Plan", Assert.Single(b.VisibleConversations).Subject);
    }

    [AvaloniaFact]
    public async Task Labels_are_created_applied_renamed_and_removed()
    {
        var a = await TestNode.NewMailboxAsync();
        var t = Seed(a, "Roadmap");
        // The name is trimmed. A system folder name and a name that differs only in case are both
        // rejected.
        a.CreateFolder(" Work ");
        var id = Assert.Single(a.Store.Folders).Id;
        Assert.Equal("Work", a.Store.Folders[0].Name);
        Assert.Contains("system folder", Assert.Throws<ArgumentException>(() => a.CreateFolder("Deleted Items")).Message);
        Assert.Throws<ArgumentException>(() => a.CreateFolder("work"));

        // ToggleLabel adds the label and removes it again. Counts for a label are keyed "custom:"
        // plus its id.
        a.ToggleLabel(t, id);
        Assert.Equal(1, a.FolderCounts()["custom:" + id]);
        a.ToggleLabel(t, id);
        Assert.Equal(0, a.FolderCounts()["custom:" + id]);
        // Moving into the label shows the thread when that label is the current folder.
        a.MoveThreads([t], "custom:" + id);
        a.Folder = "custom:" + id;
        Assert.Equal(t, Assert.Single(a.VisibleConversations).ThreadId);

        a.RenameFolder(id, "Projects");
        Assert.Equal("Projects", a.Store.Folders[0].Name);
        // A rename to a system folder name is refused.
        Assert.Throws<ArgumentException>(() => a.RenameFolder(id, "inbox"));
        // Removing the label strips it from messages and returns the current folder to the inbox.
        a.RemoveFolder(id);
        Assert.Empty(a.Store.Folders);
        Assert.Empty(a.Store.Messages[0].CustomFolderIds);
        Assert.Equal("inbox", a.Folder);
    }

    [AvaloniaFact]
    public async Task A_recalled_message_leaves_the_recipient()
    {
        var (a, b) = await TwoMailboxesAsync();
        await MailAsync(a, b.Address, "Oops");
        await b.CatchUpAsync();
        Assert.Single(b.Store.Messages);
        // After a recall, the recipient's next catch-up deletes its copy, while the sender keeps
        // its own copy in sent.
        await a.RecallAsync(a.Store.Messages[0].Id);
        await b.CatchUpAsync();
        Assert.Empty(b.Store.Messages);
        Assert.Equal("sent", Assert.Single(a.Store.Messages).Folder);
    }

    [AvaloniaFact]
    public async Task Aliases_are_claimed_receive_mail_and_are_capped()
    {
        var (a, b) = await TwoMailboxesAsync();
        // A fresh random local part of eight hex digits for each run.
        var local = "al" + Guid.NewGuid().ToString("N")[..8];
        await a.ClaimAliasAsync(local);
        var alias = local + "@seltania.com";
        // A claimed alias is added to FromAddresses after the main address. A second mailbox
        // cannot claim the same local part.
        Assert.Equal([a.Address, alias], a.FromAddresses);
        await Assert.ThrowsAsync<InvalidOperationException>(() => b.ClaimAliasAsync(local));
        await a.SetAliasDisplayNameAsync(alias, "Sales");
        Assert.Equal("Sales", a.Store.Aliases[0].DisplayName);

        await MailAsync(b, alias, "Quote");
        await a.CatchUpAsync();
        // Mail addressed to the alias carries a chip that reads "for " plus the local part.
        Assert.Equal("for " + local, Assert.Single(a.VisibleConversations).AliasChip);

        await a.ClaimAliasAsync(local + "b");
        await a.ClaimAliasAsync(local + "c");
        // Two more claims bring the total to three. The fourth fails with a message stating the
        // limit, and releasing one leaves two.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => a.ClaimAliasAsync(local + "d"));
        Assert.Contains("3 aliases", error.Message);
        await a.ReleaseAliasAsync(alias);
        Assert.Equal(2, a.Store.Aliases.Count);
    }

    [AvaloniaFact]
    public async Task Automatic_reply_goes_once_per_sender()
    {
        var (a, b) = await TwoMailboxesAsync();
        // The vacation window spans the current time, so the automatic reply is active when both
        // messages arrive.
        b.SetVacation(true, DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddHours(1), "Away", "Back Monday");
        await MailAsync(a, b.Address, "One");
        await b.CatchUpAsync();
        await MailAsync(a, b.Address, "Two");
        await b.CatchUpAsync();
        await a.CatchUpAsync();
        // Only one incoming message reaches the sender across both mails, and RepliedTo records
        // the sender once.
        var reply = Assert.Single(a.VisibleConversations).Messages.Single(m => !m.Outgoing);
        Assert.Equal(("Away", b.Address), (reply.Subject, reply.FromAddress));
        Assert.Equal([a.Address], b.Store.Settings.Vacation.RepliedTo);
        // Setting the vacation again clears RepliedTo, so senders would get a new reply.
        b.SetVacation(true, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1), "Away", "");
        Assert.Empty(b.Store.Settings.Vacation.RepliedTo);
    }

    [AvaloniaFact]
    public async Task Blocked_senders_rules_and_mute_sort_incoming_mail()
    {
        var (a, b) = await TwoMailboxesAsync();
        // The padded upper-case address, the exact address and a blank entry leave a single block.
        // Entries are trimmed and compared regardless of case, and blank input is skipped.
        b.BlockSender(" " + a.Address.ToUpperInvariant());
        b.BlockSender(a.Address);
        b.BlockSender(" ");
        Assert.Single(b.Store.Settings.BlockedSenders);
        await MailAsync(a, b.Address, "Spam");
        await b.CatchUpAsync();
        // Mail from a blocked sender is not stored at all.
        Assert.Empty(b.Store.Messages);

        b.UnblockSender(a.Address);
        var thread = await MailAsync(a, b.Address, "Chatter");
        await b.CatchUpAsync();
        b.MuteThread(thread, true);
        await MailAsync(a, b.Address, "Re: Chatter", thread);
        await b.CatchUpAsync();
        Assert.Equal(2, b.Conversation(thread)!.Count);
        // The second stored message is the reply in the muted thread. It goes to archive already
        // read.
        var muted = b.Store.Messages[1];
        Assert.Equal(("archive", true), (muted.Folder, muted.Read));

        // The rule's fragment is upper-cased yet still matches, and the matching message is moved
        // to trash.
        b.AddRule(new MailRule { Id = "r1", FromContains = a.Address.Split('@')[0].ToUpperInvariant(), MoveTo = "trash" });
        await MailAsync(a, b.Address, "Newsletter");
        await b.CatchUpAsync();
        Assert.True(b.Store.Messages[2].Trash);
        var link = b.DeviceLinkUrl();
        Assert.Contains(Uri.EscapeDataString(b.Address), link);
        // The device link carries the escaped address but not the session token.
        Assert.DoesNotContain(b.Record.Token, link);
    }

    [AvaloniaFact]
    public async Task Undo_send_puts_the_message_back_in_drafts_and_nothing_is_delivered()
    {
        var (a, b) = await TwoMailboxesAsync();
        // An empty recipient list throws before anything is queued.
        var none = await Assert.ThrowsAsync<InvalidOperationException>(() => a.SendAsync(a.Address, [], [], [], "x", ""));
        Assert.Contains("recipient", none.Message);
        await a.SendAsync(a.Address, [b.Address], [], [], "Hasty", "<p>Typed</p>");
        Assert.True(a.CanUndoSend);
        // Undo removes the queued message and recreates it as a draft with the same recipient,
        // subject and HTML. Nothing is delivered afterwards.
        a.UndoSend();
        Assert.False(a.CanUndoSend);
        Assert.Empty(a.Store.Messages);
        var draft = Assert.Single(a.VisibleDrafts);
        Assert.Equal((b.Address, "Hasty", "<p>Typed</p>"), (draft.To, draft.Subject, draft.Html));
        await a.CatchUpAsync();
        await b.CatchUpAsync();
        Assert.Empty(b.Store.Messages);
    }

    [AvaloniaFact]
    public async Task Scheduled_mail_waits_in_scheduled_until_due()
    {
        var (a, b) = await TwoMailboxesAsync();
        // A future sendAt gives no undo window. After a catch-up the message still waits in
        // scheduled.
        await a.SendAsync(a.Address, [b.Address], [], [], "Later", "<p>Later</p>", sendAt: Now() + 1500);
        Assert.False(a.CanUndoSend);
        await a.CatchUpAsync();
        Assert.Equal(1, a.FolderCounts()["scheduled"]);
        // Once the 1.5 s delay is over, the next catch-up sends it, and the recipient receives it.
        await Task.Delay(1600);
        await a.CatchUpAsync();
        Assert.Equal("sent", a.Store.Messages[0].Folder);
        await b.CatchUpAsync();
        Assert.Equal("Later", Assert.Single(b.Store.Messages).Subject);
    }

    [AvaloniaFact]
    public async Task Snoozed_threads_return_unread_and_old_trash_is_purged()
    {
        var a = await TestNode.NewMailboxAsync();
        var t = Seed(a, "Later");
        // The seed starts read, so it is marked unread here to check that it comes back unread. A
        // 300 ms snooze moves it out of the inbox into snoozed.
        a.MarkThreadRead(t, false);
        a.SnoozeThread(t, TimeSpan.FromMilliseconds(300));
        Assert.Empty(a.VisibleConversations);
        a.Folder = "snoozed";
        Assert.Single(a.VisibleConversations);

        Seed(a, "Old");
        Seed(a, "Recent");
        var (old, recent) = (a.Store.Messages[1], a.Store.Messages[2]);
        a.MoveThreads([old.ThreadId, recent.ThreadId], "trash");
        // One trashed message is backdated 31 days, past the 30-day purge. The other keeps its
        // current TrashedAt.
        old.TrashedAt = Now() - (long)TimeSpan.FromDays(31).TotalMilliseconds;
        a.SetAutoPurgeTrash(30);
        // After 400 ms the snooze has ended. The catch-up purges the old trash and returns the
        // snoozed thread to the inbox, still unread.
        await Task.Delay(400);
        await a.CatchUpAsync();
        Assert.Equal(["Later", "Recent"], a.Store.Messages.Select(m => m.Subject));
        a.Folder = "inbox";
        Assert.True(Assert.Single(a.VisibleConversations).Unread);
    }

    [Fact]
    public void Unsubscribe_is_found_in_links_then_text()
    {
        // Wraps the given html and text in the JsonObject shape that ExtractUnsubscribe reads.
        string Find(string html, string text = "") => MailSession.ExtractUnsubscribe(new JsonObject { ["html"] = html, ["text"] = text });
        // A link whose text says Unsubscribe wins over earlier links, and the &amp; in its href is
        // decoded. Next, a single-quoted href with "unsubscribe" in its path is found.
        Assert.Equal("https://news.example/u?a=1&b=2", Find("<p>Hi <a href=\"https://news.example/home\">Home</a> <a href=\"https://news.example/u?a=1&amp;b=2\">Unsubscribe</a></p>"));
        Assert.Equal("https://news.example/unsubscribe/7", Find("<a href='https://news.example/unsubscribe/7'>here</a>"));
        // With no html, a mailto in the text is found without the sentence's closing period. A
        // bare URL after "Unsubscribe:" also counts, and with no match the result is an empty
        // string.
        Assert.Equal("mailto:leave@news.example?subject=stop", Find("", "To unsubscribe write to mailto:leave@news.example?subject=stop."));
        Assert.Equal("https://news.example/out", Find("<p>Unsubscribe: https://news.example/out</p>"));
        Assert.Equal("", Find("<p>No way out</p>", "Thanks"));
    }
}
