/*
 * Drives the backtester pane of MainWindow in a headless Avalonia app. Backtester writes the
 * Alternate strategy into a temporary folder, loads it, sets a two-hour manual range and returns
 * the window; the test then clicks run and pumps the dispatcher until the private cachedPlan is
 * filled. Trades, costs and statistics are checked against a recomputation from the same simulator
 * bars, and then the tag filter and the exports are checked. Private controls are reached through
 * Field and pressed through Click, both from the other part of this partial class.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Charting;
using Flow.Terminal;
using Xunit;

namespace Charting.Tests.Windows;

public partial class WindowsTests
{
    /// <summary>Long on every 20th bar, short on the 10th between, each closed after Hold bars.</summary>
    const string Script = """
        public class Alternate : Strategy
        {
            [Input] public int Hold = 3;
            public override void OnBar(int i)
            {
                if (IsFlat && i % 10 == 0) { if (i % 20 == 0) EnterLong(1, "L"); else EnterShort(1, "S"); }
                else if (!IsFlat && BarsSinceEntry >= Hold) Flatten(IsLong ? "lx" : "sx");
            }
        }
        """;

    /// <summary>
    /// The run finishes through work posted to the UI thread, so queued jobs are run every 20 ms
    /// for up to 30 s; the final assert fails the test if the condition never held.
    /// </summary>
    static void PumpUntil(Func<bool> done)
    {
        for (var until = DateTime.UtcNow.AddSeconds(30); !done() && DateTime.UtcNow < until; Thread.Sleep(20))
            Dispatcher.UIThread.RunJobs();
        Assert.True(done());
    }

    static MainWindow Backtester(AppSettings settings)
    {
        string dir = Directory.CreateTempSubdirectory("charting-bt-").FullName;
        File.WriteAllText(Path.Combine(dir, "Alternate.cs"), Script);
        settings.LastSymbol = "ES";
        var manager = new TradeManager(settings) { Reports = new IndicatorCache(settings) };
        // The script is loaded once here and must report no tags.
        Assert.Null(manager.Reports.LoadIndicator(Path.Combine(dir, "Alternate.cs"), false).GetTags().FirstOrDefault());
        var window = new MainWindow(manager, null);
        // A 14:00 to 16:00 range, two hours, which matches the 2.0 / 24 days used to rebuild the
        // bars below.
        Field<TextBox>(window, "manualStartBox").Text = "2026-01-05 14:00";
        Field<TextBox>(window, "manualEndBox").Text = "2026-01-05 16:00";
        return window;
    }

    [AvaloniaFact]
    public void Backtest_over_simulator_bars_gives_the_scripts_trades_costs_and_statistics_and_the_filter_narrows_them()
    {
        var settings = AppSettings.Load(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json"));
        var window = Backtester(settings);
        Click(Field<Button>(window, "runButton"));
        PumpUntil(() => Field<MainWindow.FilterState>(window, "cachedPlan") != null);

        var plan = Field<MainWindow.FilterState>(window, "cachedPlan");
        // Rebuilds the bars the run used, ending 16:00 UTC and spanning two hours, so their closes
        // must match the plan's.
        var bars = CandleBuilder.GenerateBars("ES", "1m", 0, new DateTime(2026, 1, 5, 16, 0, 0, DateTimeKind.Utc), 2.0 / 24);
        Assert.Null(plan.error);
        Assert.Equal(bars.Select(b => b.Close), plan.bars.Close);
        // ES: 50 USD a point; each side pays 2 USD commission and one 0.25 tick of slippage.
        var expected = Enumerable.Range(0, bars.Count).Where(i => i % 10 == 0 && i + 3 < bars.Count)
            .Select(i => (isLong: i % 20 == 0, pnl: (i % 20 == 0 ? 1 : -1) * (bars[i + 3].Close - bars[i].Close) * 50 - 2 * (2 + 12.5))).ToList();
        Assert.Equal(expected.Count, plan.trades.Count);
        for (int k = 0; k < expected.Count; k++)
        {
            Assert.Equal(expected[k].isLong ? "cp" : "cP", plan.trades[k].Side);
            Assert.Equal(expected[k].pnl, plan.trades[k].Pnl, 6);
        }
        Assert.Equal(expected.Count, plan.statistics.Overall().Count);
        Assert.Equal(expected.Sum(e => e.pnl), plan.statistics.Overall().C(), 6);

        var grid = Field<StackPanel>(window, "gridPanel");
        // The grid holds one child beyond the trades, plus one per trade.
        Assert.Equal(1 + expected.Count, grid.Children.Count);
        // Filtering on the long-exit tag lx must leave only the long trades.
        Field<TextBox>(window, "filterBox").Text = "lx";
        Click(Field<StackPanel>(window, "stagePanelTwo").Children.OfType<Button>().Single(b => (string)b.Content == "uJ"));
        Assert.Equal(1 + expected.Count(e => e.isLong), grid.Children.Count);

        // Exports take the shown trades: a journal folder and a PDF report beside the scripts.
        var before = Directory.GetFileSystemEntries(Directory.CreateDirectory(IndicatorCache.GetStorageDirectory()).FullName).ToList();
        var actions = Field<StackPanel>(window, "dec").Children.OfType<Button>().ToList();
        Click(actions.Single(b => (string)b.Content == "ur"));
        Click(actions.Single(b => (string)b.Content == "uT"));
        // The status text ends in .pdf once the second export is done.
        PumpUntil(() => Field<TextBlock>(window, "statusText").Text.EndsWith(".pdf"));
        var added = Directory.GetFileSystemEntries(IndicatorCache.GetStorageDirectory()).Except(before).ToList();
        // The exported journal folder must hold exactly the filtered long trades, in order.
        Assert.Equal(expected.Where(e => e.isLong).Select(e => e.pnl), new JournalStore(added.Single(Directory.Exists)).Entries().Select(e => e.Pnl));
        Assert.True(new FileInfo(added.Single(f => f.EndsWith(".pdf"))).Length > 0);
    }

    [AvaloniaFact]
    public void Guided_toggle_shows_the_steps_and_a_row_cannot_skip_a_pending_step()
    {
        var settings = AppSettings.Load(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json"));
        // Guided mode is switched off first, so the window opens on the idle panel.
        settings.BtGuided = false;
        var window = Backtester(settings);
        var host = Field<ContentControl>(window, "contentHost");
        Assert.Same(Field<DockPanel>(window, "idlePanel"), host.Content);

        Click(Field<ToggleButton>(window, "guidedToggle"));
        Assert.Same(Field<Control>(window, "activeContent"), host.Content);
        Assert.True(settings.BtGuided);
        var steps = Field<StackPanel>(window, "guidedStepsPanel").Children.OfType<Button>().ToList();
        // Step 3 is still pending, so clicking it must leave the active section at 0.
        Click(steps[3]);
        Assert.Equal(0, Field<int>(window, "activeSection"));
        Click(Field<Button>(window, "nextButton"));
        Click(steps[0]);
        Click(steps[1]);
        Assert.Equal(1, Field<int>(window, "activeSection"));
        Assert.Contains(Field<Panel>(window, "trainingPanel"), ((Panel)Field<ContentControl>(window, "detailHost").Content).Children);

        // Leaving guided mode returns the idle panel and moves the training panel back into
        // mainPanel.
        Click(Field<ToggleButton>(window, "manualToggle"));
        Assert.Same(Field<DockPanel>(window, "idlePanel"), host.Content);
        Assert.Same(Field<StackPanel>(window, "mainPanel"), Field<Panel>(window, "trainingPanel").Parent);
    }
}
