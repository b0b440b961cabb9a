/*
 * A modal dialog that adds an account in one of three ways: create a six-word mesh, recover one
 * from its words, or sign in to a hosted domain. Choosing an entry in the selector shows only that
 * way's fields. Continue runs the matching hub call, and the dialog closes only if the call
 * succeeds. The one-shot _done task carries the outcome to whoever called Show.
 */
using Avalonia.Controls;
using Avalonia.Layout;

namespace RenteMex.Linux.Views;

/// <summary>SELTANIA-Mesh anlegen oder wiederherstellen (six words) oder Hosted-Domain hinzufügen.</summary>
public class AddAccountDialog : Window
{
    /// <summary>
    /// The item order set in the constructor fixes the meaning of each index: 0 is create, 1 is
    /// recover, and any other index is hosted. PaintFields and RunAsync both rely on this mapping.
    /// </summary>
    private readonly ComboBox _kind = new() { HorizontalAlignment = HorizontalAlignment.Stretch, SelectedIndex = 0 };
    private readonly TextBox _username = new() { Watermark = "you  or  you@mail.example" };
    private readonly TextBox _displayName = new() { Watermark = "Display name" };
    private readonly TextBox _words = new() { Watermark = "six recovery words", AcceptsReturn = true, Height = 64 };
    private readonly TextBox _premium = new() { Watermark = "Premium code (optional)" };
    private readonly TextBox _domain = new() { Watermark = "mail.example", Text = "mail.example" };
    private readonly TextBox _localPart = new() { Watermark = "admin" };
    private readonly TextBox _password = new() { Watermark = "Password", PasswordChar = '•' };
    private readonly TextBlock _error = new() { Foreground = Ui.Danger, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
    private readonly TextBlock _hint = new()
    {
        Text = "Create shows the six words once. They are not stored in plaintext after the vault is wrapped.",
        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        Foreground = Ui.Muted
    };
    /// <summary>
    /// Only the first TrySetResult takes effect. When Continue or Cancel later triggers the Closed
    /// handler, that handler's false is ignored and does not throw.
    /// </summary>
    private readonly TaskCompletionSource<bool> _done = new();
    /// <summary>
    /// Set only for the duration of RunAsync and cleared in its finally block, so a failed attempt
    /// can be retried.
    /// </summary>
    private bool _running;

    private AddAccountDialog()
    {
        Title = "Add account";
        SizeToContent = SizeToContent.WidthAndHeight;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Width = 480;
        _kind.Items.Add("Create SELTANIA (six words)");
        _kind.Items.Add("Recover SELTANIA (six words)");
        _kind.Items.Add("Hosted (domain + password)");
        // The initializer's SelectedIndex = 0 is dropped while the box is still empty.
        _kind.SelectedIndex = 0;
        _kind.SelectionChanged += (_, _) => PaintFields();

        var kind = new StackPanel { Spacing = 10, Margin = new Avalonia.Thickness(24, 20, 24, 8) };
        kind.Children.Add(_kind);
        kind.Children.Add(_username);
        kind.Children.Add(_displayName);
        kind.Children.Add(_words);
        kind.Children.Add(_premium);
        kind.Children.Add(_domain);
        kind.Children.Add(_localPart);
        kind.Children.Add(_password);
        kind.Children.Add(_hint);
        kind.Children.Add(_error);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Margin = new Avalonia.Thickness(24, 12, 24, 18)
        };
        // The task is discarded here; RunAsync catches its own exceptions and shows them in
        // _error. A click while a run is still awaiting is ignored.
        actions.Children.Add(Ui.AccentButton("Continue", () => { if (!_running) _ = RunAsync(); }));
        // Cancel resolves false before Close, so the Closed handler has nothing left to resolve.
        actions.Children.Add(Ui.TextButton("Cancel", () => { _done.TrySetResult(false); Close(); }, false));
        kind.Children.Add(actions);
        Content = kind;
        // Hides every field except the create fields for the initial selection.
        PaintFields();
    }

    private void PaintFields()
    {
        // Username applies to create (0) only; recover finds the address from the words.
        _username.IsVisible = _kind.SelectedIndex == 0;
        _displayName.IsVisible = _kind.SelectedIndex == 0;
        _words.IsVisible = _kind.SelectedIndex == 1;
        _premium.IsVisible = _kind.SelectedIndex == 0;
        _domain.IsVisible = _kind.SelectedIndex == 2;
        _localPart.IsVisible = _kind.SelectedIndex == 2;
        _password.IsVisible = _kind.SelectedIndex == 2;
        // A message left over from the other kind would be misleading, so it is cleared here.
        _error.Text = "";
    }

    private async Task RunAsync()
    {
        _error.Text = "";
        _running = true;
        try
        {
            switch (_kind.SelectedIndex)
            {
                case 0:
                    // New words are drawn on every attempt. If CreateMeshAsync throws, these words
                    // are discarded and never shown.
                    var words = RenteMex.Crypto.SeltaniaCrypto.GenerateRecoveryWords();
                    await State.Hub.CreateMeshAsync(words, _username.Text?.Trim() ?? "",
                        _displayName.Text?.Trim() ?? "", _premium.Text?.Trim() ?? "");
                    // The words window is owned by the main window rather than this dialog,
                    // because this dialog closes immediately afterwards.
                    new RecoveryWordsWindow(words).Show(Ui.Main);
                    break;
                case 1:
                    // The raw text, including line breaks, is passed on without trimming.
                    await State.Hub.RecoverMeshAsync(_words.Text ?? "");
                    break;
                default:
                    await State.Hub.AddHostedAsync(_domain.Text?.Trim() ?? "",
                        _localPart.Text?.Trim() ?? "", _password.Text ?? "");
                    break;
            }
            // Resolving true before Close means the Closed handler's false has no effect.
            _done.TrySetResult(true);
            Close();
        }
        catch (Exception ex)
        {
            // Only the message is shown. The dialog stays open with its inputs intact.
            _error.Text = ex.Message;
        }
        finally { _running = false; }
    }

    /// <summary>
    /// Resolves true only after a hub call succeeds, and false on Cancel or any other way the
    /// window closes.
    /// </summary>
    public static Task<bool> Show(Window owner)
    {
        var window = new AddAccountDialog();
        // ShowDialog is not awaited. Callers await _done, which Continue or Cancel resolves, and
        // any other close resolves as no account added.
        window.Closed += (_, _) => window._done.TrySetResult(false);
        window.ShowDialog(owner);
        return window._done.Task;
    }
}
