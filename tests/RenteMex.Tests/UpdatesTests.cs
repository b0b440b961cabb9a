/*
 * Tests the desktop update check and download against a node that serves a temporary releases
 * folder on a free loopback port, with RENTEMEX_UPDATES pointed at it. For each test,
 * InitializeAsync writes the release files and starts the node, and DisposeAsync stops it, clears
 * the variable and deletes the folder.
 */
using RenteMex.Linux.Updates;

namespace RenteMex.Tests;

public sealed class UpdatesTests : IAsyncLifetime
{
    private readonly string _dir = Directory.CreateTempSubdirectory("rentemex-releases-").FullName;
    private readonly byte[] _payload = "#!/bin/sh\necho installed\n"u8.ToArray();
    private Microsoft.AspNetCore.Builder.WebApplication? _node;

    public async Task InitializeAsync()
    {
        File.WriteAllBytes(Path.Combine(_dir, "rentemex-linux-1.2.0.run"), _payload);
        // A notes file named after the release file supplies that release's ReleaseNotes, as
        // NewerReleaseIsOffered checks.
        File.WriteAllText(Path.Combine(_dir, "rentemex-linux-1.2.0.run.notes.txt"), "Faster sync.");
        // An older release sits beside 1.2.0 so the check has to choose the highest version.
        File.WriteAllBytes(Path.Combine(_dir, "rentemex-linux-1.1.0.run"), [1, 2, 3]);
        var port = TestNode.FreePort();
        _node = SeltaniaNode.NodeServer.Build(["--port", port.ToString(), "--releases", _dir]);
        await _node.StartAsync();
        // The variable is process-wide, so DisposeAsync clears it again after each test.
        Environment.SetEnvironmentVariable("RENTEMEX_UPDATES", $"http://127.0.0.1:{port}");
    }

    public async Task DisposeAsync()
    {
        if (_node is not null) await _node.DisposeAsync();
        Environment.SetEnvironmentVariable("RENTEMEX_UPDATES", null);
        Directory.Delete(_dir, true);
    }

    [Fact]
    public async Task NewerReleaseIsOffered()
    {
        var check = await new DesktopReleaseChannel().CheckAsync("linux", "1.0.0");
        Assert.Equal(DesktopUpdateCheckResult.Available, check.Result);
        Assert.Equal("1.2.0", check.Offer!.VersionName);
        Assert.Equal("Faster sync.", check.Offer.ReleaseNotes);
    }

    [Fact]
    public async Task SameVersionHasNoOffer()
    {
        var check = await new DesktopReleaseChannel().CheckAsync("linux", "1.2.0");
        Assert.Equal(DesktopUpdateCheckResult.UpToDate, check.Result);
        Assert.Null(check.Offer);
    }

    [Fact]
    public async Task UnreachableChannelIsNotAvailable()
    {
        // FreePort stops its listener before returning, so nothing answers on this port.
        Environment.SetEnvironmentVariable("RENTEMEX_UPDATES", $"http://127.0.0.1:{TestNode.FreePort()}");
        var check = await new DesktopReleaseChannel().CheckAsync("linux", "1.0.0");
        Assert.Equal(DesktopUpdateCheckResult.Unreachable, check.Result);
        Assert.Null(check.Offer);
    }

    [Fact]
    public async Task VerifiedDownloadKeepsTheFile()
    {
        var channel = new DesktopReleaseChannel();
        var offer = (await channel.CheckAsync("linux", "1.0.0")).Offer!;
        // The download lands in the releases folder, which DisposeAsync deletes.
        var path = Path.Combine(_dir, "download.run");
        var file = await channel.DownloadVerifiedAsync(offer, path, new Progress<double>());
        Assert.Equal(path, file);
        Assert.Equal(_payload, File.ReadAllBytes(path));
    }

    [Fact]
    public async Task HashMismatchKeepsNothing()
    {
        var channel = new DesktopReleaseChannel();
        var offer = (await channel.CheckAsync("linux", "1.0.0")).Offer!;
        // Only the expected hash changes, so the download itself still succeeds and the failure
        // comes from verification.
        var tampered = offer with { Sha256 = new string('0', 64) };
        var path = Path.Combine(_dir, "download.run");
        Assert.Null(await channel.DownloadVerifiedAsync(tampered, path, new Progress<double>()));
        Assert.False(File.Exists(path));
    }
}
