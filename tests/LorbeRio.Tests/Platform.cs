/*
 * Builds one NQZ6 setup: a TradingManager with account SIM1 and a 50,000 balance, and a one-minute
 * Chart wired to it. It then feeds 30 buy prints, one per minute, so each minute makes one bar,
 * and step sets how much each bar's price rises.
 */
using ATAS.DataFeedsCore;
using ATAS.Indicators;

namespace LorbeRio.Tests;

/// <summary>Test helper: one NQZ6 one-minute chart on the platform stand-in, with 30 minutes of prints from 21000 up.</summary>
sealed class Platform
{
    public readonly TradingManager Trading;
    public readonly Chart Chart;
    /// <summary>
    /// UtcNow is floored to the whole minute and 30 minutes are taken off. At 10:07:42 this gives
    /// 09:37, so the prints cover 09:37 through 10:06.
    /// </summary>
    public readonly DateTime Start = new DateTime(DateTime.UtcNow.Ticks - DateTime.UtcNow.Ticks % TimeSpan.TicksPerMinute, DateTimeKind.Utc).AddMinutes(-30);

    public Platform(int step = 1)
    {
        var sec = new Security { Code = "NQZ6", Instrument = "NQ", Exchange = "CME", TickSize = 0.25m, TickCost = 5m };
        Trading = new TradingManager(sec, new Portfolio { AccountID = "SIM1", Balance = 50_000, Currency = "USD" });
        Chart = new Chart(new InstrumentInfo { Instrument = "NQZ6", Exchange = "CME", TickSize = 0.25m }, TimeSpan.FromMinutes(1), Trading);
        for (int i = 0; i < 30; i++)
            Chart.NewTrade(Start.AddMinutes(i), 21000 + i * step, 1, TradeDirection.Buy);
    }
}
