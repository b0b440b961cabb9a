/*
 * Starts the Avalonia app by loading its XAML markup and, under a classic desktop lifetime,
 * opening the main window and ending the app when that window closes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using RenteMex.Linux.Views;

namespace RenteMex.Linux;

public class App : Application
{
    public override void Initialize()
    {
        Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Other lifetimes skip this block, so no window is created for them.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime dt)
        {
            dt.MainWindow = new MainWindow();
            // Closing the main window shuts the app down even if other windows are still open.
            dt.ShutdownMode = ShutdownMode.OnMainWindowClose;
        }
        base.OnFrameworkInitializationCompleted();
    }
}
