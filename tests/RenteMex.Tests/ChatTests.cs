/*
 * Headless Avalonia tests of MailSession's chat, contact, group and call features, and of the
 * Messages and People spaces that show them. TwoMailboxesAsync makes two sessions after calling
 * TestNode.UseFreshHome. Whatever one session sends shows up on the other only after that
 * session's CatchUpAsync, so each assertion about a peer follows a catch-up. The UI tests sign in
 * with SignInAppAsync and then build views without passing a session. After each simulated input
 * they call Dispatcher.UIThread.RunJobs, so handlers and layout have run before the tests read the
 * visual or logical tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using RenteMex.Crypto;
using RenteMex.Linux;
using RenteMex.Linux.Views;
using RenteMex.Session;
using RenteMex.Vault;

namespace RenteMex.Tests;

public sealed class ChatTests
{
    /// <summary>
    /// Calls UseFreshHome before creating both mailboxes, so both are made under the same fresh
    /// home. The tuple holds them in creation order.
    /// </summary>
    private static async Task<(MailSession A, MailSession B)> TwoMailboxesAsync()
    {
        TestNode.UseFreshHome();
        return (await TestNode.NewMailboxAsync(), await TestNode.NewMailboxAsync());
    }

    [AvaloniaFact]
    public async Task Contacts_are_keyed_by_address_and_deleted_by_it()
    {
        // The second upsert differs from the first only in the case of its address, yet it
        // replaces the first. Deleting with the lower-case address then removes the entry, so
        // addresses match regardless of case.
        var (a, _) = await TwoMailboxesAsync();
        a.UpsertContact(new MailContact { Name = "Bo", Address = "bo@x.example" });
        a.UpsertContact(new MailContact { Name = "Bo Ray", Address = "BO@x.example" });
        Assert.Equal("Bo Ray", Assert.Single(a.Store.Contacts).Name);
        a.DeleteContact("bo@x.example");
        Assert.Empty(a.Store.Contacts);
    }

    [AvaloniaFact]
    public async Task A_chat_reaches_the_peer_unread_until_opened()
    {
        var (a, b) = await TwoMailboxesAsync();
        // Opens the thread before any message is sent. The assertion after the sends shows that
        // sending reused it rather than adding a second thread.
        a.EnsureChatThread(b.Address);
        await a.SendChatAsync(b.Address, "hi");
        // Empty text with one attachment still counts as a message. The peer's preview then falls
        // back to the attachment name.
        await a.SendChatAsync(b.Address, "", [new MailAttachment { Name = "plan.txt", DataB64 = "aGk=" }]);
        Assert.Same(a.EnsureChatThread(b.Address), Assert.Single(a.Store.ChatThreads));
        Assert.All(a.Store.ChatMessages, m => Assert.True(m.Outgoing));

        // One catch-up creates a single thread keyed by the sender's address. Its Unread count of
        // 2 covers both messages, and its preview comes from the last one. The attachment's
        // encoded data arrives unchanged.
        await b.CatchUpAsync();
        var thread = Assert.Single(b.Store.ChatThreads);
        Assert.Equal((a.Address, 2, "plan.txt"), (thread.PeerAddress, thread.Unread, thread.LastPreview));
        Assert.Equal(["hi", ""], b.Store.ChatMessages.Select(m => m.Text));
        Assert.Equal("aGk=", b.Store.ChatMessages[1].Attachments.Single().DataB64);
        // The assertion reads the thread object taken before MarkChatRead, so marking read updates
        // that same instance.
        b.MarkChatRead(a.Address);
        Assert.Equal(0, thread.Unread);
    }

    [AvaloniaFact]
    public async Task Notes_to_self_stay_on_this_pc()
    {
        var (a, _) = await TwoMailboxesAsync();
        var notes = a.EnsureNotesToSelf();
        Assert.StartsWith("self", notes.Id);
        Assert.Equal(a.Address, notes.PeerAddress);
        // A message to one's own address lands in the notes thread. The sync call with cursor 0
        // still reports cursor 0, so nothing reached the node, yet the local preview changed.
        await a.SendChatAsync(a.Address, "buy milk");
        Assert.Equal(0L, (long?)(await a.Node.GetAsync("/api/sync?cursor=0"))["cursor"]);
        Assert.Equal("buy milk", notes.LastPreview);
        Assert.Same(notes, a.EnsureNotesToSelf());
    }

    [AvaloniaFact]
    public async Task A_group_reaches_its_members_and_calls_them_all()
    {
        var (a, b) = await TwoMailboxesAsync();
        // The group becomes one thread whose PeerAddress is the group's own address. Sending to
        // that address reaches every member.
        await a.CreateGroupAsync("Team", [b.Address]);
        var group = Assert.Single(a.Store.ChatThreads);
        Assert.True(group.IsGroup);
        await a.SendChatAsync(group.PeerAddress, "hello team");

        await b.CatchUpAsync();
        var theirs = Assert.Single(b.Store.ChatThreads);
        // The member sees the same group address, name and group flag, with one unread message.
        // Members are listed creator first.
        Assert.Equal((group.PeerAddress, "Team", true, 1), (theirs.PeerAddress, theirs.PeerName, theirs.IsGroup, theirs.Unread));
        Assert.Equal([a.Address, b.Address], theirs.Members);
        Assert.Equal("hello team", b.Store.ChatMessages.Single().Text);
        // The sender's catch-up does not duplicate its own group message.
        await a.CatchUpAsync();
        Assert.Single(a.Store.ChatMessages);

        // A group call rings the other members only, so the caller's legs exclude itself. The
        // member's side becomes a hub whose single leg is the caller.
        await a.StartCallAsync(group.PeerAddress, "video");
        Assert.Equal([b.Address], a.ActiveCall!.Legs);
        await b.CatchUpAsync();
        Assert.True(b.ActiveCall!.IsHub);
        Assert.Equal([a.Address], b.ActiveCall.Legs);
    }

    [AvaloniaFact]
    public async Task A_call_rings_is_answered_and_ends_for_both()
    {
        var (a, b) = await TwoMailboxesAsync();
        await a.StartCallAsync(b.Address, "voice");
        // The call goes outgoing/ringing on the caller, incoming/ringing on the callee once it
        // catches up, and connected on the caller once the answer is synced.
        Assert.Equal(("outgoing", "ringing"), (a.ActiveCall!.Direction, a.ActiveCall.Status));

        await b.CatchUpAsync();
        Assert.Equal(("incoming", "ringing", a.Address), (b.ActiveCall!.Direction, b.ActiveCall.Status, b.ActiveCall.Peer));
        await b.AnswerCallAsync();
        await a.CatchUpAsync();
        Assert.Equal("connected", a.ActiveCall.Status);

        // The caller hangs up. The callee's call is cleared only after its catch-up, which also
        // sets its status text.
        await a.EndCallAsync(default);
        await b.CatchUpAsync();
        Assert.Null(a.ActiveCall);
        Assert.Null(b.ActiveCall);
        Assert.Equal("Call ended", b.Status);
    }

    [AvaloniaFact]
    public async Task A_call_to_an_unknown_address_fails_without_a_call()
    {
        var (a, _) = await TwoMailboxesAsync();
        // The exception names the address that could not be resolved, and no half-started call is
        // left in ActiveCall.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => a.StartCallAsync("nobody@seltania.com", "voice"));
        Assert.Equal("No SELTANIA mailbox at nobody@seltania.com.", ex.Message);
        Assert.Null(a.ActiveCall);
    }

    [AvaloniaFact]
    public async Task Voice_with_no_conversation_asks_for_one()
    {
        var s = await TestNode.SignInAppAsync();
        var space = new MessagesSpace();
        // The space is never put in a window. The click is raised directly on the button found by
        // its caption.
        var voice = space.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == "Voice");
        voice.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Contains(space.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "Pick a conversation first." && t.IsVisible);
        Assert.Null(s.ActiveCall);
    }

    /// <summary>Shows the Messages space and clicks the rail row that reads <paramref name="name"/>.</summary>
    private static (Window, MessagesSpace) OpenThread(string name)
    {
        // A fixed size gives the rail and the log room to lay out. Refresh followed by RunJobs
        // fills the rail before the row is searched for.
        var space = new MessagesSpace();
        var window = new Window { Content = space, Width = 1000, Height = 700 };
        window.Show();
        space.Refresh();
        Dispatcher.UIThread.RunJobs();
        var row = space.GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == name);
        // MouseDown takes window coordinates, so the row's point (2,2) is translated into them. A
        // press alone is enough to select here, and the second RunJobs lets the log render.
        window.MouseDown(row.TranslatePoint(new Point(2, 2), window)!.Value, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
        return (window, space);
    }

    /// <summary>
    /// Collects logical TextBlock texts, nulls included, so the tests can check what a view shows.
    /// </summary>
    private static List<string?> Texts(Control v) => v.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();

    [AvaloniaFact]
    public async Task Notes_after_a_chat_show_the_notes_not_that_chat()
    {
        var s = await TestNode.SignInAppAsync();
        var b = await TestNode.NewMailboxAsync();
        await s.SendChatAsync(b.Address, "hi");
        await s.SendChatAsync(b.Address, "bye"); // the rail previews "bye", so "hi" shows only in the log
        var (window, space) = OpenThread(b.Address);
        // "hi" appears only in the message log, so seeing it proves the chat is open.
        Assert.Contains("hi", Texts(space));
        space.GetLogicalDescendants().OfType<Button>().Single(x => x.Content as string == "Notes").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        // Once Notes is clicked, "hi" must be gone, which shows the log switched to the notes
        // thread instead of keeping the chat.
        Assert.DoesNotContain("hi", Texts(space));
        window.Close();
    }

    [AvaloniaFact]
    public async Task New_chat_after_a_chat_shows_the_new_one()
    {
        var s = await TestNode.SignInAppAsync();
        var b = await TestNode.NewMailboxAsync();
        await s.SendChatAsync(b.Address, "hi");
        await s.SendChatAsync(b.Address, "bye");
        var (window, space) = OpenThread(b.Address);
        Window? dialog = null;
        // Captures the next window that opens. The handler is removed when the using scope ends.
        using var dialogOpened = Window.WindowOpenedEvent.AddClassHandler<Window>((w, _) => dialog = w);
        space.GetLogicalDescendants().OfType<Button>().Single(x => x.Content as string == "New chat").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The dialog opens asynchronously, so the test polls: it waits 10 ms and then runs queued
        // UI jobs until the handler has fired.
        while (dialog is null) { await Task.Delay(10); Dispatcher.UIThread.RunJobs(); }
        dialog.GetLogicalDescendants().OfType<TextBox>().Single().Text = "cy@mail.example";
        dialog.GetLogicalDescendants().OfType<Button>().Single(x => x.Content as string == "Open").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        // Opening a new address must replace the log, so the earlier chat's "hi" must no longer
        // show.
        Assert.DoesNotContain("hi", Texts(space));
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_chat_file_is_named_in_its_bubble()
    {
        var s = await TestNode.SignInAppAsync();
        var b = await TestNode.NewMailboxAsync();
        await s.SendChatAsync(b.Address, "", [new MailAttachment { Name = "plan.txt", DataB64 = "aGk=" }]);
        var (window, space) = OpenThread(b.Address);
        // A file-only chat bubble shows the file name as a button caption.
        Assert.Contains(space.GetLogicalDescendants().OfType<Button>(), x => x.Content as string == "plan.txt");
        window.Close();
    }

    [AvaloniaFact]
    public async Task People_asks_to_find_a_person()
    {
        await TestNode.SignInAppAsync();
        var window = new MainWindow();
        window.Show();
        // The People navigation button is found by its Tag rather than its caption.
        window.GetVisualDescendants().OfType<Button>().Single(b => b.Tag as string == "contacts").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Contains(window.GetVisualDescendants().OfType<TextBox>(), t => t.Watermark == "Find a person");
        window.Close();
    }

    [AvaloniaFact]
    public async Task The_top_search_filters_chats_and_people()
    {
        var s = await TestNode.SignInAppAsync();
        s.EnsureChatThread("bo@x.example");
        s.EnsureChatThread("cy@x.example");
        s.UpsertContact(new MailContact { Name = "Bo", Address = "bo@x.example" });
        s.UpsertContact(new MailContact { Name = "Cy", Address = "cy@x.example" });
        // The upper-case query matches lower-case addresses and names, and the same Search value
        // filters both spaces.
        s.Search = "CY";
        var chats = new MessagesSpace();
        var people = new PeopleSpace();
        chats.Refresh();
        people.Refresh();
        // Only rail entries that end in the test domain are compared, so other labels are ignored.
        // The second address alone survives the filter.
        Assert.Equal(["cy@x.example"], Texts(chats).Where(t => t?.EndsWith("@x.example") == true));
        // The People space lists the matching contact's name followed by its address.
        Assert.Equal(["Cy", "cy@x.example"], Texts(people).Where(t => t is "Bo" or "Cy" || t?.EndsWith("@x.example") == true));
    }
}
