/*
 * Builds a three-column mail view: an account and folder rail, a filtered thread list, and a
 * reading pane that a compose dock can replace. Refresh rebuilds all three from the hub's active
 * session, and it runs on each hub Changed event while the view is visible. Selection lives in a
 * few fields: the open conversation, the set of checked thread ids, the open draft and an optional
 * pinned thread. Row presses, keyboard steps and menu commands update these fields, then re-render
 * the list and the reader. Commands that change mail go through the session and usually finish
 * with State.Raise. While the compose dock is showing, the reader is neither rebuilt nor visible.
 */
namespace RenteMex.Linux.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

using RenteMex.Session;
using RenteMex.Vault;

/// Mail workspace — folder column, thread list and reading pane.
/// Thread rows carry a 4px accent bar when unread; the body tint comes
/// from Ui.RowTint (selected / starred / unread).
public class MailSpace : UserControl, ISpace
{
    /// <summary>
    /// When set, every RenderThreads call checks, opens and pins the first listed conversation. It
    /// then rebuilds the reader, so the pin holds across refreshes.
    /// </summary>
    public static bool ShotForceSelectFirst { get; set; }
    /// <summary>
    /// Read from the hub on every use, so switching accounts changes the data this view shows
    /// without resetting any field here. Null means no session is active, and most methods then
    /// return at once.
    /// </summary>
    private MailSession? S => State.Hub.Active;
    private readonly Grid _rootGrid = new();
    private readonly StackPanel _folderListHost = new();
    /// <summary>
    /// Row borders mark their own presses handled and select through SelectRow. The checked set,
    /// not this ListBox's selection, drives what is highlighted.
    /// </summary>
    private readonly ListBox _threads = new()
    {
        BorderThickness = new Thickness(0),
        Background = Ui.White,
        SelectionMode = SelectionMode.Single,
    };
    private readonly TextBlock _listCount = new() { Foreground = Ui.Solid("#666666"), FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
    private readonly StackPanel _readerHost = new();
    private readonly Border _readerBorder = new() { Background = Ui.White };
    /// <summary>
    /// Shares column 2 with the reader border. DockCompose shows this and hides the reader, and
    /// HideCompose reverses that, so only one of them is visible at a time.
    /// </summary>
    private readonly Border _composeHost = new() { Background = Ui.White, Padding = new Thickness(20, 12, 24, 12), IsVisible = false };

    private string _filter = "all";
    /// <summary>
    /// At most one of these is ever true: each chip click clears all three before setting the one
    /// it stands for. VisibleConvs applies whichever flag is set.
    /// </summary>
    private bool _unreadOnly, _flaggedOnly, _attachOnly;
    private bool _reverseSort;
    private bool _tightSpacing;
    /// <summary>
    /// Holds the last value passed to SetReadingPane. ApplyChromeColumns only resizes the list
    /// column while this is true.
    /// </summary>
    private bool _readingPane = true;
    /// <summary>
    /// Either "date", "from" or "subject" as set through SetArrange. VisibleConvs keeps store order
    /// for any other value.
    /// </summary>
    private string _arrange = "date";
    /// <summary>
    /// The conversation shown in the reader. Star and ToggleUnread re-resolve it from the session
    /// after a change, so the reader shows the updated state.
    /// </summary>
    private MailConversation? _selected;
    /// <summary>
    /// Thread ids of the checked rows, compared ordinally. It usually holds one id, and SelectAll
    /// fills it with every listed conversation. It is the drag payload and the target of bulk
    /// commands through SelectedThreadIds.
    /// </summary>
    private readonly HashSet<string> _checked = new(StringComparer.Ordinal);
    private MailDraft? _selectedDraft;
    /// <summary>
    /// Once set by SelectFirstForShot or ShotForceSelectFirst, Refresh re-checks and re-opens this
    /// thread every time. Nothing in this class sets it back to null.
    /// </summary>
    private string? _shotPinnedThread;

    // Compose dock bindings
    private TextBox? _dockTo, _dockCc, _dockSubject, _dockBody;
    private TextBlock? _dockTitle, _dockStatus;
    /// <summary>
    /// Captured when DockCompose opens the dock: the mode string, the thread id of the source
    /// message or draft, and the draft id. SaveDockDraft reuses the draft id, so saving an opened
    /// draft overwrites it. SendDock passes both ids on to the session.
    /// </summary>
    private string _dockMode = "new", _dockThreadId = "", _dockDraftId = "";

    public MailSpace()
    {
        // Columns 0, 1 and 2 are addressed by index in SetReadingPane, ImmersiveReader and
        // ApplyChromeColumns, so their order must stay as built here.
        _rootGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(228)));   // FOLDER_WIDTH
        _rootGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(400)));   // LIST_WIDTH
        _rootGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));

        // Folder column — bg Panel, right border Border
        var folderScroll = new ScrollViewer { Content = _folderListHost };
        var folderCol = new Border
        {
            Background = Ui.Panel,
            BorderBrush = Ui.Border,
            BorderThickness = new Thickness(0, 0, 1, 0),
            Child = folderScroll,
        };
        Grid.SetColumn(folderCol, 0);
        _rootGrid.Children.Add(folderCol);

        // List column — filter row + threads
        var listHost = new Border
        {
            Background = Ui.White,
            BorderBrush = Ui.Border,
            BorderThickness = new Thickness(0, 0, 1, 0),
        };
        var listGrid = new Grid { Background = Ui.White };
        // The list has a 36 px filter bar and the thread list below it. UpdateListEmptyState later
        // places its placeholder into row 1 of this grid, on top of the list.
        listGrid.RowDefinitions.Add(new RowDefinition(new GridLength(36)));
        listGrid.RowDefinitions.Add(new RowDefinition(new GridLength(1, GridUnitType.Star)));

        // Filter row
        var filterRow = new Grid { Margin = new Thickness(14, 8, 14, 8) };
        filterRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        filterRow.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));

        var chipPanel = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6 };
        // The chip for "all" is made active inside AddChip, so All shows as active before any
        // click.
        AddChip(chipPanel, "All", "all");
        AddChip(chipPanel, "Unread", "unread");
        AddChip(chipPanel, "Flagged", "flagged");
        AddChip(chipPanel, "Has file", "attach");
        Grid.SetColumn(chipPanel, 0);
        filterRow.Children.Add(chipPanel);

        var rightFilters = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
        };
        rightFilters.Children.Add(_listCount);
        var selectAll = new Button
        {
            Content = "Select all",
            Padding = new Thickness(8, 2, 8, 2),
            FontSize = 11,
            Background = Avalonia.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
        };
        // Checks every conversation row currently rendered under the active filter. The open
        // conversation stays as it is.
        selectAll.Click += (_, _) => SelectAll();
        rightFilters.Children.Add(selectAll);
        Grid.SetColumn(rightFilters, 1);
        filterRow.Children.Add(rightFilters);

        var filterBorder = new Border
        {
            Child = filterRow,
            BorderBrush = Ui.Border,
            BorderThickness = new Thickness(0, 0, 0, 1),
        };
        Grid.SetRow(filterBorder, 0);
        listGrid.Children.Add(filterBorder);

        // A change of the ListBox's own selection opens the first checked thread through
        // OnThreadSelectionChanged.
        _threads.SelectionChanged += OnThreadSelectionChanged;
        Grid.SetRow(_threads, 1);
        listGrid.Children.Add(_threads);

        listHost.Child = listGrid;
        Grid.SetColumn(listHost, 1);
        _rootGrid.Children.Add(listHost);

        // Reader column
        _readerBorder.Background = Ui.Page;
        var readerScroll = new ScrollViewer
        {
            Margin = new Thickness(18, 4, 18, 18),
            Content = _readerHost,
        };
        _readerBorder.Child = readerScroll;
        Grid.SetColumn(_readerBorder, 2);
        _rootGrid.Children.Add(_readerBorder);

        // Placed in the same cell as the reader. Visibility toggling decides which of the two the
        // user sees.
        Grid.SetColumn(_composeHost, 2);
        Grid.SetRowSpan(_composeHost, 1);
        _rootGrid.Children.Add(_composeHost);

        Content = _rootGrid;

        // Work is posted to the UI thread, because controls may only be touched there. While the
        // view is hidden, the change is not applied.
        State.Hub.Changed += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            if (IsVisible) Refresh();
        });
    }

    public void Refresh()
    {
        if (S is null) return;
        // A pinned thread overrides whatever was checked before. The open conversation is resolved
        // in order from the session, then from the visible list, then the previous selection, and
        // finally the first visible conversation.
        var pin = _shotPinnedThread;
        if (pin is not null)
        {
            _checked.Clear();
            _checked.Add(pin);
            _selected = S.Conversation(pin)
                ?? VisibleConvs().FirstOrDefault(c => c.ThreadId == pin)
                ?? _selected;
            if (_selected is null)
                _selected = VisibleConvs().FirstOrDefault();
        }
        // Folders, list and reader are rebuilt in that order. The reader is skipped while the
        // compose dock is open, so text being written is not replaced.
        RebuildFolders();
        RenderThreads();
        if (!_composeHost.IsVisible) RebuildReading();
    }

    // ---- Left rail folders -----------------------------------------------

    private void RebuildFolders()
    {
        _folderListHost.Children.Clear();
        var activeId = S?.AccountId;
        foreach (var acct in State.Hub.Accounts)
        {
            // An account counts as signed in when Hub.Sessions has a session for it. Otherwise its
            // row gets the "(locked)" suffix and no unread count.
            var isSignedIn = State.Hub.Sessions.TryGetValue(acct.AccountId, out var sess);
            var isActive = acct.AccountId == activeId;
            _folderListHost.Children.Add(FolderRow(
                acct.Address + (isSignedIn ? "" : "  (locked)"), bold: true,
                selected: isActive, indent: 0,
                countText: isSignedIn && sess!.UnreadCount > 0 ? sess.UnreadCount.ToString() : "",
                accountId: acct.AccountId));
            // Inactive or locked accounts show only their header row.
            if (!isActive || sess is null) continue;
            var counts = sess.FolderCounts();
            // FolderOrder supplies the (id, name) pairs and their order. Only ids that have an
            // entry in FolderCounts get a row, and a zero count shows no number.
            foreach (var (id, name) in MailFolders.FolderOrder.Where(k => counts.ContainsKey(k.Key)))
            {
                _folderListHost.Children.Add(FolderRow(name, bold: false,
                    selected: sess.Folder == id, indent: 1,
                    countText: counts[id] > 0 ? counts[id].ToString() : "",
                    glyph: MailFolders.FolderGlyphs.GetValueOrDefault(id, "\uE8EC"),
                    folderId: id));
            }
            // Custom folders whose trimmed name is a reserved system name are hidden. The rest are
            // listed under a Labels header, with the key "custom:" plus the folder Id. For
            // example, Id "7" gives "custom:7", the value sess.Folder holds when that label is
            // open.
            var customFolders = sess.Store.Folders
                .Where(f => !MainWindow.ReservedNames.Contains(f.Name.Trim()))
                .ToList();
            if (customFolders.Count > 0)
                _folderListHost.Children.Add(SectionHeader("Labels"));
            foreach (var cf in customFolders)
            {
                var key = "custom:" + cf.Id;
                // Gives 0 when the label has no count entry, so the row shows no number.
                var countValue = counts.GetValueOrDefault(key);
                _folderListHost.Children.Add(FolderRow(cf.Name, bold: false,
                    selected: sess.Folder == key, indent: 1,
                    countText: countValue > 0 ? countValue.ToString() : "",
                    glyph: "\uE8EC",
                    folderId: key));
            }
        }
    }

    /// Folder row: 28px high with a 3px accent bar, glyph, title and unread count.
    /// Selected rows use the RowSelected background and green text.
    private Control FolderRow(string title, bool bold, bool selected, int indent,
        string countText, string? glyph = null, string? folderId = null, string? accountId = null)
    {
        // Four columns: a 3 px accent bar, a 16 px glyph, the stretching title and an auto-sized
        // count.
        var grid = new Grid { Height = 28 };
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(3)));
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(16)));
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

        // Accent bar
        var bar = new Border
        {
            Background = selected ? Ui.Green : Avalonia.Media.Brushes.Transparent,
            CornerRadius = new CornerRadius(1.5),
        };
        grid.Children.Add(bar);

        // Glyph
        if (!string.IsNullOrEmpty(glyph))
        {
            var glyphBlock = Ui.Icon(glyph, 12, selected ? Ui.Green : Ui.Muted);
            Grid.SetColumn(glyphBlock, 1);
            grid.Children.Add(glyphBlock);
        }

        // Title
        var t = new TextBlock
        {
            Text = title,
            FontSize = 13,
            FontWeight = bold || countText.Length > 0 ? FontWeight.SemiBold : FontWeight.Normal,
            Foreground = selected ? Ui.Green : Ui.Ink,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
            Margin = new Thickness(4 + indent * 8, 0, 6, 0),
        };
        Grid.SetColumn(t, 2);
        grid.Children.Add(t);

        if (countText.Length > 0)
        {
            var c = new TextBlock
            {
                Text = countText,
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                Foreground = Ui.Green,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0),
            };
            Grid.SetColumn(c, 3);
            grid.Children.Add(c);
        }

        var border = new Border
        {
            Background = selected ? Ui.RowSelected : Avalonia.Media.Brushes.Transparent,
            CornerRadius = new CornerRadius(4),
            Margin = new Thickness(6, 0, 6, 0),
            Child = grid,
        };
        SetClass(border, "folder-row", true);
        // The selected flag is captured when the row is built. Hover only recolours unselected
        // rows, and every refresh builds new rows with current flags.
        border.PointerEntered += (_, _) => { if (!selected) border.Background = Ui.Hover; };
        border.PointerExited += (_, _) => { if (!selected) border.Background = Avalonia.Media.Brushes.Transparent; };

        // Drag-aware drop target — drop a mail thread onto a folder to move it there.
        DragDrop.SetAllowDrop(border, true);
        // Account folder header: switch account; user folders: switch folder; system folders: switch folder.
        border.PointerPressed += (_, _) =>
        {
            if (!string.IsNullOrEmpty(accountId) && folderId == null)
                State.Hub.Select(accountId);
            else if (S is not null && folderId is not null)
            {
                S.Folder = folderId;
                // The open thread, the draft and the checks belong to the previous folder's
                // listing, so they are dropped along with any open dock.
                _selected = null; _selectedDraft = null; _checked.Clear();
                HideCompose();
                State.Raise();
            }
        };
        // Every row accepts a drag as a move, account headers included. The drop handler then
        // ignores rows without a folder id.
        border.AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            e.DragEffects = DragDropEffects.Move;
            e.Handled = true;
        });
        border.AddHandler(DragDrop.DropEvent, (_, e) =>
        {
            // The payload is newline-joined thread ids set by the row drag in BuildRow. For
            // example, "t1\nt2" moves both threads into this folder. An empty payload or missing
            // session does nothing.
            var data = e.Data.GetText() ?? "";
            var s = State.Hub.Active;
            if (s is null || folderId is null || data.Length == 0) return;
            s.MoveThreads(data.Split('\n'), folderId);
            _selected = null;
            State.Raise();
        });
        return border;
    }

    private Control SectionHeader(string title) => new TextBlock
    {
        Text = title,
        FontSize = 11,
        FontWeight = FontWeight.SemiBold,
        Foreground = Ui.Muted,
        Margin = new Thickness(8, 8, 6, 2),
    };

    private void AddChip(StackPanel panel, string label, string filter)
    {
        var b = new Button
        {
            Content = label,
            Classes = { "chip" },
            Background = Avalonia.Media.Brushes.White,
            BorderBrush = Ui.Border,
            Foreground = Ui.Muted,
            Tag = (label, filter),
        };
        // Clears all three filter flags, sets the one for this chip, restyles the chips and
        // re-renders the list only. The reader keeps whatever it shows.
        b.Click += (_, _) =>
        {
            _unreadOnly = _flaggedOnly = _attachOnly = false;
            switch (filter)
            {
                case "unread": _unreadOnly = true; break;
                case "flagged": _flaggedOnly = true; break;
                case "attach": _attachOnly = true; break;
            }
            SetActiveChip(panel, b);
            RenderThreads();
        };
        panel.Children.Add(b);
        if (filter == "all") SetActiveChip(panel, b);
    }

    /// Marks the active chip: selected background, green border and
    /// semibold green text; the others go back to white.
    private static void SetActiveChip(StackPanel panel, Button active)
    {
        // Only Button children are restyled. The active one gets the "active" class as well as
        // green colours, and every other button is reset.
        foreach (var c in panel.Children.OfType<Button>())
        {
            var isActive = ReferenceEquals(c, active);
            SetClass(c, "active", isActive);
            c.Background = isActive ? Ui.RowSelected : Avalonia.Media.Brushes.White;
            c.BorderBrush = isActive ? Ui.Green : Ui.Border;
            c.Foreground = isActive ? Ui.Green : Ui.Muted;
            c.FontWeight = isActive ? FontWeight.SemiBold : FontWeight.Normal;
        }
    }

    internal static void SetClass(Control c, string className, bool on)
    {
        // Checking Contains before adding keeps the class from being listed twice.
        if (on) { if (!c.Classes.Contains(className)) c.Classes.Add(className); }
        else c.Classes.Remove(className);
    }

    // ---- Thread list rows -------------------------------------------------

    private IEnumerable<MailConversation> VisibleConvs()
    {
        // Yields nothing without a session, so callers see an empty list rather than null.
        if (S is null) return Enumerable.Empty<MailConversation>();
        var convs = S.VisibleConversations;
        if (_unreadOnly) convs = convs.Where(c => c.Unread);
        if (_flaggedOnly) convs = convs.Where(c => c.Starred);
        // A conversation passes when at least one of its messages has at least one attachment.
        if (_attachOnly) convs = convs.Where(c => c.Messages.Any(m => m.Attachments.Count > 0));

        // Arrange mode.
        convs = _arrange switch
        {
            "from" => convs.OrderBy(c => c.FromLine, StringComparer.OrdinalIgnoreCase),
            "subject" => convs.OrderBy(c => c.Subject, StringComparer.OrdinalIgnoreCase),
            _ => convs,
        };
        // For "date" the rows end up newest first. LINQ sorting is stable, so "from" keeps the
        // store's newest-first order within one sender. "subject" keeps the subject order, and
        // any other mode keeps store order.
        var list = _arrange is "date"
            ? convs.OrderByDescending(c => c.SortAt).ToList()
            : convs.ToList();
        // Reversal runs after arranging, so date order becomes oldest first and the name orders
        // run Z to A.
        if (_reverseSort) list.Reverse();
        return list;
    }

    private void RenderThreads()
    {
        // Builds a flat row list in which a date header is inserted whenever Ui.GroupTitle changes
        // between consecutive conversations. Headers only group adjacent runs, so under "from" or
        // "subject" order the same title can appear more than once.
        if (S is null) return;
        var convs = VisibleConvs().ToList();
        // Drafts are listed only in the drafts folder. They go after all conversations and get no
        // header.
        var drafts = S.Folder == "drafts" ? S.VisibleDrafts.ToList() : new List<MailDraft>();
        var rows = new List<Row>();
        string? lastHeader = null;
        foreach (var c in convs)
        {
            // SortAt is read as Unix milliseconds and grouped by local time.
            var dt = DateTimeOffset.FromUnixTimeMilliseconds(c.SortAt).ToLocalTime();
            var header = Ui.GroupTitle(dt);
            if (header != lastHeader)
            {
                rows.Add(new Row { GroupHeader = header });
                lastHeader = header;
            }
            rows.Add(new Row { Conv = c });
        }
        rows.AddRange(drafts.Select(d => new Row { Draft = d }));
        // Kept for SelectAll and MoveThreadSelection, which walk the rows as last rendered.
        _rows = rows;
        // The count covers conversations only; headers and drafts are not included.
        _listCount.Text = $"{convs.Count} items";
        if (ShotForceSelectFirst && convs.Count > 0)
        {
            var A = convs[0];
            _checked.Clear();
            _checked.Add(A.ThreadId);
            _selected = A;
            _shotPinnedThread = A.ThreadId;
        }
        // The placeholder shows only when there are no conversations and no drafts, and never in
        // the drafts folder. There the reader pane explains the empty state instead.
        UpdateListEmptyState(convs.Count == 0 && drafts.Count == 0 && S.Folder != "drafts");
        // BuildRow reads the checked set and the open thread at build time. Every selection change
        // therefore has to call RenderThreads to move the highlight, which is why the source and
        // template are set again here.
        _threads.ItemsSource = rows;
        _threads.ItemTemplate = new FuncDataTemplate<Row>((row, _) => BuildRow(row), true);
        if (ShotForceSelectFirst && _selected is not null)
            RebuildReading();
    }

    private List<Row>? _rows;

    private StackPanel? _listEmptyState;
    private readonly TextBlock _listEmptyTitle = new()
    {
        HorizontalAlignment = HorizontalAlignment.Center,
        FontWeight = FontWeight.SemiBold,
        FontSize = 14,
        Foreground = Ui.Muted,
        TextAlignment = Avalonia.Media.TextAlignment.Center,
        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
    };
    private readonly TextBlock _listEmptyDetail = new()
    {
        HorizontalAlignment = HorizontalAlignment.Center,
        FontSize = 12,
        Foreground = Ui.Solid("#8A918E"),
        TextAlignment = Avalonia.Media.TextAlignment.Center,
        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
    };

    /// Empty-folder placeholder for the thread list.
    private void UpdateListEmptyState(bool show)
    {
        // Built once, on first use. Later calls only change its texts and visibility.
        if (_listEmptyState is null)
        {
            _listEmptyState = new StackPanel
            {
                Spacing = 6,
                IsVisible = false,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                MaxWidth = 240,
            };
            var icon = Ui.Icon("\uE715", 28, Ui.Solid("#8A918E"));
            icon.HorizontalAlignment = HorizontalAlignment.Center;
            _listEmptyState.Children.Add(icon);
            _listEmptyState.Children.Add(_listEmptyTitle);
            _listEmptyState.Children.Add(_listEmptyDetail);
        }
        if (show)
        {
            // Callers reach this with a session, because RenderThreads returns early when S is
            // null. The texts are only replaced when the placeholder is about to show.
            _listEmptyTitle.Text = MailFolders.EmptyTitle(S!.Folder);
            _listEmptyDetail.Text = MailFolders.EmptyDetail(S.Folder);
        }
        _listEmptyState.IsVisible = show;
        // The first time it shows, it is added to row 1 of the list grid, on top of the ListBox.
        // After that only IsVisible changes.
        if (show && _listEmptyState.Parent is null)
        {
            Grid.SetRow(_listEmptyState, 1);
            (_threads.Parent as Grid)?.Children.Add(_listEmptyState);
        }
    }

    private Control BuildRow(Row? row)
    {
        // Null rows get an empty Canvas so the template always returns a control.
        if (row is null) return new Canvas();
        if (row.GroupHeader is { } hdr)
        {
            var hdrText = new TextBlock
            {
                Text = hdr,
                FontWeight = FontWeight.SemiBold,
                FontSize = 12,
                Foreground = Ui.Solid("#555555"),
            };
            hdrText.Margin = new Thickness(14, 10, 14, 4);
            return hdrText;
        }
        if (row.Draft is { } draft)
            return BuildDraftRow(draft);

        var c = row.Conv!;
        var unread = c.Unread;
        var starred = c.Starred;
        // A row counts as selected when it is checked, open in the reader or pinned.
        var selected = _checked.Contains(c.ThreadId) || _selected?.ThreadId == c.ThreadId
                       || _shotPinnedThread == c.ThreadId;
        // Ui.RowTint picks the background from the selected, starred and unread flags, and the
        // hover handlers restore this value on exit.
        var tint = Ui.RowTint(selected, starred, unread);
        // Tight spacing gives 52 px rows and normal spacing 66 px.
        double rowHeight = _tightSpacing ? 52 : 66;

        var grid = new Grid { MinHeight = rowHeight, Background = Avalonia.Media.Brushes.Transparent };
        // Columns: a 4 px unread bar, the avatar, the stretching text block and a fixed 72 px
        // column for time and markers.
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(4)));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(72)));

        var bar = new Border { Background = unread ? Ui.Green : Avalonia.Media.Brushes.Transparent };
        grid.Children.Add(bar);
        Grid.SetColumn(bar, 0);

        // The avatar shows the sender's name, or the address when the name is blank.
        var display = string.IsNullOrWhiteSpace(c.Head.FromName) ? c.Head.FromAddress : c.Head.FromName;
        var avatar = Ui.Avatar(c.FromLine, display, 38);
        avatar.Margin = new Thickness(10, 0, 10, 0);
        Grid.SetColumn(avatar, 1);
        grid.Children.Add(avatar);

        // Tight rows drop the text's vertical margin, so the 52 px minimum sets their height.
        var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center, Margin = _tightSpacing ? new Thickness(0, 0, 8, 0) : new Thickness(0, 9, 8, 9) };
        var nameRow = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6 };
        nameRow.Children.Add(new TextBlock
        {
            Text = c.FromLine,
            FontWeight = unread ? FontWeight.SemiBold : FontWeight.Normal,
            FontSize = 13.5,
            Foreground = Ui.Ink,
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
        });
        // The message count appears only for threads with more than one message; a thread of 3
        // shows "(3)".
        if (c.Count > 1)
            nameRow.Children.Add(new TextBlock
            {
                Text = "(" + c.Count + ")",
                Foreground = Ui.Green,
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
            });
        if (c.AliasChip is { Length: > 0 } alias)
            nameRow.Children.Add(new TextBlock
            {
                Text = alias,
                Foreground = Ui.Green,
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
            });
        text.Children.Add(nameRow);
        text.Children.Add(new TextBlock
        {
            Text = c.Subject,
            FontWeight = unread ? FontWeight.SemiBold : FontWeight.Normal,
            FontSize = 13,
            Foreground = Ui.Ink,
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
        });
        text.Children.Add(new TextBlock
        {
            Text = c.Preview,
            Foreground = Ui.Preview,
            FontSize = 12,
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
        });
        Grid.SetColumn(text, 2);
        grid.Children.Add(text);

        var meta = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 9, 10, 9),
            Spacing = 5,
        };
        // Unread threads show their time in green semibold, read threads in the plain time colour.
        meta.Children.Add(new TextBlock
        {
            Text = Ui.When(c.SortAt),
            FontSize = 11,
            Foreground = unread ? Ui.Green : Ui.Time,
            FontWeight = unread ? FontWeight.SemiBold : FontWeight.Normal,
            HorizontalAlignment = HorizontalAlignment.Right,
        });
        if (unread)
        {
            meta.Children.Add(new Avalonia.Controls.Shapes.Ellipse
            {
                Width = 8,
                Height = 8,
                Fill = Ui.Green,
                HorizontalAlignment = HorizontalAlignment.Right,
            });
        }
        if (starred)
            meta.Children.Add(new TextBlock
            {
                Text = "\uE735",
                FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 12,
                Foreground = Ui.Gold,
                HorizontalAlignment = HorizontalAlignment.Right,
            });
        Grid.SetColumn(meta, 3);
        grid.Children.Add(meta);

        var border = new Border
        {
            Background = tint,
            BorderBrush = Ui.Divider,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = grid,
        };
        // Hover only recolours unselected rows. Exit always restores the tint worked out at build
        // time.
        border.PointerEntered += (_, _) => { if (!selected) border.Background = Ui.Hover; };
        border.PointerExited += (_, _) => border.Background = tint;
        // Set on a left press, cleared when a drag starts, and consumed on release. A press
        // therefore selects only when it ends without dragging.
        bool pendingSelect = false;
        border.PointerPressed += (_, e) =>
        {
            // A right press opens the context menu without touching the selection.
            if (e.GetCurrentPoint(border).Properties.IsRightButtonPressed)
            {
                e.Handled = true;
                ShowThreadContextMenu(border, c);
                return;
            }
            var startPt = e.GetPosition(border);
            // Handled, so the ListBox does not select (and re-render) under this press.
            e.Handled = true;
            // Capturing the pointer sends the move and release events to this border even when the
            // pointer leaves it.
            e.Pointer.Capture(border);
            pendingSelect = true;
            bool dragging = false;
            void MoveH(object? mv, PointerEventArgs me)
            {
                if (dragging) return;
                var p = me.GetPosition(border);
                // Movement under 8 px on both axes stays a click. A move of (5, 5) keeps waiting,
                // while 9 px on either axis starts the drag.
                if (Math.Abs(p.X - startPt.X) < 8 && Math.Abs(p.Y - startPt.Y) < 8) return;
                dragging = true;
                pendingSelect = false;
                // The move handler unhooks itself once the drag starts, so one press starts at
                // most one drag.
                border.PointerMoved -= MoveH;
                var data = new Avalonia.Input.DataObject();
                // The payload is the pressed row's id, or the checked ids joined by newlines when the
                // pressed row is one of them. Folder rows split on the same '\n' when the drop lands.
                data.Set(Avalonia.Input.DataFormats.Text, string.Join("\n", _checked.Contains(c.ThreadId) ? _checked : new[] { c.ThreadId }));
                // The drag runs without being awaited, and its result is discarded.
                _ = Avalonia.Input.DragDrop.DoDragDrop(me, data, DragDropEffects.Move);
            }
            // Release unhooks both handlers, so the next press attaches fresh ones. It then frees
            // the capture and selects the row only if no drag started.
            void ReleaseH(object? sender, PointerReleasedEventArgs re)
            {
                border.PointerMoved -= MoveH;
                border.PointerReleased -= ReleaseH;
                // Any exception from freeing the capture is swallowed, so the selection step still
                // runs.
                try { e.Pointer.Capture(null); } catch { }
                if (!dragging && pendingSelect)
                {
                    pendingSelect = false;
                    SelectRow(row);
                }
            }
            border.PointerMoved += MoveH;
            border.PointerReleased += ReleaseH;
        };
        // A double tap checks and selects the row, then re-opens the checked thread from the
        // session and rebuilds the reader.
        border.DoubleTapped += (_, _) =>
        {
            SelectRow(row);
            OpenSelectedThreadReader();
        };
        return border;
    }

    /// Draft rows show the To line and the subject.
    private Control BuildDraftRow(MailDraft d)
    {
        // Draft rows have no selection highlight or hover state. A fixed "D" swatch stands where a
        // conversation row shows its avatar.
        var grid = new Grid { MinHeight = 56, Background = Avalonia.Media.Brushes.White };
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(72)));

        var swatch = new Border
        {
            Width = 38, Height = 38,
            CornerRadius = new CornerRadius(19),
            Background = Ui.Solid("#9AA5A0"),
            Margin = new Thickness(10, 0, 10, 0),
            Child = new TextBlock { Text = "D", Foreground = Avalonia.Media.Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeight.SemiBold },
            VerticalAlignment = VerticalAlignment.Center,
        };
        grid.Children.Add(swatch);

        var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = string.IsNullOrWhiteSpace(d.To) ? "(no recipient)" : d.To, FontSize = 13.5 });
        text.Children.Add(new TextBlock { Text = string.IsNullOrWhiteSpace(d.Subject) ? "(no subject)" : d.Subject, FontWeight = FontWeight.SemiBold, FontSize = 13 });
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        var when = new TextBlock { Text = Ui.When(d.UpdatedAt), FontSize = 11, Foreground = Ui.Time, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        grid.Children.Add(when);
        // Children[^1] is the time block just added, so it goes into the 72 px column.
        Grid.SetColumn(grid.Children[^1], 2);

        var border = new Border { BorderBrush = Ui.Divider, BorderThickness = new Thickness(0, 0, 0, 1), Child = grid };
        // Tapping a draft opens it in the compose dock, which hides the reader. The draft view in
        // RebuildReading shows only once the dock closes.
        border.Tapped += (_, _) =>
        {
            _selectedDraft = d;
            DockCompose("draft", source: null, draft: d);
        };
        return border;
    }

    // ---- Thread row context menu -----------------------------------------

    private void ShowThreadContextMenu(Control target, MailConversation conv)
    {
        var menu = new ContextMenu();
        // BuildMenuFor returns a panel of menu items. They are taken out of the panel before being
        // added to the menu, because a control can have only one parent.
        if (BuildMenuFor(conv) is StackPanel panel)
        {
            var items = panel.Children.ToArray();
            panel.Children.Clear();
            foreach (var item in items)
                menu.Items.Add(item);
        }
        menu.Open(target);
    }

    private Control BuildMenuFor(MailConversation conv)
    {
        var panel = new StackPanel { Width = 180 };
        // Each item acts on this one conversation only, not on the checked set.
        var open = CreateMenuItem("Open", () =>
        {
            _selected = conv;
            // "Open" shows the message — count it read (the reader does the same on select).
            MarkReadAndRebuild(conv);
        });
        // The second argument to MarkThreadRead is the unread state to set, as ToggleUnread's use
        // of it shows. Passing true here marks the thread unread.
        var markUnread = CreateMenuItem("Mark unread", () => { S?.MarkThreadRead(conv.ThreadId, true); State.Raise(); });
        var star = CreateMenuItem("Toggle star", () => { S?.ToggleStar(conv.ThreadId); State.Raise(); });
        // Archive and Delete go through MoveThreadsTo with only this thread's id. That also clears
        // the selection and hides the dock.
        var archive = CreateMenuItem("Archive", () => MoveThreadsTo(new[] { conv.ThreadId }, "archive"));
        var delete = CreateMenuItem("Delete", () => MoveThreadsTo(new[] { conv.ThreadId }, "trash"));
        var mute = CreateMenuItem("Mute", () => { S?.MuteThread(conv.ThreadId, true); State.Raise(); });
        foreach (var item in new[] { open, markUnread, star, archive, delete, mute })
            panel.Children.Add(item);
        return panel;
    }

    private void MarkReadAndRebuild(MailConversation conv)
    {
        // Marks the thread read before rebuilding, so the reader and the following raise see the
        // updated state.
        S?.MarkThreadRead(conv.ThreadId, false);
        RebuildReading();
        State.Raise();
    }

    private void SelectRow(Row row)
    {
        // The checked set is replaced by this row's id. A draft or header row just clears it,
        // leaving the open conversation as it was.
        _checked.Clear();
        if (row.Conv is not null) _checked.Add(row.Conv.ThreadId);
        if (row.Conv is not null)
        {
            _selected = row.Conv;
            _selectedDraft = null;
            // Opening a thread counts as reading it, as Open in the menu and the J/K keys do.
            if (row.Conv.Unread) S?.MarkThreadRead(row.Conv.ThreadId, false);
        }
        // The list is re-rendered to move the highlight, then the reader is rebuilt.
        RenderThreads();
        RebuildReading();
    }

    internal void SelectAll()
    {
        // Only the rows rendered under the current filter get checked. The open conversation is
        // left unchanged.
        _checked.Clear();
        if (_rows is null) return;
        foreach (var r in _rows.Where(r => r.Conv is not null))
            _checked.Add(r.Conv!.ThreadId);
        RenderThreads();
    }

    /// Currently open thread: reader selection, else the single checked row.
    internal MailConversation? SelectedConversation
    {
        get
        {
            // With several rows checked, FirstOrDefault on the HashSet picks one in no defined
            // order.
            if (_selected is not null) return _selected;
            var checkedId = _checked.FirstOrDefault();
            return checkedId is null ? null : S?.Conversation(checkedId);
        }
    }

    /// Checked rows when bulk selection is active, else the open thread.
    private IEnumerable<string> SelectedThreadIds =>
        _checked.Count > 0 ? _checked : SelectedConversation is { } c ? new[] { c.ThreadId } : Array.Empty<string>();

    /// Drop reader + list selection.
    internal void ClearSelection()
    {
        // Clears all three selection fields, then redraws so the highlight and the reader both
        // reset.
        _selected = null;
        _selectedDraft = null;
        _checked.Clear();
        RenderThreads();
        RebuildReading();
    }

    private void OpenSelectedThreadReader()
    {
        // Opens the first checked id only. With nothing checked it just redraws the reader. If the
        // session no longer has the thread, nothing changes.
        if (S is null) return;
        var checkedId = _checked.FirstOrDefault();
        if (checkedId is null) { RebuildReading(); return; }
        var conv = S.Conversation(checkedId);
        if (conv is null) return;
        _selected = conv;
        _selectedDraft = null;
        if (conv.Unread) S.MarkThreadRead(conv.ThreadId, false);
        RebuildReading();
        RenderThreads();
    }

    private void RebuildReading()
    {
        if (_composeHost.IsVisible) return;     // don't clobber the composer
        _readerHost.Children.Clear();
        // Without a session, the reader shows a sign-in prompt instead of mail.
        if (S is null)
        {
            ReaderHead("Add an account to start.",
                "Create a SELTANIA mailbox or sign in to a hosted domain.", "");
            _readerHost.Children.Add(Ui.MutedText(
                "Mail, contacts, messages, and calendar stay on this PC in an encrypted local vault.", 12));
            return;
        }
        // In the drafts folder the reader shows the open draft. It gives the subject, recipients,
        // update time and the body with HTML stripped, and the sender falls back to the session
        // address.
        if (S.Folder == "drafts")
        {
            var d = _selectedDraft;
            if (d is null)
            {
                ReaderHead(S.VisibleDrafts.Count == 0 ? "No drafts." : "Select a draft.", "", "");
                _readerHost.Children.Add(Ui.MutedText("Drafts stay on this device until you send them.", 12));
                return;
            }
            ReaderHead(string.IsNullOrWhiteSpace(d.Subject) ? "(no subject)" : d.Subject,
                "To " + d.To + "    Updated " + Ui.When(d.UpdatedAt), "Draft");
            _readerHost.Children.Add(MessageCard(
                string.IsNullOrWhiteSpace(d.From) ? S.Address : d.From, "draft",
                "Not sent yet", HtmlText.DecodeAndStrip(d.Html)));
            return;
        }
        var conv = _selected;
        // With nothing open, the heading uses the folder's empty-state title when the folder has
        // no conversations, and a pick prompt otherwise.
        if (conv is null)
        {
            ReaderHead(S.VisibleConversations.Count == 0 ? MailFolders.EmptyTitle(S.Folder) : "Pick a conversation.",
                "", "");
            _readerHost.Children.Add(Ui.MutedText(MailFolders.EmptyDetail(S.Folder), 12));
            return;
        }
        // The newest message supplies the avatar and sender line for the whole thread.
        var head = conv.Latest;
        var labels = new List<string>();
        // Labels are custom folders that hold any message of the thread, through either
        // CustomFolderId or CustomFolderIds. Starred goes first when set.
        foreach (var f in S.Store.Folders.Where(f => conv.Messages.Any(m =>
            m.CustomFolderId == f.Id || m.CustomFolderIds.Contains(f.Id))))
            labels.Add(f.Name);
        if (conv.Starred) labels.Insert(0, "Starred");

        var head0 = new Grid { Margin = new Thickness(0, 8, 0, 10) };
        head0.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        head0.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
        head0.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

        var avatarName = string.IsNullOrWhiteSpace(head.FromName) ? head.FromAddress : head.FromName;
        var readerAvatar = Ui.Avatar(avatarName, avatarName, 44);
        readerAvatar.Margin = new Thickness(0, 2, 14, 0);
        readerAvatar.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn(readerAvatar, 0);
        head0.Children.Add(readerAvatar);

        var headTextStack = new StackPanel { Spacing = 4 };
        headTextStack.Children.Add(new TextBlock
        {
            Text = conv.Subject,
            FontSize = 22,
            FontWeight = FontWeight.SemiBold,
            Foreground = Ui.Ink,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        });
        headTextStack.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(head.FromName) ? head.FromAddress : head.FromName + "  <" + head.FromAddress + ">",
            Foreground = Ui.Muted,
            FontSize = 13,
        });
        headTextStack.Children.Add(new TextBlock
        {
            Text = labels.Count == 0 ? "" : string.Join("   ·   ", labels),
            Foreground = Ui.Green,
            FontSize = 12,
        });
        headTextStack.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn(headTextStack, 1);
        head0.Children.Add(headTextStack);

        var iconGrid = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 2,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
        };
        // These buttons act through ActOnSelected and the other selection helpers. Archive and
        // Delete therefore hit the checked set when one exists, not just the thread shown here.
        iconGrid.Children.Add(Ui.IconButton("\uE97A", "Reply", () => ActOnSelected(MailAction.Reply), null, 16));
        iconGrid.Children.Add(Ui.IconButton("\uE8C2", "Reply all", () => ActOnSelected(MailAction.ReplyAll), null, 16));
        iconGrid.Children.Add(Ui.IconButton("\uE72A", "Forward", () => ActOnSelected(MailAction.Forward), null, 16));
        iconGrid.Children.Add(Ui.Separator());
        iconGrid.Children.Add(Ui.IconButton("\uE7B8", "Archive (A)", () => ActOnSelected(MailAction.Archive), null, 16));
        iconGrid.Children.Add(Ui.IconButton("\uE74D", "Delete (Del)", () => ActOnSelected(MailAction.Delete), null, 16));
        iconGrid.Children.Add(Ui.IconButton("\uE734", "Flag / Star (S)", () => ActOnSelected(MailAction.Star), Ui.Gold, 16));
        iconGrid.Children.Add(Ui.IconButton("\uE823", "Snooze", () => { MainWindow.Instance?.OnSnoozeUi(); }, null, 16));
        iconGrid.Children.Add(Ui.IconButton("\uE8EC", "Apply label", ApplyLabelDialog, null, 16));
        iconGrid.Children.Add(Ui.IconButton("\uE8CB", "Mark unread", MarkSelectedUnread, null, 16));
        Grid.SetColumn(iconGrid, 2);
        head0.Children.Add(iconGrid);

        _readerHost.Children.Add(head0);

        foreach (var m in conv.Messages)
        {
            // The first store alias whose address appears in the message's To or Cc, compared
            // case-insensitively, labels the card "for " plus its local part.
            var alias = S.Store.Aliases.FirstOrDefault(a =>
                m.To.Concat(m.Cc).Any(addr => addr.Equals(a.Address, StringComparison.OrdinalIgnoreCase)));
            var idChip = alias is null ? "" : "for " + alias.LocalPart;
            _readerHost.Children.Add(MessageCard(
                string.IsNullOrWhiteSpace(m.FromName) ? m.FromAddress.Split('@')[0] : m.FromName,
                idChip,
                "From " + m.FromAddress + (m.To.Count == 0 ? "" : " to " + string.Join(", ", m.To)),
                HtmlText.FullText(m),
                Ui.When(m.CreatedAt),
                attachments: null,
                attachmentObjects: m.Attachments));
        }
    }

    private static void RunOnMain(Action action) => action();

    // ---- Message card -----------------------------------------------------

    /// Card with 12px radius, 1px border, card body.
    private Control MessageCard(string from, string? identity, string recipients, string body,
        string? meta = null, List<string>? attachments = null,
        IReadOnlyList<MailAttachment>? attachmentObjects = null)
    {
        // Cards stack the sender row, an optional identity line, recipients, body and attachments.
        // Attachment objects take priority over the plain name list.
        var stack = new StackPanel { Spacing = 8 };
        var head1 = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 10 };
        head1.Children.Add(Ui.Avatar(from, from, 32));
        var textStack = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        textStack.Children.Add(new TextBlock
        {
            Text = from,
            FontWeight = FontWeight.SemiBold,
            Foreground = Ui.Ink,
            FontSize = 14,
        });
        if (meta is not null)
            textStack.Children.Add(new TextBlock { Text = meta, Foreground = Ui.Time, FontSize = 12 });
        head1.Children.Add(textStack);
        stack.Children.Add(head1);
        if (!string.IsNullOrEmpty(identity))
            stack.Children.Add(new TextBlock { Text = identity, Foreground = Ui.Green, FontSize = 12 });
        stack.Children.Add(new TextBlock { Text = recipients, Foreground = Ui.Muted, FontSize = 12, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        stack.Children.Add(new TextBlock { Text = body, TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 15 });
        // Real attachment objects (inline data or chunks) as download tiles.
        if (attachmentObjects is { Count: > 0 })
        {
            var attGrid = new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
            foreach (var att in attachmentObjects)
            {
                // Images are detected by a MIME type starting with "image/", in any letter case.
                var isImage = att.Type.StartsWith("image/", StringComparison.OrdinalIgnoreCase);
                var tile = new Button
                {
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Padding = new Thickness(10, 8, 10, 8),
                    CornerRadius = new CornerRadius(8),
                    Background = Ui.Panel,
                    BorderBrush = Ui.Border,
                    BorderThickness = new Thickness(1),
                };
                var tileStack = new StackPanel { Spacing = 4, MinWidth = 140 };
                // Inline image data is decoded from base64 into a preview. If decoding fails, the
                // tile keeps no preview at all.
                if (isImage && att.HasInline)
                {
                    try
                    {
                        var bytes = Convert.FromBase64String(att.DataB64);
                        using var ms = new System.IO.MemoryStream(bytes);
                        var bmp = new Avalonia.Media.Imaging.Bitmap(ms);
                        tileStack.Children.Add(new Avalonia.Controls.Image
                        {
                            Source = bmp, Width = 180, MaxHeight = 120,
                            Stretch = Avalonia.Media.Stretch.Uniform,
                            Margin = new Thickness(0, 0, 0, 2),
                        });
                    }
                    catch { }
                }
                else
                {
                    tileStack.Children.Add(new TextBlock { Text = "📎", FontSize = 20 });
                }
                // Under 1024 bytes the size shows in B, under 1 MiB in whole KB, and above that in
                // MB with one decimal. For example, 3072 gives "3 KB" and 2,621,440 gives "2.5
                // MB".
                var size = att.Size is < 1024 ? $"{att.Size} B" : att.Size < 1048576
                    ? $"{att.Size / 1024.0:F0} KB" : $"{att.Size / 1048576.0:F1} MB";
                tileStack.Children.Add(new TextBlock { Text = att.Name, FontWeight = FontWeight.SemiBold, FontSize = 12, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 200 });
                // "tap to fetch" is appended when the data is neither inline nor in a local file.
                // Saving then tries the stored chunks.
                tileStack.Children.Add(new TextBlock { Text = att.HasInline || !string.IsNullOrEmpty(att.LocalPath) ? size : size + " — tap to fetch", FontSize = 11, Foreground = Ui.Muted });
                tile.Content = tileStack;
                // Every tile saves through SaveAttachmentAsync, whatever form its data is in.
                tile.Click += async (_, _) => await SaveAttachmentAsync(this, att);
                Avalonia.Controls.ToolTip.SetTip(tile, "Save attachment");
                attGrid.Children.Add(tile);
            }
            stack.Children.Add(attGrid);
        }
        else if (attachments is { Count: > 0 })
        {
            stack.Children.Add(new TextBlock
            {
                Text = "📎  " + string.Join("   ", attachments),
                Foreground = Ui.Muted,
                FontSize = 12,
            });
        }

        return new Border
        {
            Background = Ui.White,
            BorderBrush = Ui.Border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16),
            Margin = new Thickness(0, 0, 0, 14),
            Child = stack,
        };
    }

    internal static async Task SaveAttachmentAsync(Avalonia.Visual owner, MailAttachment att)
    {
        try
        {
            // Needs the window hosting the owner control for the file picker. A control not
            // attached to any window returns without saving.
            var top = Avalonia.Controls.TopLevel.GetTopLevel(owner);
            if (top is null) return;
            var file = await top.StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
            {
                SuggestedFileName = string.IsNullOrEmpty(att.Name) ? "attachment" : att.Name,
                Title = "Save attachment",
            });
            // A cancelled picker returns null, and nothing is written.
            if (file is null) return;
            var path = file.Path.LocalPath;
            byte[] data;
            // Data sources are tried in order: inline base64, then an existing local file, then
            // stored chunks. If none is present, the user is told in the status footer.
            if (att.HasInline) data = Convert.FromBase64String(att.DataB64);
            else if (!string.IsNullOrEmpty(att.LocalPath) && System.IO.File.Exists(att.LocalPath))
                data = await System.IO.File.ReadAllBytesAsync(att.LocalPath);
            else if (att.Chunks.Count > 0)
            {
                // Chunks are ordered by key, then each is decoded from base64 and the bytes are
                // joined in that order.
                var parts = att.Chunks.OrderBy(kv => kv.Key).Select(kv => Convert.FromBase64String(kv.Value)).ToList();
                data = parts.SelectMany(b => b).ToArray();
            }
            else { MainWindow.SetStatusFooter("Attachment data not on this device yet — open the message on the sending device once, then retry."); return; }
            await System.IO.File.WriteAllBytesAsync(path, data);
            // Every outcome reaches the status footer: the saved byte count, or the exception
            // message from any failed step.
            MainWindow.SetStatusFooter($"Saved {att.Name} ({data.Length:N0} bytes).");
        }
        catch (Exception ex) { MainWindow.SetStatusFooter("Save failed: " + ex.Message); }
    }

    private void ReaderHead(string subject, string meta, string labels)
    {
        // The subject line is always added, while the meta and label lines are added only when
        // non-empty.
        _readerHost.Children.Add(new TextBlock
        {
            Text = subject,
            FontSize = 22,
            FontWeight = FontWeight.SemiBold,
            Foreground = Ui.Ink,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        });
        if (!string.IsNullOrEmpty(meta))
            _readerHost.Children.Add(new TextBlock
            {
                Text = meta,
                Foreground = Ui.Muted,
                FontSize = 13,
            });
        if (!string.IsNullOrEmpty(labels))
            _readerHost.Children.Add(new TextBlock { Text = labels, Foreground = Ui.Green, FontSize = 12 });
    }

    // ---- Dispatch and gestures --------------------------------------------

    internal void ActOnSelected(MailAction action)
    {
        if (S is null) return;
        var conv = SelectedConversation;
        // With nothing open, every command stops here except reply, reply-all and forward. Those
        // pass this check, but stop below when there is no conversation.
        if (conv is null && action is not (MailAction.Reply or MailAction.ReplyAll or MailAction.Forward))
            return;
        switch (action)
        {
            case MailAction.Archive:
                // Archive acts on SelectedThreadIds, so every checked thread moves.
                MoveThreadsTo(SelectedThreadIds, "archive");
                break;
            case MailAction.Delete:
                TrashSelected();
                break;
            case MailAction.Star:
                if (conv is not null)
                {
                    // After toggling, the conversation is re-read from the session so the reader
                    // shows the new star state, then the list is redrawn.
                    S.ToggleStar(conv.ThreadId);
                    _selected = S.Conversation(conv.ThreadId);
                    RebuildReading();
                    RenderThreads();
                }
                break;
            case MailAction.Reply:
            case MailAction.ReplyAll:
            case MailAction.Forward:
                if (conv is null) break;
                var mode = action switch
                {
                    MailAction.ReplyAll => "replyall",
                    MailAction.Forward => "forward",
                    _ => "reply",
                };
                // The newest message in the thread is the one replied to or forwarded.
                DockCompose(mode, source: conv.Latest);
                break;
        }
    }

    internal void MoveSelected(string target) => MoveThreadsTo(SelectedThreadIds, target);

    private void MoveThreadsTo(IEnumerable<string> ids, string target)
    {
        if (S is null) return;
        // Duplicate ids are dropped, and an empty list does nothing. The footer names the target
        // for one thread ("Moved to archive.") and gives a count for several ("Moved 3
        // conversations.").
        var list = ids.Distinct().ToList();
        if (list.Count == 0) return;
        S.MoveThreads(list, target);
        _selected = null;
        _checked.Clear();
        HideCompose();
        MainWindow.SetStatusFooter(list.Count == 1
            ? "Moved to " + target + "."
            : $"Moved {list.Count} conversations.");
        State.Raise();
    }

    internal void TrashSelected()
    {
        if (S is null) return;
        // In the drafts folder with a draft open, only that draft's id is used. Otherwise the
        // selected thread ids are used.
        var ids = S.Folder == "drafts" && _selectedDraft is { } draft ? [draft.Id] : SelectedThreadIds.ToList();
        if (ids.Count == 0) return;
        if (S.Folder == "drafts")
        {
            // Drafts are deleted outright, trash contents are deleted for good, and anything else
            // moves to trash.
            foreach (var id in ids) S.DeleteDraft(id);
        }
        else if (S.Folder == "trash")
        {
            // Deleting from trash removes the thread for good.
            foreach (var id in ids) S.PermanentlyDeleteThread(id);
        }
        else
        {
            S.MoveThreads(ids, "trash");
        }
        _selected = null; _selectedDraft = null;
        _checked.Clear();
        HideCompose();
        State.Raise();
    }

    internal void JunkSelected()
    {
        if (S is null) return;
        // Every distinct non-empty sender address in each selected thread is blocked, compared
        // case-insensitively. The threads then move to trash.
        foreach (var id in SelectedThreadIds)
        {
            var conv = S.Conversation(id);
            if (conv is null) continue;
            foreach (var sender in conv.Messages.Select(m => m.FromAddress)
                         .Where(a => a.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
                S.BlockSender(sender);
        }
        MoveThreadsTo(SelectedThreadIds, "trash");
    }

    internal void MuteSelected()
    {
        if (S is null) return;
        // Mutes every selected thread, checked ones first, as SelectedThreadIds decides.
        foreach (var id in SelectedThreadIds) S.MuteThread(id, true);
        MainWindow.SetStatusFooter("Muted — no toasts for this thread.");
        State.Raise();
    }

    internal void ToggleUnread()
    {
        var c = SelectedConversation;
        if (S is null || c is null) return;
        S.MarkThreadRead(c.ThreadId, !c.Unread);
        // Re-resolve rather than flip the object we already hold — otherwise the
        // reader keeps rendering the old unread/read state.
        _selected = S.Conversation(c.ThreadId);
        RebuildReading();
        RenderThreads();
    }

    internal void MarkSelectedUnread()
    {
        var c = SelectedConversation;
        if (S is null || c is null) return;
        // Unlike ToggleUnread, this always sets unread and leaves redrawing to State.Raise.
        S.MarkThreadRead(c.ThreadId, true);
        State.Raise();
    }

    /// Apply-label picker: asks for a label name, creating the label if needed.
    internal async void ApplyLabelDialog()
    {
        // Asks for a label name in a dialog. Cancel or a blank name stops here, and a reserved
        // system name is refused with a notice.
        if (S is null || SelectedConversation is null) return;
        var box = new Avalonia.Controls.TextBox { Watermark = "Label name (creates if needed)" };
        var dlg = new ContentDialog("Move to label", box, "Move", null, "Cancel");
        if (await dlg.ShowAsync(Ui.Main) != ContentDialogResult.Primary || string.IsNullOrWhiteSpace(box.Text)) return;
        var name = box.Text.Trim();
        if (MainWindow.ReservedNames.Contains(name))
        {
            ContentDialog.Info("Label", "That name is already a system folder. Pick something else.");
            return;
        }
        // An existing label is matched case-insensitively. Otherwise a new folder is created and
        // the store's last folder is taken as the new one.
        var folder = S.Store.Folders.FirstOrDefault(f => f.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (folder is null)
        {
            S.CreateFolder(name);
            folder = S.Store.Folders.Last();
        }
        // Applies to every checked thread (bulk labeling) — single-thread
        // apply just the same path.
        foreach (var id in SelectedThreadIds) S.ToggleLabel(id, folder.Id);
        State.Raise();
    }

    // ---- Compose dock -----------------------------------------------------

    internal void DockCompose(string mode, MailMessage? source = null, MailDraft? draft = null)
    {
        if (S is null) return;
        _dockMode = mode;
        // The thread id comes from the source message, else the draft, else stays empty for a new
        // message.
        _dockThreadId = source?.ThreadId ?? draft?.ThreadId ?? "";
        _dockDraftId = draft?.Id ?? "";
        EnsureComposeControls();
        _dockTitle!.Text = mode switch
        {
            "reply" or "replyall" => "Reply",
            "forward" => "Forward",
            "draft" => "Draft",
            _ => "New mail",
        };
        // StartsWith("reply") covers both reply modes. Either way To gets only the original
        // sender, and reply-all puts everyone else in Cc.
        _dockTo!.Text = draft?.To ?? (mode.StartsWith("reply") ? source?.FromAddress ?? "" : "");
        // Reply-all copies the source's To and Cc into Cc, leaving out the session's own address.
        _dockCc!.Text = draft?.Cc ?? (mode == "replyall" && source is not null
            ? string.Join(", ", source.To.Concat(source.Cc).Where(a => !a.Equals(S.Address, StringComparison.OrdinalIgnoreCase)))
            : "");
        // Every "Re: " and "Fwd: " in the old subject is removed before one prefix is added.
        // Forwarding "Re: Fwd: Plan" gives "Fwd: Plan", and replying to "Re: Plan" gives "Re:
        // Plan".
        _dockSubject!.Text = draft?.Subject ?? (source is null ? ""
            : (mode == "forward" ? "Fwd: " : "Re: ") + source.Subject.Replace("Re: ", "").Replace("Fwd: ", ""));
        // A draft's body is its stripped HTML. A reply or forward quotes the source's full text
        // under a short heading, and a new mail starts empty.
        _dockBody!.Text = draft is not null
            ? HtmlText.DecodeAndStrip(draft.Html)
            : source is null ? "" : "\n\nOn previous message:\n" + HtmlText.FullText(source);
        _dockStatus!.Text = "";
        // The dock replaces the reader in column 2 and slides in, with focus on the To field.
        _composeHost.IsVisible = true;
        _readerBorder.IsVisible = false;
        Ui.AnimateDockIn(_composeHost);
        _dockTo!.Focus();
    }

    /// Header with pop-out, To/Cc/Subject fields with bottom borders,
    /// body TextBox, footer with Send / Save draft / Cancel.
    private void EnsureComposeControls()
    {
        // Built once, on the first DockCompose. Later calls reuse these controls, and DockCompose
        // overwrites their text each time.
        if (_dockTo is not null) return;
        _dockTitle = new TextBlock { Text = "New mail", FontSize = 16, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        _dockTitle.Foreground = Ui.Green;
        var popout = new Button
        {
            Content = "Pop out",
            HorizontalAlignment = HorizontalAlignment.Right,
            Background = Avalonia.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(8, 4, 8, 4),
            FontSize = 12,
            Foreground = Ui.Muted,
        };
        popout.Click += (_, _) => PopOutCompose();
        // Title and pop-out button share one grid cell; the button's right alignment keeps them
        // apart.
        var header = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        header.Children.Add(_dockTitle);
        header.Children.Add(popout);

        // The To field gets a green underline, while Cc and Subject get a lighter one.
        _dockTo = BareField(Ui.Green);
        _dockCc = BareField(Ui.Solid("#E3EBE6"));
        _dockSubject = BareField(Ui.Solid("#E3EBE6"));
        _dockBody = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Background = Ui.White,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0, 10, 0, 8),
            MinHeight = 160,
            Watermark = "Write the message",
        };
        _dockStatus = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Foreground = Ui.Danger, FontSize = 12 };
        var send = Ui.AccentButton("Send", () => SendDock());
        var saveDraft = Ui.TextButton("Save draft", SaveDockDraft);
        var cancel = Ui.TextButton("Cancel", HideCompose);
        var footer = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 8, 0, 0) };
        footer.Children.Add(send);
        footer.Children.Add(saveDraft);
        footer.Children.Add(cancel);
        footer.Children.Add(_dockStatus);

        _composeHost.Child = null;
        var s = new StackPanel();
        s.Children.Add(header);
        s.Children.Add(FieldRow("To", _dockTo));
        s.Children.Add(FieldRow("Cc", _dockCc));
        s.Children.Add(FieldRow("Subject", _dockSubject));
        s.Children.Add(_dockBody);
        s.Children.Add(footer);
        _composeHost.Child = s;
    }

    private static TextBox BareField(IBrush underline) => new()
    {
        BorderThickness = new Thickness(0, 0, 0, 1),
        BorderBrush = underline,
        Background = Avalonia.Media.Brushes.Transparent,
        Padding = new Thickness(0, 8, 0, 8),
    };

    private static StackPanel FieldRow(string label, Control box)
    {
        var grid = new Grid();
        // Labels get a fixed 64 px column, so the To, Cc and Subject fields line up.
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(64)));
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
        grid.Children.Add(new TextBlock { Text = label, Foreground = Ui.Muted, FontSize = 13, VerticalAlignment = VerticalAlignment.Center });
        Grid.SetColumn(box, 1);
        grid.Children.Add(box);
        var s = new StackPanel();
        s.Children.Add(grid);
        return s;
    }

    private void PopOutCompose()
    {
        if (S is null) return;
        // The dock's current contents pass to a separate window as a draft, with the body escaped
        // and wrapped in a paragraph. The dock is then closed.
        var w = new ComposeWindow(S, _dockMode, _dockTo?.Text ?? "", new MailDraft
        {
            Id = _dockDraftId, To = _dockTo?.Text ?? "", Cc = _dockCc?.Text ?? "", Subject = _dockSubject?.Text ?? "",
            Html = "<p>" + HtmlEscape(_dockBody?.Text ?? "") + "</p>", ThreadId = _dockThreadId,
        });
        w.Show(Ui.Main);
        HideCompose();
    }

    private void SaveDockDraft()
    {
        if (S is null) return;
        S.SaveDraft(new MailDraft
        {
            Id = _dockDraftId.Length > 0 ? _dockDraftId : "dft_" + Guid.NewGuid().ToString("N")[..16],
            To = _dockTo?.Text ?? "", Cc = _dockCc?.Text ?? "",
            Subject = _dockSubject?.Text ?? "",
            Html = "<p>" + HtmlEscape(_dockBody?.Text ?? "") + "</p>",
            ThreadId = _dockThreadId,
            UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        });
        HideCompose();
        MainWindow.SetStatusFooter("Draft saved.");
        State.Raise();
    }

    private async void SendDock()
    {
        if (S is null) return;
        try
        {
            // Sends from the session's own address with To and Cc split into single addresses and
            // an empty third address list. The thread and draft ids link the send to its thread
            // and draft.
            await S.SendAsync(S.Address, SplitAddresses(_dockTo?.Text), SplitAddresses(_dockCc?.Text),
                Array.Empty<string>(), _dockSubject?.Text ?? "", "<p>" + HtmlEscape(_dockBody?.Text ?? "") + "</p>",
                _dockThreadId, _dockDraftId);
            HideCompose();
            MainWindowBridge.ShowUndoToast();
            State.Raise();
        }
        catch (Exception ex) { if (_dockStatus is not null) _dockStatus.Text = ex.Message; }
    }

    internal void HideCompose()
    {
        // The reader is rebuilt here because RebuildReading skips its work while the dock is
        // visible.
        _composeHost.IsVisible = false;
        _readerBorder.IsVisible = true;
        RebuildReading();
    }

    /// View > Show Reading Pane — collapse to list-only.
    internal void SetReadingPane(bool visible)
    {
        _readingPane = visible;
        if (!visible)
        {
            // Hiding gives the reader column zero width and lets the list fill the rest. Showing
            // puts the list back to 400 px. The folder column is not touched either way.
            _rootGrid.ColumnDefinitions[2].Width = new GridLength(0);
            _rootGrid.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);
        }
        else
        {
            _rootGrid.ColumnDefinitions[1].Width = new GridLength(400);
            _rootGrid.ColumnDefinitions[2].Width = new GridLength(1, GridUnitType.Star);
        }
    }

    internal void ImmersiveReader()
    {
        SetReadingPane(true);
        // With the reading pane back on and the folder column at zero width, only the 400 px list
        // and the reader remain.
        _rootGrid.ColumnDefinitions[0].Width = new GridLength(0);
    }
    // View-menu wiring — accepted and ignored here.
    internal void SetFocusedInbox(bool on) { }

    /// Arrange modes: date, from or subject.
    internal void SetArrange(string arrange)
    {
        _arrange = arrange;
        RenderThreads();
    }

    /// View > Single line message list: tighter rows.
    internal void SetTightSpacing(bool tight)
    {
        _tightSpacing = tight;
        RenderThreads();
    }

    /// Sort direction flip (reverse the row order).
    internal void SetReverseSort(bool reverse) { _reverseSort = reverse; RenderThreads(); }

    /// User-resizable panes from Settings — narrow the folder list and
    /// message list together (the reading pane keeps the rest).
    internal void ApplyChromeColumns(double folder, double list)
    {
        // The folder width is always applied. The list width is applied only while the reading
        // pane shows and the list has a fixed width; with the pane hidden, the list keeps filling
        // the space.
        _rootGrid.ColumnDefinitions[0].Width = new GridLength(folder);
        if ((_readingPane) && _rootGrid.ColumnDefinitions[1].Width.IsAbsolute)
            _rootGrid.ColumnDefinitions[1].Width = new GridLength(list);
    }

    /// Keyboard selection steps through conversations and opens the
    /// new one in the reader.
    internal void MoveThreadSelection(int delta)
    {
        if (_rows is null || _rows.Count == 0) return;
        // Only conversation rows count, in display order; headers and drafts are skipped.
        var visible = _rows.Where(r => !r.IsHeader && r.Conv is not null).ToList();
        if (visible.Count == 0) return;
        var currentId = _checked.FirstOrDefault();
        // The current position is the first checked id. No check, or an id not in the list, counts
        // as -1.
        var currentIndex = currentId is null ? -1 : visible.FindIndex(r => r.Conv!.ThreadId == currentId);
        // Clamping keeps the step inside the list. With 5 rows, +1 from index 4 stays at 4. With
        // no current row, +1 gives 0, and -1 gives -2, also clamped to 0.
        currentIndex = Math.Clamp(currentIndex + delta, 0, visible.Count - 1);
        var next = visible[currentIndex].Conv!;
        _checked.Clear();
        _checked.Add(next.ThreadId);
        _selected = next;
        // Opening it in the reader counts as reading it.
        if (next.Unread) S?.MarkThreadRead(next.ThreadId, false);
        RenderThreads();
        RebuildReading();
    }

    private static IEnumerable<string> SplitAddresses(string? raw) =>
        (raw ?? "").Split(new[] { ';', ',', ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    internal static string HtmlEscape(string text) => text
        .Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")
        .Replace("\r\n", "\n").Replace("\n\n", "</p><p>").Replace("\n", "<br/>");

    /// Screenshot mode: pin the first visible thread as selected.
    internal void SelectFirstForShot()
    {
        var first = VisibleConvs().FirstOrDefault();
        if (first is null) return;
        // Closes the dock and pins the first visible thread as checked and open, with no draft.
        _composeHost.IsVisible = false;
        _checked.Clear();
        _checked.Add(first.ThreadId);
        _selected = first;
        _selectedDraft = null;
        _shotPinnedThread = first.ThreadId;
        // The selection handler is detached while the list is rebuilt. Selection changes raised as
        // the items are replaced therefore do not reach OpenSelectedThreadReader.
        _threads.SelectionChanged -= OnThreadSelectionChanged;
        RenderThreads();
        RebuildReading();
        _threads.SelectionChanged += OnThreadSelectionChanged;
    }

    /// Opens the checked thread, unless the list lost its selection while a
    /// thread is already open.
    private void OnThreadSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Each render sets a new items source, which can leave the ListBox with no selected item.
        // This check keeps the open thread in place then.
        if (_threads.SelectedItem is null && _selected is not null) return;
        OpenSelectedThreadReader();
    }

    // Context menu item that runs an action when clicked.
    internal static MenuItem CreateMenuItem(string label, Action action)
    {
        var mi = new MenuItem { Header = label };
        mi.Click += (_, _) => action();
        return mi;
    }

    /// A list row: a date-group header, a conversation or a draft.
    private sealed class Row
    {
        /// <summary>
        /// RenderThreads sets exactly one of these three fields on each row it builds.
        /// </summary>
        public string? GroupHeader;
        public MailConversation? Conv;
        public MailDraft? Draft;
        public bool IsHeader => GroupHeader is not null;
    }
}
