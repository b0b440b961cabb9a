using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using RenteMex.Linux.Calls;
using RenteMex.Session;

namespace RenteMex.Linux.Views;

/// <summary>The live call of a session: who, what kind, its status; rings while an incoming call
/// waits, answers it, mutes the microphone, ends it.</summary>
public class CallWindow : Window
{
    public static CallWindow? Current { get; private set; }

    private readonly MailSession _session;
    private readonly CallAudio _audio = new();
    private readonly TextBlock _peer = new() { FontSize = 18, FontWeight = FontWeight.SemiBold, Foreground = Ui.Ink, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly TextBlock _kind = new() { FontSize = 12, Foreground = Ui.Muted, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly TextBlock _status = new() { FontSize = 13, Foreground = Ui.Green, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly Button _answer, _mute;

    private CallWindow(MailSession session)
    {
        _session = session;
        Title = "Call";
        Width = 340;
        Height = 250;
        CanResize = false;
        Background = Ui.Page;
        _answer = Ui.AccentButton("Answer", () => _ = RunAsync(_session.AnswerCallAsync()));
        _mute = Ui.TextButton("Mute", () => { _audio.ToggleMute(); Paint(); }, false);
        var end = Ui.TextButton("End", () => _ = RunAsync(_session.EndCallAsync(default), close: true), false);
        end.Foreground = Ui.Danger;
        Content = new StackPanel
        {
            Spacing = 8, Margin = new Thickness(20), VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                _peer, _kind, _status,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 12, 0, 0), Children = { _answer, _mute, end } },
            },
        };
        // Closing only leaves the window: the call goes on, its banner stays in the main window.
        Closed += (_, _) =>
        {
            _audio.Dispose();
            if (Current == this) Current = null;
        };
    }

    public static void Open(MailSession session)
    {
        if (Current is null)
        {
            Current = new CallWindow(session);
            if (Ui.Main is { } main) Current.Show(main);
            else Current.Show();
        }
        Current.Paint();
    }

    public void Paint()
    {
        var call = _session.ActiveCall;
        if (CallAnnounce.ShouldRing(_session)) { if (!_audio.Ringing) _audio.StartRing(); }
        else _audio.StopRing();
        var connected = call?.Status == "connected";
        if (connected) _audio.AttachLocal();
        _peer.Text = call is null ? "" : call.IsHub ? $"{call.Legs.Count + 1} people" : call.Peer;
        _kind.Text = call?.Kind == "video" ? "Video call" : "Voice call";
        _status.Text = call is null ? _session.Status
            : call.Direction == "outgoing" && call.Status == "ringing" ? RenteMex.Calls.CallAnnounce.OutgoingCalling() : call.Status;
        _answer.IsVisible = call is { Direction: "incoming", Status: "ringing" };
        _mute.IsVisible = connected;
        _mute.Content = _audio.Muted ? "Unmute" : "Mute";
    }

    public void DismissQuietly() => Close();

    /// <summary>A failure shows in the window; End closes it either way.</summary>
    private async Task RunAsync(Task action, bool close = false)
    {
        try
        {
            await action;
            Paint();
        }
        catch (Exception ex) { _status.Text = ex.Message; }
        if (close) DismissQuietly();
    }
}
