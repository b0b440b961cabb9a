/*
 * Builds a mail compose window in code and turns its fields into a draft save or a send through
 * the shared MailSession. The constructor fills the fields from an opened draft, or from the
 * recipient and reply or forward mode, then lays out a toolbar ribbon above a grid of header rows
 * and a plain-text body. The body is edited as plain text, and both saving and sending convert it
 * to simple HTML with HtmlEscape. _replaceDraftId links the two paths: the first save sets it, and
 * a later send passes it on so the stored draft can be replaced. Scheduling sets _sendAt, sends,
 * and then clears it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using RenteMex.Session;
using RenteMex.Vault;

namespace RenteMex.Linux.Views;

/// <summary>
/// A window that holds one message being written, whether new, a reply, a forward or a reopened
/// draft.
/// </summary>
public class ComposeWindow : Window
{
    readonly MailSession _s;
    readonly string _threadId;
    /// <summary>
    /// Not readonly because OnSaveDraft sets it on the first save of a message that did not come
    /// from a draft.
    /// </summary>
    string _replaceDraftId;
    readonly ComboBox _fontBox = new() { Width = 128, MinHeight = 28, FontSize = 12 };
    readonly ComboBox _fontSizeBox = new() { Width = 56, MinHeight = 28, FontSize = 12 };
    readonly TextBox _to = new() { BorderThickness = new Thickness(0, 0, 0, 1), BorderBrush = Ui.Green,
        Background = Brushes.Transparent, Padding = new Thickness(0, 8) };
    readonly TextBox _cc = new() { BorderThickness = new Thickness(0, 0, 0, 1), BorderBrush = Ui.Solid("#E3EBE6"),
        Background = Brushes.Transparent, Padding = new Thickness(0, 8) };
    readonly TextBox _bcc = new() { BorderThickness = new Thickness(0, 0, 0, 1), BorderBrush = Ui.Solid("#E3EBE6"),
        Background = Brushes.Transparent, Padding = new Thickness(0, 8), Watermark = "Bcc", MinHeight = 36, IsVisible = false };
    readonly TextBox _subject = new() { BorderThickness = new Thickness(0, 0, 0, 1), BorderBrush = Ui.Solid("#E3EBE6"),
        Background = Brushes.Transparent, Padding = new Thickness(0, 8), FontSize = 18, Watermark = "Add a subject" };
    readonly TextBox _body = new() { AcceptsReturn = true, TextWrapping = global::Avalonia.Media.TextWrapping.Wrap,
        Background = Brushes.White, BorderThickness = new Thickness(0) };
    readonly TextBlock _attachLabel = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0), Foreground = Ui.Muted, FontSize = 12 };
    readonly TextBlock _status = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0), Foreground = Ui.Danger, FontSize = 12 };
    readonly ComboBox _fromBox = new() { MinWidth = 200, MaxWidth = 280, MinHeight = 28, FontSize = 12 };
    readonly StackPanel _formatGroup;
    bool _highImportance;
    /// <summary>
    /// Files are only appended here, one per successful pick, and the whole list goes with the
    /// send.
    /// </summary>
    List<MailAttachment> _attachments = new();
    long _sendAt;

    public ComposeWindow(MailSession session, string mode, string to = "", MailDraft? draft = null, string threadId = "")
    {
        _s = session;
        // These stay empty strings rather than null for a fresh message, so later Length checks
        // and the send call need no null handling. A reply or forward without a draft names its
        // thread.
        _threadId = draft?.ThreadId ?? threadId;
        _replaceDraftId = draft?.Id ?? "";
        Title = "Untitled - Message";
        Width = 720; Height = 560; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = new FontFamily("Inter, Segoe UI, Ubuntu, DejaVu Sans");
        // The size list's index 2 is "12", so the defaults are the first font at size 12.
        foreach (var f in new[] { "Segoe UI", "Calibri", "Aptos", "Consolas" }) _fontBox.Items.Add(f);
        foreach (var s in new[] { "10", "11", "12", "14", "16", "18" }) _fontSizeBox.Items.Add(s);
        _fontBox.SelectedIndex = 0;
        _fontSizeBox.SelectedIndex = 2;

        if (draft is not null)
        {
            // A blank or whitespace subject keeps the untitled title, so the title never reads " -
            // Message".
            Title = string.IsNullOrWhiteSpace(draft.Subject) ? "Untitled - Message" : $"{draft.Subject} - Message";
            _to.Text = draft.To;
            _cc.Text = draft.Cc;
            _subject.Text = draft.Subject;
            // The stored draft is HTML but the editor is a plain TextBox, so the markup is decoded
            // and stripped here and rebuilt by HtmlEscape on save or send.
            _body.Text = HtmlText.DecodeAndStrip(draft.Html);
        }
        else
        {
            _to.Text = to;
            // Any mode starting with "reply" counts, but only when a recipient was given. Every
            // "Re: " and "Fwd: " is removed from the thread subject before one prefix is added, so
            // "Re: Fwd: Plan" becomes "Re: Plan". If no conversation is found, the subject is the
            // bare prefix.
            if (mode.StartsWith("reply") && !string.IsNullOrEmpty(to))
                _subject.Text = "Re: " + (session.Conversation(_threadId)?.Subject.Replace("Re: ", "").Replace("Fwd: ", ""));
            else if (mode == "forward")
                _subject.Text = "Fwd: " + (session.Conversation(_threadId)?.Subject.Replace("Re: ", "").Replace("Fwd: ", ""));
        }

        var toolbar = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Spacing = 0 };
        toolbar.Children.Add(_fontBox);
        toolbar.Children.Add(_fontSizeBox);
        toolbar.Children.Add(ToolIcon("\uE8D2", "Show formatting"));
        _formatGroup = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 0 };
        var bold = ToolText("B", "Bold (Ctrl+B)", FontWeight.SemiBold, FontStyle.Normal, null);
        var italic = ToolText("I", "Italic (Ctrl+I)", FontWeight.Normal, FontStyle.Italic, null);
        var underline = ToolText("U", "Underline (Ctrl+U)", FontWeight.Normal, FontStyle.Normal, TextDecorations.Underline);
        _formatGroup.Children.Add(bold);
        _formatGroup.Children.Add(italic);
        _formatGroup.Children.Add(underline);
        _formatGroup.Children.Add(ToolIcon("\uE8FD", "Bullets"));
        toolbar.Children.Add(_formatGroup);
        toolbar.Children.Add(new Rectangle { Width = 1, Height = 18, Fill = Ui.Border, Margin = new Thickness(8, 0, 8, 0) });
        toolbar.Children.Add(ToolIcon("\uE723", "Attach", onClick: OnAttach));
        toolbar.Children.Add(ToolIcon("\uE74E", "Save draft (Ctrl+S)", onClick: OnSaveDraft));
        toolbar.Children.Add(ToolIcon("\uE916", "Send later", onClick: OnSchedule));
        // Turning the flag off clears the status line, and turning it on shows a notice in the
        // danger colour.
        toolbar.Children.Add(ToolIcon("\uE814", "High importance", onClick: () => { _highImportance = !_highImportance; _status.Foreground = Ui.Danger; _status.Text = _highImportance ? "Marked high importance." : ""; }, color: Ui.Danger));
        toolbar.Children.Add(_attachLabel);
        toolbar.Children.Add(_status);

        var sendDeck = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Spacing = 8 };
        var send = Ui.AccentButton("");
        var sendInner = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        sendInner.Children.Add(Ui.Icon("\uE724", 13, Brushes.White));
        sendInner.Children.Add(new TextBlock { Text = "Send", FontSize = 12 });
        send.Content = sendInner;
        ToolTip.SetTip(send, "Send (Ctrl+Enter)");
        send.Click += async (_, _) => await SendAsync();
        sendDeck.Children.Add(send);
        sendDeck.Children.Add(ToolIcon("\uE74D", "Discard (Esc)", onClick: () => Close()));

        // With no rows or columns defined, the toolbar and the send deck share one cell. The
        // deck's right alignment keeps it at the far end over the left-aligned toolbar.
        var ribbonRow = new Grid();
        ribbonRow.Children.Add(toolbar);
        ribbonRow.Children.Add(sendDeck);

        var ribbonCard = new Border { Padding = new Thickness(12, 4, 16, 4), Background = Ui.Solid("#FAFCFA"), Child = ribbonRow };
        var ribbonWrap = new Border { BorderBrush = Ui.Solid("#E8EEEA"), BorderThickness = new Thickness(0, 0, 0, 1), Child = ribbonCard };

        // Column 0 holds the large send button, column 1 the field labels, and column 2 the
        // inputs. Rows 0 to 2 are From, To and Cc, row 3 is Bcc, and row 4 is the subject.
        var fieldGrid = new Grid { Margin = new Thickness(16, 10, 20, 0) };
        fieldGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(56)));
        fieldGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(56)));
        fieldGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
        fieldGrid.RowDefinitions.Add(new RowDefinition(new GridLength(36)));
        fieldGrid.RowDefinitions.Add(new RowDefinition(new GridLength(36)));
        fieldGrid.RowDefinitions.Add(new RowDefinition(new GridLength(36)));
        fieldGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        fieldGrid.RowDefinitions.Add(new RowDefinition(new GridLength(40)));

        // A second, larger send button that spans the From and To rows in column 0 and runs the
        // same SendAsync as the ribbon button.
        var send2 = new Button
        {
            Width = 56, Height = 56, Background = Brushes.Transparent, BorderBrush = Ui.Solid("#C5D4CC"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4), VerticalAlignment = VerticalAlignment.Top, HorizontalContentAlignment = HorizontalAlignment.Center
        };
        var send2Inner = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        send2Inner.Children.Add(Ui.Icon("\uE724", 18, Ui.Green));
        send2Inner.Children.Add(new TextBlock { Text = "Send", Margin = new Thickness(0, 4, 0, 0), FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center, Foreground = Ui.Green });
        send2.Content = send2Inner;
        ToolTip.SetTip(send2, "Send (Ctrl+Enter)");
        send2.Click += async (_, _) => await SendAsync();
        Grid.SetRowSpan(send2, 2);
        fieldGrid.Children.Add(send2);

        // If the session lists no sender addresses, nothing is selected and FromAddress falls back
        // to the session's own address.
        foreach (var from in _s.FromAddresses) _fromBox.Items.Add(from);
        if (_fromBox.ItemCount > 0) _fromBox.SelectedIndex = 0;
        _fromBox.HorizontalAlignment = HorizontalAlignment.Left;
        _fromBox.MinWidth = 280;
        AddRow(fieldGrid, 0, 1, "From", _fromBox);
        AddRow(fieldGrid, 1, 1, "To", _to, pickContacts: true);
        AddRow(fieldGrid, 2, 1, "Cc", _cc, toggleBcc: true);
        // Bcc sits in the Auto-height row, so the row collapses to nothing while the box is hidden
        // and grows when the Cc label reveals it.
        Grid.SetColumn(_bcc, 2); Grid.SetRow(_bcc, 3);
        fieldGrid.Children.Add(_bcc);

        var subjectLabel = new TextBlock { Text = "Subject", FontSize = 13, Foreground = Ui.Muted, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(subjectLabel, 1); Grid.SetRow(subjectLabel, 4);
        fieldGrid.Children.Add(subjectLabel);
        Grid.SetColumn(_subject, 2); Grid.SetRow(_subject, 4);
        fieldGrid.Children.Add(_subject);

        Grid.SetRow(_body, 5); Grid.SetColumnSpan(_body, 3);
        fieldGrid.Children.Add(_body);
        // This is the sixth row definition, index 5, the star row that gives the body all height
        // left after the fixed header rows.
        fieldGrid.RowDefinitions.Add(new RowDefinition(new GridLength(1, GridUnitType.Star)));

        var root = new DockPanel { Background = Brushes.White };
        DockPanel.SetDock(ribbonWrap, Dock.Top);
        root.Children.Add(ribbonWrap);
        root.Children.Add(fieldGrid);
        Content = root;

        // Each check runs on its own. Escape calls Close directly, as the Discard button does, and
        // the Ctrl shortcuts save, or wrap the body selection in Markdown-style or underline tag
        // markers.
        KeyDown += (_, e) =>
        {
            if (e.Key == global::Avalonia.Input.Key.Escape) Close();
            if (e.Key == global::Avalonia.Input.Key.S && e.KeyModifiers.HasFlag(global::Avalonia.Input.KeyModifiers.Control)) OnSaveDraft();
            if (e.Key == global::Avalonia.Input.Key.B && e.KeyModifiers.HasFlag(global::Avalonia.Input.KeyModifiers.Control)) WrapSelection("**", "**");
            if (e.Key == global::Avalonia.Input.Key.I && e.KeyModifiers.HasFlag(global::Avalonia.Input.KeyModifiers.Control)) WrapSelection("_", "_");
            if (e.Key == global::Avalonia.Input.Key.U && e.KeyModifiers.HasFlag(global::Avalonia.Input.KeyModifiers.Control)) WrapSelection("<u>", "</u>");
        };
    }

    /// <summary>
    /// Shared factory for the flat glyph buttons in the ribbon. The click handler is attached only
    /// when one is given, and a null color is passed to Ui.Icon unchanged.
    /// </summary>
    Button ToolIcon(string glyph, string tooltip, Action? onClick = null, Brush? color = null)
    {
        var button = new Button
        {
            Content = Ui.Icon(glyph, 14, color),
            Padding = new Thickness(8, 4), MinWidth = 32, MinHeight = 28,
            CornerRadius = new CornerRadius(6),
            Background = Brushes.Transparent, BorderThickness = new Thickness(0)
        };
        ToolTip.SetTip(button, tooltip);
        if (onClick is not null) button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>
    /// Builds a flat button whose label is styled text, matching the padding and size of ToolIcon.
    /// </summary>
    Button ToolText(string label, string tooltip, FontWeight weight, FontStyle style, TextDecorationCollection? deco)
    {
        var button = new Button
        {
            Padding = new Thickness(8, 4), MinWidth = 32, MinHeight = 28,
            CornerRadius = new CornerRadius(6),
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            Content = new TextBlock { Text = label, FontWeight = weight, FontStyle = style, FontSize = 14, TextDecorations = deco }
        };
        ToolTip.SetTip(button, tooltip);
        return button;
    }

    /// <summary>
    /// Markers are inserted as literal text in the body. For "hello world" with "hello" selected
    /// and "**" given, the result is "**hello** world".
    /// </summary>
    void WrapSelection(string open, string close)
    {
        // A selection made right to left has its caret (SelectionEnd) before its anchor, so the
        // smaller of the two is the start.
        var start = Math.Min(_body.SelectionStart, _body.SelectionEnd);
        var end = Math.Max(_body.SelectionStart, _body.SelectionEnd);
        var text = _body.Text ?? "";
        if (end > start)
        {
            _body.Text = text[..start] + open + text[start..end] + close + text[end..];
            return;
        }
        // With an empty selection the pair is inserted together at the caret, so "hello world"
        // with the caret after "hello" becomes "hello**** world".
        _body.Text = text[..start] + open + close + text[start..];
    }

    /// <summary>
    /// Puts a clickable label in the given column and the input always in column 2 of the same row.
    /// The Cc label toggles the Bcc box and the To label opens the contact picker.
    /// </summary>
    void AddRow(Grid parent, int row, int col, string label, Control box, bool toggleBcc = false, bool pickContacts = false)
    {
        var l = new Button { Content = label, Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Left, FontSize = 13, Foreground = Ui.Muted, VerticalAlignment = VerticalAlignment.Center };
        if (toggleBcc) l.Click += (_, _) => _bcc.IsVisible = !_bcc.IsVisible;
        if (pickContacts) l.Click += (_, _) => PickTo();
        Grid.SetColumn(l, col); Grid.SetRow(l, row);
        parent.Children.Add(l);
        Grid.SetColumn(box, 2); Grid.SetRow(box, row);
        parent.Children.Add(box);
    }

    /// <summary>
    /// Lists stored contacts sorted by name, or by address when there is no name. Each entry is
    /// shown as "Name  &lt;address&gt;", or as the bare address. The chosen address is appended to
    /// the To field.
    /// </summary>
    void PickTo()
    {
        var contacts = _s.Store.Contacts.OrderBy(c => string.IsNullOrWhiteSpace(c.Name) ? c.Address : c.Name)
            .Select(c => string.IsNullOrWhiteSpace(c.Name) ? c.Address : c.Name + "  <" + c.Address + ">").ToList();
        if (contacts.Count == 0) { Info("No contacts yet."); return; }
        var list = new ListBox { Height = 220, ItemsSource = contacts };
        var dlg = new ContentDialog("Pick recipients", list, "Add", null, "Cancel");
        _ = Task.Run(async () =>
        {
            if (await dlg.ShowAsync(this) != ContentDialogResult.Primary) return;
            if (list.SelectedItem is not string picked) return;
            var addr = (picked.Split('<').LastOrDefault()?.TrimEnd('>')?.Trim()) ?? picked.Trim();
            // An empty To field takes the address alone. Otherwise it is appended after ", ",
            // which SplitAddresses later separates again.
            _to.Text = string.IsNullOrWhiteSpace(_to.Text) ? addr : _to.Text + ", " + addr;
        });
    }

    void OnAttach()
    {
        try
        {
            PickFileAsync();
        }
        catch (Exception e) { _status.Foreground = Ui.Danger; _status.Text = e.Message; }
    }

    /// <summary>
    /// A cancelled picker returns null and changes nothing. After each added file the label shows
    /// every attachment name, not just the new one.
    /// </summary>
    async void PickFileAsync()
    {
        var picker = new StorageProviderPicker();
        var path = await picker.PickOpenAsync(this);
        if (path is null) return;
        try
        {
            _attachments.Add(MailSession.AttachmentFromFile(path));
            _attachLabel.Text = string.Join(", ", _attachments.Select(a => a.Name));
        }
        catch (Exception e) { _status.Foreground = Ui.Danger; _status.Text = e.Message; }
    }

    async void OnSchedule()
    {
        // Prefilled with the local time one hour ahead in the format the watermark shows.
        // DateTime.TryParse below also accepts other formats the current culture understands.
        var box = new TextBox { Watermark = "Send at (YYYY-MM-DD HH:mm)", Text = DateTime.Now.AddHours(1).ToString("yyyy-MM-dd HH:mm") };
        var dlg = new ContentDialog("Send later", box, "Schedule", null, "Cancel");
        if (await dlg.ShowAsync(this) != ContentDialogResult.Primary) return;
        if (!DateTime.TryParse(box.Text, out var at)) { _status.Foreground = Ui.Danger; _status.Text = "Could not read that date."; return; }
        // The entered time is read as local time and stored as Unix milliseconds. A value of zero,
        // the default, means immediate sending in SendAsync, so it is reset when this send fails.
        _sendAt = new DateTimeOffset(at).ToUnixTimeMilliseconds();
        await SendAsync();
        _sendAt = 0;
    }

    void OnSaveDraft()
    {
        // The same plain-text to HTML conversion as in SendAsync, so a saved draft and a sent
        // message carry identical markup.
        var html = "<p>" + HtmlEscape(_body.Text ?? "") + "</p>";
        // Saving again from an opened draft reuses its id, so the stored draft is replaced rather
        // than duplicated. A new draft gets "dft_" plus the first 16 hex digits of a new GUID,
        // kept for the next save and for the send that replaces it.
        if (_replaceDraftId.Length == 0) _replaceDraftId = "dft_" + Guid.NewGuid().ToString("N")[..16];
        // UpdatedAt is the current UTC time in Unix milliseconds. ThreadId stays empty for a new
        // message, keeping the draft tied to its conversation only for replies and forwards.
        _s.SaveDraft(new MailDraft { Id = _replaceDraftId,
            From = FromAddress(), To = _to.Text ?? "", Cc = _cc.Text ?? "", Subject = _subject.Text ?? "", Html = html,
            ThreadId = _threadId, UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
        _status.Foreground = Ui.Muted; _status.Text = "Draft saved.";
    }

    /// <summary>
    /// Uses the selected sender when it is a non-empty string, otherwise the session's default
    /// address.
    /// </summary>
    string FromAddress() => _fromBox.SelectedItem as string is { Length: > 0 } value ? value : _s.Address;

    /// <summary>
    /// Closes the window only after the session send completes. Any exception leaves the window
    /// open with its message in the status line, so nothing typed is lost.
    /// </summary>
    async Task SendAsync()
    {
        try
        {
            // Attachments are passed as null when none were added.
            await _s.SendAsync(FromAddress(), SplitAddresses(_to.Text), SplitAddresses(_cc.Text), SplitAddresses(_bcc.Text), _subject.Text ?? "", "<p>" + HtmlEscape(_body.Text ?? "") + "</p>",
                threadId: _threadId, replaceDraftId: _replaceDraftId, sendAt: _sendAt, attachments: _attachments.Count > 0 ? _attachments : null);
            Close();
        }
        catch (Exception e) { _status.Foreground = Ui.Danger; _status.Text = e.Message; }
    }

    static void Info(string msg) => _ = ContentDialog.Info("RenteMex", msg);

    /// <summary>
    /// Splits on semicolons, commas, spaces and newlines, dropping empties and trimming each part.
    /// "a@x; b@y,\r\nc@z" gives three addresses, and null or blank input gives none.
    /// </summary>
    static IEnumerable<string> SplitAddresses(string? raw) =>
        (raw ?? "").Split(new[] { ';', ',', ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// The &amp; is replaced first, so the entities added after it are not escaped twice. CRLF is
    /// normalized before blank lines become paragraph breaks and single newlines become
    /// &lt;br/&gt;. "a\n\nb\nc" wrapped by the callers gives
    /// "&lt;p&gt;a&lt;/p&gt;&lt;p&gt;b&lt;br/&gt;c&lt;/p&gt;".
    /// </summary>
    static string HtmlEscape(string text) => text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\r\n", "\n").Replace("\n\n", "</p><p>").Replace("\n", "<br/>");
}
