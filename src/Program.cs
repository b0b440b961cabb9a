/*
 * Starts the Avalonia desktop app and holds small shared helpers: a QR renderer, app-wide static
 * state with a change event, and a bridge that lets non-UI code reach the main window. Setting
 * State's properties does not raise Changed, so callers call Raise afterwards.
 */
using Avalonia;
using Avalonia.Media.Imaging;
using RenteMex.Linux.Views;
using QRCoder;
using System;
using System.IO;

namespace RenteMex.Linux;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args) => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont().LogToTrace();
}

internal static class Qr
{
    public static Bitmap? Render(string text, int scale = 6)
    {
        // Any failure while encoding or decoding returns null instead of throwing, so callers must
        // handle a missing image.
        try
        {
            var generator = new QRCodeGenerator();
            // Null text is encoded as an empty string.
            var data = generator.CreateQrCode(text ?? "", QRCodeGenerator.ECCLevel.M);
            var png = new PngByteQRCode(data).GetGraphic(scale);
            using var ms = new MemoryStream(png);
            return new Bitmap(ms);
        }
        catch { return null; }
    }
}

// App-wide observable state (the Mail section's, shared with the other sections).
public static class State
{
    public static readonly RenteMex.Session.MailboxHub Hub = new();
    public static string Space { get; set; } = "mail";     // mail | contacts | calendar
    public static string StatusFooterMessage { get; set; } = "";   // empty hides

    public static event EventHandler? Changed;
    public static void Raise() => Changed?.Invoke(null, EventArgs.Empty);

    // Friendly send time: "7:42 PM" today, "May 14" this year, else "5/14/24".
    public static string When(long ms)
    {
        // Zero or negative means no time and shows as blank.
        if (ms <= 0) return "";
        var d = DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime;
        var today = DateTime.Today;
        // The date decides the branch: a message from 19:42 today gives "7:42 PM", and one from
        // earlier this year gives only month and day.
        if (d.Date == today) return d.ToString("h:mm tt");
        if (d.Year == today.Year) return d.ToString("MMM d");
        return d.ToString("M/d/yy");
    }
}

// Bridges shell-level feature coordinators to `MainWindow` (status footer + undo toast UI).
public static class MainWindowBridge
{
    public static void SetStatusFooter(string message) => global::RenteMex.Linux.State.StatusFooterMessage = message;

    public static void ShowUndoToast()
    {
        // The toast is queued on the UI thread, so this can be called from any thread. It does
        // nothing when no main window exists.
        if (MainWindow.Instance is { } w)
            Avalonia.Threading.Dispatcher.UIThread.Post(w.ShowUndoToastUi);
    }
}
