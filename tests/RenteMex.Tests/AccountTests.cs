/*
 * Drives account handling end to end in headless Avalonia, with MailboxHub talking to a node
 * reached through TestNode. Most tests begin with TestNode.UseFreshHome, so each starts with no
 * local vaults. New mesh names carry a random Guid suffix so they do not meet names registered
 * earlier. A session made by CreateMeshAsync, RecoverMeshAsync or AddHostedAsync becomes
 * hub.Active and has StopPump called on it; where the test needs sync, it calls CatchUpAsync
 * itself. UI tests flush the dispatcher with RunJobs after each action, before they search the
 * logical or visual tree.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using RenteMex.Crypto;
using RenteMex.Linux;
using RenteMex.Linux.Views;
using RenteMex.Session;
using RenteMex.Vault;

namespace RenteMex.Tests;

public class AccountTests
{
    [AvaloniaFact]
    public void MainWindowStartsOnTheWelcomeView()
    {
        // With the app's hub reset and no account stored, the main window must open on the welcome
        // view and show "No accounts".
        TestNode.ResetAppHub();
        var window = new MainWindow();
        window.Show();
        // RunJobs runs the queued dispatcher work, so the window's content exists before the tree
        // is searched.
        Dispatcher.UIThread.RunJobs();
        Assert.Single(window.GetLogicalDescendants().OfType<WelcomeView>());
        Assert.Contains(window.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "No accounts");
        window.Close();
    }

    [AvaloniaFact]
    public async Task CreateThenRecoverOnAFreshVaultReachesTheSameAddress()
    {
        TestNode.UseFreshHome();
        var words = SeltaniaCrypto.GenerateRecoveryWords();
        var name = "r" + Guid.NewGuid().ToString("N")[..8];
        var hub = new MailboxHub();
        await hub.CreateMeshAsync(words, name, "Robin", "");
        Assert.Equal(name + "@seltania.com", hub.Active!.Address);
        // Sync is left to the explicit CatchUpAsync call further down.
        hub.Active.StopPump();
        // Registering the same name again, even with other recovery words, must fail with a
        // message containing "taken".
        var taken = await Assert.ThrowsAsync<InvalidOperationException>(() => new MailboxHub().CreateMeshAsync(SeltaniaCrypto.GenerateRecoveryWords(), name, "", ""));
        Assert.Contains("taken", taken.Message);
        // The mail reaches the node while the account's only vault is about to be dropped. This
        // proves the message is held on the node and not in the local store.
        await MailTests.MailAsync(await TestNode.NewMailboxAsync(), name + "@seltania.com", "Kept on the node");

        // A second fresh home removes the local vault, so only the recovery words can bring the
        // account back.
        TestNode.UseFreshHome();
        var again = new MailboxHub();
        // The words are upper-cased, split by line breaks instead of spaces, and padded with
        // spaces. Recovery must still reach the same address and the same AccountId.
        await again.RecoverMeshAsync("  " + words.ToUpperInvariant().Replace(" ", "\n") + " ");
        Assert.Equal(name + "@seltania.com", again.Active!.Address);
        Assert.Equal(hub.Active.AccountId, again.Active.AccountId);
        again.Active.StopPump();
        await again.Active.CatchUpAsync();
        Assert.Contains(again.Active.VisibleConversations, c => c.Subject == "Kept on the node");
    }

    [AvaloniaFact]
    public async Task HostedSignInChecksThePassword()
    {
        TestNode.UseFreshHome();
        var hub = new MailboxHub();
        // A wrong password surfaces the node's own text as the exception message and leaves no
        // active account.
        var wrong = await Assert.ThrowsAsync<InvalidOperationException>(() => hub.AddHostedAsync("mail.example", "ada", "nope"));
        Assert.Equal("Wrong address or password.", wrong.Message);
        Assert.Null(hub.Active);
        await hub.AddHostedAsync("mail.example", "ada", TestNode.HostedPassword);
        Assert.Equal(TestNode.HostedAddress, hub.Active!.Address);
        Assert.Equal(AccountKind.SeltaniaHosted, hub.Active.Record.Kind);
        hub.Active.StopPump();
    }

    [AvaloniaFact]
    public async Task AccountsSwitchReopenLockExportAndRemove()
    {
        var home = TestNode.UseFreshHome();
        var hub = new MailboxHub();
        await hub.CreateMeshAsync(SeltaniaCrypto.GenerateRecoveryWords(), "s" + Guid.NewGuid().ToString("N")[..8], "", "");
        var first = hub.Active!;
        await hub.AddHostedAsync("mail.example", "ada", TestNode.HostedPassword);
        // Adding a second account makes it the active one. Select(AccountId) switches back to the
        // very same session object.
        Assert.NotSame(first, hub.Active);
        hub.Select(first.AccountId);
        Assert.Same(first, hub.Active);
        // Every session's pump is stopped before the store and the files are touched.
        foreach (var s in hub.Sessions.Values) s.StopPump();

        first.Store.Contacts.Add(new MailContact { Address = "kept@seltania.com" });
        var backup = Path.Combine(home, "backup.vault.bin");
        first.Store.ExportBackup(backup);
        // The exported backup must not contain the contact address as readable text.
        Assert.DoesNotContain("kept@seltania.com", File.ReadAllText(backup));

        // The next start reopens both; one whose unlocked key is gone lists locked.
        File.Delete(Path.Combine(VaultStore.AccountDir(first.AccountId), "vault.key"));
        var next = new MailboxHub();
        next.RestoreUnlocked();
        foreach (var s in next.Sessions.Values) s.StopPump();
        // Both accounts are still listed, but only the hosted one gets a session, and it becomes
        // active.
        Assert.Equal(2, next.Accounts.Count);
        Assert.False(next.Sessions.ContainsKey(first.AccountId));
        Assert.Equal(TestNode.HostedAddress, next.Active!.Address);

        var removed = next.Active.AccountId;
        // Removing the active account clears Active, leaves one account, and deletes that
        // account's folder on disk.
        next.Remove(removed);
        Assert.Null(next.Active);
        Assert.Single(next.Accounts);
        Assert.False(Directory.Exists(VaultStore.AccountDir(removed)));
    }

    [AvaloniaFact]
    public async Task BadWordsPremiumCodesAndAnUnreachableNodeAreRefused()
    {
        TestNode.UseFreshHome();
        var hub = new MailboxHub();
        var words = SeltaniaCrypto.GenerateRecoveryWords().Split(' ');
        // Recovery takes exactly six words. Both five and seven words give a message mentioning
        // "six".
        Assert.Contains("six", (await Assert.ThrowsAsync<ArgumentException>(() => hub.RecoverMeshAsync(string.Join(' ', words[..5])))).Message);
        Assert.Contains("six", (await Assert.ThrowsAsync<ArgumentException>(() => hub.RecoverMeshAsync(string.Join(' ', words) + " " + words[0]))).Message);
        // Five valid words plus an unknown one must name the unknown word, here "zzzz", in the
        // message.
        Assert.Contains("zzzz", (await Assert.ThrowsAsync<ArgumentException>(() => hub.RecoverMeshAsync(string.Join(' ', words[..5]) + " zzzz"))).Message);
        // Any premium code is refused, with a message that mentions "premium".
        var premium = await Assert.ThrowsAsync<InvalidOperationException>(() => hub.CreateMeshAsync(string.Join(' ', words), "p" + Guid.NewGuid().ToString("N")[..8], "", "GOLD-2026"));
        Assert.Contains("premium", premium.Message);
        // The node address now points at a free port, so the next sign-in must report that the
        // node "cannot be reached".
        Environment.SetEnvironmentVariable("RENTEMEX_NODE", "http://127.0.0.1:" + TestNode.FreePort());
        var offline = await Assert.ThrowsAsync<InvalidOperationException>(() => hub.AddHostedAsync("mail.example", "ada", TestNode.HostedPassword));
        Assert.Contains("cannot be reached", offline.Message);
        // None of the failed attempts above may leave an account behind.
        Assert.Empty(hub.Accounts);
    }

    [AvaloniaFact]
    public async Task SettingsShowAClaimedAliasPickersFollowTheActiveAccountAndAClosedAddDialogAddsNone()
    {
        var first = await TestNode.SignInAppAsync();
        var window = new MainWindow();
        window.Show();
        Dispatcher.UIThread.RunJobs();
        // The settings view is opened by the button tagged "settings". The alias is "desk" plus
        // six hex digits, so repeated runs claim new aliases.
        window.GetVisualDescendants().OfType<Button>().Single(b => b.Tag as string == "settings").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        window.GetVisualDescendants().OfType<TextBox>().Single(t => t.Watermark == "local part").Text = "desk" + Guid.NewGuid().ToString("N")[..6];
        window.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == "Claim").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The claim finishes asynchronously. The loop polls up to 200 times, 10 ms apart (about
        // two seconds), and runs the UI jobs each time until the alias reaches the store.
        for (var i = 0; i < 200 && first.Store.Aliases.Count == 0; i++) { await Task.Delay(10); Dispatcher.UIThread.RunJobs(); }
        Dispatcher.UIThread.RunJobs();
        Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Alias claimed.");

        // The calendar's picker follows an account switched elsewhere, and keeps it.
        await State.Hub.AddHostedAsync("mail.example", "ada", TestNode.HostedPassword);
        // The hosted account now becomes active.
        State.Hub.Active!.StopPump();
        // The calendar view is built while the hosted account is active. After Select and Refresh,
        // both the hub and the view's single ComboBox must show the first account's address.
        var calendar = new CalendarSpace();
        State.Hub.Select(first.AccountId);
        calendar.Refresh();
        Assert.Equal((first.Address, first.Address), (State.Hub.Active.Address, calendar.GetLogicalDescendants().OfType<ComboBox>().Single().SelectedItem as string));

        // Show returns a task of bool. Closing the dialog without adding must complete it with
        // false; WaitAsync throws TimeoutException if it does not finish within five seconds.
        var added = AddAccountDialog.Show(window);
        window.OwnedWindows.OfType<AddAccountDialog>().Single().Close();
        Assert.False(await added.WaitAsync(TimeSpan.FromSeconds(5)));
        window.Close();
    }
}
