/*
 * Adds three async routines to the main window: a modal editor for fractal presets, playback of a
 * command script while captured frames are streamed to an external process, and a timed run of
 * demo orders. The preset dialog puts all of its state on one FractalPresetEditor object, and the
 * button handlers share that object. Macro playback resizes the window, derives an even pixel size
 * and starts the process with its standard input redirected. It then runs a 30 fps capture timer
 * while each script line is applied, and finally writes a metadata file next to the output and
 * exits the application.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using App.Resources;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;

namespace Charting;

public sealed partial class MainWindow3 : Window
{
    public async Task ShowFractalPresetDialog()
    {
        // The editor's fields are all set before any row is added or handler attached, because
        // AddRow and the handlers work on this shared object.
        FractalPresetEditor editor = new FractalPresetEditor();
        editor.Owner = this;
        editor.Settings = appState.GetSettings();
        // The row list and Container must exist before the AddRow loop below runs, since each
        // preset becomes one row.
        editor.Rows = new List<(TextBox, ComboBox, TextBox, TextBox, Control)>();
        editor.Container = new StackPanel { Spacing = 6 };
        // Produces one string per entry of _tfList, in the same order.
        editor.ChartNames = _tfList.Select<(string, int), string>(DelegateCache.Instance.GetTupleKey).ToList();
        foreach (var p in editor.Settings.FractalPresets)
            editor.AddRow(p.Name, p.TfSec, p.Wave, p.Days);

        editor.Window = new Window
        {
            Width               = 560,
            Height              = 440,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Title               = StringTable.ach(),
            Background          = global::Charting.Theme.Panel
        };

        StackPanel header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Four header columns with fixed widths of 200, 80, 60 and 60.
        foreach ((string txt, double w) in new[] { (StringTable.acI(), 200d), (StringTable.aci(), 80d), (StringTable.@do(), 60d), (StringTable.acJ(), 60d) })
            header.Children.Add(new TextBlock { Classes = { StringTable.R() }, Text = txt, Width = w });

        Button btnAdd = new Button { Content = StringTable.acj() };
        btnAdd.Click += editor.OnAddClicked;
        Button btnDefault = new Button { Content = StringTable.acK() };
        ToolTip.SetTip(btnDefault, StringTable.ack());
        btnDefault.Click += editor.OnDefaultClicked;
        // The editor keeps the status text block so that its handlers can show messages in the
        // dialog.
        editor.StatusText = new TextBlock { Foreground = global::Charting.Theme.Sell };

        Button btnSave = new Button { Content = StringTable.acL(), Classes = { StringTable.U() } };
        Button btnCancel = new Button { Content = StringTable.acG() };
        btnCancel.Click += editor.OnCancelClicked;
        btnSave.Click += editor.OnSaveClicked;

        StackPanel leftBar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        leftBar.Children.Add(btnAdd);
        leftBar.Children.Add(btnDefault);

        StackPanel toolbar = new StackPanel
            { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        toolbar.Children.Add(btnCancel);
        toolbar.Children.Add(btnSave);

        // Bottom-docked children stack upward in the order they are added: toolbar at the very
        // bottom, then status text, then leftBar. The undocked ScrollViewer, added last, fills the
        // remaining space.
        DockPanel dock = new DockPanel { Margin = new Thickness(16) };
        DockPanel.SetDock(header,            Dock.Top);
        DockPanel.SetDock(toolbar,           Dock.Bottom);
        DockPanel.SetDock(editor.StatusText, Dock.Bottom);
        DockPanel.SetDock(leftBar,           Dock.Bottom);
        dock.Children.Add(header);
        dock.Children.Add(toolbar);
        dock.Children.Add(editor.StatusText);
        dock.Children.Add(leftBar);
        dock.Children.Add(new ScrollViewer { Content = editor.Container, Margin = new Thickness(0, 8) });
        editor.Window.Content = dock;

        // Completes only when the dialog window is closed.
        await editor.Window.ShowDialog(this);
    }

    private async Task PlayMacroAsync(string inputPath, string outputPath)
    {
        FrameCapture capture = new FrameCapture();
        capture.Target = this;

        // The script is trimmed and filtered once. The resulting list is read twice: first for
        // resize lines, then for every command.
        List<string> resLines = File.ReadAllLines(inputPath)
            .Select(DelegateCache.Instance.TrimValue)
            .Where(DelegateCache.Instance.IsDataLine)
            .ToList();

        // A matching line sets the window size from its second and third tokens. The state is set
        // to Normal first so the explicit size applies.
        foreach (string l in resLines.Where(DelegateCache.Instance.HasPrefix))
        {
            string[] p = l.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            WindowState = WindowState.Normal;
            Width = double.Parse(p[1]);
            Height = double.Parse(p[2]);
        }
        // Waits so layout can settle before Bounds is read below.
        await Task.Delay(Program.DefaultInterval);

        capture.Scale = Program.Scale;
        // Rounds down to an even pixel count. For example, a width of 1001 at scale 1.5 gives
        // 1501.5, which truncates to 1501, then 1501 / 2 = 750 and 750 * 2 = 1500.
        capture.PixelWidth = (int)(Bounds.Width * capture.Scale) / 2 * 2;
        capture.PixelHeight = (int)(Bounds.Height * capture.Scale) / 2 * 2;

        string executable = Program.Label ?? StringTable.acl();
        // Arguments carry the pixel size, a frame rate of 30 and the output path with any double
        // quotes removed.
        string args = StringTable.acM() + capture.PixelWidth + StringTable.acb() + capture.PixelHeight + StringTable.acm() + 30 + StringTable.acN() + outputPath.Replace("\"", string.Empty) + StringTable.cm();

        using Process proc = Process.Start(new ProcessStartInfo(executable, args)
        {
            RedirectStandardInput = true,
            UseShellExecute = false,
            CreateNoWindow = true
        })!;

        capture.Output = proc.StandardInput.BaseStream;
        // Four bytes per pixel, so a 1500 by 800 capture needs 4,800,000 bytes.
        capture.PixelBuffer = new byte[capture.PixelWidth * capture.PixelHeight * 4];

        List<string> metaLines = new();
        // The first metadata line records bounds, client size, render scaling, window state and
        // capture size, so later marker times can be related to this geometry.
        metaLines.Add(StringTable.acn() + Bounds.Width + StringTable.acb() + Bounds.Height
            + StringTable.acO() + ClientSize.Width + StringTable.acb() + ClientSize.Height
            + StringTable.aco() + RenderScaling + StringTable.acP() + WindowState
            + StringTable.acp() + capture.PixelWidth + StringTable.acb() + capture.PixelHeight);

        // The stopwatch, frame count and stop flag are reset before the timer starts, because
        // OnFrameTick reads them from its first tick.
        capture.FrameTimer = Stopwatch.StartNew();
        capture.FramesWritten = 0;
        capture.IsStopped = false;

        // Ticks about every 33.3 ms at Background priority on the UI dispatcher, so frames keep
        // being captured while the loop below awaits.
        DispatcherTimer renderTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(1000.0 / 30), DispatcherPriority.Background, capture.OnFrameTick);
        renderTimer.Start();

        // The command is the first space-separated token, lowercased. Everything after the first
        // space is the trimmed argument.
        foreach (string l in resLines)
        {
            string[] parts = l.Split(' ', 2);
            string cmd = parts[0].ToLowerInvariant();
            string args2 = parts.Length > 1 ? parts[1].Trim() : StringTable.E();
            try
            {
                // The delay is parsed with the invariant culture, so "1.5" waits 1.5 seconds while
                // capture continues.
                if (cmd == StringTable.acQ())
                    await Task.Delay(TimeSpan.FromSeconds(double.Parse(args2, CultureInfo.InvariantCulture)));
                else if (cmd == StringTable.acq())
                    metaLines.Add(capture.FrameTimer.Elapsed.TotalSeconds.ToString(StringTable.tY()) + StringTable.Ct() + args2);
                else if (cmd == StringTable.acR())
                    SelectPage(args2.ToUpperInvariant());
                else if (cmd == StringTable.acr())
                    ApplyOptionsView(args2);
                else if (cmd == StringTable.acs())
                    ApplyUnderlying(args2.ToUpperInvariant());
                else if (cmd == StringTable.act())
                    ApplyChartView(args2);
                else if (cmd == StringTable.kz())
                    appState.SetSymbol(args2.ToUpperInvariant());
                else if (cmd == StringTable.ez())
                    candleSetting.OpenTab(args2);
                else if (cmd == StringTable.acU())
                    chartStyle.SelectPeriod(args2);
                else if (cmd == StringTable.acu())
                {
                    // The page is switched before the workspace for the view is opened.
                    SelectPage(StringTable.Ec());
                    layoutListener.OpenWorkspaceForView(args2);
                }
                else if (cmd == StringTable.X())
                    SetTimeframe(int.Parse(args2));
                else if (cmd == StringTable.acT())
                    appState.GetSettings().ShowTpo = args2 == StringTable.acV();
                else if (cmd == StringTable.aE())
                {
                    // Ensures an account exists before submitting a market order with signed
                    // quantity +1. The next branch does the same with -1.
                    appState.EnsureAccount();
                    appState.SubmitMarketOrder(1);
                }
                else if (cmd == StringTable.ae())
                {
                    appState.EnsureAccount();
                    appState.SubmitMarketOrder(-1);
                }
                else if (cmd == StringTable.acS())
                    appState.FlattenPosition();
            }
            catch (Exception ex)
            {
                // A failing line is logged with its text and the exception message, and playback
                // goes on with the next line.
                appState.GetState().Log(StringTable.Nq(), StringTable.acv() + l + StringTable.mL() + ex.Message);
            }

            // Runs after every line, including lines that failed.
            RefreshVisuals();
        }

        // The stop flag is set and the timer stopped before the stream is closed. Closing standard
        // input ends the process's input, and the process is then awaited.
        capture.IsStopped = true;
        renderTimer.Stop();
        capture.Output.Close();
        await proc.WaitForExitAsync();

        // The metadata file sits beside the output, with only the extension changed.
        File.WriteAllLines(Path.ChangeExtension(outputPath, StringTable.acW()), metaLines);
        appState.SetStopping(true);
        Environment.Exit(0);
        Close();
    }

    private async Task PlaceDemoOrdersAsync()
    {
        // Waits 2.5 seconds, submits a +1 market order, waits 0.4 seconds, then resolves the
        // instrument for the selected symbol and stops if none is found.
        await Task.Delay(2500);
        appState.EnsureAccount();
        appState.SubmitMarketOrder(1);
        await Task.Delay(400);
        var instrument = appState.ResolveInstrument(appState.GetSelectedSymbol());
        if (instrument == null) return;
        double price;
        // Reads the price under the lock that is taken on appState.GetState().SyncRoot.
        lock (appState.GetState().SyncRoot)
        {
            price = instrument.GetLastPrice();
        }
        // Limits are offsets from the last price in ticks. With price 100 and tick 0.25, the
        // orders are +1 at 97, -1 at 95 and -1 at 104.
        double tick = instrument.GetInfo().TickSize;
        appState.SubmitMarketableOrder(1, price - 12.0 * tick);
        appState.SubmitMarketableOrder(-1, price - 20.0 * tick);
        appState.SubmitMarketableOrder(-1, price + 16.0 * tick);
        await Task.Delay(2500);
        // After another 2.5 seconds, the position is flattened.
        appState.FlattenPosition();
    }
}
