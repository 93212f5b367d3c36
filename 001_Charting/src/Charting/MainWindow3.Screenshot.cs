/*
 * Renders the running app to image files for a capture run driven by Program settings.
 * CaptureScreenshotAsync first selects a page and may apply Program.Profile to it, waits for
 * content to settle, then either opens a mode-specific secondary window or captures the main
 * window. When a secondary window is opened, only that window is saved. Otherwise the main window,
 * the active chart and a text dump of positions and orders are written next to outputPath. Both
 * paths close the windows after saving.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using App.Resources;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;

namespace Charting
{
    public sealed partial class MainWindow3 : Window
    {
        async Task CaptureScreenshotAsync(string outputPath)
        {
            this.SelectPage(Program.Platform);
            // Two modes are excluded here because they read Program.Profile further down as a step
            // number rather than as a page-specific view.
            if (Program.Profile is string profile && !(Program.Mode == StringTable.acw() || Program.Mode == StringTable.acX()))
            {
                if (Program.Platform == StringTable.eL()) this.chartStyle.SelectPeriod(profile);
                else if (Program.Platform == StringTable.el()) this.candleSetting.OpenTab(profile);
                else if (Program.Platform == StringTable.EE()) this.ApplyOptionsView(profile);
                else this.layoutListener.OpenWorkspaceForView(profile);
            }
            // An explicit positive delay wins; otherwise Verbose picks the longer wait, e.g.
            // DelayMilliseconds 0 with Verbose true waits 9000 ms.
            await Task.Delay(Program.DelayMilliseconds > 0 ? Program.DelayMilliseconds : (Program.Verbose ? 9000 : 6000));

            var mode = Program.Mode;
            Window window;
            // Modes that need appState.Reports yield null when it is missing, which falls through
            // to capturing the main window instead.
            if (mode == StringTable.acx()) window = this.appState.Reports != null ? new MainWindow(this.appState, this.chartPane) : null;
            else if (mode == StringTable.wV()) window = this.appState.Reports != null ? new ScriptEditorWindow(this.appState.Reports) : null;
            else if (mode == StringTable.acY()) window = new SettingsWindow(this.appState.GetSettings(), this.RefreshVisuals);
            else if (mode == StringTable.acZ()) window = new MainWindow4(this.appState);
            else if (mode == StringTable.acz()) window = new SymbolPickerWindow(this.BuildMenuEntries(), static _ => { }, this.appState.GetSettings().Watchlist);
            else if (mode == StringTable.acy()) window = new JournalNotesWindow();
            else if (mode == StringTable.acX()) window = new OnboardingWindow(this.appState, static () => { });
            else window = null;

            if (mode == StringTable.acw())
            {
                this.StartTour();
                await Task.Delay(600);
                // A Profile that does not parse as an integer starts the tour at step 0; the
                // delays before and after give the tour time to appear and move.
                this.navigator.GoToStep(int.TryParse(Program.Profile, out var n) ? n : 0);
                await Task.Delay(1500);
            }
            // Onboarding reads Profile the same way, but a value that does not parse leaves it on
            // its initial step.
            if (window is OnboardingWindow onboarding && int.TryParse(Program.Profile, out var v)) onboarding.GoToStep(v);
            if (window != null)
            {
                window.Show(this);
                await Task.Delay(2500);
                {
                    // The size is the window's Bounds truncated to whole pixels, e.g. a width of
                    // 1280.6 gives 1280.
                    var bitmap = new RenderTargetBitmap(new PixelSize((int)window.Bounds.Width, (int)window.Bounds.Height));
                    try
                    {
                        bitmap.Render(window);
                        Directory.CreateDirectory(Path.GetDirectoryName(outputPath));
                        bitmap.Save(outputPath);
                        window.Close(); this.Close();
                    }
                    finally { bitmap.Dispose(); }
                }
            }
            else
            {
                var bitmap = new RenderTargetBitmap(new PixelSize((int)this.Bounds.Width, (int)this.Bounds.Height));
                try
                {
                    bitmap.Render(this);
                    Directory.CreateDirectory(Path.GetDirectoryName(outputPath));
                    bitmap.Save(outputPath);
                    if (this.activeChart != null)
                    {
                        var chartBitmap = new RenderTargetBitmap(new PixelSize((int)this.activeChart.Bounds.Width, (int)this.activeChart.Bounds.Height));
                        // ChangeExtension keeps outputPath's directory and file name, so the chart
                        // image lands beside the main capture with only the extension swapped.
                        try { chartBitmap.Render(this.activeChart); chartBitmap.Save(Path.ChangeExtension(outputPath, StringTable.aDA())); }
                        finally { chartBitmap.Dispose(); }
                    }
                    // Both collections are read while holding this lock. Entries from GetPositionList() come
                    // first, then the values of GetOrders(), one ToWireLine() line each.
                    lock (this.appState.GetState().SyncRoot)
                        File.WriteAllLines(Path.ChangeExtension(outputPath, StringTable.aDa()),
                            this.appState.GetState().GetPositionList().Select(static x => x.ToWireLine()).Concat(this.appState.GetState().GetOrders().Values.Select(static update => update.ToWireLine())));
                    this.Close();
                }
                finally { bitmap.Dispose(); }
            }
        }
    }
}
