/*
 * Headless tests of MainWindow3 running on the simulator. Open builds settings in a fresh
 * temporary file along with a TradeManager; the tests show the window, start RefreshAsync without
 * awaiting it, and then drive keys, the mouse, palette commands and settings pages. WaitFor pumps
 * the dispatcher and the headless render timer while polling, because connection, fills and
 * drawing all advance through queued UI work. Private members are reached by reflection in Field
 * and Command, so those names must stay in step with MainWindow3. Results are checked on the
 * manager's settings and state and on the saved file.
 */
using System.Diagnostics;
using System.Reflection;
using App.Resources;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Flow.Terminal;
using Flow.Terminal.Controls;
using Xunit;

namespace Charting.Tests.Main;

/// <summary>The main window as App builds it, on the simulator, with its files in a temporary folder.</summary>
public class MainWindowTests
{
    /// <summary>
    /// Runs once before any test in the class, so anything located through XDG_CONFIG_HOME points
    /// at a fresh temporary folder.
    /// </summary>
    static MainWindowTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory().FullName);

    private static (MainWindow3 Main, TradeManager Manager) Open(Action<AppSettings> configure = null)
    {
        var settings = AppSettings.Load(Path.Combine(Directory.CreateTempSubdirectory().FullName, "settings.json"));
        // The simulator and a finished onboarding are forced for every test; configure runs last,
        // so it can override these defaults.
        settings.UseSimulator = true;
        settings.OnboardingDone = true;
        settings.ConfirmMarketOrders = false;
        configure?.Invoke(settings);
        var manager = new TradeManager(settings);
        return (new MainWindow3(manager), manager);
    }

    /// <summary>
    /// Reads a private instance field by name. A wrong name fails with a NullReferenceException
    /// rather than an assertion.
    /// </summary>
    private static T Field<T>(MainWindow3 main, string name) => (T)typeof(MainWindow3).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(main)!;

    /// <summary>
    /// Polls for up to ms milliseconds, pumping UI jobs and a render tick every 20 ms, and returns
    /// the final check for the caller to assert. Given a condition that is never true, it acts as a
    /// fixed-length pump for layout and rendering.
    /// </summary>
    private static bool WaitFor(Func<bool> done, int ms = 20000)
    {
        var clock = Stopwatch.StartNew();
        while (!done() && clock.ElapsedMilliseconds < ms)
        {
            Dispatcher.UIThread.RunJobs();
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            Thread.Sleep(20);
        }
        return done();
    }

    /// <summary>
    /// Invokes the private BuildMenuEntries to get the palette's command list without running any
    /// command; First throws if no command has the given name.
    /// </summary>
    private static SymbolPickerWindow.PaletteCommand Command(MainWindow3 main, string name) =>
        ((List<SymbolPickerWindow.PaletteCommand>)typeof(MainWindow3).GetMethod("BuildMenuEntries", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(main, null)!).First(c => c.Name == name);

    [AvaloniaFact]
    public void Palette_adds_a_desk_and_renames_the_current_one()
    {
        var (main, manager) = Open();
        main.Show();
        int desks = manager.GetSettings().Desks.Count;
        // Adding a desk raises the count by one and makes the new desk active, and its zero-based
        // index is the old count.
        Command(main, StringTable.eE()).Action();
        Assert.Equal((desks + 1, desks), (manager.GetSettings().Desks.Count, manager.GetSettings().ActiveDesk));

        Command(main, StringTable.eF()).Action();
        // The rename prompt opens as an owned window after queued work, so the test waits for it.
        Assert.True(WaitFor(() => main.OwnedWindows.Count > 0, 3000));
        // The prompt's layout is read by position: a text box first, then a row whose second
        // button confirms.
        var panel = (StackPanel)main.OwnedWindows[0].Content!;
        ((TextBox)panel.Children[0]).Text = " Renamed ";
        ((Button)((StackPanel)panel.Children[1]).Children[1]).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The name was typed with spaces around it, so it is expected to be stored trimmed as
        // "Renamed".
        Assert.True(WaitFor(() => manager.GetSettings().Desks[desks].Name() == "Renamed", 3000));
    }

    [AvaloniaFact]
    public void Buy_hotkey_set_on_the_settings_page_places_an_order_that_fills_in_the_simulator()
    {
        var (main, manager) = Open();
        main.Show();
        _ = main.RefreshAsync();
        // RefreshAsync is left running; the test waits until the simulator link is up and an
        // account other than StringTable.E() is set.
        Assert.True(WaitFor(() => manager.IsConnected() && manager.GetAccountId() != StringTable.E()));
        // The settings page is the control the window registered under the key StringTable.ek().
        var page = (Control)Field<System.Collections.IDictionary>(main, "controlsByName")[StringTable.ek()]!;
        Button PageButton(Func<string, bool> label) => page.GetLogicalDescendants().OfType<Button>().First(b => b.Content is string s && label(s));
        // A card's tab shows the section title in the page's own casing.
        TextBox Row(string section, string label)
        {
            PageButton(s => s.Equals(section, StringComparison.OrdinalIgnoreCase)).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // A row is the grid holding the label's TextBlock and exactly one TextBox; Single
            // throws if the label matches no row or several rows.
            return page.GetLogicalDescendants().OfType<Grid>().Single(g => g.Children.OfType<TextBlock>().Any(t => t.Text == StringTable.SettingLabel(label))).Children.OfType<TextBox>().Single();
        }
        // Two entries for one underlying, in different case, are committed before the hotkeys: the last one is kept.
        Row(StringTable.SettingsSectionData(), "OptionsMap").Text = "es=SPX, ES=SPY";
        Row(StringTable.SettingsSectionTrading(), StringTable.HotkeyBuy()).Text = "Ctrl+B";
        PageButton(s => s == StringTable.SettingsApply()).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Equal("SPY", manager.GetSettings().OptionsMap["ES"]);
        // Ctrl+B can place an order only because Apply has already committed the new hotkey.
        main.KeyPressQwerty(PhysicalKey.B, RawInputModifiers.Control);
        // The simulator fills the order, so the test waits for a fill and not just an order.
        Assert.True(WaitFor(() => manager.GetState().GetFills().Count > 0));
    }

    [AvaloniaFact]
    public void Risk_typed_in_the_order_panel_reads_the_same_on_a_comma_decimal_locale()
    {
        var (main, manager) = Open();
        main.Show();
        // The risk box is found by its 64-pixel width and its starting text "200".
        var box = main.GetLogicalDescendants().OfType<TextBox>().Single(b => b.Width == 64 && b.Text == "200");
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // Under de-DE the comma is the decimal separator, so "1.5" reads as one and a half only if
        // the commit does not parse by the current culture.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try
        {
            box.Text = "1.5";
            // Losing focus commits the text into the settings.
            box.RaiseEvent(new RoutedEventArgs(InputElement.LostFocusEvent));
        }
        finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
        // The culture has already been restored in finally by the time this assertion runs.
        Assert.Equal(1.5, manager.GetSettings().RiskUsd);
    }

    [AvaloniaFact, System.Runtime.Versioning.SupportedOSPlatform("linux")]
    public void Macro_with_a_wait_and_a_buy_gives_the_encoder_frames_and_a_long_position()
    {
        string dir = Directory.CreateTempSubdirectory().FullName, frames = Path.Combine(dir, "frames.raw"), encoder = Path.Combine(dir, "encoder.sh");
        // The encoder keeps its input; it then stays until this test host ends, since the macro ends the process
        // once the encoder has exited.
        File.WriteAllText(encoder, $"#!/bin/sh\ncat > '{frames}.part' && mv '{frames}.part' '{frames}'\nwhile kill -0 $PPID 2>/dev/null; do sleep 1; done\n");
        // The script has to be executable, because its path is handed over through Program.Label.
        File.SetUnixFileMode(encoder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Three macro lines, with StringTable.aE() in the middle.
        File.WriteAllLines(Path.Combine(dir, "macro.txt"), new[] { StringTable.acQ() + " 1", StringTable.aE(), StringTable.acQ() + " 1" });
        (Program.SourcePath, Program.TargetPath, Program.Label) = (Path.Combine(dir, "macro.txt"), Path.Combine(dir, "out.mp4"), encoder);
        try
        {
            var (main, manager) = Open();
            main.Show();
            _ = main.RefreshAsync();
            // Because of the rename in the script, frames.raw appears only after the encoder's
            // input has closed, so its presence means all frames were written.
            Assert.True(WaitFor(() => File.Exists(frames), 30000));
            Assert.True(new FileInfo(frames).Length > 0);
            // Each frame is the width and height rounded down to even numbers, times 4 bytes. A
            // 1001 by 601 window gives 1000 × 600 × 4 = 2,400,000 bytes, and the file must hold a
            // whole number of frames.
            Assert.Equal(0, new FileInfo(frames).Length % ((int)main.Bounds.Width / 2 * 2 * ((int)main.Bounds.Height / 2 * 2) * 4));
            // Positions are read under SyncRoot, the state's lock.
            Assert.True(WaitFor(() => { lock (manager.GetState().SyncRoot) return manager.GetState().GetPositions().Values.Any(p => p.Qty > 0); }));
        }
        finally { (Program.SourcePath, Program.TargetPath, Program.Label) = (null, null, null); }
    }

    [AvaloniaFact]
    public void Delete_key_removes_the_custom_profile_range_that_an_alt_drag_selected()
    {
        // The delete-drawing hotkey on the same key must not also clear the symbol's drawings.
        var (main, manager) = Open(s => { s.ShowCvd = false; s.Hotkeys[StringTable.HotkeyDeleteDrawing()] = "Delete"; });
        main.Show();
        _ = main.RefreshAsync();
        // Waits for the link and for ticks on the current instrument before anything is drawn.
        Assert.True(WaitFor(() => manager.IsConnected() && manager.CurrentInstrument?.GetTicks().Count > 0));
        var chart = Field<App.Views.ChartPane>(main, "chartPane");
        // A fixed 300 ms pump lets layout size the chart; the width check below guards the
        // fractions that At uses.
        WaitFor(() => false, 300);
        Assert.True(chart.Bounds.Width > 300, chart.Bounds.ToString());
        // Converts a share of the chart's width and height into a point in the main window, where
        // the mouse events are raised. For a 1000-pixel-wide chart, At(0.4, 0.2) is 400 pixels in
        // and a fifth of the way down.
        Point At(double share, double y = 0.5) => chart.TranslatePoint(new Point(chart.Bounds.Width * share, chart.Bounds.Height * y), main)!.Value;
        var drawings = DrawingStore.GetInstance().GetDrawings();
        var drawn = drawings.Count;
        // One click with the horizontal line tool adds exactly one drawing, and the Delete key
        // must leave that drawing in place.
        chart.SetDrawTool(DrawTool.HLine);
        main.MouseDown(At(0.4, 0.2), MouseButton.Left);
        main.MouseUp(At(0.4, 0.2), MouseButton.Left);
        Assert.Equal(drawn + 1, drawings.Count);
        // Dragging with Alt held, from 30% to 50% of the width, is expected to create exactly one
        // custom profile range.
        main.MouseDown(At(0.3), MouseButton.Left, RawInputModifiers.Alt);
        main.MouseMove(At(0.5), RawInputModifiers.Alt);
        main.MouseUp(At(0.5), MouseButton.Left, RawInputModifiers.Alt);
        Assert.Single(manager.GetSettings().CustomVps);
        main.KeyPressQwerty(PhysicalKey.Delete, RawInputModifiers.None);
        Assert.Empty(manager.GetSettings().CustomVps);
        // The removal has to be saved to the settings file too.
        Assert.Empty(AppSettings.Load(manager.GetSettings().FilePath).CustomVps);
        Assert.Equal(drawn + 1, drawings.Count);
    }

    [AvaloniaFact]
    public void Options_page_lists_the_underlyings_expiries_and_shows_the_chosen_one()
    {
        Assert.NotNull(Charting.Tests.Analytics.AnalyticsViewsTests.Server);   // the data stand-in
        string Day(int days) => DateTime.UtcNow.AddDays(days).ToString("yyyy-MM-dd");
        // Writes a chain with price 500 and one expiry with empty strikes per day offset, so only
        // the expiry list matters.
        void Put(string sym, params int[] days) => File.WriteAllText(Path.Combine(Charting.Tests.Analytics.AnalyticsViewsTests.Folder, "options", sym + ".json"),
            $"{{ \"symbol\": \"{sym}\", \"price\": 500, \"expiries\": [ {string.Join(", ", days.Select(d => $"{{ \"expiry\": \"{Day(d)}\", \"strikes\": [] }}"))} ] }}");
        Put("MWA", 10, 40);
        Put("MWB", 20, 50, 80);
        // MWC is listed as an underlying but no file is ever written for it.
        var (main, manager) = Open(s => { s.LastUnderlying = "MWA"; s.OptionsUnderlyings = new() { "MWA", "MWB", "MWC" }; });
        main.Show();
        var (selector, hint) = (Field<ComboBox>(main, "languageSelector"), Field<TextBlock>(main, "hintLabel"));
        void Choose(string underlying) => Field<List<Button>>(main, "contextButtons").First(b => (string)b.Tag! == underlying).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        // The page loads MWA first because it is LastUnderlying, and its two expiries fill the
        // selector, nearest first.
        Assert.True(WaitFor(() => selector.ItemCount == 2, 8000));
        Assert.Equal(new[] { Day(10), Day(40) }, selector.Items.Cast<string>());
        // The hint shows when MWA's chain was loaded, in local time, using the StringTable.JT()
        // format.
        Assert.Equal(manager.GetPnl().a("MWA").LoadedAt.ToLocalTime().ToString(StringTable.JT()), hint.Text);
        // Choosing index 1 moves the chain to the 40-day expiry.
        selector.SelectedIndex = 1;
        Assert.Equal(Day(40), manager.GetPnl().GetChain("MWA").Expiry);   // the chain the page's views draw

        Choose("MWB");
        Assert.True(WaitFor(() => selector.Items.Cast<string>().SequenceEqual(new[] { Day(20), Day(50), Day(80) }), 8000));
        Choose("MWC");   // no file: the service answers 404
        // The failure appears in the hint with the request path, and the selector empties; the
        // hint text serves as the assertion message.
        Assert.True(WaitFor(() => hint.Text?.Contains("options/MWC: ") == true && selector.ItemCount == 0, 8000), hint.Text);
    }

    [AvaloniaFact]
    public void Verbose_start_places_the_demo_orders_once_the_link_is_up()
    {
        var (main, manager) = Open();
        main.Show();
        // Program.Verbose is static, so it is set before RefreshAsync and reset in finally for the
        // other tests.
        Program.Verbose = true;
        try
        {
            _ = main.RefreshAsync();
            // A market buy, three working orders, then the flatten's market sell.
            Assert.True(WaitFor(() => manager.GetState().GetFills().Count == 2 && manager.GetState().GetOrders().Count == 5));
        }
        finally { Program.Verbose = false; }
    }

    [AvaloniaFact]
    public void Every_page_opens_and_draws_without_a_render_failure()
    {
        // Traces go to an in-memory writer, and the listener is attached only for the page loop.
        var listener = new TextWriterTraceListener(new StringWriter());
        var (main, manager) = Open();
        main.Show();
        _ = main.RefreshAsync();
        Assert.True(WaitFor(() => manager.IsConnected()));
        var pages = Field<System.Collections.IDictionary>(main, "controlsByName");
        var select = typeof(MainWindow3).GetMethod("SelectPage", BindingFlags.Instance | BindingFlags.NonPublic)!;
        Trace.Listeners.Add(listener);
        try
        {
            // The keys are copied before the loop, so the dictionary is not enumerated while pages
            // are being selected.
            foreach (string key in pages.Keys.Cast<string>().ToList())
            {
                // SelectPage is private and is invoked by reflection with each page's key.
                select.Invoke(main, new object[] { key });
                WaitFor(() => false, 300);
                // Each page must produce a rendered frame and be visible once selected.
                Assert.NotNull(main.CaptureRenderedFrame());
                Assert.True(((Control)pages[key]!).IsVisible, key);
            }
        }
        finally { Trace.Listeners.Remove(listener); }
        // SafeRenderControl traces a view's drawing failure as "[View] …".
        Assert.DoesNotContain(((StringWriter)listener.Writer!).ToString().Split('\n'), line => line.StartsWith("["));
    }
}
