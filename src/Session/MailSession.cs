using System.Text.Json.Nodes;
using Avalonia.Threading;
using RenteMex.Vault;

namespace RenteMex.Session;

/// <summary>One open mailbox: its vault, its node and the pump that keeps them in step. The mail,
/// chat/call and calendar members live in the other parts of this class.</summary>
public sealed partial class MailSession
{
    private static readonly TimeSpan PumpInterval = TimeSpan.FromSeconds(3);
    private readonly MailboxHub _hub;
    private readonly SemaphoreSlim _syncGate = new(1, 1);
    private CancellationTokenSource? _pump;

    public MailSession(MailboxHub hub, MailAccount record, VaultStore store)
    {
        _hub = hub;
        Record = record;
        Store = store;
        Node = new NodeClient(NodeClient.ResolveBase(record.Kind == AccountKind.SeltaniaHosted ? record.Address.Split('@')[1] : null), record.Token);
    }

    public MailAccount Record { get; }
    public VaultStore Store { get; }
    public NodeClient Node { get; }
    public string AccountId => Record.AccountId;
    public string Address => Record.Address;
    public string DisplayName => Record.DisplayName;
    /// <summary>The footer's status line; empty reads as Idle.</summary>
    public string Status { get; internal set; } = "";
    /// <summary>The last sync error, empty once a sync goes through.</summary>
    public string Error { get; private set; } = "";
    public bool Busy { get; private set; }
    public string Folder { get; set; } = "inbox";
    public string Search { get; set; } = "";

    internal static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    internal void StartPump()
    {
        var pump = _pump = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            while (!pump.IsCancellationRequested)
            {
                await SyncAsync();
                try { await Task.Delay(PumpInterval, pump.Token); } catch (OperationCanceledException) { }
            }
        });
    }

    public void StopPump() => _pump?.Cancel();

    /// <summary>A background pass: skipped while another runs; a failure lands in Error.</summary>
    public async Task SyncAsync()
    {
        if (Busy) return;
        try { await CatchUpAsync(); }
        catch (Exception ex) { Error = ex.Message; _hub.RaiseStatus(); }
    }

    /// <summary>Sends what is due, applies the node's new events for this mailbox, then the local
    /// housekeeping; waits for a pass already running.</summary>
    public async Task CatchUpAsync()
    {
        await _syncGate.WaitAsync();
        Busy = true;
        try
        {
            var changed = await BeforeSyncAsync() | await SendCalendarAsync();
            var reply = await Node.GetAsync("/api/sync?cursor=" + Store.Settings.SyncCursor);
            var events = reply["events"]?.AsArray() ?? new JsonArray();
            await OnUi(() =>
            {
                foreach (var ev in events.OfType<JsonObject>()) ApplyEvent(ev);
                Store.Settings.SyncCursor = (long?)reply["cursor"] ?? Store.Settings.SyncCursor;
                changed |= AfterSync() || events.Count > 0;
                if (changed) Store.Save();
            });
            await AfterSyncAsync();
            var hadError = Error.Length > 0;
            Error = "";
            if (hadError) _hub.RaiseStatus();
            if (changed) _hub.RaiseChanged();
        }
        finally
        {
            Busy = false;
            _syncGate.Release();
        }
    }

    /// <summary>Each event's type starts with its area: mail., chat., call. or cal.</summary>
    private void ApplyEvent(JsonObject ev)
    {
        var type = (string?)ev["type"] ?? "";
        switch (type.Split('.')[0])
        {
            case "mail": ApplyMailEvent(type, ev); break;
            case "chat": ApplyChatEvent(type, ev); break;
            case "call": ApplyCallEvent(type, ev); break;
            case "cal": ApplyCalendarEvent(type, ev); break;
        }
    }

    /// <summary>Saves the vault and tells the views.</summary>
    internal void Commit()
    {
        Store.Save();
        _hub.RaiseChanged();
    }

    /// <summary>Runs vault changes from the pump on the UI thread, where the views read the vault;
    /// inline where there is no UI.</summary>
    internal static Task OnUi(Action action)
    {
        if (Avalonia.Application.Current is null || Dispatcher.UIThread.CheckAccess())
        {
            action();
            return Task.CompletedTask;
        }
        return Dispatcher.UIThread.InvokeAsync(action).GetTask();
    }
}
