using System.Diagnostics;
using System.Reflection;
using App.Views;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Charting;
using Charting2;
using Flow.Protocol;
using Flow.Terminal;
using Flow.Terminal.Controls;
using Xunit;

namespace Charting.Tests.Views;

public class ViewsTests
{
    const string Sym = "ESZ6";

    /// <summary>Render failures that SafeRenderControl caught and traced.</summary>
    sealed class RenderErrors : TraceListener
    {
        public readonly List<string> Lines = new();
        public override void Write(string message) { }
        static readonly string[] Views = { nameof(ChartPane), nameof(LadderControl), nameof(TradeTapeControl), nameof(DeltaLabelControl), nameof(TradeSummaryControl), nameof(WatchlistPanel), nameof(ScatterChart), nameof(AccountPanel), nameof(AccountCard), nameof(JournalCalendar) };
        public override void WriteLine(string message) { if (Views.Any(v => message.StartsWith($"[{v}]"))) Lines.Add(message); }
    }

    static readonly RenderErrors Errors = new();

    /// <summary>The program keeps settings, journal and drawings under the user's config folder: point it at a temp folder.</summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void UseTempConfigFolder()
    {
        if (Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is not { } dir || !dir.StartsWith(Path.GetTempPath()))
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("charting-views-").FullName);
    }

    static ViewsTests() => Trace.Listeners.Add(Errors);

    /// <summary>A session in simulator mode on one symbol, as the main window starts it, with trades, book and account in.</summary>
    static TradeManager Start()
    {
        var manager = new TradeManager(new AppSettings { Watchlist = new() { Sym }, LastSymbol = Sym, UseSimulator = true });
        Task.Run(manager.StartAsync).Wait();
        manager.SetSymbol(Sym);
        Until(() => manager.CurrentInstrument is { } i && i.GetTicks().Count > 0 && i.GetBook() != null && manager.GetAccountId() != AccountState.Disconnected);
        return manager;
    }

    static void Stop(TradeManager manager) => Task.Run(() => manager.DisposeAsync().AsTask()).Wait();

    static void Until(Func<bool> condition)
    {
        for (var sw = Stopwatch.StartNew(); !condition(); Thread.Sleep(20))
        {
            Dispatcher.UIThread.RunJobs();
            Assert.True(sw.ElapsedMilliseconds < 15000, "timed out");
        }
    }

    static Window Show(Control view)
    {
        var window = new Window { Width = 900, Height = 520, Content = view };
        window.Show();
        Draw(window);
        return window;
    }

    static void Draw(Window window)
    {
        ((Control)window.Content!).InvalidateVisual();
        window.CaptureRenderedFrame();
        Dispatcher.UIThread.RunJobs();
        Assert.True(Errors.Lines.Count == 0, string.Join("\n", Errors.Lines));
    }

    static OrderUpdate LiveOrder(TradeManager m)
    {
        lock (m.GetState().SyncRoot) return m.GetState().GetOrders().Values.FirstOrDefault(o => o.IsLive);
    }

    static void Click(Window w, Point p, RawInputModifiers modifiers = RawInputModifiers.None)
    {
        w.MouseDown(p, MouseButton.Left, modifiers);
        w.MouseUp(p, MouseButton.Left, modifiers);
    }

    [AvaloniaFact]
    public void ChartDrawsTheBarsCtrlClickPlacesAnOrderAndDraggingItsLineModifiesIt()
    {
        var manager = Start();
        var chart = new ChartPane(manager);
        var window = Show(chart);
        Assert.True(chart.LastPrice > 0);

        // Near the bottom of the price area lies a price under every bar: a Ctrl-click there buys at a limit.
        double y = 520 - 20 - manager.GetSettings().Chart.VolumeHeight - 8;
        Click(window, new Point(300, y), RawInputModifiers.Control);
        Until(() => LiveOrder(manager) != null);
        OrderUpdate order = LiveOrder(manager);
        Assert.Equal((1, OrdType.Limit), (order.Side, order.Type));
        Assert.True(order.Price < chart.LastPrice);

        Draw(window);
        var line = Assert.Single((List<OrderOverlay.OrderLine>)typeof(ChartPane).GetField("hitBars", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(chart)!);
        window.MouseDown(new Point(300, line.GetY()), MouseButton.Left);
        window.MouseMove(new Point(300, line.GetY() + 40));
        window.MouseUp(new Point(300, line.GetY() + 40), MouseButton.Left);
        Until(() => LiveOrder(manager)?.Price < order.Price);
        Assert.Equal(order.OrderId, LiveOrder(manager).OrderId);
        window.Close();
        Stop(manager);
    }

    [AvaloniaFact]
    public void LongPlannerIsSavedAndReloadedAndItsLabelSendsTheBracket()
    {
        var manager = Start();
        var chart = new ChartPane(manager);
        var window = Show(chart);
        double y = 520 - 20 - manager.GetSettings().Chart.VolumeHeight - 8;

        chart.BeginDrawing(DrawTool.Long);
        Click(window, new Point(300, y));
        var saved = DrawingStore.Load(DrawingStore.GetInstance().FilePath).GetDrawings();
        var planner = Assert.Single(saved, d => d.Tool == DrawTool.Long && d.Root == TradeManager.NormalizeSymbol(Sym));
        Assert.True(planner.Stop < planner.Pts[0].Px && planner.Pts[0].Px < planner.Target);

        // The selected planner's label sits right of its end: clicking it sends a buy with the bracket.
        Draw(window);
        Click(window, new Point(300 + 15 * chart.GetBarWidth() + 30, y));
        // The buy itself may fill at once and leave only its bracket live.
        Until(() => { lock (manager.GetState().SyncRoot) return manager.GetState().GetOrders().Values.Any(o => o.Side == 1); });
        chart.ApplyDefaultTool();
        window.Close();
        Stop(manager);
    }

    /// <summary>An enabled script that is not an overlay gets its own pane under the volume: the price area gives up its height.</summary>
    [AvaloniaFact]
    public void ChartGivesAScriptThatIsNotAnOverlayItsOwnPane()
    {
        var manager = Start();
        string path = Path.Combine(Directory.CreateTempSubdirectory("charting-pane-").FullName, "Osc.cs");
        File.WriteAllText(path, "public class Osc : Indicator { public override bool Overlay => false; public override void Calculate(Bars bars) => Plot(\"close\", bars.Close); }");
        manager.GetSettings().IndicatorsEnabled.Add(path);
        using var scripts = manager.Reports = new IndicatorCache(manager.GetSettings());
        scripts.LoadIndicator(path);
        var chart = new ChartPane(manager);
        var window = Show(chart);
        var plot = (Rect)typeof(ChartPane).GetField("plotBounds", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(chart)!;
        Assert.Equal(520 - 20 - manager.GetSettings().Chart.VolumeHeight - 100, plot.Height);
        window.Close();
        manager.Reports = null;
        Stop(manager);
    }

    [AvaloniaFact]
    public void TradingPageViewsDrawTheSimulatorsBookTradesAndAccount()
    {
        var manager = Start();
        manager.SubmitMarketOrder(1);
        Until(() => { lock (manager.GetState().SyncRoot) return manager.GetState().GetFills().Count > 0; });
        var style = manager.GetSettings().Chart;
        (style.Vwap, style.VwapBands, style.VwapBandSigmas) = (true, true, "1,2");
        var chart = new ChartPane(manager);
        var windows = new[] { Show(chart) }.Concat(new Control[] { new LadderControl(manager), new TradeTapeControl(manager, false), new TradeTapeControl(manager, true), new DeltaLabelControl(manager), new TradeSummaryControl(manager), new WatchlistPanel(manager), new ScatterChart(manager, chart), new AccountPanel(manager), new AccountCard(manager) }.Select(Show));
        foreach (var window in windows.ToList()) window.Close();
        Stop(manager);
    }

    static readonly TimeZoneInfo NewYork = TimeZoneInfo.FindSystemTimeZoneById("America/New_York");

    static long NyTime(int day, double hours) { var t = new DateTime(2026, 12, day).AddHours(hours); return new DateTimeOffset(t, NewYork.GetUtcOffset(t)).ToUnixTimeMilliseconds(); }

    /// <summary>
    /// Thursday's regular session (prices 100, 101 at 10:00 and 15:00) comes as a back-fill in two slices;
    /// the tape holds the overnight (102 at 20:00, 103 at 3:00) and Friday's session (104 at 10:00, 105 at 11:00).
    /// </summary>
    static (Instrument, List<TradeTick>) Sessions()
    {
        var instrument = new Instrument(Sym, null!);
        instrument.Apply(new MinuteLevels(Sym, new[] { NyTime(10, 10) }, new[] { 100.0 }, new[] { 2.0 }, new[] { 0.0 }, false));
        instrument.Apply(new MinuteLevels(Sym, new[] { NyTime(10, 15) }, new[] { 101.0 }, new[] { 1.0 }, new[] { 1.0 }, true));
        var ticks = new[] { (10, 20.0), (11, 3.0), (11, 10.0), (11, 11.0) }.Select((p, i) => new TradeTick(Sym, NyTime(p.Item1, p.Item2), 102 + i, 2, 1)).ToList();
        return (instrument, ticks);
    }

    /// <summary>The chart's session profiles split the back-fill and the tape at 9:30 and 16:00 New York time; after the close the trades open the next overnight session.</summary>
    [AvaloniaFact]
    public void ChartRendererSplitsTheTapeIntoSessionProfiles()
    {
        var (instrument, ticks) = Sessions();
        var settings = new AppSettings();
        List<(VpKind, long, long)> Draw()
        {
            var viewports = new List<App.Controls.ChartViewport>();
            Painted(dc => new App.Controls.ChartRenderer().DrawSessionProfiles(dc, settings, instrument, ticks, t => (t - NyTime(10, 10)) / 3e5, p => 300 - p, new Rect(0, 0, 600, 400), viewports));
            return viewports.Select(v => (v.Kind, v.StartTick, v.EndTick)).ToList();
        }
        Assert.Equal(new[] { (VpKind.Rth, NyTime(11, 9.5), ticks[^1].Ts + 1), (VpKind.PrevRth, NyTime(10, 9.5), NyTime(10, 16)), (VpKind.Ovn, NyTime(10, 16), NyTime(11, 9.5)) }, Draw());
        settings.VpOvn = false;
        Assert.DoesNotContain(Draw(), v => v.Item1 == VpKind.Ovn);
        settings.VpOvn = true;
        ticks.Add(new TradeTick(Sym, NyTime(11, 17), 99, 1, -1));
        Assert.Equal(new[] { (VpKind.PrevRth, NyTime(11, 9.5), NyTime(11, 16)), (VpKind.Ovn, NyTime(11, 16), NyTime(11, 17) + 1) }, Draw());
    }

    /// <summary>Draws on a blank bitmap and tells which of the rows (or columns) at <paramref name="at"/> got paint.</summary>
    static bool[] Painted(Action<Avalonia.Media.DrawingContext> draw, params PixelPoint[] at)
    {
        using var bmp = new Avalonia.Media.Imaging.RenderTargetBitmap(new PixelSize(600, 400));
        using (var dc = bmp.CreateDrawingContext()) draw(dc);
        return at.Select(p => ThemeKitTests.PixelAt(bmp, p.X, p.Y).A > 0).ToArray();
    }

    /// <summary>Session levels: the previous session's high and low, the overnight range and the initial balance (first IbMinutes), each switchable.</summary>
    [AvaloniaFact]
    public void ChartRendererDrawsTheSessionLevels()
    {
        var (instrument, ticks) = Sessions();
        var style = new ChartStyle { IbMinutes = 60 };
        // Prices 100..105 at y 300, 280, ... 200; the initial balance holds only the 10:00 trade (104).
        bool[] Rows() => Painted(dc => new App.Controls.ChartRenderer().DrawSessionLevels(dc, style, instrument, ticks, p => 300 - (p - 100) * 20, new Rect(0, 0, 600, 400)),
            new[] { 300, 280, 260, 240, 220, 200, 230 }.Select(y => new PixelPoint(2, y)).ToArray());
        Assert.Equal(new[] { true, true, true, true, true, false, false }, Rows());
        style.SessOn = false;
        Assert.Equal(new[] { true, true, false, false, true, false, false }, Rows());
    }

    /// <summary>Bubbles: a one-sided sweep inside the window and one big print qualify; the same volume spread wider than the window does not.</summary>
    [AvaloniaFact]
    public void ChartMathDrawsBigTradesAsBubbles()
    {
        var settings = new AppSettings { BigTradeMinVolume = 90, BigTradeSinglePrint = 30, BigTradeWindowMs = 100, BigTradeMaxSpanTicks = 10, BubbleMinPx = 10, BubbleMaxPx = 30 };
        var ticks = Enumerable.Range(0, 5).Select(i => new TradeTick(Sym, 1000 + i * 20, 100, 20, 1))
            .Append(new TradeTick(Sym, 2000, 101, 40, -1))
            .Concat(Enumerable.Range(0, 5).Select(i => new TradeTick(Sym, 3000 + i * 200, 102, 20, 1))).ToList();
        // One pixel per 10 ms, prices 100, 101, 102 at y 300, 200, 100.
        bool[] hits = Painted(dc => new App.Controls.ChartMath().DrawBigTrades(dc, settings, ticks, 0.25, t => t / 10.0, p => 300 - (p - 100) * 100, Brushes.Green, Brushes.Red),
            new PixelPoint(100, 300), new PixelPoint(200, 200), new PixelPoint(300, 100), new PixelPoint(340, 100));
        Assert.Equal(new[] { true, true, false, false }, hits);
    }

    /// <summary>Heatmap: each recorded book paints its sizes in its bucket's column; an empty level stays clear and books older than the hours kept go.</summary>
    [AvaloniaFact]
    public void HeatmapPaintsTheRecordedBooks()
    {
        var heat = new App.Controls.HeatColorPalette();
        BookSnapshot Book(long ts, double bid, double ask) => new(Sym, ts, new[] { new Level(100, bid) }, new[] { new Level(101, ask) });
        // One pixel per 10 ms, prices 100 and 101 at y 300 and 200.
        bool[] Cells() => Painted(dc => heat.Draw(dc, t => t / 10.0, p => 300 - (p - 100) * 100, new Rect(0, 0, 600, 400), 1, 500, 99.5, 1),
            new PixelPoint(25, 300), new PixelPoint(25, 200), new PixelPoint(75, 300), new PixelPoint(125, 200));
        heat.Record(Book(0, 10, 0), 500, 1 / 3600.0);
        heat.Record(Book(1000, 0, 10), 500, 1 / 3600.0);
        Assert.Equal(new[] { true, false, false, true }, Cells());
        heat.Record(Book(2000, 0, 0), 500, 1 / 3600.0);
        Assert.Equal(new[] { false, false, false, true }, Cells());
    }

    [AvaloniaFact]
    public void JournalCalendarDrawsTheJournalEntries()
    {
        var manager = new TradeManager(new AppSettings());
        manager.GetJournal().Entries().Add(new JournalEntry { Account = "SIM-1", Sym = Sym, Side = "Buy", Qty = 1, Entry = 100, Exit = 101, Pnl = 50, Time = DateTime.Now, Setup = "A" });
        Show(new JournalCalendar(manager)).Close();
    }
}
