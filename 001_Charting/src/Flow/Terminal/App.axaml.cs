/*
 * Starts the desktop app by showing either a trial refusal or the trading UI. A refusal shows a
 * message window, and closing it shuts the app down. Otherwise a TradeManager is built, its saved
 * style and colors are applied, and a splash window is installed that hands over to MainWindow3.
 * When an output path is set and Program.Mode equals the string table's splash entry, SelfShot
 * renders the splash to an image file and then shuts the app down.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.Markup.Xaml;
using Charting;

namespace Flow.Terminal;

public partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Creates the trading session and the main window from the saved settings and shows the
    /// splash, which hands over to the main window. A refused trial check shows its message instead.
    /// </summary>
    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // The check runs only when an expiry date is set, and a non-null string from
            // CheckStatus is the refusal text to show.
            if (TrialGuard.ExpiryDate != null && TrialGuard.CheckStatus() is string refusal)
            {
                var message = TrialGuard.CreateMessageWindow(refusal);
                message.Closed += (_, _) => desktop.Shutdown();
                desktop.MainWindow = message;
            }
            else
            {
                var manager = new TradeManager();
                // Style and colors are applied before MainWindow3 is constructed, so the theme and
                // the resources set in ApplyStyle are in place when it is built.
                ApplyStyle(manager.GetSettings().UiStyle);
                Theme.Apply(manager.GetSettings().Colors);
                var main = new MainWindow3(manager);
                Launch(desktop, main);
                // The cast relies on Launch having just made the splash the main window. The task
                // is discarded rather than awaited.
                if (Program.outputPath != null && Program.Mode == global::App.Resources.StringTable.splash())
                    _ = SelfShot((StartupWindow)desktop.MainWindow, Program.outputPath);
            }
        }
        base.OnFrameworkInitializationCompleted();
    }

    public static void ApplyStyle(string style)
    {
        Theme.Apply(style);
        var app = Application.Current;
        // Theme.Apply has already run, so only the resource entries are skipped when no
        // application is current.
        if (app is null) return;
        app.Resources["CanvasSharp-Font"] = Theme.FontFamily;
        // A rounded style gives 6, a square style gives 4, and any other style gives 0. Labels use
        // the same rule, and the frame takes Theme.ChromeRadius().
        app.Resources["CanvasTop-CornerRadius"] =
            new CornerRadius(Theme.IsRounded() ? 6 : Theme.IsSquare() ? 4 : 0);
        app.Resources["CanvasLabel-CornerRadius"] =
            new CornerRadius(Theme.IsRounded() ? 6 : Theme.IsSquare() ? 4 : 0);
        app.Resources["CanvasFrame-CornerRadius"] = new CornerRadius(Theme.ChromeRadius());
    }

    private static void Launch(IClassicDesktopStyleApplicationLifetime desktop, MainWindow3 main, bool show = false)
    {
        // With show left false, the splash appears because it is set as the lifetime's main window
        // during framework initialization.
        var splash = new StartupWindow(main, main.HostContext);
        splash.SetReadyHandler(() =>
        {
            desktop.MainWindow = main;
            main.Show();
        });
        splash.SetClosedHandler(() =>
        {
            splash.Close();
            main.Activate();
            main.PlayEntrance();
        });
        desktop.MainWindow = splash;
        if (show) splash.Show();
    }

    private static async System.Threading.Tasks.Task SelfShot(StartupWindow win, string path)
    {
        // The wait falls back to 2500 ms when DelayMilliseconds is zero or negative.
        await System.Threading.Tasks.Task.Delay(Program.DelayMilliseconds > 0 ? Program.DelayMilliseconds : 2500);
        var env = Environment.GetEnvironmentVariable("SELFSHOT_RATIO");
        // Invariant parsing reads "0.75" as 0.75 in any locale. The 100 ms pause lets the new
        // progress render before capture.
        if (env is not null && double.TryParse(env,
            NumberStyles.Float, CultureInfo.InvariantCulture, out var ratio))
        {
            win.CompleteProgress(ratio);
            await Task.Delay(100);
        }
        // Bounds are truncated to whole pixels, so 640.6 x 400 becomes 640 x 400.
        using var bmp = new RenderTargetBitmap(new PixelSize(
            (int)win.Bounds.Width, (int)win.Bounds.Height));
        bmp.Render(win);
        bmp.Save(path);
        (Application.Current!.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)!.Shutdown();
    }
}
