/*
 * Tests for the data feeds. Each test writes JSON files into the shared loopback server's folder
 * with Put, then builds a TradeManager or calls FractalCache, and polls with Until because the
 * feeds load in background work. The constructor points the config home at a fresh temporary
 * folder through CoreCollection.Redirect, and Dispose undoes this, so files the feeds persist land
 * where a test can inspect them and then delete them. Every manager made through Manager, or added
 * to _open directly, is disposed before that folder is removed. Each test uses its own symbol, FDA
 * to FDE, because the server folder is shared.
 */
using Charting.Tests.Analytics;
using Charting.Tests.Core;
using Flow.Terminal;
using Xunit;

namespace Charting.Tests.Feeds;

/// <summary>
/// The feeds read the data services through the loopback stand-in the analytics tests start (one
/// address for the whole suite); each test writes its own files there.
/// </summary>
[Collection("core")]
public sealed class FeedsTests : IDisposable
{
    /// <summary>
    /// A fresh folder for each test: xUnit builds a new instance of the class for every test, so no
    /// two tests share it.
    /// </summary>
    readonly string _home = Path.Combine(Path.GetTempPath(), "feeds-tests-" + Guid.NewGuid().ToString("N"));
    readonly string _oldHome;
    readonly List<TradeManager> _open = new();

    /// <summary>
    /// The value Redirect returns is kept so that Dispose can set XDG_CONFIG_HOME back to it.
    /// </summary>
    public FeedsTests() => _oldHome = CoreCollection.Redirect(_home);

