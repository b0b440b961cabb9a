/*
 * Builds the settings page for the active mail session, where a fixed scrollable frame is made
 * once and every card inside it is thrown away and rebuilt on each Refresh. Card buttons call a
 * method on the session (aliases, blocked senders, rules, trash purge, device link, backup) or on
 * State.Hub (account removal), and most then call Refresh so the lists show the updated store. The
 * alias, blocked-sender and rule handlers use the session captured when Refresh ran. The danger
 * card, trash checkbox, copy-link and backup handlers read S again when clicked. Nothing appears
 * until Refresh is called.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using RenteMex.Session;
using RenteMex.Vault;

namespace RenteMex.Linux.Views;

public class SettingsSpace : UserControl, ISpace
{
    /// <summary>
    /// Read afresh on every access, so it can be null when no account is active and can differ
    /// between building a card and clicking it.
    /// </summary>
    private MailSession? S => State.Hub.Active;

    /// <summary>
    /// Holds every card and is cleared on each Refresh, so typed text and list selections are lost
    /// unless they are saved in the store or in _aliasNotice.
    /// </summary>
    private readonly StackPanel _cards = new() { Spacing = 20 };
    /// <summary>The last alias action's message, shown in the alias card that Refresh rebuilds.</summary>
    private (MailSession? Session, string Text) _aliasNotice;
    /// <summary>
    /// Header line under the title, set by Refresh to the address and record kind, or to a
    /// no-account message.
    /// </summary>
    private readonly TextBlock _account = new()
    {
        FontSize = 12,
        Foreground = Ui.Muted
    };

    /// <summary>
    /// Builds only the frame. The cards are filled in by Refresh, which the caller must invoke.
    /// </summary>
    public SettingsSpace()
    {
        // Horizontal scrolling is off, so the stack must fit the viewport width. Vertical
        // scrolling appears only when the cards overflow.
        var page = new ScrollViewer
        {
            Background = Ui.Page,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            VerticalAlignment = VerticalAlignment.Stretch
        };

        var stack = new StackPanel { Spacing = 20, MaxWidth = 980, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(32, 24, 32, 96) };
        stack.Children.Add(new TextBlock { Text = "Settings", FontSize = 28, FontWeight = FontWeight.SemiBold, Foreground = Ui.Green });
        stack.Children.Add(_account);
        stack.Children.Add(_cards);
        page.Content = stack;
        Content = page;
    }

    /// <summary>
    /// Clears and rebuilds all cards from the current session. The alias/trash pair is added first,
    /// and the danger card is then inserted at index 0. The final order is danger, aliases/trash,
    /// senders/rules, phone/backup, accounts. With no active session, only the header text changes
    /// and the card area stays empty.
    /// </summary>
    public void Refresh()
    {
        var s = S;
        _account.Text = s is null ? "No account selected." : $"{s.Address}  ·  {s.Record.Kind}";
        _cards.Children.Clear();
        if (s is null)
        {
            return;
        }

        var aliasList = new ListBox { MaxHeight = 140 };
        // Assumes the active session already has its store loaded, since the null-forgiving
        // operator skips any check.
        foreach (var a in s.Store!.Aliases)
        {
            // Row text is "address  name  [status]". The release and rename handlers recover the
            // address from the first space-separated token.
            aliasList.Items.Add($"{a.Address}  {a.DisplayName}  [{a.Status}]");
        }

        var newAlias = new TextBox { Watermark = "local part", Width = 180 };
        var newAliasName = new TextBox { Watermark = "Outgoing display name", Width = 240 };
        var aliasStatus = StatusLine();
        // The saved notice is shown only if it was set for the session being drawn now. After
        // switching accounts, the old account's message is therefore hidden.
        aliasStatus.Text = _aliasNotice.Session == s ? _aliasNotice.Text : "";
        var alias = Card("\uE8EC", "Aliases",
            Ui.MutedText("Extra From names on this mailbox. Same inbox. The live node still enforces RENTEMEX_ALIAS_MAX.", 12),
            aliasList,
            Row(newAlias, ActionBtn("Claim", async () =>
            {
                try
                {
                    // Empty input is not rejected here, so the session call decides what an empty
                    // local part means.
                    await s.ClaimAliasAsync((newAlias.Text ?? "").Trim());
                    // Refresh rebuilds the cards, so the message is carried into the new card.
                    _aliasNotice = (s, "Alias claimed.");
                    Refresh();
                }
                catch (Exception ex)
                {
                    // On failure there is no Refresh, so the error goes straight onto this card's
                    // status line and the typed text stays.
                    aliasStatus.Text = ex.Message;
                }
            })),
            Row(
                ActionBtn("Release selected", async () =>
                {
                    var row = aliasList.SelectedItem as string;
                    if (row is null)
                    {
                        return;
                    }

                    var addr = row.Split(' ')[0].Trim();
                    try
                    {
                        await s.ReleaseAliasAsync(addr);
                        _aliasNotice = (s, "Alias released.");
                        Refresh();
                    }
                    catch (Exception ex)
                    {
                        aliasStatus.Text = ex.Message;
                    }
                })),
            Row(newAliasName, ActionBtn("Save name", async () =>
            {
                var row = aliasList.SelectedItem as string;
                if (row is null)
                {
                    return;
                }

                var addr = row.Split(' ')[0].Trim();
                try
                {
                    // The display name is passed untrimmed, and an empty box sends an empty
                    // string.
                    await s.SetAliasDisplayNameAsync(addr, newAliasName.Text ?? "");
                    _aliasNotice = (s, "Display name saved.");
                    Refresh();
                }
                catch (Exception ex)
                {
                    aliasStatus.Text = ex.Message;
                }
            })),
            aliasStatus);
        // Pair places the two cards side by side at equal width.
        _cards.Children.Add(Pair(alias, TrashCard()));
        // Inserted at index 0 so the delete card sits above every other card.
        _cards.Children.Insert(0, DangerCard());
        var blockedList = new ListBox { MaxHeight = 120 };
        foreach (var b in s.Store!.Settings.BlockedSenders)
        {
            blockedList.Items.Add(b);
        }

        var blockBox = new TextBox { Watermark = "address to block", Width = 240 };
        var status = StatusLine();
        var senders = Card("\uE72E", "Blocked senders",
            Ui.MutedText("Mail from blocked addresses never reaches this inbox.", 12),
            blockedList,
            Row(blockBox,
                ActionBtn("Block", () =>
                {
                    // The trimmed text is blocked and the box is cleared. Refresh then lists the
                    // store's updated set.
                    s.BlockSender((blockBox.Text ?? "").Trim());
                    blockBox.Text = "";
                    Refresh();
                }),
                ActionBtn("Unblock selected", () =>
                {
                    var row = blockedList.SelectedItem as string;
                    // With nothing selected, no unblock is made, but the card is still rebuilt.
                    if (row is not null)
                    {
                        s.UnblockSender(row.Trim());
                    }

                    Refresh();
                })),
            status);

        var ruleFrom = new TextBox { Watermark = "From contains", Width = 180 };
        var ruleMove = new TextBox { Watermark = "trash or archive", Width = 140 };
        var rulesList = new ListBox { MaxHeight = 120 };
        foreach (var rule in s.Store!.Settings.Rules)
        {
            rulesList.Items.Add($"{rule.FromContains} → {rule.MoveTo}");
        }

        var rulesCard = Card("\uE8D3", "Rules",
            Ui.MutedText("Move incoming mail from an address into trash or archive. Rules sync to linked phones.", 12),
            Row(ruleFrom, ruleMove,
                ActionBtn("Add rule", () =>
                {
                    var from = (ruleFrom.Text ?? "").Trim();
                    // Only the destination is lowercased, so "Archive" is accepted while the From
                    // text keeps its case.
                    var move = (ruleMove.Text ?? "").Trim().ToLowerInvariant();
                    // Invalid input is dropped silently, with no message.
                    if (from.Length == 0 || move is not ("trash" or "archive"))
                    {
                        return;
                    }

                    s.AddRule(new MailRule
                    {
                        Id = "rul_" + Guid.NewGuid().ToString("N")[..12],
                        FromContains = from,
                        MoveTo = move
                    });
                    Refresh();
                })),
            rulesList);
        _cards.Children.Add(Pair(senders, rulesCard));

        var qrHost = new StackPanel { Spacing = 8 };
        var qrStatus = StatusLine();
        // Success and error text both use the green brush.
        qrStatus.Foreground = Ui.Green;
        qrHost.Children.Add(qrStatus);
        var link = Card("\uE717", "Add a phone",
            Ui.MutedText("Phones join this mailbox by scanning a QR from mail.example or by recovering with the same words.", 12),
            Row(
                ActionBtn("Show join QR", async () =>
                {
                    try
                    {
                        // Both getting the URL and rendering the QR can throw, and either failure
                        // lands on the status line.
                        var url = s.DeviceLinkUrl();
                        // Rendering runs on the thread pool. The await returns to the UI thread
                        // before the image is inserted into the panel.
                        var bmp = await System.Threading.Tasks.Task.Run(() => Qr.Render(url, 6));
                        // Each click replaces the earlier image at the top, above the status line.
                        if (qrHost.Children[0] is Avalonia.Controls.Image) qrHost.Children.RemoveAt(0);
                        qrHost.Children.Insert(0, new Avalonia.Controls.Image
                        {
                            Width = 180,
                            Height = 180,
                            Source = bmp,
                            HorizontalAlignment = HorizontalAlignment.Left
                        });
                        qrStatus.Text = "Scan this with the SELTANIA phone app. Recovery words are never shown here.";
                    }
                    catch (Exception ex)
                    {
                        qrStatus.Text = ex.Message;
                    }
                }),
                Ui.TextButton("Copy join link", CopyJoinLink)),
            qrHost);

        var backupStatus = StatusLine();
        backupStatus.Foreground = Ui.Muted;
        // Both buttons call ExportBackup, so each click writes a further timestamped file rather
        // than overwriting one.
        var backup = Card("\uE8B7", "Backup",
            Ui.MutedText("Encrypted vault.bin stays on this PC. Same file Android/web call a Drive backup.", 12),
            Row(
                ActionBtn("Save backup on this PC", ExportBackup),
                Ui.TextButton("Save another copy", ExportBackup)),
            backupStatus);
        _cards.Children.Add(Pair(link, backup));

        var accountList = new ListBox { MaxHeight = 140 };
        // Lists every account known to the hub, not only the active one.
        foreach (var a in State.Hub.Accounts)
        {
            accountList.Items.Add(a.Address);
        }

        _cards.Children.Add(Card("\uEA8F", "Accounts on this PC",
            Ui.MutedText("Mailboxes signed in on this computer.", 12),
            accountList,
            Row(Ui.TextButton("Remove selected", () =>
            {
                var addr = accountList.SelectedItem as string;
                if (addr is null)
                {
                    return;
                }

                // Looks up the record by address string and takes the first match. If none is
                // found, nothing is removed.
                var rec = State.Hub.Accounts.FirstOrDefault(a => a.Address == addr);
                if (rec is not null)
                {
                    State.Hub.Remove(rec.AccountId);
                }

                Refresh();
            }, dest: false),
            Ui.AccentButton("Add account", OnAddAccount))));
    }

    /// <summary>
    /// Waits for the dialog to close before refreshing, so a newly added account shows in the list.
    /// </summary>
    private async void OnAddAccount()
    {
        await AddAccountDialog.Show(Ui.Main!);
        Refresh();
    }

    /// <summary>
    /// Does nothing when no session is active. A missing window or clipboard becomes a completed
    /// task, so no copy is made and no error is shown.
    /// </summary>
    private async void CopyJoinLink()
    {
        if (S is null)
        {
            return;
        }

        try
        {
            // The clipboard task is awaited, so a failed copy, like a failed link, is shown.
            await (Ui.Main?.Clipboard?.SetTextAsync(S.DeviceLinkUrl()) ?? Task.CompletedTask);
        }
        catch (Exception ex)
        {
            ContentDialog.Info("Copy join link", ex.Message);
        }
    }

    /// <summary>
    /// Writes the store's backup under VaultStore.RootPath/accounts/&lt;account id&gt;/backups,
    /// creating the folder if needed. Any failure is reported in a dialog instead of being thrown.
    /// </summary>
    private void ExportBackup()
    {
        var s = S;
        if (s is null)
        {
            return;
        }

        try
        {
            var outDir = Path.Combine(VaultStore.RootPath, "accounts", s.AccountId, "backups");
            Directory.CreateDirectory(outDir);
            // Uses UTC time to the second, with the year first, so the file names sort by time.
            var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
            var safe = new string(s.Address.Select(ch => char.IsLetterOrDigit(ch) ? ch : '-').ToArray());
            var path = Path.Combine(outDir, $"rentemex-suite-{safe}-{stamp}.vault.bin");
            s.Store!.ExportBackup(path);
            ContentDialog.Info("Backup", "Encrypted vault saved on this PC:\n" + path);
        }
        catch (Exception ex)
        {
            ContentDialog.Info("Backup failed", ex.Message);
        }
    }

	    /// <summary>
	    /// The button reads S at click time, so it acts on whichever session is active then, not
	    /// the one drawn.
	    /// </summary>
	    private Border DangerCard()
	    {
	        var status = StatusLine();
	        return Card("\uE74D", "Start fresh / delete this mailbox on this PC",
	            Ui.MutedText("Removes this mailbox from Linux. Address + aliases stay on the server. Recover on web with your words for an empty inbox.", 12),
	            Row(Ui.AccentButton("Delete this mailbox from Linux", () =>
	            {
	                var s = S;
	                if (s is null)
	                {
	                    return;
	                }

                // Removes only the local account. The page then redraws against whichever session
                // the hub makes active, if any, so the message goes to the window's footer, painted
                // with the change the removal raised.
                State.Hub.Remove(s.AccountId);
                State.StatusFooterMessage = "Removed from this PC. Recover on web if you want it back empty.";
                Refresh();
            })),
            status);
    }

    /// <summary>
    /// The checkbox is ticked only when the stored value is exactly 30. Any other value, or no
    /// session, shows it unticked.
    /// </summary>
    private Border TrashCard()
    {
        var s = S;
        var autoTrash = new CheckBox
        {
            Content = "Permanently delete conversations sitting in Trash more than 30 days",
            IsChecked = s?.Store!.Settings.AutoPurgeTrashAfterDays == 30
        };
        // Uses Click, so setting IsChecked above does not write back. A user click stores 30 or 0
        // and then calls State.Raise instead of Refresh.
        autoTrash.Click += (_, _) =>
        {
            if (S is not null)
            {
                S.SetAutoPurgeTrash(autoTrash.IsChecked == true ? 30 : 0);
                State.Raise();
            }
        };

        var content = new StackPanel { Spacing = 10 };
        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        header.Children.Add(Ui.Icon("\uE74D", 16, Ui.Green));
        header.Children.Add(new TextBlock { Text = "Trash", FontSize = 16, FontWeight = FontWeight.SemiBold });
        content.Children.Add(header);
        content.Children.Add(Ui.MutedText("Keep Trash tidy without thinking about it.", 12));
        content.Children.Add(autoTrash);

        // Gives the same border styling as Card, built by hand around this card's own content.
        return new Border
        {
            Background = Ui.Solid("#FFFFFF"),
            BorderBrush = Ui.Border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(20),
            Child = content
        };
    }

    /// <summary>
    /// Creates a fresh muted, wrapping line for each card's messages.
    /// </summary>
    private static TextBlock StatusLine() => new()
    {
        Foreground = Ui.Muted,
        TextWrapping = Avalonia.Media.TextWrapping.Wrap
    };

    /// <summary>
    /// Async lambdas passed here become async void delegates, so their exceptions must be caught
    /// inside, as the alias and QR handlers do.
    /// </summary>
    private static Button ActionBtn(string label, Action onClick) => Ui.AccentButton(label, onClick);

    /// <summary>
    /// Lays the controls out left to right with 8 pixels between them.
    /// </summary>
    private static StackPanel Row(params Control[] children)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (var c in children)
        {
            panel.Children.Add(c);
        }

        return panel;
    }

    /// <summary>
    /// Two star columns split the width evenly. Top alignment stops the shorter card from
    /// stretching to the taller one's height.
    /// </summary>
    private static Grid Pair(Control left, Control right)
    {
        var grid = new Grid { Margin = new Thickness(0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
        Grid.SetColumn(left, 0);
        Grid.SetColumn(right, 1);
        left.VerticalAlignment = VerticalAlignment.Top;
        right.VerticalAlignment = VerticalAlignment.Top;
        grid.Children.Add(left);
        grid.Children.Add(right);
        return grid;
    }

    /// <summary>
    /// Puts an icon-and-title header above the given children, in order, inside a white bordered
    /// box with rounded corners.
    /// </summary>
    private static Border Card(string glyph, string title, params Control[] children)
    {
        var stack = new StackPanel { Spacing = 10 };
        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        header.Children.Add(Ui.Icon(glyph, 16, Ui.Green));
        header.Children.Add(new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeight.SemiBold });
        stack.Children.Add(header);
        foreach (var child in children)
        {
            stack.Children.Add(child);
        }

        return new Border
        {
            Background = Ui.Solid("#FFFFFF"),
            BorderBrush = Ui.Border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(20),
            Child = stack
        };
    }
}
