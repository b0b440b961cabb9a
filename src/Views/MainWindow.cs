/*
 * Builds and runs the main desktop window: a seven-row grid holding a title bar with search, a
 * ribbon-tab row, the ribbons, a shared workspace cell, a call banner, a nav rail and a status
 * footer. The constructor builds every piece, subscribes to the hub and State change events,
 * restores saved UI preferences and mounts the mail space. Change events are posted to the UI
 * thread, where RefreshStatus repaints the footer, title, avatar, toasts, call banner and ribbon
 * from the active session, and ShowSpace refreshes the mounted space. The workspace spaces are
 * created lazily, kept for reuse and swapped in by ApplySpace. Preferences are saved through a
 * short debounce timer, with a direct save on close.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using RenteMex.Linux.Calls;
using RenteMex.Session;
using RenteMex.Vault;
using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Linq;

namespace RenteMex.Linux.Views;

/// Main window chrome: title bar, ribbon tabs, ribbon, workspace, nav rail, footer.
public class MainWindow : Window
{
    /// <summary>
    /// Last constructed window, set first in the constructor so other code can reach the window
    /// while it is still being built.
    /// </summary>
    public static MainWindow? Instance { get; private set; }
    private readonly Grid _root;
    private readonly Grid _backstage;
    private readonly TextBlock _statusFooter = new() { FontSize = 11, Foreground = Ui.Solid("#333333"), VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// These accessors expose the lazily created spaces; each stays null until ShowSpace or
    /// RestorePrefs first creates it.
    /// </summary>
    internal CalendarSpace? CalendarSpaceForShots => _calendarSpace;

    internal MailSpace? MailSpaceForShots => _mailSpace;
    internal PeopleSpace? PeopleSpaceForShots => _peopleSpace;
    internal MessagesSpace? MessagesSpaceForShots => _messagesSpace;
    private readonly TextBlock _countFooter = new() { FontSize = 11, Foreground = Ui.Solid("#333333"), VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _unreadFooter = new() { FontSize = 11, Foreground = Ui.Solid("#333333"), VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBox _searchBox = new() { Width = 420, Watermark = "Search this mailbox", HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, CornerRadius = new CornerRadius(4) };
    private readonly TextBlock _avatarGlyph = new() { Text = "Q", Foreground = Brushes.White, FontSize = 12, FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Id of the chosen ribbon tab ("home", "view", "help"; "send" and "file" are redirected by
    /// OnRibbonTab). PaintRibbon reads it to pick the visible ribbon and to highlight the tab.
    /// </summary>
    private string _ribbon = "home";
    private bool _focusedInbox;
    private bool _reverseSort;
    private bool _tightSpacing;
    private string _arrange = "date";
    /// <summary>
    /// Folder names that count as system folders rather than user labels. OnManageLabels filters
    /// these out, comparing trimmed names without regard to case, so "Inbox" or " Trash" never
    /// appear as editable labels.
    /// </summary>
    internal static readonly HashSet<string> ReservedNames = new(StringComparer.OrdinalIgnoreCase)
    { "inbox", "sent", "sent items", "drafts", "trash", "deleted items", "unread", "scheduled", "outbox", "starred", "flagged", "snoozed", "archive", "junk", "junk email", "favorites", "folders" };
    private readonly StackPanel _menuRow = new() { Orientation = Orientation.Horizontal, Spacing = 4, Margin = new Thickness(10, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly Dictionary<string, Button> _menuTabs = new();
    private readonly Border _ribbonBorder = new() { Background = Ui.White, BorderBrush = Ui.Border, BorderThickness = new Thickness(0, 1, 0, 1), Padding = new Thickness(8, 6, 8, 6) };
    /// <summary>
    /// Ribbon panels keyed by tab id; PaintRibbon indexes "home", "view" and "help" directly, so
    /// all three must be added by BuildRibbons.
    /// </summary>
    private readonly Dictionary<string, StackPanel> _ribbons = new();
    private readonly ContentControl _workspaceHost = new();
    /// <summary>
    /// Assigned by BuildCallBanner, which the constructor runs before any paint reads it.
    /// </summary>
    private Border _callBanner = null!;
    private readonly TextBlock _callStatus = new() { Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center };
    private MailSpace? _mailSpace;
    private PeopleSpace? _peopleSpace;
    private MessagesSpace? _messagesSpace;
    private CalendarSpace? _calendarSpace;
    private SettingsSpace? _settingsSpace;
    private readonly Dictionary<string, Button> _navBtns = new();
    private Border _undoToast = new();
    private readonly TextBlock _undoToastText = new() { Text = "Message queued.", Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center };
    private Border _errorToast = new();
    private readonly TextBlock _errorToastText = new() { Foreground = Brushes.White, MaxWidth = 520, TextWrapping = Avalonia.Media.TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// True while a posted space refresh is waiting; RefreshSpace uses it so bursts of changes
    /// cause one Refresh.
    /// </summary>
    private bool _pendingRefresh;
    private readonly UiPrefs _prefs = UiPrefs.Load();
    /// <summary>
    /// Stays false until RestorePrefs has copied the saved values in; until then PersistPrefs does
    /// nothing, so events raised during construction, such as Resized, cannot overwrite the loaded
    /// preferences with defaults.
    /// </summary>
    private bool _prefsReady;
    private readonly Updates.DesktopReleaseChannel _updates = new();
    /// <summary>
    /// Offer shown in the update banner; "Later" clears it, which makes OnUpdateNowAsync return
    /// without doing anything.
    /// </summary>
    private Updates.DesktopReleaseOffer? _pendingUpdate;
    /// <summary>
    /// Guards OnUpdateNowAsync so a second click during download or install is ignored.
    /// </summary>
    private bool _updateBusy;
    private Border _updateBanner = new();
    private readonly TextBlock _updateTitle = new() { Foreground = Brushes.White, FontWeight = FontWeight.SemiBold, FontSize = 13 };
    private readonly TextBlock _updateNotes = new() { Foreground = Ui.Solid("#E8F6F0"), FontSize = 12, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxHeight = 48 };
    private readonly TextBlock _updateStatus = new() { Foreground = Ui.Solid("#E8F6F0"), FontSize = 11, IsVisible = false };
    private Button? _updateNowBtn;
    private Button? _updateLaterBtn;
    /// <summary>
    /// Debounce timer for preference saves, created on first use and restarted by each PersistPrefs
    /// call.
    /// </summary>
    private DispatcherTimer? _prefsTimer;

    /// <summary>
    /// Order matters here: the root grid must exist before the Build methods add their rows, and
    /// RestorePrefs must run after the hub has restored sessions so a saved folder can be applied
    /// to the active one.
    /// </summary>
    public MainWindow()
    {
        Instance = this;
        Title = "RenteMex";
        Icon = new WindowIcon(typeof(MainWindow).Assembly.GetManifestResourceStream("RenteMex.Linux.Assets.seltania-kite.png") ?? throw new InvalidOperationException("Missing embedded icon RenteMex.Linux.Assets.seltania-kite.png"));
        Width = 1360;
        Height = 860;
        Background = Ui.Page;
        FontFamily = new FontFamily("Inter, Segoe UI, Ubuntu, DejaVu Sans");
        Ui.Main = this;
        _root = new Grid { Background = Ui.Page };
        // rows: titlebar, menu, ribbon, content, call banner, nav rail, footer
        foreach (var h in new double[] { 32, double.NaN, double.NaN, 1, double.NaN, 44, 28 })
        {
            // Row heights are encoded as numbers: 1 becomes the single star row (the content row,
            // index 3), NaN becomes Auto, and any other value a fixed pixel height, e.g. 32 for
            // the title bar and 44 for the nav rail.
            _root.RowDefinitions.Add(h == 1 ? new RowDefinition(GridLength.Star) :
                double.IsNaN(h) ? new RowDefinition(GridLength.Auto) : new RowDefinition(new GridLength(h)));
        }
        // Each builder places its control in a fixed row; controls placed later in row 3 (toasts,
        // update banner) are drawn over the workspace and backstage added before them.
        BuildTitleBar();
        BuildMenuRow();
        BuildRibbons();
        BuildWorkspace();
        // Backstage is a readonly field, so it has to be created here before BuildBackstage fills
        // it.
        _backstage = new Grid { Background = Ui.Page, IsVisible = false };
        BuildBackstage();
        BuildNavRail();
        BuildCallBanner();
        BuildUndoToast();
        BuildErrorToast();
        BuildUpdateBanner();
        BuildFooter();
        // Hub and State events can arrive from other threads, so every handler posts its work to
        // the UI thread instead of touching controls directly.
        State.Hub.Changed += (_, _) => OnChanged();
        State.Hub.StatusChanged += (_, _) => Dispatcher.UIThread.Post(RefreshStatus);
        State.Changed += (_, _) => OnChanged();
        Activated += (_, _) => Dispatcher.UIThread.Post(PullSync);
        KeyDown += OnWindowKey;
        // On close, each session's pump is stopped and preferences are saved at once, since the
        // debounce timer would not get to fire.
        Closing += (_, _) =>
        {
            foreach (var session in State.Hub.Sessions.Values) session.StopPump();
            PersistPrefs(flush: true);
        };
        // Window size is stored on each resize; the save itself is debounced by PersistPrefs.
        Resized += (_, _) =>
        {
            ApplyChromeForWidth(Width);
            _prefs.WindowWidth = (int)Width;
            _prefs.WindowHeight = (int)Height;
            PersistPrefs();
        };
        // Restore unlocked sessions first, then saved preferences, then mount the mail space and
        // run one full paint before the grid becomes the window content.
        State.Hub.RestoreUnlocked();
        RestorePrefs();
        ApplySpace("mail");
        OnChanged();
        Content = _root;
        // The update check is started without awaiting; its failures are swallowed inside.
        _ = CheckForDesktopUpdateAsync();
    }

    /// <summary>
    /// Picks folder and message-list column widths from three bands: 1300 gives 228/400, 1150 gives
    /// 200/320 and 1000 gives 180/280. Only a mounted mail space is adjusted; other spaces are left
    /// as they are.
    /// </summary>
    private void ApplyChromeForWidth(double width)
    {
        double folderWidth;
        double messageWidth;
        if (width >= 1280) { folderWidth = 228; messageWidth = 400; }
        else if (width >= 1100) { folderWidth = 200; messageWidth = 320; }
        else { folderWidth = 180; messageWidth = 280; }
        if (_workspaceHost.Content is MailSpace mail) mail.ApplyChromeColumns(folderWidth, messageWidth);
    }
    /// <summary>
    /// Copies the saved preferences into the window and the mail space, then sets _prefsReady so
    /// later changes begin to be saved.
    /// </summary>
    private void RestorePrefs()
    {
        // A saved size is used only if it is at least 900 wide; the height is raised to at least
        // 640.
        if (Width > 0 && _prefs.WindowWidth >= 900)
        {
            Width = Math.Max(900, _prefs.WindowWidth);
            Height = Math.Max(640, _prefs.WindowHeight);
        }
        if (!string.IsNullOrEmpty(_prefs.Folder) && State.Hub.Active != null)
            State.Hub.Active.Folder = _prefs.Folder;
        // Any stored arrange value other than "from" or "subject" falls back to "date".
        _arrange = _prefs.Arrange is "from" or "subject" ? _prefs.Arrange : "date";
        _reverseSort = _prefs.ReverseSort;
        _tightSpacing = _prefs.TightSpacing;
        _focusedInbox = _prefs.FocusedInbox;
        (_mailSpace ??= new MailSpace()).SetTightSpacing(_tightSpacing);
        _mailSpace.SetReverseSort(_reverseSort);
        _mailSpace.SetArrange(_arrange);
        // Set last, so PersistPrefs calls made during the restore do nothing.
        _prefsReady = true;
    }

    /// <summary>
    /// Copies the current UI state into the prefs object; with flush it saves at once, otherwise it
    /// restarts a 400 ms timer, so three resizes within 400 ms give a single save 400 ms after the
    /// last one.
    /// </summary>
    private void PersistPrefs(bool flush = false)
    {
        // Returns early until RestorePrefs has finished, see _prefsReady.
        if (!_prefsReady) return;
        _prefs.Space = State.Hub.ActiveSpace;
        // With no active session the previously stored account and folder are kept rather than
        // cleared.
        _prefs.AccountId = S?.AccountId ?? _prefs.AccountId;
        _prefs.Folder = S?.Folder ?? _prefs.Folder;
        _prefs.Arrange = _arrange;
        _prefs.ReverseSort = _reverseSort;
        _prefs.TightSpacing = _tightSpacing;
        _prefs.FocusedInbox = _focusedInbox;
        _prefs.CalendarView = CurrentCalendarView();
        try
        {
            // The flush path saves directly, for use while closing.
            if (flush) { _prefs.Save(); return; }
            _prefsTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            _prefsTimer.Stop();
            // Removing the handler before adding it keeps exactly one Tick subscription however
            // often this method runs.
            _prefsTimer.Tick -= OnPrefsTick;
            _prefsTimer.Tick += OnPrefsTick;
            _prefsTimer.Start();
        }
        catch { }
    }
    /// <summary>
    /// Fires once per debounce window: the timer is stopped first so it does not repeat, and save
    /// errors are ignored.
    /// </summary>
    private void OnPrefsTick(object? sender, EventArgs e)
    {
        _prefsTimer?.Stop();
        try { _prefs.Save(); } catch { }
    }

    /// <summary>
    /// Always reports "month" as the calendar view to store.
    /// </summary>
    private string CurrentCalendarView() => "month";

    // ---------- title bar ----------
    private void BuildTitleBar()
    {
        // Three columns: the app name and quick buttons on the left, the search box filling the
        // star column, and the avatar on the right.
        var grid = new Grid
        {
            Background = Ui.Page,
            Margin = new Thickness(12, 0, 12, 0)
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        var quick = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        quick.Children.Add(new TextBlock { Text = "RenteMex", FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Ui.Green, VerticalAlignment = VerticalAlignment.Center });
        quick.Children.Add(Ui.IconButton("\uE72C", "Send/Receive", () => _ = DoSync(), Ui.Green, fontSize: 14));
        quick.Children.Add(Ui.IconButton("\uE7A7", "Undo send", () => OnUndo(null, EventArgs.Empty), Ui.Green, fontSize: 14));
        Grid.SetColumn(quick, 0);
        grid.Children.Add(quick);
        // search box: live filter as you type
        _searchBox.PropertyChanged += (_, e) =>
        {
            // Each text change writes the query into the active session and asks for a coalesced
            // refresh; with no active session the text is ignored.
            if (e.Property.Name == nameof(TextBox.Text))
            {
                // An empty or null box is stored as an empty string so the session never holds a
                // null search.
                if (State.Hub.Active is { } s) { s.Search = _searchBox.Text ?? ""; RefreshSpace(); }
            }
        };
        // also re-run the search when the user presses Return
        _searchBox.KeyDown += (_, e) =>
        {
            // Return forces a refresh even when the text has not changed.
            if (e.Key == Key.Return) RefreshSpace();
        };
        Grid.SetColumn(_searchBox, 1);
        grid.Children.Add(_searchBox);
        var right = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        // avatar disc
        var avatarBtn = new Border
        {
            Width = 28, Height = 28, CornerRadius = new CornerRadius(14),
            Background = Ui.Green,
            Child = _avatarGlyph,
        };
        right.Children.Add(avatarBtn);
        Grid.SetColumn(right, 2);
        grid.Children.Add(right);
        Grid.SetRow(grid, 0);
        _root.Children.Add(grid);
    }

    // ---------- menu row ----------
    private void BuildMenuRow()
    {
        // Each tab carries its id in Tag; OnRibbonTab reads the id back from the clicked button.
        var tabs = new (string id, string label, bool bold)[] {
            ("file","Mailbox",false), ("home","Home",true),
            ("send","Send / Receive",false), ("view","View",false), ("help","Help",false) };
        foreach (var (id, label, bold) in tabs)
        {
            var b = new Button { Content = label, Classes = { "chrome" }, Padding = new Thickness(12, 7, 12, 7), FontSize = 13, Background = Brushes.Transparent,
                BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(6),
                FontWeight = bold ? FontWeight.SemiBold : FontWeight.Normal, Foreground = Ui.Muted, Tag = id };
            // All tabs share one handler, and the dictionary lets PaintRibbon restyle each tab by
            // id.
            b.Click += OnRibbonTab;
            _menuTabs[id] = b;
            _menuRow.Children.Add(b);
        }
        Grid.SetRow(_menuRow, 1);
        _root.Children.Add(_menuRow);
    }
    // ---------- ribbons ----------
    private void BuildRibbons()
    {
        // HOME
        var home = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        // Home ribbon: compose, delete, archive, label and reply actions, then flags and
        // per-conversation commands; most call into the mounted mail space through CurrentMail.
        home.Children.Add(Ui.IconTextButton("\uE70F", "New mail", "New mail (Ctrl+N)", OnCompose));
        home.Children.Add(Ui.IconButton("\uE74D", "Delete (Del)", () => OnTrash(), fontSize: 16));
        home.Children.Add(Ui.IconButton("\uE7B8", "Archive (A)", () => MoveSelected("archive"), fontSize: 16));
        home.Children.Add(Ui.IconButton("\uE8EC", "Apply label", OnMove, fontSize: 16));
        home.Children.Add(Ui.IconTextButton("\uE710", "New label", "New label", OnNewLabel));
        home.Children.Add(Ui.TextButton("Labels", () => OnManageLabels()));
        home.Children.Add(Ui.Separator());
        home.Children.Add(Ui.IconButton("\uE97A", "Reply (Ctrl+R)", () => ComposeSelected("reply"), Ui.Green, fontSize: 16));
        home.Children.Add(Ui.IconButton("\uE8C2", "Reply all", () => ComposeSelected("replyall"), Ui.Green, fontSize: 16));
        home.Children.Add(Ui.IconButton("\uE72A", "Forward", () => ComposeSelected("forward"), Ui.Green, fontSize: 16));
        home.Children.Add(Ui.Separator());
        home.Children.Add(Ui.IconTextButton("\uE715", "Unread/ Read", "Unread / Read (U)", ToggleUnread));
        home.Children.Add(Ui.IconButton("\uE734", "Star (S)", () => ActOnSelected(MailAction.Star), Ui.Gold, fontSize: 16));
        home.Children.Add(Ui.TextButton("Snooze", () => OnSnooze()));
        home.Children.Add(Ui.TextButton("Mute", () => OnMuteUi()));
        home.Children.Add(Ui.TextButton("Recall", () => OnRecall()));
        home.Children.Add(Ui.TextButton("Unsubscribe", () => OnUnsubscribe()));
        home.Children.Add(Ui.TextButton("Junk", () => OnJunkUi()));
        // The Tag is how PaintRibbon finds this button later to show it only while the trash
        // folder is open.
        var emptyTrash = Ui.TextButton("Empty", () => OnEmptyTrash());
        emptyTrash.Tag = "emptyTrash";
        home.Children.Add(emptyTrash);
        var undoSend = Ui.TextButton("Undo send", () => OnUndo(null, EventArgs.Empty));
        // Found by its Tag in PaintRibbon, which shows it only while the session reports that a
        // send can be undone.
        undoSend.Tag = "undoSend";
        home.Children.Add(undoSend);
        home.Tag = "home";
        _ribbons["home"] = home;
        // VIEW
        var view = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, IsVisible = false };
        // The View ribbon starts hidden; label text computed here is replaced by PaintRibbon
        // whenever the related setting changes.
        var focusBtn = Ui.IconTextButton("\uE8A5", FocusedLabel(), "Focused inbox", OnFocusedInbox, Ui.Solid("#107C10"));
        focusBtn.Tag = "focused";
        view.Children.Add(focusBtn);
        view.Children.Add(Ui.Separator());
        var arrangeBtn = Ui.IconTextButton("\uE8CB", ArrangeLabel(), "Arrange by", OnArrangeBy);
        arrangeBtn.Tag = "arrange";
        view.Children.Add(arrangeBtn);
        view.Children.Add(Ui.IconTextButton("\uE8CB", "Reverse Sort", "Reverse sort", OnReverseSort));
        var spaceBtn = Ui.IconTextButton("\uE8FD", SpacingLabel(), "Row spacing", OnTighterSpacing);
        spaceBtn.Tag = "spacing";
        view.Children.Add(spaceBtn);
        view.Children.Add(Ui.Separator());
        var readingToggle = new ToggleButton { Content = "Reading pane", IsChecked = true, Padding = new Thickness(10, 6, 10, 6) };
        // The toggle's checked state is passed straight to the mail space; an unset state counts
        // as off.
        readingToggle.Click += (_, _) => CurrentMail?.SetReadingPane(readingToggle.IsChecked ?? false);
        view.Children.Add(readingToggle);
        view.Children.Add(Ui.IconTextButton("\uE8A1", "Immersive Reader", "Immersive reader", () => CurrentMail?.ImmersiveReader()));
        view.Tag = "view";
        _ribbons["view"] = view;
        // HELP
        var help = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, IsVisible = false };
        help.Children.Add(Ui.IconTextButton("\uE897", "Keys", "Keyboard shortcuts", ShowKeysDialog));
        help.Children.Add(Ui.IconTextButton("\uE715", "Email support@mailhelp.example", "Email support", OpenSupport));
        help.Tag = "help";
        _ribbons["help"] = help;
        // All ribbons sit in the same grid cell, and PaintRibbon shows at most one of them at a
        // time by visibility.
        var stack = new Grid();
        foreach (var r in _ribbons.Values) stack.Children.Add(r);
        _ribbonBorder.Child = stack;
        Grid.SetRow(_ribbonBorder, 2);
        _root.Children.Add(_ribbonBorder);
    }

    private static T WithTag<T>(T c, string tag) where T : Control { c.Tag = tag; return c; }
    private static Control WithName(Control c, string tag) { c.Tag = tag; return c; }
    private string FocusedLabel() => _focusedInbox ? "Show Other Inbox" : "Show Focused Inbox";
    private string ArrangeLabel() => _arrange switch { "from" => "Arrange By From", "subject" => "Arrange By Subject", _ => "Arrange By Date" };
    private string SpacingLabel() => _tightSpacing ? "Use Wider Spacing" : "Use Tighter Spacing";

    /// <summary>
    /// Restyles the tabs, shows the menu row and ribbons only in the mail space, picks the visible
    /// ribbon and refreshes the labels and visibility of tagged buttons.
    /// </summary>
    private void PaintRibbon()
    {
        foreach (var kv in _menuTabs)
        {
            var active = kv.Key == _ribbon;
            kv.Value.FontWeight = active ? FontWeight.SemiBold : FontWeight.Normal;
            kv.Value.Foreground = active ? Ui.Green : Ui.Muted;
        }
        // Reads State.Space, so it must run after ApplySpace has set it.
        var mailSpace = State.Space == "mail";
        _menuRow.IsVisible = mailSpace;
        _ribbonBorder.IsVisible = mailSpace;
        // The home ribbon also covers the "send" and "file" tab ids, so a stray value of either
        // still shows a ribbon.
        _ribbons["home"].IsVisible = mailSpace && _ribbon is "home" or "send" or "file";
        _ribbons["view"].IsVisible = mailSpace && _ribbon == "view";
        _ribbons["help"].IsVisible = mailSpace && _ribbon == "help";

        // sync toggle labels with current prefs for the active account
        var focusBtn = _ribbons["view"].Children.OfType<Button>().FirstOrDefault(b => b.Tag as string == "focused");
        // The label is taken as the last TextBlock inside the button's StackPanel content; if the
        // content has another shape the label is left unchanged.
        if (focusBtn != null && focusBtn.Content is StackPanel focusPanel)
        {
            var t = focusPanel.Children.OfType<TextBlock>().LastOrDefault();
            if (t != null) t.Text = FocusedLabel();
        }
        var arrangeBtn = _ribbons["view"].Children.OfType<Button>().FirstOrDefault(b => b.Tag as string == "arrange");
        if (arrangeBtn != null && arrangeBtn.Content is StackPanel apanel)
        {
            var t = apanel.Children.OfType<TextBlock>().LastOrDefault();
            if (t != null) t.Text = ArrangeLabel();
        }
        var spaceBtn = _ribbons["view"].Children.OfType<Button>().FirstOrDefault(b => b.Tag as string == "spacing");
        if (spaceBtn != null && spaceBtn.Content is StackPanel spanel)
        {
            var t = spanel.Children.OfType<TextBlock>().LastOrDefault();
            if (t != null) t.Text = SpacingLabel();
        }
        // Empty is shown only when the active session's folder is "trash", and Undo send only when
        // the session can undo; with no session both are hidden.
        var homeButtons = _ribbons["home"].Children.OfType<Button>().ToList();
        var emptyTrashBtn = homeButtons.FirstOrDefault(b => b.Tag as string == "emptyTrash");
        if (emptyTrashBtn != null)
            emptyTrashBtn.IsVisible = S?.Folder == "trash";
        var undoSendBtn = homeButtons.FirstOrDefault(b => b.Tag as string == "undoSend");
        if (undoSendBtn != null)
            undoSendBtn.IsVisible = S?.CanUndoSend == true;
    }
    /// <summary>
    /// Handles all menu tabs; a missing Tag counts as "home".
    /// </summary>
    private void OnRibbonTab(object? sender, EventArgs e)
    {
        var tag = (sender as Button)?.Tag as string ?? "home";
        // "Send / Receive" starts a sync without awaiting it and then behaves as the home tab.
        if (tag == "send") { DoSync(); tag = "home"; }
        // The Mailbox tab opens the backstage space and leaves _ribbon unchanged.
        if (tag == "file") { ApplySpace("file"); return; }
        _ribbon = tag;
        // From the backstage or settings, a ribbon tab returns to mail, and ApplySpace repaints
        // the ribbon itself; otherwise only the ribbon is repainted.
        if (State.Space is "file" or "settings") ApplySpace("mail");
        else PaintRibbon();
        PersistPrefs();
    }
    // backstage
    private void BuildBackstage()
    {
        // Two columns: a 220-pixel link list and a scrolling content area; the whole grid sits in
        // the content row and starts hidden.
        _backstage.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(220)));
        _backstage.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        var leftStack = new StackPanel { Spacing = 4 };
        BackLink(leftStack, "Back to Mail", () => ApplySpace("mail"));
        BackLink(leftStack, "Add account", async () => await AddAccountDialog.Show(this));
        BackLink(leftStack, "Export vault", () => ExportBackup());
        BackLink(leftStack, "Settings", () => ApplySpace("settings"));
        BackLink(leftStack, "Quit SELTANIA", () => Close());
        var left = new Border { Background = Ui.Panel, BorderBrush = Ui.Border, BorderThickness = new Thickness(0, 0, 1, 0), Padding = new Thickness(12, 20, 12, 20), Child = leftStack };
        Grid.SetColumn(left, 0);
        _backstage.Children.Add(left);
        // This panel is filled by PaintFileInfoCards each time the backstage opens.
        var mailboxInfo = new StackPanel { Spacing = 18, MaxWidth = 720, HorizontalAlignment = HorizontalAlignment.Left, Tag = "fileInfo" };
        var outer = new ScrollViewer { Padding = new Thickness(36, 28, 36, 28), Content = mailboxInfo };
        Grid.SetColumn(outer, 1);
        _backstage.Children.Add(outer);
        // Shares row 3 with the workspace; ApplySpace toggles its visibility so it covers the
        // workspace only in the "file" space.
        Grid.SetRow(_backstage, 3);
        _root.Children.Add(_backstage);
    }
    /// <summary>
    /// Adds a full-width, left-aligned flat button that runs the given action when clicked.
    /// </summary>
    private void BackLink(StackPanel host, string label, Action onClick)
    {
        var b = new Button { Content = label, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(10, 6, 10, 6), Background = Brushes.Transparent, BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(6), Foreground = Ui.Ink };
        b.Click += (_, _) => onClick();
        host.Children.Add(b);
    }
    /// <summary>
    /// Finds the content panel through the backstage's ScrollViewer; with no active session nothing
    /// is drawn.
    /// </summary>
    private void PaintFileInfo()
    {
        var stack = (_backstage.Children.OfType<ScrollViewer>().FirstOrDefault()?.Content) as StackPanel;
        if (stack == null || S == null) return;
        PaintFileInfoCards(stack);
    }
    /// Redraw Mailbox content from the current account without rebuilding the
    /// left rail.
    private void PaintFileInfoCards(StackPanel stack)
    {
        // Clearing first lets repeated calls, such as after saving automatic replies, rebuild the
        // cards without duplicating them.
        stack.Children.Clear();
        stack.Children.Add(new TextBlock { Text = "This mailbox", FontSize = 26, FontWeight = FontWeight.SemiBold, Foreground = Ui.Green });
        var accountCard = new StackPanel { Spacing = 6 };
        accountCard.Children.Add(new TextBlock { Text = S!.Address, FontSize = 18, FontWeight = FontWeight.SemiBold });
        accountCard.Children.Add(new TextBlock { Text = S.Record.Kind == AccountKind.SeltaniaHosted ? "SELTANIA hosted mailbox" : "SELTANIA mesh mailbox", Foreground = Ui.Muted });
        // The two counts come from the session's store: all messages, and those flagged as trash.
        accountCard.Children.Add(new TextBlock { Text = $"{S.Store.Messages.Count} messages in this vault · {S.Store.Messages.Count(m => m.Trash)} in Deleted Items", Foreground = Ui.Muted });
        // The bar shows the message count clamped to the range 1 to 100: 0 messages show 1, and
        // 250 show 100.
        accountCard.Children.Add(new ProgressBar { Maximum = 100, Value = Math.Min(100, Math.Max(1, S.Store.Messages.Count)), Height = 6, Margin = new Thickness(0, 8, 0, 0) });
        stack.Children.Add(FileCardFrom(accountCard));

        var vacation = S.Store.Settings.Vacation;
        var awayCard = new StackPanel { Spacing = 8 };
        awayCard.Children.Add(new TextBlock { Text = "Away replies", FontSize = 16, FontWeight = FontWeight.SemiBold });
        // The vacation status line is lower-cased to fit inside the sentence.
        awayCard.Children.Add(new TextBlock { Text = $"Automatic replies are {vacation.StatusLine.ToLowerInvariant()}. One active linked device sends the reply.", TextWrapping = Avalonia.Media.TextWrapping.Wrap, Foreground = Ui.Muted });
        awayCard.Children.Add(Ui.TextButton("Set automatic replies", () => ShowAutomaticReplies()));
        stack.Children.Add(FileCardFrom(awayCard));

        var cleanupCard = new StackPanel { Spacing = 8 };
        cleanupCard.Children.Add(new TextBlock { Text = "Keep this PC small", FontSize = 16, FontWeight = FontWeight.SemiBold });
        cleanupCard.Children.Add(Ui.MutedText("Empty Deleted Items, or turn on Auto-empty Trash in Settings. Vaults stay on this machine."));
        cleanupCard.Children.Add(RowOf(
            Ui.TextButton("Open Deleted Items", () => { if (S != null) S.Folder = "trash"; ApplySpace("mail"); }),
            Ui.TextButton("Settings", () => ApplySpace("settings"))));
        stack.Children.Add(FileCardFrom(cleanupCard));
    }
    private static StackPanel RowOf(params Control[] children)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (var c in children) row.Children.Add(c);
        return row;
    }

    private static Border FileCardFrom(Control content) => new()
    {
        Background = Ui.White,
        BorderBrush = Ui.Border,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(10),
        Padding = new Thickness(18),
        Child = content,
    };
    /// <summary>
    /// Edits the session's vacation settings in a dialog and, on Save, writes them back and redraws
    /// the backstage cards.
    /// </summary>
    private async void ShowAutomaticReplies()
    {
        if (S is null) return;
        var v = S.Store.Settings.Vacation;
        var enable = new CheckBox { Content = "Turn on automatic replies", IsChecked = v.Enabled };
        // StartAt and EndAt are Unix milliseconds, with 0 meaning unset; an unset start shows
        // today and an unset end shows seven days from today.
        var start = new TextBox { Text = v.StartAt > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(v.StartAt).ToLocalTime().ToString("yyyy-MM-dd") : DateTime.Today.ToString("yyyy-MM-dd"), Watermark = "Starts (YYYY-MM-DD)" };
        var end = new TextBox { Text = v.EndAt > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(v.EndAt).ToLocalTime().ToString("yyyy-MM-dd") : DateTime.Today.AddDays(7).ToString("yyyy-MM-dd"), Watermark = "Ends (YYYY-MM-DD)" };
        var subject = new TextBox { Text = v.Subject, Watermark = "Subject" };
        // The stored reply is HTML; the edit box shows it with the markup stripped.
        var body = new TextBox { Text = HtmlText.Strip(v.Html), AcceptsReturn = true, Height = 120, Watermark = "Message" };
        var panel = new StackPanel
        {
            Spacing = 8,
            Children = { enable, start, end, subject, body },
        };
        var dialog = new ContentDialog("Automatic reply", panel, "Save", secondary: null, "Cancel");
        // Cancel or closing the dialog leaves the settings untouched.
        if (await dialog.ShowAsync(this) != ContentDialogResult.Primary) return;
        // Dates that fail to parse fall back to today and to seven days ahead, the same defaults
        // shown in the form.
        if (!DateTime.TryParse(start.Text, out var sd)) sd = DateTime.Today;
        if (!DateTime.TryParse(end.Text, out var ed)) ed = DateTime.Today.AddDays(7);
        // Dates are taken at local midnight, and the end is pushed to 23:59:59 of its day so the
        // reply covers the whole end date.
        S.SetVacation(enable.IsChecked == true, new DateTimeOffset(sd.Date), new DateTimeOffset(ed.Date.AddDays(1).AddSeconds(-1)), subject.Text ?? "", body.Text ?? "");
        PaintFileInfo();
    }
    /// <summary>
    /// Writes a backup of the active vault into that account's backups folder and reports success
    /// in the footer; any failure is shown in a dialog.
    /// </summary>
    private void ExportBackup()
    {
        if (S == null) return;
        try
        {
            // CreateDirectory does nothing if the folder already exists.
            var dir = Path.Combine(VaultStore.RootPath, "accounts", S.AccountId, "backups");
            Directory.CreateDirectory(dir);
            var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
            // Every character that is not a letter or digit becomes '-', so "a.b@c" gives "a-b-c";
            // the UTC stamp keeps exports from the same account apart unless two fall in the same
            // second.
            var safe = string.Concat(S.Address.Select(ch => char.IsLetterOrDigit(ch) ? ch : '-'));
            var path = Path.Combine(dir, $"rentemex-suite-{safe}-{stamp}.vault.bin");
            S.Store.ExportBackup(path);
            _statusFooter.Text = "Vault exported.";
        }
        catch (Exception ex) { ContentDialog.Info("Export failed", ex.Message); }
    }
    // ---------- nav rail ----------
    private void BuildNavRail()
    {
        // workspace nav (Mail/Calendar/People/Messages/Settings)
        var rail = new Border { Background = Ui.Solid("#F3F6F4"), BorderBrush = Ui.Line, BorderThickness = new Thickness(0, 1, 0, 0) };
        var grid = new Grid { Margin = new Thickness(8, 6, 8, 6) };
        var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        // Each entry is tag, icon glyph, label and tooltip; the tag is also the space name passed
        // to ApplySpace.
        var nav = new[]
        {
            ("mail","\uE715","Mail","Mail"),
            ("calendar","\uE787","Calendar","Calendar"),
            ("contacts","\uE716","People","People"),
            ("messages","\uE8F2","Messages","Messages"),
            ("settings","\uE712","Settings","Settings"),
        };
        for (var i = 0; i < nav.Length; i++)
        {
            var (tag, glyph, label, tooltip) = nav[i];
            var inner = new StackPanel { Spacing = 2 };
            var icon = Ui.Icon(glyph, 16, Ui.Solid("#5A625F"));
            icon.HorizontalAlignment = HorizontalAlignment.Center;
            inner.Children.Add(icon);
            inner.Children.Add(new TextBlock { Text = label, FontSize = 10, HorizontalAlignment = HorizontalAlignment.Center, Foreground = Ui.Solid("#5A625F") });
            var b = new Button { Content = inner, Classes = { "chrome" }, Width = 56, Height = 40, CornerRadius = new CornerRadius(8), Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0) };
            b.Tag = tag;
            ToolTip.SetTip(b, tooltip);
            // The lambda captures the per-iteration tag, so each button opens its own space.
            b.Click += (_, _) => ApplySpace(tag);
            _navBtns[tag] = b;
            stack.Children.Add(b);
        }
        grid.Children.Add(stack);
        rail.Child = grid;
        Grid.SetRow(rail, 5);
        _root.Children.Add(rail);
    }

    /// <summary>
    /// Highlights the nav button for the current space and resets all the others.
    /// </summary>
    private void PaintNavRail()
    {
        // "contacts" and "people" both select the People button, since ApplySpace stores
        // "contacts" as "people"; any unknown space falls back to Mail.
        var active = State.Space == "calendar" ? "calendar" :
            State.Space is "contacts" or "people" ? "contacts" :
            State.Space == "messages" ? "messages" :
            State.Space == "settings" ? "settings" : "mail";
        foreach (var kv in _navBtns)
        {
            var selected = kv.Key == active;
            var inner = kv.Value.Content as StackPanel;
            // The first and last TextBlocks of the button content are recoloured; if the icon is
            // not a TextBlock, both refer to the label.
            var glyph = inner?.Children.OfType<TextBlock>().FirstOrDefault();
            var text = inner?.Children.OfType<TextBlock>().LastOrDefault();
            kv.Value.Background = selected ? Ui.RowSelected : Brushes.Transparent;
            if (glyph != null) glyph.Foreground = selected ? Ui.Green : Ui.Solid("#5A625F");
            if (text != null) text.Foreground = selected ? Ui.Green : Ui.Solid("#5A625F");
        }
    }

    // ---------- call banner ----------
    private void BuildCallBanner()
    {
        // The green banner sits in row 4, between the workspace and the nav rail, and stays hidden
        // until PaintCall shows it.
        _callBanner = new Border { Background = Ui.Green, IsVisible = false, Padding = new Thickness(12, 8, 12, 8) };
        var grid = new Grid();
        grid.Children.Add(_callStatus);
        var end = new Button { Content = "End", Background = Brushes.White, Foreground = Ui.Green, Padding = new Thickness(16, 6, 16, 6), CornerRadius = new CornerRadius(4) };
        end.HorizontalAlignment = HorizontalAlignment.Right;
        // Ends the active session's call; errors are swallowed and no session means nothing
        // happens.
        end.Click += async (_, _) => { try { if (S is not null) await S.EndCallAsync(default); } catch { } };
        grid.Children.Add(end);
        _callBanner.Child = grid;
        Grid.SetRow(_callBanner, 4);
        _root.Children.Add(_callBanner);
    }
    /// <summary>
    /// Last call label, kept so the banner can still show who the call was with after the call
    /// object is gone.
    /// </summary>
    private string _lastCallLabel = "Call";

    /// The session whose live call the banner and call window show.
    private MailSession? LiveCallSession => CallAnnounce.LiveCallSession(State.Hub);

    /// <summary>
    /// Session of the most recent live call; PaintCall uses it to show a terminal status for a
    /// short while after the call ends.
    /// </summary>
    private MailSession? _lastCallSession;
    private DispatcherTimer? _terminalHold;
    private const int TerminalHoldMs = 4000;

    /// <summary>
    /// Three cases: a live call shows the banner and opens or repaints the call window; a recently
    /// ended call with a non-empty session status keeps the banner up for the hold; otherwise the
    /// banner hides and any call window is closed quietly.
    /// </summary>
    private void PaintCall()
    {
        var session = LiveCallSession;
        var call = session?.ActiveCall;
        if (call != null)
        {
            StopTerminalHold();
            // An outgoing call still ringing shows the announce text from CallAnnounce; every
            // other state shows the raw call status.
            var status = call.Direction == "outgoing" && call.Status == "ringing"
                ? RenteMex.Calls.CallAnnounce.OutgoingCalling() : call.Status;
            // A hub call counts the legs plus this device, so 2 legs give "3 people"; a one-to-one
            // call shows the peer.
            _lastCallLabel = (call.Kind == "video" ? "Video" : "Voice") + " · " +
                (call.IsHub ? $"{call.Legs.Count + 1} people" : call.Peer);
            _callStatus.Text = _lastCallLabel + " · " + status;
            _callBanner.IsVisible = true;
            // Opens a call window only if none is open, otherwise repaints the existing one.
            if (CallWindow.Current == null) CallWindow.Open(session!);
            else CallWindow.Current.Paint();
            _lastCallSession = session;
            return;
        }
        // A terminal status keeps the banner up for a short hold.
        var lastCall = _lastCallSession;
        // The ended call's status comes from the session, so the banner shows whatever status that
        // session reports last.
        if (lastCall != null && !string.IsNullOrEmpty(lastCall.Status))
        {
            _callStatus.Text = _lastCallLabel + " · " + lastCall.Status;
            _callBanner.IsVisible = true;
            CallWindow.Current?.DismissQuietly();
            StartTerminalHold();
            return;
        }
        // Nothing to show: the hold is cancelled and the remembered session is dropped.
        StopTerminalHold();
        _lastCallSession = null;
        _callBanner.IsVisible = false;
        CallWindow.Current?.DismissQuietly();
    }

    /// Clear the terminal status once nothing changes it for the hold. Each new
    /// PaintCall restarts the hold.
    private void StartTerminalHold()
    {
        // A fresh timer replaces the old one, so the banner hides 4000 ms after the latest
        // terminal paint.
        StopTerminalHold();
        _terminalHold = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(TerminalHoldMs) };
        // On expiry the session is forgotten as well, so the next PaintCall takes the hidden path.
        _terminalHold.Tick += (_, _) => { _terminalHold.Stop(); _lastCallSession = null; _callBanner.IsVisible = false; };
        _terminalHold.Start();
    }
    private void StopTerminalHold() => _terminalHold?.Stop();

    // ---------- undo toast ----------
    private void BuildUndoToast()
    {
        // The undo toast is centred at the bottom of its cell and starts hidden; RefreshStatus
        // decides its visibility from the session.
        _undoToast = new Border { Background = Ui.Green, CornerRadius = new CornerRadius(8), Padding = new Thickness(14, 8, 14, 8), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 16), IsVisible = false };
        var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        stack.Children.Add(_undoToastText);
        var undo = new Button { Content = "Undo", Background = Brushes.White, Foreground = Ui.Green, Padding = new Thickness(10, 4, 10, 4), CornerRadius = new CornerRadius(4) };
        undo.Click += (_, _) => OnUndo(null, EventArgs.Empty);
        stack.Children.Add(undo);
        _undoToast.Child = stack;
        // Spanning rows 3 and 4 puts the toast at the bottom of the combined area, so it stays
        // above the call banner when that is shown.
        Grid.SetRowSpan(_undoToast, 2);
        Grid.SetRow(_undoToast, 3);
        _root.Children.Add(_undoToast);
    }

    private void BuildErrorToast()
    {
        // The error toast sits at the top centre of the same area as the undo toast and stays
        // until dismissed or replaced.
        _errorToast = new Border
        {
            Background = Ui.ToastError,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 8, 14, 8),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 12, 0, 0),
            IsVisible = false,
        };
        var icon = Ui.Icon("\uE783", 14, Brushes.White);
        var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        stack.Children.Add(icon);
        stack.Children.Add(_errorToastText);
        var dismiss = new Button { Content = "Dismiss", Background = Brushes.Transparent, BorderThickness = new Thickness(0), Foreground = Brushes.White, Padding = new Thickness(6, 2, 6, 2) };
        // Dismiss only hides the toast; the text stays until the next error replaces it.
        dismiss.Click += (_, _) => _errorToast.IsVisible = false;
        stack.Children.Add(dismiss);
        _errorToast.Child = stack;
        // Same placement span as the undo toast, but aligned to the top.
        Grid.SetRowSpan(_errorToast, 2);
        Grid.SetRow(_errorToast, 3);
        _root.Children.Add(_errorToast);
    }

    private void BuildUpdateBanner()
    {
        // The update banner overlays the top of the content row; ZIndex 20 keeps it above the
        // workspace.
        _updateBanner = new Border
        {
            Background = Ui.Green,
            Padding = new Thickness(14, 10, 14, 10),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Top,
            IsVisible = false,
            ZIndex = 20,
        };
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        var copy = new StackPanel { Spacing = 2 };
        copy.Children.Add(_updateTitle);
        copy.Children.Add(_updateNotes);
        copy.Children.Add(_updateStatus);
        Grid.SetColumn(copy, 0);
        grid.Children.Add(copy);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0) };
        _updateNowBtn = new Button { Content = "Update now", Background = Brushes.White, Foreground = Ui.Green, Padding = new Thickness(12, 6, 12, 6) };
        _updateLaterBtn = new Button { Content = "Later", Background = Brushes.Transparent, BorderBrush = Brushes.White, BorderThickness = new Thickness(1), Foreground = Brushes.White, Padding = new Thickness(12, 6, 12, 6) };
        _updateNowBtn.Click += (_, _) => OnUpdateNowAsync();
        // Later hides the banner and drops the offer for this run.
        _updateLaterBtn.Click += (_, _) => { _updateBanner.IsVisible = false; _pendingUpdate = null; };
        buttons.Children.Add(_updateNowBtn);
        buttons.Children.Add(_updateLaterBtn);
        Grid.SetColumn(buttons, 1);
        grid.Children.Add(buttons);
        _updateBanner.Child = grid;
        Grid.SetRow(_updateBanner, 3);
        _root.Children.Add(_updateBanner);
    }

    /// <summary>
    /// Asks the release channel whether a newer Linux build exists and shows the banner only when
    /// an offer is returned; every error is swallowed so startup is unaffected.
    /// </summary>
    private async Task CheckForDesktopUpdateAsync()
    {
        try
        {
            var check = await _updates.CheckAsync("linux", Updates.DesktopReleaseChannel.CurrentVersionName());
            // Any result other than Available, or an Available result without an offer, ends the
            // check silently.
            if (check.Result != Updates.DesktopUpdateCheckResult.Available || check.Offer is null) return;
            // Posted to the UI thread so the banner is shown there wherever the check completes.
            Dispatcher.UIThread.Post(() => ShowUpdateBanner(check.Offer));
        }
        catch { }
    }

    /// <summary>
    /// Fills the banner from the offer, re-enables both buttons and hides any old status line;
    /// empty notes show a default sentence.
    /// </summary>
    private void ShowUpdateBanner(Updates.DesktopReleaseOffer offer)
    {
        _pendingUpdate = offer;
        _updateTitle.Text = $"RenteMex {offer.VersionName} available";
        _updateNotes.Text = string.IsNullOrWhiteSpace(offer.ReleaseNotes) ? "A signed update is ready." : offer.ReleaseNotes;
        _updateStatus.IsVisible = false;
        if (_updateNowBtn != null) _updateNowBtn.IsEnabled = true;
        if (_updateLaterBtn != null) _updateLaterBtn.IsEnabled = true;
        _updateBanner.IsVisible = true;
    }

    /// <summary>
    /// Downloads and verifies the pending offer, launches its installer and, if that starts, shuts
    /// the app down. Every failure path re-enables the buttons and leaves a status line.
    /// </summary>
    private async Task OnUpdateNowAsync()
    {
        // Repeated clicks and a dismissed offer both end here.
        if (_updateBusy || _pendingUpdate is null) return;
        _updateBusy = true;
        var offer = _pendingUpdate;
        if (_updateNowBtn != null) _updateNowBtn.IsEnabled = false;
        if (_updateLaterBtn != null) _updateLaterBtn.IsEnabled = false;
        _updateStatus.IsVisible = true;
        _updateStatus.Text = "Downloading…";
        try
        {
            var destination = Updates.DesktopReleaseChannel.SuggestedDownloadPath(offer);
            // Progress runs from 0 to 1: 0.42 shows "Downloading… 42%", and 1 or more switches the
            // text to "Verifying…". The Progress object was created on the UI thread, so its
            // callbacks run there.
            var progress = new Progress<double>(p => _updateStatus.Text = p >= 1 ? "Verifying…" : $"Downloading… {(int)(p*100)}%");
            var file = await _updates.DownloadVerifiedAsync(offer, destination, progress);
            // A null file means the download did not pass verification, and nothing is run.
            if (file is null)
            {
                _updateStatus.Text = "Update could not be verified. Nothing was installed.";
                if (_updateNowBtn != null) _updateNowBtn.IsEnabled = true;
                if (_updateLaterBtn != null) _updateLaterBtn.IsEnabled = true;
                return;
            }
            _updateStatus.Text = "Applying update…";
            // The installer's output value is discarded; only the launched flag decides what
            // happens next.
            var launched = Updates.DesktopReleaseChannel.LaunchInstaller(file, offer, out _);
            if (!launched)
            {
                _updateStatus.Text = "Could not apply the update.";
                if (_updateNowBtn != null) _updateNowBtn.IsEnabled = true;
                if (_updateLaterBtn != null) _updateLaterBtn.IsEnabled = true;
                return;
            }
            // Shutdown happens only under a classic desktop lifetime; under any other lifetime the
            // window keeps running after the installer starts.
            if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime life) life.Shutdown();
        }
        catch
        {
            _updateStatus.Text = "Update paused. Try again next launch.";
            if (_updateNowBtn != null) _updateNowBtn.IsEnabled = true;
            if (_updateLaterBtn != null) _updateLaterBtn.IsEnabled = true;
        }
        finally { _updateBusy = false; }
    }


    // ---------- footer ----------
    private void BuildFooter()
    {
        // Item and unread counts on the left and the status text on the right, all in one grid
        // cell, with the status aligned right.
        var footer = new Border
        {
            Background = Ui.Panel,
            BorderBrush = Ui.Border,
            BorderThickness = new Thickness(0, 1, 0, 0),
            MinHeight = 28,
        };
        var grid = new Grid
        {
            Margin = new Thickness(10, 0, 10, 0)
        };
        var left = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 16,
            VerticalAlignment = VerticalAlignment.Center
        };
        left.Children.Add(_countFooter);
        left.Children.Add(_unreadFooter);
        grid.Children.Add(left);
        // The left stack and the status share one cell, so a long status can overlap the counts.
        grid.Children.Add(_statusFooter);
        _statusFooter.HorizontalAlignment = HorizontalAlignment.Right;
        footer.Child = grid;
        Grid.SetRow(footer, 6);
        _root.Children.Add(footer);
    }

    // ---------- workspace ----------
    private void BuildWorkspace()
    {
        // The host that ShowSpace fills with the active space, stretched across row 3.
        Grid.SetRow(_workspaceHost, 3);
        _workspaceHost.VerticalAlignment = VerticalAlignment.Stretch;
        _workspaceHost.HorizontalAlignment = HorizontalAlignment.Stretch;
        _root.Children.Add(_workspaceHost);
    }

    /// <summary>
    /// Switches the visible space: records it on the hub and in State, toggles the backstage,
    /// repaints ribbon and nav, mounts the space, updates the search hint, animates it in and saves
    /// preferences.
    /// </summary>
    internal void ApplySpace(string space)
    {
        // Leaving the backstage resets a "file" ribbon back to home.
        if (space != "file" && _ribbon == "file") _ribbon = "home";
        State.Hub.ActiveSpace = space;
        // "contacts" is stored as "people", the name ShowSpace and PaintSearchWatermark expect.
        State.Space = space == "contacts" ? "people" : space;
        _backstage.IsVisible = space == "file";
        // Backstage cards are redrawn on every entry so they reflect the current account.
        if (space == "file") PaintFileInfo();
        PaintRibbon();
        PaintNavRail();
        // For "file" the default arm mounts the mail space, which stays under the backstage
        // overlay.
        ShowSpace(State.Space);
        PaintSearchWatermark(State.Space);
        AnimateSpaceInUi();
        // The space change is saved like any other preference, debounced.
        PersistPrefs();
    }

    private void AnimateSpaceInUi()
    {
        if (_workspaceHost.Content is Control c) Ui.AnimateSpaceIn(c);
    }

    private void PaintSearchWatermark(string space)
    {
        // Only people, messages and calendar have their own hints; every other space, including
        // mail and settings, uses the mailbox hint.
        _searchBox.Watermark = space switch
        {
            "people" => "Find a person",
            "messages" => "Find a chat",
            "calendar" => "Find an event",
            _ => "Search this mailbox",
        };
    }

    /// <summary>
    /// Mounts the control for a space and refreshes it; errors are reported in the footer, an error
    /// toast and standard error rather than thrown.
    /// </summary>
    private void ShowSpace(string space)
    {
        // Signed-out / no account yet → welcome panel instead of a blank window.
        if (State.Hub.Active is null && space != "file")
        {
            if (_workspaceHost.Content is not WelcomeView) _workspaceHost.Content = new WelcomeView();
            return;
        }
        // Don't blow away a space that's already mounted — spaces rebuild on
        // Refresh(), so only swap when the space actually changes.
        try
        {
            // Each space is created once and then reused, so its state survives switching away and
            // back.
            Control control = space switch
            {
                "people" => _peopleSpace ??= new PeopleSpace(),
                "messages" => _messagesSpace ??= new MessagesSpace(),
                "calendar" => _calendarSpace ??= new CalendarSpace(),
                "settings" => _settingsSpace ??= new SettingsSpace(),
                _ => _mailSpace ??= new MailSpace(),
            };
            // Reassigning the same control is skipped, but Refresh runs every time, which is how
            // OnChanged keeps the mounted space current.
            if (!ReferenceEquals(_workspaceHost.Content, control)) _workspaceHost.Content = control;
            (control as ISpace)?.Refresh();
        }
        catch (Exception ex)
        {
            // The footer, toast and console all receive the same message; the console line also
            // holds the space name and the full exception.
            _statusFooter.Text = "Error: " + ex.Message;
            ShowErrorToast(ex.Message);
            Console.Error.WriteLine("[space-error] " + space + ": " + ex);
        }
    }
    /// <summary>
    /// Sets the message, shows the toast and plays its entry animation; a newer message replaces
    /// the previous one.
    /// </summary>
    internal void ShowErrorToast(string message)
    {
        _errorToastText.Text = message;
        _errorToast.IsVisible = true;
        Ui.AnimateToastIn(_errorToast);
    }

    /// <summary>
    /// Null whenever a space other than mail is mounted, so every mail action below does nothing
    /// outside the mail space.
    /// </summary>
    private MailSpace? CurrentMail => _spaceHostContent as MailSpace;
    /// <summary>
    /// Shorthand for the hub's active session, read fresh on each access.
    /// </summary>
    private MailSession? S => State.Hub.Active;
    private Control? _spaceHostContent => _workspaceHost.Content as Control;

    // ---------- refresh ----------
    private void OnChanged() => Dispatcher.UIThread.Post(() => { RefreshStatus(); ShowSpace(State.Space); });
    /// <summary>
    /// Runs on window activation; a sync starts only if a session is active and not already busy,
    /// and it is not awaited.
    /// </summary>
    private void PullSync()
    {
        // The property pattern rejects both a null session and a busy one.
        if (State.Hub.Active is { Busy: false } session) session.SyncAsync();
    }
    /// <summary>
    /// Performs Send/Receive on the active session, showing progress and errors in the footer and
    /// error toast.
    /// </summary>
    private async Task DoSync()
    {
        if (S == null) { ContentDialog.Info("RenteMex", "Add an account first."); return; }
        _statusFooter.Text = "Send/Receive…";
        try { await S.CatchUpAsync(); }
        catch (Exception ex) { _statusFooter.Text = ex.Message; ShowErrorToast(ex.Message); }
        // Raised whether or not the catch-up failed, so the UI repaints with the session's final
        // state.
        State.Raise();
    }
    /// Repaints the footer, title, avatar, undo toast, call banner and ribbon
    /// from the active account.
    private void RefreshStatus()
    {
        // Footer priority: the session error if non-empty, then "address · status" (or "Idle"),
        // then "No accounts" or "Select an account"; a pending one-shot message then overrides all
        // of these.
        var hub = State.Hub;
        var error = S?.Error;
        // Error is read through S, so with no active session the footer never shows an error.
        _statusFooter.Text = error is { Length: > 0 }
            ? error
            : hub.Active is { } s ? s.Address + " · " + (string.IsNullOrEmpty(s.Status) ? "Idle" : s.Status)
            : hub.Sessions.Count == 0 ? "No accounts" : "Select an account";
        // One-shot messages from dialogs (e.g. label renamed/created) take the
        // footer for a single paint, then clear back to the account summary.
        if (!string.IsNullOrEmpty(State.StatusFooterMessage))
        {
            _statusFooter.Text = State.StatusFooterMessage;
            State.StatusFooterMessage = "";
        }
        // Counts are blank with no active session.
        _countFooter.Text = S == null ? "" : $"Items: {S.Store.Messages.Count}";
        _unreadFooter.Text = S == null ? "" : $"Unread: {S.UnreadCount}";
        // The unread count goes into the title only while in mail, e.g. 3 unread gives "(3)
        // RenteMex".
        if (S is { } unreadSession && hub.ActiveSpace == "mail") Title = unreadSession.UnreadCount > 0 ? $"({unreadSession.UnreadCount}) RenteMex" : "RenteMex";
        // Initials come from the display name, then the address, then "Q".
        _avatarGlyph.Text = Ui.InitialsOf(S?.DisplayName ?? S?.Address ?? "Q");
        // The undo toast follows the session's undo flag on every paint, so it hides by itself
        // once the undo window closes.
        _undoToast.IsVisible = S?.CanUndoSend == true;
        if (S?.CanUndoSend == true) _undoToastText.Text = "Message queued. 8 seconds to undo.";
        PaintCall();
        PaintRibbon();
    }
    private void RefreshSpace()
    {
        // coalesce many Changed events into one paint per frame
        if (_pendingRefresh) return;
        _pendingRefresh = true;
        // The flag is cleared inside the posted callback, so five keystrokes before it runs still
        // produce one Refresh.
        Dispatcher.UIThread.Post(() => { _pendingRefresh = false; (_spaceHostContent as ISpace)?.Refresh(); });
    }

    // ---------- actions ----------
    private void ActOnSelected(MailAction action) { CurrentMail?.ActOnSelected(action); RefreshStatus(); }
    /// <summary>
    /// Moving changes counts, so the footer and ribbon are repainted right after; the trash, junk,
    /// mute and unread actions below do not repaint here.
    /// </summary>
    private void MoveSelected(string target) { CurrentMail?.MoveSelected(target); RefreshStatus(); }
    /// <summary>
    /// Acts on the mail space selection; nothing happens when mail is not mounted.
    /// </summary>
    private void OnTrash() { CurrentMail?.TrashSelected(); }
    private void OnJunk() { CurrentMail?.JunkSelected(); }
    private void OnMute() { CurrentMail?.MuteSelected(); }
    private void ToggleUnread() { CurrentMail?.ToggleUnread(); }
    /// <summary>
    /// Without an account a dialog explains why; otherwise a new compose is docked in the mail
    /// space.
    /// </summary>
    private void OnCompose()
    {
        if (S == null) { ContentDialog.Info("RenteMex", "Add an account first."); return; }
        CurrentMail?.DockCompose("new");
    }
    private void OnMove() { CurrentMail?.ApplyLabelDialog(); }

    /// <summary>
    /// Prompts for a name and creates a folder with it trimmed; blank names and cancel do nothing,
    /// and errors from the session appear in a dialog.
    /// </summary>
    private async void OnNewLabel()
    {
        if (S == null) { ContentDialog.Info("RenteMex", "Add an account first."); return; }
        var box = new TextBox { Watermark = "Label name" };
        var dialog = new ContentDialog("New label", box, "Create", secondary: null, "Cancel");
        if (await dialog.ShowAsync(this) != ContentDialogResult.Primary || string.IsNullOrWhiteSpace(box.Text)) return;
        try
        {
            // The footer message is shown once by the next RefreshStatus, which State.Raise
            // triggers.
            S.CreateFolder(box.Text.Trim());
            State.StatusFooterMessage = "Label created. It will show on web and phones after sync.";
            State.Raise();
        }
        catch (Exception ex) { ContentDialog.Info("Label", ex.Message); }
    }

    /// Rename or delete an existing label.
    private async void OnManageLabels()
    {
        if (S == null) { ContentDialog.Info("RenteMex", "Add an account first."); return; }
        // User labels are folders whose trimmed name is not reserved; the list index below depends
        // on this list keeping its order.
        var labels = S.Store.Folders.Where(f => !ReservedNames.Contains(f.Name.Trim())).ToList();
        if (labels.Count == 0)
        {
            ContentDialog.Info("Labels", "No labels on this mailbox yet. Use New label.");
            return;
        }
        var list = new ListBox { Height = 220, ItemsSource = labels.Select(f => f.Name).ToList() };
        var dialog = new ContentDialog("Labels on " + S.Address, list, "Rename", "Delete", "Done");
        var choice = await dialog.ShowAsync(this);
        // The selection is read after the dialog closes, and with nothing selected any button does
        // nothing.
        if (list.SelectedIndex < 0 || list.SelectedIndex >= labels.Count) return;
        // The ListBox was filled from the same list in the same order, so its index maps straight
        // to the folder.
        var folder = labels[list.SelectedIndex];
        if (choice == ContentDialogResult.Primary)
        {
            var box = new TextBox { Text = folder.Name };
            var rename = new ContentDialog("Rename label", box, "Save", secondary: null, "Cancel");
            if (await rename.ShowAsync(this) == ContentDialogResult.Primary && !string.IsNullOrWhiteSpace(box.Text))
            {
                try { S.RenameFolder(folder.Id, box.Text.Trim()); State.Raise(); }
                catch (Exception ex) { ContentDialog.Info("Label", ex.Message); }
            }
        }
        else if (choice == ContentDialogResult.Secondary)
        {
            // Delete removes the label at once, with no second prompt.
            S.RemoveFolder(folder.Id);
            State.Raise();
        }
    }
    /// <summary>
    /// Snoozes the selected conversation's thread for a chosen span; with no session or no
    /// selection nothing happens.
    /// </summary>
    private async void OnSnooze()
    {
        var conv = CurrentMail?.SelectedConversation;
        if (S == null || conv == null) return;
        var combo = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        foreach (var item in new[] { "Later today (3 hours)", "Tomorrow morning", "Next week" })
            combo.Items.Add(item);
        combo.SelectedIndex = 0;
        var dialog = new ContentDialog("Snooze", combo, "Snooze", secondary: null, "Cancel");
        if (await dialog.ShowAsync(this) != ContentDialogResult.Primary) return;
        // Index 1 waits until the next 8:00, e.g. 11 hours at 21:00 or 2 hours at 06:00; index 2
        // is seven days, and anything else three hours.
        var due = combo.SelectedIndex switch
        {
            1 => NextMorning() - DateTimeOffset.Now,
            2 => TimeSpan.FromDays(7),
            _ => TimeSpan.FromHours(3),
        };
        // The snooze is passed as a duration from now, not as a due time.
        S.SnoozeThread(conv.ThreadId, due);
        CurrentMail.ClearSelection();
        State.Raise();
    }

    /// <summary>
    /// Recalls the newest message of the selected conversation, which must be outgoing; errors from
    /// the session appear in a dialog.
    /// </summary>
    private async void OnRecall()
    {
        var conv = CurrentMail?.SelectedConversation;
        if (S == null || conv == null) return;
        // Only the latest message is considered, even if earlier ones in the thread were sent.
        var latest = conv.Latest;
        if (!latest.Outgoing) { ContentDialog.Info("Recall", "Only sent RenteMex can be recalled."); return; }
        try
        {
            await S.RecallAsync(latest.Id);
            State.StatusFooterMessage = "Recall sent to SELTANIA recipients.";
            State.Raise();
        }
        catch (Exception ex) { ContentDialog.Info("Recall", ex.Message); }
    }

    /// <summary>
    /// Finds an unsubscribe target for the selected conversation and acts on it: mailto opens a
    /// compose window, http(s) opens the browser, and anything else is shown as text.
    /// </summary>
    private async void OnUnsubscribe()
    {
        var conv = CurrentMail?.SelectedConversation;
        if (S == null || conv == null) return;
        // The last incoming message is used; if every message is outgoing, latest is null and the
        // dialog reports no link.
        var latest = conv.Messages.LastOrDefault(m => !m.Outgoing);
        var value = latest?.ListUnsubscribe ?? "";
        // Without a stored value the link is extracted from the message HTML and text.
        if (string.IsNullOrEmpty(value) && latest != null)
            value = MailSession.ExtractUnsubscribe(new JsonObject { ["html"] = latest.Html, ["text"] = latest.Text });
        if (string.IsNullOrEmpty(value)) { ContentDialog.Info("Unsubscribe", "No unsubscribe link on this conversation."); return; }
        if (value.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
        {
            // Strips the scheme and any query, so "mailto:x?subject=y" opens a compose addressed
            // to "x".
            var to = value["mailto:".Length..].Split('?')[0];
            new ComposeWindow(S, "new", to)
.Show(this);
            return;
        }
        // Only absolute http or https links are opened; other values are shown for the user to
        // handle.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var link) || (link.Scheme != Uri.UriSchemeHttp && link.Scheme != Uri.UriSchemeHttps))
        {
            ContentDialog.Info("Unsubscribe", value);
            return;
        }
        // Shell execution hands the link to the desktop's default handler; if that fails the link
        // is shown instead.
        try { Process.Start(new ProcessStartInfo(link.AbsoluteUri) { UseShellExecute = true }); }
        catch { ContentDialog.Info("Unsubscribe", value); }
    }

    /// <summary>
    /// Asks before permanently removing trashed messages; with no trashed messages no dialog
    /// appears.
    /// </summary>
    private async void OnEmptyTrash()
    {
        if (S == null) return;
        // The count drives the wording: 1 gives "1 conversation", any other number the plural.
        var count = S.Store.Messages.Count(m => m.Trash);
        if (count == 0) return;
        var dialog = new ContentDialog(
            "Empty trash?",
            new TextBlock
            {
                Text = $"{count} conversation{(count == 1 ? "" : "s")} will be permanently removed from every linked device.",
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            },
            "Empty trash",
            secondary: null,
            "Cancel");
        if (await dialog.ShowAsync(this) != ContentDialogResult.Primary) return;
        S.EmptyTrash();
        CurrentMail.ClearSelection();
        State.Raise();
    }
    /// <summary>
    /// Flips the focused inbox state, applies it to mail, relabels the ribbon button and saves.
    /// </summary>
    private void OnFocusedInbox() { _focusedInbox = !_focusedInbox; CurrentMail?.SetFocusedInbox(_focusedInbox); PaintRibbon(); PersistPrefs(); }
    /// <summary>
    /// Opens a chooser preset to the current ordering; Apply maps index 1 to "from", 2 to "subject"
    /// and anything else to "date".
    /// </summary>
    private async void OnArrangeBy()
    {
        var box = new ComboBox { ItemsSource = new[] { "Date", "From", "Subject" }, SelectedIndex = _arrange == "from" ? 1 : _arrange == "subject" ? 2 : 0 };
        var dialog = new ContentDialog("Arrange By", box, "Apply", secondary: null, "Cancel");
        if (await dialog.ShowAsync(this) != ContentDialogResult.Primary) return;
        _arrange = box.SelectedIndex == 1 ? "from" : box.SelectedIndex == 2 ? "subject" : "date";
        CurrentMail?.SetArrange(_arrange);
        PaintRibbon();
        PersistPrefs();
    }
    /// <summary>
    /// The ribbon is not repainted here because the Reverse Sort label is fixed.
    /// </summary>
    private void OnReverseSort() { _reverseSort = !_reverseSort; CurrentMail?.SetReverseSort(_reverseSort); PersistPrefs(); }
    private void OnTighterSpacing() { _tightSpacing = !_tightSpacing; CurrentMail?.SetTightSpacing(_tightSpacing); PaintRibbon(); PersistPrefs(); }
    /// <summary>
    /// Undoes the latest send on the active session and raises a change so the toast and ribbon
    /// update.
    /// </summary>
    private void OnUndo(object? sender, EventArgs e)
    {
        if (S == null) return;
        S.UndoSend();
        State.Raise();
    }
    /// <summary>
    /// Static shortcut list; it must be kept in step with OnWindowKey by hand.
    /// </summary>
    private void ShowKeysDialog()
    {
        ContentDialog.Info("Keys", "Ctrl+N new mail\nCtrl+R reply\nDelete trash\nA archive\nS star\nU unread\nCtrl+A select all\nF5 send/receive\n/ search");
    }
    private void OpenSupport()
    {
        try { Process.Start(new ProcessStartInfo("mailto:support@mailhelp.example") { UseShellExecute = true }); }
        catch { }
    }
    /// <summary>
    /// Returns 08:00 today in the local offset, or tomorrow if that time is now or already past.
    /// </summary>
    private static DateTimeOffset NextMorning()
    {
        var now = DateTimeOffset.Now;
        var morning = new DateTimeOffset(now.Year, now.Month, now.Day, 8, 0, 0, now.Offset);
        return morning <= now ? morning.AddDays(1) : morning;
    }

    /// <summary>
    /// Window shortcuts, active only with a session. While text input has focus, only Ctrl+F,
    /// Ctrl+N and Ctrl+R get through.
    /// </summary>
    private void OnWindowKey(object? sender, KeyEventArgs e)
    {
        if (State.Hub.Active == null) return;
        // The search box counts as typing, as does any focused TextBox, ComboBox or
        // AutoCompleteBox.
        var typing = _searchBox.IsFocused || FocusManager?.GetFocusedElement() is TextBox or ComboBox or AutoCompleteBox;
        var ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        // This guard lets plain letters reach input fields instead of firing mail actions.
        if (typing && !(ctrl && e.Key is Key.F or Key.N or Key.R)) return;
        switch (e.Key)
        {
            // N composes with or without Ctrl, so Ctrl+N also lands here.
            case Key.N: OnCompose(); e.Handled = true; break;
            case Key.R when ctrl: ComposeSelected("reply"); e.Handled = true; break;
            case Key.U: ToggleUnread(); e.Handled = true; break;
            case Key.S: ActOnSelected(MailAction.Star); e.Handled = true; break;
            case Key.F5: _ = DoSync(); e.Handled = true; break;
            case Key.Delete: OnTrash(); e.Handled = true; break;
            // Plain A archives, while Ctrl+A selects all in the mail list.
            case Key.A when !ctrl: MoveSelected("archive"); e.Handled = true; break;
            case Key.A when ctrl: CurrentMail?.SelectAll(); e.Handled = true; break;
            case Key.E: MoveSelected("archive"); e.Handled = true; break;
            case Key.K: CurrentMail?.MoveThreadSelection(-1); e.Handled = true; break;
            case Key.J: CurrentMail?.MoveThreadSelection(1); e.Handled = true; break;
            case Key.C when !ctrl: ApplySpace("messages"); e.Handled = true; break;
            case Key.F when ctrl: _searchBox.Focus(); e.Handled = true; break;
            // The when clause covers both keys, so slash opens search only when not typing.
            case Key.Divide or Key.OemQuestion when !typing: _searchBox.Focus(); e.Handled = true; break;
        }
    }

    /// <summary>
    /// Focus manager of the window's top level; null while the window is not attached.
    /// </summary>
    private IFocusManager? FocusManager => TopLevel.GetTopLevel(this)?.FocusManager;

    // toast/snooze expose a small surface for nested spaces (MailSpace) to call
    internal static void SetStatusFooter(string message) => State.StatusFooterMessage = message;
    /// <summary>
    /// Shows the undo toast at once, then RefreshStatus makes it follow the session's undo flag, so
    /// it hides if the session reports nothing to undo.
    /// </summary>
    internal void ShowUndoToastUi() { _undoToastText.Text = "Message queued. 8 seconds to undo."; _undoToast.IsVisible = true; Ui.AnimateToastIn(_undoToast); RefreshStatus(); }
    internal void OnSnoozeUi() => OnSnooze();
    /// <summary>
    /// These wrappers repaint status after the mail action so footer counts change straight away.
    /// </summary>
    private void OnMuteUi() { OnMute(); RefreshStatus(); }
    private void OnJunkUi() { OnJunk(); RefreshStatus(); }
    /// <summary>
    /// Docks a reply, reply-all or forward on the newest message of the selected conversation; with
    /// no selection a null message is passed.
    /// </summary>
    private void ComposeSelected(string mode)
    {
        if (S == null) { ContentDialog.Info("RenteMex", "Add an account first."); return; }
        CurrentMail?.DockCompose(mode, CurrentMail.SelectedConversation?.Latest);
    }
}
