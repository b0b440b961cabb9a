using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;

namespace RenteMex.Linux;

public enum ContentDialogResult { Primary, Secondary, None }

/// <summary>
/// A small modal window: title, caller's content, and Primary / Secondary / Close buttons.
/// Callers await ShowAsync from Task.Run and then touch controls, so the window is built on the
/// UI thread and the Task is completed there synchronously (see Complete): an awaiter with no
/// SynchronizationContext continues inline on the UI thread.
/// </summary>
public sealed class ContentDialog
{
    readonly string _title;
    readonly Control _content;
    readonly string _primary;
    readonly string? _secondary;
    readonly string _close;

    public ContentDialog(string title, Control content, string primary, string? secondary, string close)
    {
        _title = title; _content = content; _primary = primary; _secondary = secondary; _close = close;
    }

    public static Task Info(string title, string message) =>
        Dispatcher.UIThread.InvokeAsync(() => new ContentDialog(title,
            new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap }, "OK", null, "")
            .ShowAsync(Ui.Main));

    // Not async on purpose: the returned Task is the TCS's own, finished from the window's Closed event.
    public Task<ContentDialogResult> ShowAsync(Window? owner)
    {
        var tcs = new TaskCompletionSource<ContentDialogResult>();
        if (Dispatcher.UIThread.CheckAccess()) Open(owner, tcs);
        else Dispatcher.UIThread.Post(() => Open(owner, tcs));
        return tcs.Task;
    }

    void Open(Window? owner, TaskCompletionSource<ContentDialogResult> tcs)
    {
        var result = ContentDialogResult.None;
        var window = new Window
        {
            Title = _title, Width = 420, SizeToContent = SizeToContent.Height, CanResize = false,
            ShowInTaskbar = false, Background = Ui.White,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
        };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(Ui.AccentButton(_primary, () => { result = ContentDialogResult.Primary; window.Close(); }));
        if (_secondary != null)
            buttons.Children.Add(Ui.TextButton(_secondary, () => { result = ContentDialogResult.Secondary; window.Close(); }, false));
        if (_close.Length > 0)   // Info has only OK
            buttons.Children.Add(Ui.TextButton(_close, () => window.Close(), false));
        var title = new TextBlock { Text = _title, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        title.Classes.Add("h1");
        window.Content = new StackPanel { Margin = new Thickness(20), Spacing = 14, Children = { title, _content, buttons } };
        // Closed fires on the UI thread; any other way of closing leaves result at None.
        window.Closed += (_, _) => Complete(tcs, result);
        // ShowDialog needs a shown owner; without one (none yet, or headless) show it plainly.
        if (owner is { IsVisible: true }) _ = window.ShowDialog(owner);
        else window.Show();
    }

    static void Complete(TaskCompletionSource<ContentDialogResult> tcs, ContentDialogResult result)
    {
        // .NET refuses to inline a continuation on a thread with a custom SynchronizationContext
        // (it would queue it to the pool), so clear Avalonia's for the moment of completion: an
        // awaiter from Task.Run then continues here, on the UI thread.
        var ui = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(null);
        try { tcs.TrySetResult(result); }
        finally { SynchronizationContext.SetSynchronizationContext(ui); }
    }
}
