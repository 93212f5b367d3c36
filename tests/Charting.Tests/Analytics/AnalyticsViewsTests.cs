/*
 * Renders each analytics view headlessly and reads back the text it draws, with every request
 * answered from a temporary folder. Static start-up writes option chain, positioning, exposure and
 * indicator JSON files there, starts a data server on a free loopback port and points the market
 * data client at it. Drawn lays a view out, renders it into a drawing group and collects the
 * characters of every glyph run. It repeats this while running the UI dispatcher's jobs until the
 * expected text appears, because views load their data in the background. The last test calls the
 * pattern matcher directly on a built series.
 */
using System.Net;
using System.Net.Sockets;
using App.Views;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.Threading;
using Charting2;
using Flow.Protocol;
using Flow.Terminal;
using Xunit;

// Suite-wide (belongs beside AvaloniaTestApplication in TestApp.cs): one application for all tests. The
// theme keeps formatted text in a static cache, and text shaped under an application that a per-test
// isolation has torn down crashes the text shaper natively when a later test draws the same text.

namespace Charting.Tests.Analytics;

/// <summary>Each analytics view draws what its source gives it: the data services come from the loopback stand-in.</summary>
public class AnalyticsViewsTests
{
    const string Sym = "SPX";
    /// <summary>
    /// Static initializers run in textual order, so this folder exists before the server below
    /// writes into it.
    /// </summary>
    internal static readonly string Folder = Directory.CreateTempSubdirectory("analytics-data-").FullName;
    /// <summary>
    /// Held in a static so one server answers every test in the class.
    /// </summary>
    internal static readonly MarketData.DataServer Server = StartServer();

