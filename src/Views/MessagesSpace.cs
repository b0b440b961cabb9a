/*
 * Builds the chat screen for the active mail session: a left rail that lists chat threads and a
 * right pane with the open conversation, call buttons and a composer. The fields _peer and
 * _threadId hold which conversation is open. Refresh rebuilds the whole rail from the session
 * store and then calls RefreshLog, which redraws the message bubbles for that conversation.
 * Dialog-driven actions wait for their dialog on a thread-pool task and return to the UI thread
 * through SetPeerOnUi and ShowErrorOnUi. Every time the session hub reports a change, a visible
 * view refreshes itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using RenteMex.Calls;
using RenteMex.Crypto;
using RenteMex.Session;
using RenteMex.Vault;

namespace RenteMex.Linux.Views;

/// <summary>Chat: conversations rail, thread, composer.</summary>
public class MessagesSpace : UserControl, ISpace
{
    private readonly TextBlock _railAddress;
    private readonly StackPanel _threadsInner;
    private readonly TextBlock _emptyHint;
    private readonly TextBlock _chatHeader;
    private readonly StackPanel _logHost;
    private readonly TextBox _peerBox, _entry;
    private readonly TextBlock _error;
    /// <summary>
    /// The open conversation. Either field can be set without the other: New chat and
    /// SelectFirstForShot set only the peer, while a row click and Notes set both, so lookups must
    /// be able to work from either one.
    /// </summary>
    private string? _peer, _threadId;
    /// <summary>
    /// The session is read fresh on every access, so each handler acts on whichever account is
    /// active at that moment; it is null when no account exists.
    /// </summary>
    private MailSession? S => State.Hub.Active;

    public MessagesSpace()
    {
        _railAddress = new TextBlock { FontSize = 12, Foreground = Ui.Muted };
        _threadsInner = new StackPanel();
        // This hint shares a grid cell with the thread list, and Refresh shows it only when the
        // filtered list comes out empty.
        _emptyHint = new TextBlock
        {
            Text = "No threads yet. New chat or Notes.",
            Foreground = Ui.Muted,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Margin = new Thickness(16)
        };
        _chatHeader = new TextBlock { Text = "Pick a thread", FontWeight = FontWeight.SemiBold, FontSize = 16, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        _logHost = new StackPanel { Spacing = 4 };

        // The peer box stays hidden until a conversation is chosen. After that it displays the
        // peer's address; sending uses _peer, not this text.
        _peerBox = new TextBox { Watermark = "SELTANIA address", IsVisible = false };
        // AcceptsReturn lets Shift+Enter insert a line break, while plain Enter is taken by the
        // tunnel handler below and sends the message.
        _entry = new TextBox { Watermark = "Write a message", AcceptsReturn = true, MinHeight = 44, VerticalAlignment = VerticalAlignment.Center };
        _error = new TextBlock { Foreground = Ui.Danger, Margin = new Thickness(16, 4, 16, 4), TextWrapping = Avalonia.Media.TextWrapping.Wrap, IsVisible = false };

        // The rail column is fixed at 280 pixels and the chat pane takes all remaining width.
        var page = new Grid
        {
            Background = Ui.Page,
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(280)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
            }
        };

        var rail = new StackPanel { Margin = new Thickness(14, 12, 14, 8), Spacing = 8, Background = Ui.Page };
        // Wordmark for the left corner of the Messages space.
        rail.Children.Add(new TextBlock
        {
            Text = "Messages", FontSize = 20, FontWeight = FontWeight.SemiBold,
            Foreground = Ui.Green
        });
        rail.Children.Add(_railAddress);
        var railBtns = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
            }
        };
        var newChatBtn = Ui.TextButton("New chat");
        newChatBtn.HorizontalAlignment = HorizontalAlignment.Stretch;
        newChatBtn.Click += (_, _) => OnNewChat();
        Grid.SetColumn(newChatBtn, 0);
        railBtns.Children.Add(newChatBtn);

        var notesBtn = Ui.TextButton("Notes", OnNotesSelf);
        notesBtn.Padding = new Thickness(10, 6, 10, 6);
        Grid.SetColumn(notesBtn, 1);
        railBtns.Children.Add(notesBtn);

        var groupBtn = Ui.TextButton("Group", OnNewGroup);
        groupBtn.Padding = new Thickness(10, 6, 10, 6);
        Grid.SetColumn(groupBtn, 2);
        railBtns.Children.Add(groupBtn);
        rail.Children.Add(railBtns);

        var railScroll = new Grid { Background = Ui.Panel };
        // Row 0 sizes to the wordmark and buttons, and row 1 gives the thread list all leftover
        // height so it can scroll.
        railScroll.RowDefinitions = new RowDefinitions("Auto,*");
        Grid.SetRow(rail, 0);
        railScroll.Children.Add(rail);
        var scroll = new ScrollViewer { Content = _threadsInner };
        Grid.SetRow(scroll, 1);

        // The hint and the scroll viewer sit in the same cell. Showing the empty state therefore
        // needs only the hint's visibility flag, with no change to the layout.
        var emptyOverlay = new Grid();
        emptyOverlay.Children.Add(_emptyHint);
        emptyOverlay.Children.Add(scroll);
        Grid.SetRow(emptyOverlay, 1);
        railScroll.Children.Add(emptyOverlay);

        var railBorder = new Border
        {
            Background = Ui.Panel,
            BorderBrush = Ui.Border,
            BorderThickness = new Thickness(0, 0, 1, 0),
            Child = railScroll
        };
        Grid.SetColumn(railBorder, 0);

        var chatRoot = new Grid { Background = Ui.Page };
        // Rows 0 to 3 hold the header, the message log (star-sized, so it absorbs spare height),
        // the error line and the composer. The final row is a fixed 12-pixel strip at the bottom.
        chatRoot.RowDefinitions = new RowDefinitions("Auto,*,Auto,Auto,Auto,12");

        // Both buttons go through StartCall, and the only difference between them is the kind
        // string passed on to the session.
        var voiceBtn = Ui.TextButton("Voice", () => StartCall("voice"), false);
        voiceBtn.Padding = new Thickness(12, 6, 12, 6);
        voiceBtn.MinWidth = 72;
        var videoBtn = Ui.TextButton("Video", () => StartCall("video"), false);
        videoBtn.Padding = new Thickness(12, 6, 12, 6);
        videoBtn.MinWidth = 72;

        // Header carries the account switcher pill.
        var header = new Border
        {
            Background = Ui.White, BorderBrush = Ui.Border, BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(16, 10, 16, 10),
            Child = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal, Spacing = 12,
                        Children =
                        {
                            AccountPicker.Create(),
                            _chatHeader
                        }
                    },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal, Spacing = 6,
                        Children =
                        {
                            voiceBtn,
                            videoBtn,
                            new TextBlock { Text = "Up to 8 on this PC.", Opacity = 0.55, FontSize = 12, VerticalAlignment = VerticalAlignment.Center },
                        }
                    },
                }
            },
        };
        Grid.SetRow(header, 0);
        chatRoot.Children.Add(header);
        var logScroll = new ScrollViewer { Margin = new Thickness(16, 0, 16, 0), Content = _logHost };
        Grid.SetRow(logScroll, 1);
        chatRoot.Children.Add(logScroll);
        Grid.SetRow(_error, 2);
        chatRoot.Children.Add(_error);

        var entryRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
            }
        };
        Grid.SetColumn(_entry, 0);
        entryRow.Children.Add(_entry);
        var attachBtn = Ui.TextButton("Attach", OnChatAttach);
        attachBtn.Padding = new Thickness(14, 8, 14, 8);
        attachBtn.Margin = new Thickness(8, 0, 0, 0);
        attachBtn.VerticalAlignment = VerticalAlignment.Stretch;
        Grid.SetColumn(attachBtn, 1);
        entryRow.Children.Add(attachBtn);
        var sendBtn = Ui.AccentButton("Send", () => SendAsync());
        sendBtn.Padding = new Thickness(18, 8, 18, 8);
        sendBtn.MinWidth = 88;
        sendBtn.Margin = new Thickness(8, 0, 0, 0);
        sendBtn.VerticalAlignment = VerticalAlignment.Stretch;
        Grid.SetColumn(sendBtn, 2);
        entryRow.Children.Add(sendBtn);

        var composer = new Border
        {
            Background = Ui.White, BorderBrush = Ui.Border, BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(16, 12, 16, 16), Margin = new Thickness(0, 0, 0, 8),
            Child = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    _peerBox,
                    entryRow
                }
            },
        };
        Grid.SetRow(composer, 3);
        chatRoot.Children.Add(composer);

        // Tunnel, so this runs before the TextBox itself takes Enter for a new line.
        _entry.AddHandler(KeyDownEvent, (_, e) =>
        {
            // Shift+Enter falls through to the TextBox so the user gets a new line. Setting
            // Handled stops plain Enter from also inserting a line break before the message is
            // sent.
            if (e.Key == Key.Enter && !e.KeyModifiers.HasFlag(KeyModifiers.Shift))
            {
                e.Handled = true;
                // The task is discarded on purpose here, because SendAsync catches its own errors
                // and shows them in the error line.
                _ = SendAsync();
            }
        }, RoutingStrategies.Tunnel);

        Grid.SetColumn(chatRoot, 1);
        page.Children.Add(railBorder);
        page.Children.Add(chatRoot);
        Content = page;

        // The Changed event may fire off the UI thread, so the rebuild is posted to the
        // dispatcher. A hidden view skips the rebuild and keeps its old rows until Refresh is
        // called again.
        State.Hub.Changed += (_, _) => Dispatcher.UIThread.Post(() => { if (IsVisible) Refresh(); });
    }

    /// <summary>
    /// Rebuilds every rail row from scratch and then redraws the log. With no active session it
    /// only blanks the address line and returns.
    /// </summary>
    public void Refresh()
    {
        var s = S;
        _railAddress.Text = s?.Address ?? "";
        if (s == null) return;

        _threadsInner.Children.Clear();
        // Newest activity comes first. SelectFirstForShot relies on this same ordering. The top
        // search box keeps only threads whose name or address holds its text, ignoring case.
        var q = s.Search.Trim();
        var threads = s.Store.ChatThreads.OrderByDescending(t => t.UpdatedAt)
            .Where(t => (t.PeerName ?? "").Contains(q, StringComparison.OrdinalIgnoreCase) || t.PeerAddress.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
        foreach (var th in threads)
        {
            // Groups without a name show as "Group", and direct threads without a name fall back
            // to the peer address.
            string name = th.IsGroup
                ? (string.IsNullOrWhiteSpace(th.PeerName) ? "Group" : th.PeerName!)
                : (string.IsNullOrWhiteSpace(th.PeerName) ? th.PeerAddress : th.PeerName!);
            string preview = th.LastPreview ?? "";

            // Two-column row: avatar | name + preview (stacked).
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            row.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));

            var avatar = Ui.Avatar(name, name, 36);
            avatar.Margin = new Thickness(12, 0, 10, 0);
            Grid.SetColumn(avatar, 0);
            row.Children.Add(avatar);

            // VerticalAlignment=Center on the inner stack so the text block
            // reads as the body of the row, not a label anchored to the
            // top-left corner of the avatar.
            var bodyStack = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
            // One unread flag drives three things: the bold name, the count badge and the row tint
            // passed to RowTint.
            bool unread = th.Unread > 0;
            // Name + inline badge stay in one row.
            var nameRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            nameRow.Children.Add(new TextBlock
            {
                Text = name, FontSize = 13, FontWeight = unread ? FontWeight.SemiBold : FontWeight.Normal,
                Foreground = Ui.Ink, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis
            });
            if (unread)
            {
                nameRow.Children.Add(new Border
                {
                    Background = Ui.Green, CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(6, 1, 6, 1), VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock { Text = th.Unread.ToString(), Foreground = Brushes.White, FontSize = 10, FontWeight = FontWeight.SemiBold },
                });
            }
            bodyStack.Children.Add(nameRow);
            bodyStack.Children.Add(new TextBlock { Text = preview, FontSize = 12, Foreground = Ui.Preview, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis });
            Grid.SetColumn(bodyStack, 1);
            row.Children.Add(bodyStack);

            // A row counts as selected if its id matches the open thread, or if its peer address
            // matches the current peer, ignoring case. The second check covers the case where only
            // the peer is known, such as after New chat.
            var sel = _threadId == th.Id || (!string.IsNullOrEmpty(_peer) && _peer!.Equals(th.PeerAddress, StringComparison.OrdinalIgnoreCase));
            var border = new Border
            {
                Child = row, Padding = new Thickness(4, 8, 12, 8),
                Background = Ui.RowTint(sel, false, unread),
                BorderBrush = Ui.Divider,
                BorderThickness = new Thickness(0, 0, 0, 1),
            };
            // Hover does not recolor the selected row, and leaving the row restores the same tint
            // it was built with.
            border.PointerEntered += (_, _) => { if (!sel) border.Background = Ui.Hover; };
            border.PointerExited  += (_, _) => border.Background = Ui.RowTint(sel, false, unread);
            var captured = th;
            // A click opens this thread by both address and id, marks it read by address, then
            // rebuilds the rail so the highlight and badge update.
            border.PointerPressed += (_, _) =>
            {
                _peer = captured.PeerAddress;
                _threadId = captured.Id;
                _peerBox.IsVisible = true;
                _peerBox.Text = captured.PeerAddress;
                s.MarkChatRead(captured.PeerAddress);
                Refresh();
                RefreshLog(s);
            };
            _threadsInner.Children.Add(border);
        }

        // The hint is tied to the filtered list, so a search with no matches also shows it even
        // when threads exist.
        _emptyHint.IsVisible = threads.Count == 0;
        RefreshLog(s);
    }

    /// <summary>
    /// Clears the log first, so leaving early with no session or no peer shows an empty
    /// conversation.
    /// </summary>
    private void RefreshLog(MailSession? s)
    {
        _logHost.Children.Clear();
        if (s == null || string.IsNullOrWhiteSpace(_peer)) return;
        // Looks up the thread by id first, then by peer address ignoring case. This way a peer set
        // by New chat still finds its thread.
        var thread = s.Store.ChatThreads.FirstOrDefault(t => t.Id == _threadId)
                     ?? s.Store.ChatThreads.FirstOrDefault(t => !string.IsNullOrEmpty(_peer) && t.PeerAddress.Equals(_peer, StringComparison.OrdinalIgnoreCase));
        // If neither lookup finds a thread, the stored id is tried as it stands. With no id at
        // all, for example after New chat before the thread exists in the store, the log stays
        // empty.
        var threadId = thread?.Id ?? _threadId;
        if (string.IsNullOrWhiteSpace(threadId)) return;

        // Messages are sorted oldest first and only the newest 200 are kept. With 250 messages,
        // the 51st through the 250th are shown in time order.
        foreach (var m in s.Store.ChatMessages.Where(m => m.ThreadId == threadId)
                     .OrderBy(m => m.CreatedAt).TakeLast(200))
        {
            // Outgoing bubbles sit on the right with the selected tint and no border. Incoming
            // bubbles sit on the left on white with a thin border, and every bubble is at most 520
            // pixels wide.
            var border = new Border
            {
                MaxWidth = 520,
                Padding = new Thickness(12, 8),
                CornerRadius = new CornerRadius(12),
                HorizontalAlignment = m.Outgoing ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                Background = m.Outgoing ? Ui.RowSelected : Ui.White,
                BorderBrush = m.Outgoing ? Brushes.Transparent : Ui.Border,
                BorderThickness = m.Outgoing ? new Thickness(0) : new Thickness(1),
            };
            var bg = new StackPanel();
            bg.Children.Add(new TextBlock
            {
                Text = m.Outgoing ? "You" : (string.IsNullOrWhiteSpace(m.SenderName) ? _peer : m.SenderName),
                FontSize = 11, Foreground = Ui.Solid("#7C8A84"), Margin = new Thickness(0, 0, 0, 3)
            });
            bg.Children.Add(new TextBlock { Text = m.Text, FontSize = 13, Foreground = Ui.Ink, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
            // Each attached file is named under the text; clicking the name saves that file.
            foreach (var att in m.Attachments)
                bg.Children.Add(Ui.TextButton(att.Name, () => _ = MailSpace.SaveAttachmentAsync(this, att)));
            border.Child = bg;
            _logHost.Children.Add(border);
        }
        // The last bubble is scrolled into view so the newest message is visible after each
        // redraw.
        if (_logHost.Children.Count > 0)
            _logHost.Children[^1].BringIntoView();
    }

    /// <summary>
    /// Returns without any message when there is no session, no peer or only blank text. The entry
    /// is cleared only after a successful send, so text that fails to send stays for a retry.
    /// </summary>
    private async System.Threading.Tasks.Task SendAsync()
    {
        var s = S;
        var peer = ResolvePeer();
        if (s == null || peer == null || string.IsNullOrWhiteSpace(_entry.Text)) return;
        _error.IsVisible = false;
        try
        {
            // Both the address and the body are trimmed, so leading and trailing spaces or line
            // breaks in the composer are not sent.
            await s.SendChatAsync(peer.Trim(), _entry.Text.Trim());
            _entry.Text = "";
            Refresh();
        }
        catch (Exception e) { ShowError(e.Message); }
    }

    /// <summary>
    /// The peer comes only from _peer, and a null result makes each caller refuse to act.
    /// </summary>
    private string? ResolvePeer()
    {
        if (!string.IsNullOrWhiteSpace(_peer)) return _peer;
        return null;
    }

    private void ShowError(string msg) { _error.Text = msg; _error.IsVisible = true; }

    private void OnNewChat()
    {
        var s = S;
        if (s == null) { ContentDialog.Info("RenteMex", "Add an account first."); return; }
        // Contacts with no extractable address are dropped. Named contacts are listed as "Name
        // <address>" so that AnyMailAddress can pull the address back out of whichever line is
        // picked.
        var contacts = s.Store.Contacts
            .Where(c => SeltaniaCrypto.AnyMailAddress(c.Address).Length > 0)
            .OrderBy(c => string.IsNullOrWhiteSpace(c.Name) ? c.Address : c.Name)
            .Select(c => string.IsNullOrWhiteSpace(c.Name) ? c.Address : c.Name + "  <" + c.Address + ">")
            .ToList();
        var box = new TextBox { Watermark = "you@host.example or pick from list" };
        var list = contacts.Count > 0 ? new ListBox { Height = 140, ItemsSource = contacts } : null;
        var stack = new StackPanel { Spacing = 10, Children = { box } };
        if (list != null) stack.Children.Add(list);
        var dlg = new ContentDialog("New chat as " + s.Address, stack, "Open", null, "Cancel");
        // The dialog is awaited on a thread-pool task, so everything after it reaches the UI
        // through the two posting helpers.
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            if (await dlg.ShowAsync(Ui.Main) != ContentDialogResult.Primary) return;
            // A selected list entry takes precedence over text typed in the box.
            var raw = (list?.SelectedItem as string) ?? box.Text ?? "";
            string addr = SeltaniaCrypto.AnyMailAddress(raw);
            if (string.IsNullOrEmpty(addr)) { ShowErrorOnUi("Enter a SELTANIA address."); return; }
            // The thread is ensured before the peer is set, and SetPeerOnUi clears _threadId so
            // RefreshLog finds the new thread by address.
            s.EnsureChatThread(addr);
            SetPeerOnUi(addr);
        });
    }

    /// <summary>
    /// Opens the notes-to-self thread by both id and address. Refresh already redraws the log, so
    /// no separate RefreshLog call is needed here.
    /// </summary>
    private void OnNotesSelf()
    {
        var s = S;
        if (s == null) return;
        var thread = s.EnsureNotesToSelf();
        _peer = thread.Id.StartsWith("self", StringComparison.OrdinalIgnoreCase) ? thread.PeerAddress : thread.PeerAddress;
        _threadId = thread.Id;
        _peerBox.Text = thread.PeerAddress;
        Refresh();
    }

    private void OnNewGroup()
    {
        var s = S;
        if (s == null) { ContentDialog.Info("RenteMex", "Add an account first."); return; }
        var title = new TextBox { Watermark = "Team" };
        var members = new TextBox { Watermark = "comma-separated SELTANIA addresses", AcceptsReturn = true, Height = 80 };
        var stack = new StackPanel { Spacing = 10 };
        stack.Children.Add(new TextBlock { Text = "Group name", FontSize = 12, Foreground = Ui.Muted });
        stack.Children.Add(title);
        stack.Children.Add(new TextBlock { Text = "Members", FontSize = 12, Foreground = Ui.Muted });
        stack.Children.Add(members);
        var dlg = new ContentDialog("New group as " + s.Address, stack, "Create", null, "Cancel");
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            if (await dlg.ShowAsync(Ui.Main) != ContentDialogResult.Primary) return;
            // After a group is created, the open conversation is cleared by passing null. Any
            // failure message is posted to the error line on the UI thread.
            try { await s.CreateGroupAsync(title.Text ?? "", SplitAddresses(members.Text)); SetPeerOnUi(null); }
            catch (Exception e) { ShowErrorOnUi(e.Message); }
        });
    }

    /// <summary>
    /// Sends a chat with an empty body and a single attachment built from the chosen file path. A
    /// cancelled picker returns null and nothing is sent.
    /// </summary>
    private async void OnChatAttach()
    {
        var s = S;
        var peer = ResolvePeer();
        if (s == null) { ContentDialog.Info("RenteMex", "Add an account first."); return; }
        if (peer == null) { ShowError("Pick a conversation first."); return; }
        var picker = new StorageProviderPicker();
        string? path = await picker.PickOpenAsync(Ui.Main);
        if (path == null) return;
        try
        {
            await s.SendChatAsync(peer.Trim(), "",
                new[] { MailSession.AttachmentFromFile(path) });
            // The footer text is set before State.Raise so listeners that react to the raise see
            // the new status.
            State.StatusFooterMessage = "Chat file queued.";
            State.Raise();
            Refresh();
        }
        catch (Exception e) { ShowError(e.Message); }
    }

    /// <summary>
    /// The call window opens only after StartCallAsync completes; a failure shows in the error line
    /// and no window appears.
    /// </summary>
    private async void StartCall(string kind)
    {
        var s = S;
        var peer = ResolvePeer();
        if (s == null) { ContentDialog.Info("RenteMex", "Add an account first."); return; }
        if (peer == null) { ShowError("Pick a conversation first."); return; }
        try
        {
            await s.StartCallAsync(peer.Trim(), kind);
            CallWindow.Open(s);
        }
        catch (Exception e) { ShowError(e.Message); }
    }

    /// <summary>
    /// Callers run on the thread pool, so the state change and rebuild are posted to the UI thread.
    /// The thread id is always reset so the log is looked up by the new address.
    /// </summary>
    private void SetPeerOnUi(string? peer)
    {
        Dispatcher.UIThread.Post(() =>
        {
            _peer = peer;
            _threadId = null;
            if (peer != null) { _peerBox.IsVisible = true; _peerBox.Text = peer; }
            Refresh();
        });
    }

    private void ShowErrorOnUi(string msg) =>
        Dispatcher.UIThread.Post(() => { _error.Text = msg; _error.IsVisible = true; });

    /// <summary>
    /// Commas, semicolons and newlines all separate entries, and TrimEntries removes spaces and the
    /// leftover carriage return. For example, "a@x, b@y;\r\nc@z" yields three addresses, and blank
    /// input yields none.
    /// </summary>
    private static IEnumerable<string> SplitAddresses(string? text) =>
        string.IsNullOrWhiteSpace(text)
            ? Array.Empty<string>()
            : text.Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Picks the thread with the newest activity, the same order as the top of the rail but
    /// ignoring the search filter, and opens it by peer address only.
    /// </summary>
    internal void SelectFirstForShot()
    {
        var s = S;
        var first = s?.Store.ChatThreads.OrderByDescending(t => t.UpdatedAt).FirstOrDefault();
        if (s == null || first == null) return;
        _peer = first.PeerAddress;
        _peerBox.IsVisible = true;
        _peerBox.Text = first.PeerAddress;
        Refresh();
        RefreshLog(s);
    }
}
