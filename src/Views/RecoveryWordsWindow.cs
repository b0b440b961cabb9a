/*
 * Shows the recovery words in a fixed-size window, as selectable text so they can be copied, and
 * refuses every close attempt until the confirm button is clicked. The button sets _confirmed
 * before calling Close, so the Closing handler then lets the window shut.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace RenteMex.Linux.Views
{
    public class RecoveryWordsWindow : Window
    {
        /// <summary>
        /// Set only by the confirm button. While it is false, every close is cancelled.
        /// </summary>
        private bool _confirmed;

        public RecoveryWordsWindow(string words)
        {
            Title = "Save your recovery words";
            Width = 460;
            Height = 300;
            CanResize = false;
            var panel = new StackPanel { Spacing = 12, Margin = new Avalonia.Thickness(18) };
            panel.Children.Add(new TextBlock { Text = "Write these six words down. This is the only way to recover this identity.", FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });
            panel.Children.Add(new TextBlock { Text = "They are shown once and never again — not even in Settings.", Foreground = new SolidColorBrush(Color.Parse("#4A5752")), TextWrapping = TextWrapping.Wrap });
            var box = new Border
            {
                Background = new SolidColorBrush(Color.Parse("#F0F7F3")),
                CornerRadius = new Avalonia.CornerRadius(6),
                Padding = new Avalonia.Thickness(14, 10),
                Child = new SelectableTextBlock { Text = words, FontSize = 17, FontWeight = FontWeight.SemiBold, Foreground = new SolidColorBrush(Color.Parse("#0A3D2E")), TextWrapping = TextWrapping.Wrap }
            };
            panel.Children.Add(box);
            var done = new Button { Content = "I saved them — open Mail", HorizontalAlignment = HorizontalAlignment.Left };
            done.Classes.Add("seltania-accent");
            done.Click += (_, _) => { _confirmed = true; Close(); };
            panel.Children.Add(done);
            Content = panel;
            // Cancels any close, including one from the window frame, until the button has
            // confirmed.
            Closing += (_, e) => { if (!_confirmed) e.Cancel = true; };
        }
    }
}
