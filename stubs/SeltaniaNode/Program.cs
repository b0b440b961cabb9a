// Stand-in for the SELTANIA node, which cannot be had here: an in-memory minimal API on 127.0.0.1
// doing what the desktop client calls, for runs and tests on this machine.
//   dotnet run --project stubs/SeltaniaNode -- --port 5080 --hosted ada@mail.example:secret [--releases DIR]
namespace SeltaniaNode;

public static class NodeServer
{
    public static Task Main(string[] args) => Build(args).RunAsync();

    public static WebApplication Build(string[] args)
    {
        string? Option(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        var app = builder.Build();
        app.Urls.Add("http://127.0.0.1:" + (Option("--port") ?? "5080"));
        var state = new NodeState();
        // Hosted mailboxes: --hosted address:password, repeatable.
        for (var i = 0; i < args.Length - 1; i++)
            if (args[i] == "--hosted" && args[i + 1].Split(':', 2) is [var address, var password])
                state.Add(new Mailbox { Address = address.ToLowerInvariant(), Password = password, DisplayName = address.Split('@')[0] });
        app.MapAccounts(state);
        app.MapMail(state);
        app.MapChat(state);
        app.MapCalendar(state);
        app.MapReleases(Option("--releases"));
        return app;
    }
}
