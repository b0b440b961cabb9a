/*
 * Plays a looping ringback tone and optionally captures the default microphone by running ffmpeg
 * or ffplay child processes, and decides from the mailbox sessions whether a call window should
 * open and whether to ring. CallAnnounce picks the session that holds a call. CallAudio owns at
 * most one ring process and one capture process at a time. It writes the ringback WAV on first
 * use, starts the player, and mutes capture by pausing and resuming the capture process with POSIX
 * signals. Dispose kills both processes, and after it StartRing and AttachLocal do nothing.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using RenteMex.Session;

namespace RenteMex.Linux.Calls;

public static class CallAnnounce
{
    /// <summary>
    /// Any session with a call wins over the hub's active session, so a call in a background
    /// mailbox is still announced; hub.Active is the fallback when no session has one.
    /// </summary>
    public static MailSession? LiveCallSession(MailboxHub hub) =>
        hub.Sessions.Values.FirstOrDefault(s => s.ActiveCall != null) ?? hub.Active;

    public static bool ShouldOpenWindow(MailSession? session) => session?.ActiveCall != null;

    /// <summary>
    /// Only an incoming call still in the "ringing" status rings; outgoing or answered calls return
    /// false, and so does a null session.
    /// </summary>
    public static bool ShouldRing(MailSession? session)
    {
        var call = session?.ActiveCall;
        return call != null && call.Direction == "incoming" && call.Status == "ringing";
    }
}

/// <summary>
/// ffmpeg/ffplay subprocess audio for the Linux client: looping synthetic ringback while
/// ringing; optional default-mic capture for the send leg.
/// </summary>
public sealed class CallAudio : IDisposable
{
    public string RingFile { get; } = Path.Combine(Path.GetTempPath(), "rentemex-ring.wav");
    private Process? _ring;
    private Process? _capture;
    private bool _disposed;

    public bool HasTrack { get; private set; }
    public bool Muted { get; private set; }
    public bool LocalTrackEnabled { get; private set; } = true;
    public bool Ringing => IsAlive(_ring);

    /// <summary>
    /// Calling StopRing first keeps a single ring process even if StartRing is called twice; the
    /// WAV is built once and reused.
    /// </summary>
    public void StartRing()
    {
        if (_disposed) return;
        StopRing();
        EnsureRingWav(RingFile);
        _ring = StartPlayer(RingFile);
    }

    public void StopRing() => Kill(ref _ring);

    /// <summary>
    /// The capture process is started only when none is alive, so repeated calls don't spawn
    /// duplicates; the current mute state is then applied to it. HasTrack becomes true even when
    /// ffmpeg is missing and no process starts.
    /// </summary>
    public bool AttachLocal()
    {
        if (_disposed) return HasTrack;
        HasTrack = true;
        LocalTrackEnabled = !Muted;
        if (_capture == null || !IsAlive(_capture))
            _capture = StartCapture();
        ApplyMuteToCapture();
        return HasTrack;
    }

    public void ToggleMute() => SetMuted(!Muted);

    /// <summary>
    /// LocalTrackEnabled follows the mute only once a track exists; before AttachLocal only Muted
    /// changes, and AttachLocal later derives LocalTrackEnabled from it.
    /// </summary>
    public void SetMuted(bool muted)
    {
        Muted = muted;
        if (HasTrack)
            LocalTrackEnabled = !muted;
        ApplyMuteToCapture();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        StopRing();
        Kill(ref _capture);
        HasTrack = false;
        LocalTrackEnabled = false;
    }

    /// <summary>
    /// Mute suspends the capture process with SIGSTOP rather than killing it, and unmute resumes it
    /// with SIGCONT. Signal errors are swallowed.
    /// </summary>
    private void ApplyMuteToCapture()
    {
        if (!IsAlive(_capture)) return;
        try
        {
            Native.Kill(_capture!.Id, Muted || !LocalTrackEnabled ? Native.SIGSTOP : Native.SIGCONT);
        }
        catch { }
    }

    // ---- process helpers ---------------------------------------------

    private static Process? StartPlayer(string wav)
    {
        // ffmpeg is tried first: it reads the file at real-time speed, loops it without end and
        // sends it to a PulseAudio output. ffplay with an endless loop is the fallback, and null
        // means neither could start.
        string? ffmpeg = FindOnPath("ffmpeg");
        if (ffmpeg != null)
        {
            var p = Start(ffmpeg,
                $"-nostdin -hide_banner -loglevel error -re -stream_loop -1 -i {Quote(wav)} -f pulse seltania-ring");
            if (IsAlive(p)) return p;
            p?.Dispose();
        }

        string? ffplay = FindOnPath("ffplay");
        if (ffplay != null)
        {
            var p = Start(ffplay,
                $"-nodisp -loglevel quiet -autoexit -loop 0 {Quote(wav)}");
            if (IsAlive(p)) return p;
            p?.Dispose();
        }

        return null;
    }

    private static Process? StartCapture()
    {
        string? ffmpeg = FindOnPath("ffmpeg");
        if (ffmpeg == null) return null;
        // Reads the default PulseAudio input into ffmpeg's null muxer, so the audio is consumed
        // and discarded in this process.
        var p = Start(ffmpeg,
            "-nostdin -hide_banner -loglevel error -f pulse -i default -f null -");
        if (IsAlive(p)) return p;
        p?.Dispose();
        return null;
    }

    private static Process? Start(string file, string args)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = file,
                Arguments = args,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
            };
            var p = new Process { StartInfo = psi, EnableRaisingEvents = true };
            if (!p.Start())
            {
                p.Dispose();
                return null;
            }
            // A process that exits within 120 ms with a nonzero code counts as a failed launch. A
            // process still running, or one that exited with code 0, is returned, and the callers'
            // IsAlive check then drops the exited one.
            if (p.WaitForExit(120) && p.ExitCode != 0)
            {
                p.Dispose();
                return null;
            }
            return p;
        }
        catch
        {
            return null;
        }
    }

    private static void Kill(ref Process? process)
    {
        // The field is cleared before any work, so a second call sees null and returns at once.
        var p = process;
        process = null;
        if (p == null) return;
        try
        {
            if (!p.HasExited)
            {
                // Resumes a process that mute may have paused before it is killed together with
                // its children.
                try { Native.Kill(p.Id, Native.SIGCONT); } catch { }
                p.Kill(entireProcessTree: true);
                p.WaitForExit(500);
            }
        }
        catch { }
        finally
        {
            p.Dispose();
        }
    }

    private static bool IsAlive(Process? p)
    {
        try { return p != null && !p.HasExited; }
        catch { return false; }
    }

    private static string? FindOnPath(string name)
    {
        // A name that already exists as a path, relative to the working directory, is used as it
        // is before PATH is searched.
        if (File.Exists(name)) return name;
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        foreach (var dir in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = Path.Combine(dir, name);
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    /// <summary>
    /// Wraps the path in double quotes and escapes embedded quotes so a path with spaces stays one
    /// argument.
    /// </summary>
    private static string Quote(string path) => $"\"{path.Replace("\"", "\\\"")}\"";

    private static class Native
    {
        public const int SIGSTOP = 19;
        public const int SIGCONT = 18;

        [System.Runtime.InteropServices.DllImport("libc", EntryPoint = "kill", SetLastError = true)]
        public static extern int Kill(int pid, int sig);
    }

    /// <summary>440+480 Hz ringback, 2 s on / 4 s off, 6 s loop.</summary>
    internal static void EnsureRingWav(string path)
    {
        // A file over 1000 bytes is taken as already generated. The full file is 44 header bytes
        // plus 96,000 data bytes.
        if (File.Exists(path) && new FileInfo(path).Length > 1000) return;
        const int sampleRate = 8_000;
        const double secondsPerLoop = 6.0;
        // 8,000 samples per second times 6 seconds gives 48,000 mono samples, which take 96,000
        // bytes at 16 bits each.
        int n = (int)(sampleRate * secondsPerLoop);
        var data = new byte[n * 2];
        for (int i = 0; i < n; i++)
        {
            double t = i / (double)sampleRate;
            int ms = (int)(t * 1000) % 6000;
            short sample = 0;
            if (ms < 2000)
            {
                double tone = Math.Sin(2 * Math.PI * 440 * t) + Math.Sin(2 * Math.PI * 480 * t);
                // The two summed sines peak at 2, so 2 × 8000 = 16,000 stays inside the 16-bit
                // range; the clamp is only a guard.
                sample = (short)Math.Clamp(tone * 8000, short.MinValue, short.MaxValue);
            }

            // Each sample is stored little-endian, low byte first, as WAV PCM requires.
            data[i * 2] = (byte)(sample & 0xff);
            data[i * 2 + 1] = (byte)((sample >> 8) & 0xff);
        }

        using var fs = File.Create(path);
        using var bw = new BinaryWriter(fs);
        bw.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
        // RIFF size is 36 header bytes plus the data bytes, 96,036 here. The fmt chunk below is 16
        // bytes: PCM format 1, one channel, 8,000 Hz, 16,000 bytes per second, 2-byte blocks, 16
        // bits per sample.
        bw.Write(36 + data.Length);
        bw.Write(System.Text.Encoding.ASCII.GetBytes("WAVE"));
        bw.Write(System.Text.Encoding.ASCII.GetBytes("fmt "));
        bw.Write(16);
        bw.Write((short)1);
        bw.Write((short)1);
        bw.Write(sampleRate);
        bw.Write(sampleRate * 2);
        bw.Write((short)2);
        bw.Write((short)16);
        bw.Write(System.Text.Encoding.ASCII.GetBytes("data"));
        bw.Write(data.Length);
        bw.Write(data);
    }
}
