/*
 * Tests of the tools that ToolHost.DispatchTool serves, run against a TradeManager whose state is
 * fed one symbol and eight trades directly, with no connection. Four trades fall on the first day
 * and four exactly one day later, and the tools treat the later day as the current session, so
 * each expected number can be traced by hand. xUnit creates a new instance for every test, so the
 * book, account, position or extra trades one test applies do not carry over to the next.
 */
using System.Text.Json.Nodes;
using Charting;
using Flow.Protocol;
using Flow.Terminal;
using Xunit;
using K = App.Resources.StringTable;

namespace Charting.Tests.Tools;

/// <summary>The market tools over a tape fed through the terminal's state: a prior day and today in NQ.</summary>
public class MarketToolTests
{
    /// <summary>
    /// Day2 is exactly 86,400,000 ms, one day, after Day1.
    /// </summary>
    static readonly long Day1 = new DateTimeOffset(2026, 3, 9, 14, 0, 0, TimeSpan.Zero).ToUnixTimeMilliseconds(), Day2 = Day1 + 86_400_000;
    readonly TradeManager host = new(new AppSettings());

    public MarketToolTests()
    {
        host.GetState().Apply(new SymbolInfo("NQZ6", "NQZ6", "Nasdaq", 0.25, 5, "sim"));
        // Each tuple is time, price, size and side, with 1 and -1 as the two sides.
        foreach ((long ts, double px, double qty, int side) in new[]
        {
            (Day1, 100.0, 1.0, 1), (Day1 + 60_000, 104, 1, 1), (Day1 + 120_000, 98, 1, -1), (Day1 + 180_000, 101, 1, 1),
            (Day2, 102, 1, 1), (Day2 + 30_000, 103, 25, 1), (Day2 + 60_000, 101, 2, -1), (Day2 + 120_000, 105, 1, 1),
        })
            host.GetState().Apply(new TradeTick("NQZ6", ts, px, qty, side));
    }

    /// <summary>
    /// Called without arguments, a tool gets only the symbol NQZ6 under K.kz().
    /// </summary>
    JsonNode Call(string tool, JsonObject args = null) => ToolHost.DispatchTool(host, tool, args ?? new JsonObject { [K.kz()] = "NQZ6" });

    [Fact]
    public void MarketDataGivesLastPriceAndTodaysRange()
    {
        JsonNode r = Call(K.ky());
        // The last print is 105. The open of 102 and the low of 101 come from the second day only,
        // even though the first day's 98 is lower.
        Assert.Equal(105, r[K.lK()]!.GetValue<double>());
        Assert.Equal(102, r["session_open"]!.GetValue<double>());
        Assert.Equal(101, r["session_low"]!.GetValue<double>());
    }

    [Fact]
    public void CandlesCarryTheTapesDelta()
    {
        JsonArray candles = Call(K.Ld(), new JsonObject { [K.kz()] = "NQZ6", [K.Le()] = "1m", [K.Lf()] = 3.0 })["candles"]!.AsArray();
        // Three 1-minute candles of the second day: the 1-lot and 25-lot in the first minute give
        // 26, the 2-lot at 101 gives -2, and the 1-lot at 105 gives 1.
        Assert.Equal([26.0, -2, 1], candles.Select(c => c!["delta"]!.GetValue<double>()));
    }

    [Fact]
    public void SessionLevelsSplitTodayFromThePriorDay()
    {
        JsonNode r = Call(K.LL());
        Assert.Equal(105, r["current"]!["high"]!.GetValue<double>());
        // The prior day's 104, 98 and 101 are the first day's highest, lowest and last prints.
        Assert.Equal([104.0, 98, 101], new[] { "high", "low", "close" }.Select(k => r["prior"]![0]![k]!.GetValue<double>()));
    }

    [Fact]
    public void VolumeProfileFindsThePointOfControl()
    {
        JsonNode r = Call(K.LN(), new JsonObject { [K.kz()] = "NQZ6", [K.LO()] = 1.0 });
        // Total volume 29 is the second day's 1 + 25 + 2 + 1, so the first day's four lots are not
        // counted; 103 holds the 25-lot.
        Assert.Equal(103, r["poc"]!.GetValue<double>());
        Assert.Equal(29, r["total_volume"]!.GetValue<double>());
    }

    [Fact]
    public void BigTradesKeepPrintsOfTheConfiguredSize()
    {
        // Under default settings only the 25-lot is kept, since every other print is 1 or 2 lots.
        JsonNode trade = Assert.Single(Call(K.Lq())["trades"]!.AsArray())!;
        Assert.Equal(25, trade[K.Ut()]!.GetValue<double>());
        Assert.Equal(K.aE(), trade[K.Mm()]!.GetValue<string>());
    }

    [Fact]
    public void FractalStateMeasuresTheRunningLegAgainstTheMedianSwing()
    {
        double[] prices = [10, 12, 11, 15, 13, 14];
        // Six 1-minute trades in ESZ6 form swings of 2, 1, 4 and 2, with a median of 2. The
        // running leg from 13 up to 14 is 1, which gives the expected 0.5.
        for (int i = 0; i < prices.Length; i++) host.GetState().Apply(new TradeTick("ESZ6", Day2 + i * 60_000L, prices[i], 1, 1));

        JsonNode r = Call(K.Lg(), new JsonObject { [K.kz()] = "ESZ6", [K.Le()] = "1m", [K.LJ()] = 1.0 });

        Assert.Equal("up", r["direction"]!.GetValue<string>());
        Assert.Equal(13, r["leg_start"]![K.Fe()]!.GetValue<double>());
        Assert.Equal(0.5, r["leg_vs_median"]!.GetValue<double>());
    }

    [Fact]
    public void BookSumsTheRequestedDepth()
    {
        host.GetState().Apply(new BookSnapshot("NQZ6", Day2, [new Level(104.75, 5), new Level(104.5, 7)], [new Level(105, 2), new Level(105.25, 9)]));
        // With a depth of 1, only the best level on each side is summed, giving 5 and 2 rather
        // than 12 and 11.
        JsonNode r = Call(K.LB(), new JsonObject { [K.kz()] = "NQZ6", [K.LC()] = 1.0 });
        Assert.Equal([5.0, 2], new[] { r[K.MB()]!.GetValue<double>(), r[K.Mb()]!.GetValue<double>() });
    }

    [Fact]
    public void AccountsListTheOpenPositionsOnly()
    {
        host.GetState().Apply(new AccountUpdate("A1", "Sim one", 50_000, "USD", 120, 0));
        host.GetState().Apply(new PositionUpdate("A1", "NQZ6", 2, 104, 120, Day2));
        // The zero-quantity ESZ6 position must be left out, leaving the single NQZ6 position of 2.
        host.GetState().Apply(new PositionUpdate("A1", "ESZ6", 0, 0, 0, Day2));
        JsonNode account = Call(K.LV(), new JsonObject { [K.LW()] = "A1" })[K.lQ()]![0]!;
        Assert.Equal(2, Assert.Single(account[K.mY()]!.AsArray())![K.Ut()]!.GetValue<double>());
    }

    [Fact]
    public void UnknownSymbolIsRefusedWithTheKnownOnes()
    {
        // CL has no symbol info and no trades, and the error message has to name the symbols that
        // are known.
        var error = Assert.Throws<ToolHost.ToolException>(() => Call(K.ky(), new JsonObject { [K.kz()] = "CL" }));
        Assert.Contains("NQZ6", error.Message);
    }
}