    public void Dispose()
    {
        // Managers are disposed first, and waited on synchronously because Dispose cannot await,
        // so the folder is deleted only after they are shut down.
        foreach (var tm in _open) tm.DisposeAsync().AsTask().Wait();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldHome);
        // A failed delete is swallowed, so a leftover file never fails the test.
        try { Directory.Delete(_home, true); } catch { }
    }

    static void Put(string path, string text)
    {
        // Put needs the server that the analytics tests start, and it fails here if that server is
        // absent.
        Assert.NotNull(AnalyticsViewsTests.Server);
        // The path is relative to the server folder, for example "options/FDA.json", and any
        // missing directories are created first.
        var file = Path.Combine(AnalyticsViewsTests.Folder, path);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, text);
    }

    static void Until(Func<bool> condition, string what)
    {
        // Polls every 20 ms for at most 8 seconds. The condition is checked before the deadline,
        // so one that turns true just in time still passes, and a timeout fails with the given
        // label.
        for (var end = DateTime.UtcNow.AddSeconds(8); !condition(); Thread.Sleep(20))
            if (DateTime.UtcNow > end) Assert.Fail("timed out: " + what);
    }

    /// <summary>
    /// Expiries come from today's UTC date, so the file contents and the expected values are built
    /// by the same call.
    /// </summary>
    static string Day(int days) => DateTime.UtcNow.AddDays(days).ToString("yyyy-MM-dd");

    /// <summary>A chain of two expiries; the at-the-money strike (5000 at price 5001) has call IV 0.2 and put IV 0.25.</summary>
    static void PutChain(string sym) => Put($"options/{sym}.json", $$"""
        { "symbol": "{{sym}}", "price": 5001, "expiries": [
          { "expiry": "{{Day(40)}}", "strikes": [ { "strike": 5000, "call": { "bid": 90, "ask": 92, "iv": 0.19 }, "put": { "bid": 80, "ask": 82, "iv": 0.21 } } ] },
          { "expiry": "{{Day(10)}}", "strikes": [
            { "strike": 4900, "call": { "bid": 120, "ask": 122, "iv": 0.22 }, "put": { "bid": 20, "ask": 21, "iv": 0.27 } },
            { "strike": 5000, "call": { "bid": 50, "ask": 52, "iv": 0.2 }, "put": { "bid": 49, "ask": 51, "iv": 0.25 } } ] } ] }
        """);

    TradeManager Manager(string underlying)
    {
        // The underlying is both the last one used and the only watchlist entry, and the manager
        // is recorded so that Dispose shuts it down.
        var tm = new TradeManager(new AppSettings { LastUnderlying = underlying, Watchlist = new() { underlying } });
        _open.Add(tm);
        return tm;
    }

    [Fact]
    public void Options_chain_gives_its_expiries_and_the_selected_window_picks_the_chain()
    {
        // The file lists the 40-day expiry first, yet the windows come back nearest first and the
        // 10-day one is selected by default.
        PutChain("FDA");
        var pnl = Manager("FDA").GetPnl();
        pnl.SetSymbol("FDA");
        Until(() => pnl.a("FDA").Selected != null, "chain");
        var (selected, windows, error, time) = pnl.a("FDA");
        Assert.Equal(new[] { Day(10), Day(40) }, windows);
        Assert.Equal(Day(10), selected.Expiry);
        Assert.Null(error);
        Assert.NotEqual(default, time);

        // Switching the window needs no wait, because the chain is already loaded; the selected
        // entry, GetChain and GetBasket all follow the switch at once.
        pnl.SetSymbolAndWindow("FDA", Day(40));
        Assert.Equal(Day(40), pnl.a("FDA").Selected.Expiry);
        Assert.Equal(Day(40), pnl.GetChain("FDA").Expiry);
        Assert.Equal(Day(40), pnl.GetBasket("FDA").Window);
    }

    [Fact]
    public void A_new_chain_records_its_at_the_money_volatilities()
    {
        PutChain("FDB");
        var tm = Manager("FDB");
        tm.GetPnl().SetSymbol("FDB");
        tm.GetPnl().a("FDB");
        // Exactly one sample is expected. It comes from the 10-day expiry's 5000 strike, the
        // nearest to price 5001: call 0.2 and put 0.25 read back as 20 and 25, and the skew is 25
        // minus 20, which is 5.
        Until(() => tm.GetEventLog().ForSymbol("FDB").Count == 1, "vol history point");
        var sample = tm.GetEventLog().ForSymbol("FDB").Single();
        Assert.Equal(20, sample.CallIv(), 6);
        Assert.Equal(25, sample.PutIv(), 6);
        Assert.Equal(5, sample.Skew(), 6);
    }

    [Fact]
    public void A_feed_given_a_period_reloads_the_chain_and_the_volatility_history_by_itself()
    {
        PutChain("FDD");
        var tm = Manager("FDD");
        tm.GetPnl().SetSymbol("FDD");
        // With a one-second period, the rewritten file below has to show up within Until's
        // 8-second limit.
        tm.GetPnl().SetRefreshSeconds(1);
        Until(() => tm.GetPnl().a("FDD").Selected != null && tm.GetEventLog().ForSymbol("FDD").Count > 0, "chain");
        // The replacement has a single expiry at price 6001 with call IV 0.3, so a reload shows as
        // Selected.Price 6001 and a newest volatility sample of 30.
        Put("options/FDD.json", $$"""
            { "symbol": "FDD", "price": 6001, "expiries": [ { "expiry": "{{Day(10)}}", "strikes": [
              { "strike": 6000, "call": { "bid": 50, "ask": 52, "iv": 0.3 }, "put": { "bid": 49, "ask": 51, "iv": 0.35 } } ] } ] }
            """);
        // The reads are the ones the views make; nothing asks for a reload.
        Until(() => tm.GetPnl().a("FDD").Selected?.Price == 6001, "reloaded chain");
        Until(() => tm.GetEventLog().ForSymbol("FDD").LastOrDefault()?.CallIv() == 30, "volatility of the new chain");
    }

    [Fact]
    public void Fractal_history_is_fetched_from_the_stand_in_and_kept()
    {
        // Timestamps are whole UTC days in milliseconds: today is the current time floored to
        // midnight, and the two bars sit two days and one day earlier, closing at 11 and 12.5.
        long day = 86_400_000, today = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / day * day;
        Put("history/FDC/1d", $$"""[ { "ts": {{today - 2 * day}}, "open": 10, "high": 12, "low": 9, "close": 11, "volume": 100 }, { "ts": {{today - day}}, "open": 11, "high": 13, "low": 10, "close": 12.5, "volume": 80 } ]""");
        // The watchlist holds "fdc" in lowercase while the reads use both "FDC" and "fdc", so the
        // cache has to match symbols regardless of case.
        var settings = new AppSettings { Watchlist = new() { "fdc" }, LseApiKey = "key", LseFractalHistory = true };
        var refreshed = 0;
        // Interlocked is used because the refreshed callback can run on a thread other than the
        // one polling the counter.
        Action count = () => Interlocked.Increment(ref refreshed);
        // The callback list is static on FractalCache, so the callback is removed in finally to
        // keep it from outliving this test.
        FractalCache.AddRefreshed(count);
        try
        {
            Assert.Empty(FractalCache.GetBars(new AppSettings(), "FDC", "1d", 30));   // no key: nothing is fetched
            FractalCache.RefreshWatchlist(settings);
            Until(() => refreshed > 0, "history");
            Assert.NotEmpty(FractalCache.GetCachedOrDefault("fdc", day));
            // The interval "86400", given in seconds, reads the same bars as the "1d" file, since
            // one day is 86,400 seconds.
            Assert.Equal(new[] { 11, 12.5 }, FractalCache.GetBars(settings, "FDC", "86400", 30).Select(b => b.Close));
            // After a fetch ShouldFetch is false, and exactly one file for the symbol exists under
            // the redirected config folder.
            Assert.False(FractalCache.ShouldFetch("FDC"));
            Assert.Single(Directory.GetFiles(_home, "*FDC*", SearchOption.AllDirectories));
        }
        finally { FractalCache.RemoveRefreshed(count); }
    }

    [Fact]
    public async Task Outside_the_simulator_the_cluster_bars_request_the_intraday_history_of_their_interval()
    {
        // Bars are 30 minutes long, which is 1,800,000 ms, and the current time is floored to a
        // bar boundary, so the file holds the previous bar and the current one. "1800" below is
        // the same interval in seconds.
        long bar = 1_800_000, now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / bar * bar;
        Put("history/FDE/30min", $$"""[ { "ts": {{now - bar}}, "open": 10, "high": 12, "low": 9, "close": 11, "volume": 100 }, { "ts": {{now}}, "open": 11, "high": 13, "low": 10, "close": 12.5, "volume": 80 } ]""");
        // The simulator is off, which is the case under test, and the two closes must still come
        // from the 30min history file.
        var tm = new TradeManager(new AppSettings { UseSimulator = false, BridgeHost = "127.0.0.1", BridgePort = 1, Watchlist = new() { "FDE" }, LseApiKey = "key", LseFractalHistory = true });
        _open.Add(tm);
        await tm.StartAsync();
        // Until blocks the test thread here, polling while the work StartAsync began loads the
        // history.
        Until(() => tm.GetActivePlan().GetBars("FDE", "1800", 1).Count == 2, "intraday history");
        Assert.Equal(new[] { 11, 12.5 }, tm.GetActivePlan().GetBars("FDE", "1800", 1).Select(b => b.Close));
    }
}
