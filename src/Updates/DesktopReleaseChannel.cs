using System.Diagnostics;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;

namespace RenteMex.Linux.Updates;

public enum DesktopUpdateCheckResult { Available, UpToDate, Unreachable }

public sealed record DesktopReleaseOffer(string VersionName, string ReleaseNotes, string DownloadUrl, string Sha256, string FileName);

public sealed record DesktopUpdateCheck(DesktopUpdateCheckResult Result, DesktopReleaseOffer? Offer);

// The desktop release channel: asks the channel for the newest release, downloads it and
// checks its SHA-256 before anything is run.
public sealed class DesktopReleaseChannel
{
    private const string DefaultChannel = "https://updates.seltania.com";
    private static readonly HttpClient Http = new();

    private sealed record LatestRelease(string Version, string? Notes, string File, string Url, string Sha256);

    private static string ChannelUrl() =>
        (Environment.GetEnvironmentVariable("RENTEMEX_UPDATES") is { Length: > 0 } url ? url : DefaultChannel).TrimEnd('/');

    public async Task<DesktopUpdateCheck> CheckAsync(string platform, string currentVersion)
    {
        LatestRelease? latest;
        try
        {
            using var response = await Http.GetAsync($"{ChannelUrl()}/releases/{platform}/latest");
            // 404 is the channel saying it has no release for this platform.
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound) return new(DesktopUpdateCheckResult.UpToDate, null);
            if (!response.IsSuccessStatusCode) return new(DesktopUpdateCheckResult.Unreachable, null);
            latest = await response.Content.ReadFromJsonAsync<LatestRelease>();
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            return new(DesktopUpdateCheckResult.Unreachable, null);
        }
        if (latest is null || NumericVersion(latest.Version) <= NumericVersion(currentVersion))
            return new(DesktopUpdateCheckResult.UpToDate, null);
        return new(DesktopUpdateCheckResult.Available,
            new DesktopReleaseOffer(latest.Version, latest.Notes ?? "", latest.Url, latest.Sha256, latest.File));
    }

    // "1.2.0-beta+abc" compares as 1.2.0; System.Version wants at least two parts.
    private static Version NumericVersion(string text)
    {
        var digits = new string(text.TakeWhile(c => char.IsDigit(c) || c == '.').ToArray()).Trim('.');
        if (!digits.Contains('.')) digits += ".0";
        return Version.TryParse(digits, out var v) ? v : new Version(0, 0);
    }

    public static string CurrentVersionName()
    {
        var asm = typeof(DesktopReleaseChannel).Assembly;
        var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // The SDK appends "+<commit>" to the informational version.
        return info?.Split('+')[0] ?? asm.GetName().Version?.ToString(3) ?? "0.0.0";
    }

    // Only the file name is taken from the channel, so the download stays in the temp folder.
    public static string SuggestedDownloadPath(DesktopReleaseOffer offer) =>
        Path.Combine(Path.GetTempPath(), Path.GetFileName(offer.FileName));

    public async Task<string?> DownloadVerifiedAsync(DesktopReleaseOffer offer, string path, IProgress<double> progress)
    {
        using (var response = await Http.GetAsync(offer.DownloadUrl, HttpCompletionOption.ResponseHeadersRead))
        {
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength ?? 0;
            await using var input = await response.Content.ReadAsStreamAsync();
            await using var output = File.Create(path);
            var buffer = new byte[81920];
            long done = 0;
            int read;
            progress.Report(0);
            while ((read = await input.ReadAsync(buffer)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read));
                done += read;
                // Below 1 while downloading; 1 is reported once, when verification starts.
                if (total > 0) progress.Report(Math.Min(0.99, (double)done / total));
            }
        }
        progress.Report(1);
        string hash;
        await using (var file = File.OpenRead(path))
            hash = Convert.ToHexString(await SHA256.HashDataAsync(file));
        if (string.Equals(hash, offer.Sha256, StringComparison.OrdinalIgnoreCase)) return path;
        // An unverified file is never kept, so it cannot be run by mistake later.
        File.Delete(path);
        return null;
    }

    public static bool LaunchInstaller(string file, DesktopReleaseOffer offer, out string error)
    {
        try
        {
            File.SetUnixFileMode(file, File.GetUnixFileMode(file) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
            using var process = Process.Start(new ProcessStartInfo(file) { UseShellExecute = false });
            if (process is null)
            {
                error = $"RenteMex {offer.VersionName} installer did not start.";
                return false;
            }
            error = "";
            return true;
        }
        catch (Exception e)
        {
            error = e.Message;
            return false;
        }
    }
}
