/*
 * Builds the first-run screen as a scrolling column with three cards: recover an identity from
 * recovery words, create a new identity, or sign in to a hosted mailbox. Each card's button
 * disables itself, shows a progress message and awaits one State.Hub call. On an exception the
 * button shows the message and enables itself again. On success the button stays disabled. The
 * Card helper gives the three sections a shared bordered style.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using RenteMex.Crypto;
using RenteMex.Linux;

namespace RenteMex.Linux.Views;

public class WelcomeView : UserControl
{
    public WelcomeView()
    {
        var root = new StackPanel
        {
            MaxWidth = 460,
            Margin = new Thickness(0, 40, 0, 0),
            Spacing = 14,
            HorizontalAlignment = HorizontalAlignment.Center,
            Children =
            {
                new TextBlock { Text = "Welcome to RenteMex", FontSize = 22, FontWeight = FontWeight.SemiBold, Foreground = new SolidColorBrush(Color.Parse("#0A3D2E")) },
                new TextBlock
                {
                    Text = "Create a new identity, recover an existing one with your six recovery words, or sign in to your hosted mailbox.",
                    Foreground = new SolidColorBrush(Color.Parse("#4A5752")),
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                },
            },
        };

        // The recovery words go to the hub as typed, with no trimming, and an empty box is sent as
        // an empty string.
        var recWords = new TextBox { Watermark = "Your six recovery words" };
        var recBtn = Ui.AccentButton("Recover identity");
        recBtn.HorizontalAlignment = HorizontalAlignment.Stretch;
        var recStatus = new TextBlock { Foreground = new SolidColorBrush(Color.Parse("#4A5752")), TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        // Disabling the button before awaiting blocks double submission. The code re-enables it
        // only in the catch block, so after a successful recovery it stays disabled.
        recBtn.Click += async (_, _) =>
        {
            recBtn.IsEnabled = false;
            try
            {
                recStatus.Text = "Recovering…";
                await State.Hub.RecoverMeshAsync(recWords.Text ?? "");
            }
            catch (Exception ex)
            {
                recStatus.Text = "Recover failed: " + ex.Message;
                recBtn.IsEnabled = true;
            }
        };
        root.Children.Add(Card("Recover existing identity", new Control[] { new TextBlock { Text = "Paste the six words you saved when the identity was created.", Foreground = new SolidColorBrush(Color.Parse("#4A5752")), TextWrapping = Avalonia.Media.TextWrapping.Wrap }, recWords, recBtn, recStatus }));

        var username = new TextBox { Watermark = "Choose a name (e.g. robin)" };
        var display = new TextBox { Watermark = "Display name" };
        var premium = new TextBox { Watermark = "Premium code (optional)" };
        var createBtn = Ui.AccentButton("Create identity");
        createBtn.HorizontalAlignment = HorizontalAlignment.Stretch;
        var createStatus = new TextBlock { Foreground = new SolidColorBrush(Color.Parse("#4A5752")), TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        createBtn.Click += async (_, _) =>
        {
            createBtn.IsEnabled = false;
            try
            {
                createStatus.Text = "Creating…";
                // The recovery words are generated locally before the hub call. They are shown
                // only after CreateMeshAsync succeeds, so a failed creation never displays the
                // words.
                string words = SeltaniaCrypto.GenerateRecoveryWords();
                // Username, display name and premium code are trimmed, and any null text becomes
                // an empty string before it is passed on.
                await State.Hub.CreateMeshAsync(words, username.Text?.Trim() ?? "", display.Text?.Trim() ?? "", premium.Text?.Trim() ?? "");
                // The words window opens only on this success path, and the words are held by no
                // other control on this screen.
                new RecoveryWordsWindow(words).Show();
            }
            catch (Exception ex)
            {
                createStatus.Text = "Create failed: " + ex.Message;
                createBtn.IsEnabled = true;
            }
        };
        root.Children.Add(Card("New SELTANIA identity", new Control[] { new TextBlock { Text = "Six recovery words will be minted and shown once — save them.", Foreground = new SolidColorBrush(Color.Parse("#4A5752")), TextWrapping = Avalonia.Media.TextWrapping.Wrap }, username, display, premium, createBtn, createStatus }));

        // The domain box starts filled in; the user can overwrite it.
        var domain = new TextBox { Watermark = "Domain", Text = "seltania.com" };
        var local = new TextBox { Watermark = "Address (local part)" };
        var password = new TextBox { Watermark = "Password", PasswordChar = '•' };
        var hostedBtn = Ui.AccentButton("Sign in");
        hostedBtn.HorizontalAlignment = HorizontalAlignment.Stretch;
        var hostedStatus = new TextBlock { Foreground = new SolidColorBrush(Color.Parse("#4A5752")), TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        hostedBtn.Click += async (_, _) =>
        {
            hostedBtn.IsEnabled = false;
            try
            {
                hostedStatus.Text = "Signing in…";
                // Domain and local part are trimmed, but the password is passed untrimmed so
                // leading or trailing spaces stay part of it.
                await State.Hub.AddHostedAsync(domain.Text?.Trim() ?? "", local.Text?.Trim() ?? "", password.Text ?? "");
            }
            catch (Exception ex)
            {
                hostedStatus.Text = "Sign-in failed: " + ex.Message;
                hostedBtn.IsEnabled = true;
            }
        };
        root.Children.Add(Card("Hosted mailbox", new Control[] { domain, local, password, hostedBtn, hostedStatus }));

        Content = new ScrollViewer { Content = root };
    }

    /// <summary>
    /// Puts a bold title above the given controls, in their order, inside a white rounded border
    /// with padding and a light shadow.
    /// </summary>
    private static Border Card(string title, Control[] children)
    {
        var body = new StackPanel { Spacing = 8 };
        body.Children.Add(new TextBlock { Text = title, FontWeight = FontWeight.SemiBold, FontSize = 15 });
        foreach (var child in children) body.Children.Add(child);
        return new Border
        {
            Background = Brushes.White,
            BorderBrush = Ui.Border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(18),
            BoxShadow = BoxShadows.Parse("0 1 4 0 #22000000"),
            Child = body,
        };
    }
}
