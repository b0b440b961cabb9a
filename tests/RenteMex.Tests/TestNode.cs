using System.Net;
using System.Net.Sockets;
using Avalonia;
using Avalonia.Headless;
using RenteMex.Crypto;
using RenteMex.Session;

[assembly: AvaloniaTestApplication(typeof(RenteMex.Tests.TestApp))]
// The tests share the process environment (RENTEMEX_NODE, RENTEMEX_HOME), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenteMex.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<RenteMex.Linux.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>One node stand-in for the whole run on a free loopback port, and a fresh vault root
/// per test.</summary>
public static class TestNode
{
    public const string HostedAddress = "ada@mail.example";
    public const string HostedPassword = "secret";

    private static readonly Lazy<string> Url = new(() =>
    {
        var port = FreePort();
        var app = SeltaniaNode.NodeServer.Build(["--port", port.ToString(), "--hosted", HostedAddress + ":" + HostedPassword]);
        app.StartAsync().GetAwaiter().GetResult();
        return "http://127.0.0.1:" + port;
    });

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Points the client and its update check at the stand-in and the vault at a new temp folder.</summary>
    public static string UseFreshHome()
    {
        Environment.SetEnvironmentVariable("RENTEMEX_NODE", Url.Value);
        Environment.SetEnvironmentVariable("RENTEMEX_UPDATES", Url.Value);
        var home = Directory.CreateTempSubdirectory("rentemex-test-").FullName;
        Environment.SetEnvironmentVariable("RENTEMEX_HOME", home);
        return home;
    }

    /// <summary>Leaves the app's shared hub (State.Hub) empty on a fresh vault root.</summary>
    public static void ResetAppHub()
    {
        UseFreshHome();
        foreach (var account in RenteMex.Linux.State.Hub.Accounts.ToList()) RenteMex.Linux.State.Hub.Remove(account.AccountId);
    }

    /// <summary>Signs a new mesh mailbox into the app's shared hub, as the welcome view does.</summary>
    public static async Task<MailSession> SignInAppAsync()
    {
        ResetAppHub();
        await RenteMex.Linux.State.Hub.CreateMeshAsync(SeltaniaCrypto.GenerateRecoveryWords(), "u" + Guid.NewGuid().ToString("N")[..10], "Tester", "");
        RenteMex.Linux.State.Hub.Active!.StopPump();
        return RenteMex.Linux.State.Hub.Active;
    }

    /// <summary>A new mesh mailbox on the stand-in with its pump stopped, so only the test syncs.</summary>
    public static async Task<MailSession> NewMailboxAsync(string? words = null)
    {
        if (Environment.GetEnvironmentVariable("RENTEMEX_HOME") is null) UseFreshHome();
        var hub = new MailboxHub();
        await hub.CreateMeshAsync(words ?? SeltaniaCrypto.GenerateRecoveryWords(), "u" + Guid.NewGuid().ToString("N")[..10], "Tester", "");
        hub.Active!.StopPump();
        return hub.Active;
    }
}