    static MarketData.DataServer StartServer()
    {
        void Put(string path, string json)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Folder, path))!);
            File.WriteAllText(Path.Combine(Folder, path), json);
        }
        // Thirty days ahead keeps the chain's single expiry in the future whenever the suite runs.
        var expiry = DateTime.UtcNow.AddDays(30).ToString("yyyy-MM-dd");
        // The $$ raw string keeps single braces as literal JSON, and only doubled braces
        // interpolate.
        Put($"options/{Sym}.json", $$"""
            { "symbol": "{{Sym}}", "price": 5012.5, "expiries": [ { "expiry": "{{expiry}}", "strikes": [
              { "strike": 4950, "call": { "bid": 90, "ask": 92, "volume": 10, "openInterest": 900, "iv": 0.18 }, "put": { "bid": 28, "ask": 29, "volume": 40, "openInterest": 3000, "iv": 0.2 } },
              { "strike": 5050, "call": { "bid": 30, "ask": 31, "volume": 70, "openInterest": 2500, "iv": 0.15 }, "put": { "bid": 66, "ask": 68, "volume": 5, "openInterest": 700, "iv": 0.16 } } ] } ] }
            """);
        // Two rows, each with open interest and long and short figures for the two groups named.
        Put("positioning/aO.json", """{ "name": "Report-Name-1", "groups": ["Dealers", "Funds"], "rows": [ { "date": "2026-11-24", "openInterest": 1000, "longs": [300, 200], "shorts": [100, 250] }, { "date": "2026-12-01", "openInterest": 1200, "longs": [320, 260], "shorts": [90, 240] } ] }""");
        // One exposure snapshot for the two strikes, and a volatility row for 4950.
        Put($"gex/{Sym}.json", """{ "price": 5012.5, "history": [ { "ts": 1765700000000, "strikes": [4950, 5050], "gex": [-2.5e9, 4.1e9], "charm": [1, 2] } ], "iv": [ { "strike": 4950, "callIv": 18, "putIv": 20 } ] }""");
        Put("v2/country/CN/indicator/FP.CPI.TOTL", """[ { "page": 1 }, [ { "date": "2025", "value": 110.0 }, { "date": "2024", "value": 100.0 }, { "date": "2023", "value": 98.0 } ] ]""");
        // Binding to port 0 lets the system choose a free port, which is read and then released
        // for the server to take.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var server = new MarketData.DataServer(Folder, port);
        server.Start();
        // The base URL is static, so every view created afterwards loads from this server.
        MarketDataClient.BaseUrl = server.BaseUrl;
        return server;
    }

    static TradeManager Manager()
    {
        // Reading Server makes sure static start-up has run before a manager asks for any data.
        Assert.NotNull(Server);
        return new(new AppSettings { LastUnderlying = Sym, Watchlist = new() { Sym }, ClusterSymbol = Sym });
    }

    /// <summary>Everything the view draws as text, rendered again until it shows <paramref name="expected"/> (data loads in the background).</summary>
    static string Drawn(Control view, string expected)
    {
        // A fixed size gives the view bounds to draw into before it is rendered.
        view.Measure(new Size(1200, 800));
        view.Arrange(new Rect(0, 0, 1200, 800));
        string text = "";
        // At most 100 tries of about 30 ms each, plus the dispatcher's work; after that the last
        // text is returned as it is.
        for (var tries = 0; tries < 100 && !text.Contains(expected); tries++)
        {
            var group = new DrawingGroup();
            using (var ctx = group.Open()) view.Render(ctx);
            // Runs are joined with '|' so a test can look for a whole run, such as "|92|", and not
            // a fragment of a longer number.
            text = string.Join("|", Glyphs(group));
            // Background loads post their results to the UI thread, and running its jobs applies
            // them before the next render.
            if (!text.Contains(expected)) { Thread.Sleep(30); Dispatcher.UIThread.RunJobs(); }
        }
        // Every view is also checked to draw no error text.
        Assert.DoesNotContain(" error: ", text);
        return text;
    }

    /// <summary>
    /// Walks nested groups depth first; drawings other than glyph runs carry no text.
    /// </summary>
    static IEnumerable<string> Glyphs(Drawing d) => d switch
    {
        DrawingGroup g => g.Children.SelectMany(Glyphs),
        GlyphRunDrawing r => new[] { new string(r.GlyphRun.Characters.Span) },
        _ => Enumerable.Empty<string>()
    };

    [AvaloniaFact]
    public void MarketChartDrawsTheChainTheServiceGives()
    {
        var text = Drawn(new MarketChart(Manager()) { Symbol = Sym, Timeframe = "dT" }, "5050");
        Assert.Contains("4950", text);
        Assert.Contains("|92|", text); // call ask of the 4950 strike
    }

    [AvaloniaFact]
    public void EachViewShowsTheErrorOfItsOwnPath()
    {
        // The views draw these messages in capitals.
        var manager = Manager();
        // All calls share one manager, so each view must show the failure of its own request path
        // and not another view's.
        Drawn(new MarketChart(manager) { Symbol = "NOSYM", Timeframe = "dT" }, "404");
        Assert.Contains("gex/NOSYM: ", Drawn(new GexChart(manager) { Caption = "NOSYM", Symbol = "rm" }, "404"), StringComparison.OrdinalIgnoreCase);
        Drawn(new MarketChart(manager) { Symbol = Sym, Timeframe = "dT" }, "5050"); // loads that fail, then one that succeeds
        Assert.Contains("options/NOSYM: ", Drawn(new MarketChart(manager) { Symbol = "NOSYM", Timeframe = "dT" }, "404"), StringComparison.OrdinalIgnoreCase);
    }

    [AvaloniaFact]
    public void MacroDashboardDrawsThePositioningReport()
    {
        var text = Drawn(new MacroDashboard(Manager()), "Report-Name-1");
        Assert.Contains("Funds", text);
        // Commas are removed because the open interest may be drawn with a thousands separator.
        Assert.Contains("1200", text.Replace(",", ""));
    }

    [AvaloniaFact]
    public void ChartViewDrawsTheExpectedMoveOfTheChain()
    {
        var view = new ChartView(Manager());
        view.SetUnderlying(Sym);
        // The view counts as loaded once it draws the chain's expiry, the same date written into
        // the fixture.
        var text = Drawn(view, DateTime.UtcNow.AddDays(30).ToString("yyyy-MM-dd"));
        Assert.Contains("5050", text); // call wall
    }

    [AvaloniaFact]
    public void PriceChart2DrawsStrikesAndWalls()
    {
        var view = new PriceChart2(Manager()) { Caption = Sym };
        var text = Drawn(view, "5050");
        Assert.Contains("4950", text);
    }

    [AvaloniaFact]
    public void GexChartListsTheLevelsServiceExposure()
    {
        var view = new GexChart(Manager()) { Caption = Sym, Symbol = "rm" };
        // Waits for text containing 4.1, the leading digits of the 5050 strike's exposure of
        // 4.1e9.
        var text = Drawn(view, "4.1");
        Assert.Contains("20", text); // put volatility of 4950 below the price
    }

    [AvaloniaFact]
    public void PriceChartPlacesCurrenciesByTheirInflation()
    {
        var text = Drawn(new PriceChart(Manager()), "CNY");
        Assert.Contains("10", text); // 110 over 100
    }

    [AvaloniaFact]
    public void ZoomableChartViewProfilesTheInstrumentTrades()
    {
        var manager = Manager();
        // Twenty trades one second apart on five prices 0.25 apart, sizes cycling 1 to 3, and
        // sides alternating between 1 and -1.
        for (var i = 0; i < 20; i++)
            manager.GetState().Apply(new TradeTick("ESZ6", 1765700000000 + i * 1000, 5000 + i % 5 * 0.25, 1 + i % 3, i % 2 == 0 ? 1 : -1));
        // The trades are applied before the symbol is chosen, so the view must find them in the
        // state it is given.
        manager.SetSymbol("ESZ6");
        var text = Drawn(new ZoomableChartView(manager), "ESZ6");
        Assert.Contains("19", text); // bid volume: sells of 2, 1, 3 … add to 19
    }

    [AvaloniaFact]
    public void LineChartDrawsTheClusterBars()
    {
        var manager = Manager();
        // The plan's bar source is replaced with sixty half-hour bars of volume 1000 each.
        manager.GetActivePlan().SetBarProvider((s, i, span) => Enumerable.Range(0, 60).Select(k => new Bar { Ts = 1765700000000L + k * 1_800_000L, Open = 100 + k % 7, High = 103 + k % 7, Low = 98 + k % 7, Close = 101 + k % 7, Volume = 1000 }).ToList());
        var text = Drawn(new LineChart(manager), Sym);
        Assert.Contains("60,000", text); // volume of the bars shown
    }

    [AvaloniaFact]
    public void SummaryViewFansOutWhatFollowedTheMatches()
    {
        var manager = Manager();
        // Two hundred daily closes: a sine with a period of about 25 bars plus a slow upward
        // drift.
        manager.GetActivePlan().SetBarProvider((s, i, span) => Enumerable.Range(0, 200).Select(k => new Bar { Ts = k * 86_400_000L, Close = 100 + 5 * Math.Sin(k / 4.0) + k * 0.01 }).ToList());
        var view = new SummaryView(manager);
        view.SetUnderlying(Sym);
        Assert.Contains("R² 1.00", Drawn(view, "R²"));
    }

    [Fact]
    public void WaveMatchesFindWhatFollowedTheSamePath()
    {
        // The sine repeats every 25 bars and the bump every 7, so the whole series repeats every
        // 175.
        static double Close(int i) => 100 + 5 * Math.Sin(2 * Math.PI * i / 25) + (i % 7 == 0 ? 0.3 : 0);
        // 351 closes, indices 0 to 350.
        var closes = Enumerable.Range(0, 351).Select(Close).ToList();
        var best = App.Views.SummaryView.Match(closes)[0];
        // The path repeats every 175 bars (25 x 7): the stretch 175 bars back matches exactly and
        // its next bar is the one that follows now.
        Assert.Equal(1, best.R, 9);
        // The first step of the best match's path is the ratio from the last close to the one the
        // pattern gives next.
        Assert.Equal(Close(351) / Close(350), best.Path[0], 9);
        // With only forty closes no match is returned.
        Assert.Empty(App.Views.SummaryView.Match(closes.Take(40).ToList()));
    }
}
