using Flow.Protocol;
using Xunit;

namespace LorbeRio.Tests;

public class BigTradesTests
{
    [Fact]
    public void Big_orders_are_found_in_a_print_stream()
    {
        var det = new SelvolorTradeDetector { MinOrderVolume = 90, SinglePrintVolume = 30, WindowMillis = 100, MaxSpanTicks = 10, TickSize = 0.25 };
        var found = new List<BigTrade>();
        void Feed(long ts, double px, double qty, int side) { if (det.Offer(new TradeTick("NQ", ts, px, qty, side)) is { } b) found.Add(b); }

        // a buy sweep over four prices, 40 ms apart: one order of 100 at its average price
        for (int i = 0; i < 4; i++) Feed(1_000 + i * 40, 100 + i * 0.25, 25, 1);
        // small sells: 5 × 10, none of 30 or more, 50 in all
        for (int i = 0; i < 5; i++) Feed(2_000 + i * 20, 101, 10, -1);
        // a single print of 35 on its own
        Feed(3_000, 99.5, 35, -1);
        // buys too far apart in time (150 ms) or in price (beyond 10 ticks) are separate small orders
        Feed(4_000, 100, 20, 1); Feed(4_150, 100, 20, 1); Feed(4_200, 103, 20, 1);
        Assert.Null(det.Sweep());

        Assert.Equal(new[] { new BigTrade(1_000, 100.375, 100, 1), new BigTrade(3_000, 99.5, 35, -1) }, found);
    }
}
