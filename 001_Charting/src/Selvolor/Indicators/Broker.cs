using System;
using System.Collections.Generic;

namespace Selvolor.Indicators;

/// <summary>A closed round trip of a strategy.</summary>
public sealed record StrategyTrade(int EntryBar, int ExitBar, int Qty, double EntryPrice, double ExitPrice, double Pnl, string Tag);

/// <summary>
/// Simulated account behind a Strategy: position, average price, profit and the stop/target
/// brackets. The runner moves it bar by bar and price by price (SetBar, OnPrice).
/// </summary>
public sealed class Broker
{
    private readonly List<StrategyTrade> trades = new();
    private int position, barIndex, entryBar, stopTicks, targetTicks;
    private double avgPrice, closedPnl, lastPrice, stopPrice = double.NaN, targetPrice = double.NaN;
    private long timestamp;

    /// <summary>Tick size and tick value of the instrument; a tick of 0 counts prices as points worth 1.</summary>
    internal double TickSize, TickValue;

    private double PointValue => TickSize > 0 && TickValue > 0 ? TickValue / TickSize : 1;

    public int PositionSize() => position;
    public double AveragePrice() => position != 0 ? avgPrice : double.NaN;
    public double OpenProfit() => position != 0 ? position * (lastPrice - avgPrice) * PointValue : 0;
    public double ClosedProfit() => closedPnl;
    public double EquityValue() => closedPnl + OpenProfit();
    public int BarIndex() => barIndex;
    public long Timestamp() => timestamp;
    public double LastTradePrice() => lastPrice;
    public IReadOnlyList<StrategyTrade> Trades() => trades;
    public int EntryBar() => entryBar;

    /// <summary>Adds qty (negative: sell) at the last price; an order against the position closes it first.</summary>
    public void Enter(int qty, string tag)
    {
        if (qty == 0) return;
        if (position != 0 && Math.Sign(position) != Math.Sign(qty)) FlattenAll(tag);
        if (position == 0) { entryBar = barIndex; avgPrice = lastPrice; }
        else avgPrice = (avgPrice * position + lastPrice * qty) / (position + qty);
        position += qty;
        UpdateBrackets();
    }

    /// <summary>Closes the whole position at the last price and drops the brackets.</summary>
    public void FlattenAll(string tag)
    {
        if (position != 0)
        {
            double pnl = OpenProfit();
            trades.Add(new StrategyTrade(entryBar, barIndex, position, avgPrice, lastPrice, pnl, tag));
            closedPnl += pnl;
            position = 0;
        }
        CancelAll(true);
    }

    /// <summary>Drops working orders; the stop and target go too when includeBrackets is set.</summary>
    public void CancelAll(bool includeBrackets)
    {
        if (includeBrackets) stopPrice = targetPrice = double.NaN;
    }

    public void SetStopTicks(int ticks) => stopTicks = ticks;
    public void SetTargetTicks(int ticks) => targetTicks = ticks;

    /// <summary>Places the stop and target at their tick distances from the average price; 0 ticks = none.</summary>
    public void UpdateBrackets()
    {
        if (position == 0) { stopPrice = targetPrice = double.NaN; return; }
        double tick = TickSize > 0 ? TickSize : 1, side = Math.Sign(position);
        stopPrice = stopTicks > 0 ? avgPrice - side * stopTicks * tick : double.NaN;
        targetPrice = targetTicks > 0 ? avgPrice + side * targetTicks * tick : double.NaN;
    }

    internal void SetBar(int index) => barIndex = index;

    /// <summary>A new trade price: the stop or target that it reaches closes the position.</summary>
    internal void OnPrice(long time, double price)
    {
        timestamp = time;
        lastPrice = price;
        if (position > 0 && price <= stopPrice || position < 0 && price >= stopPrice) FlattenAll("stop");
        else if (position > 0 && price >= targetPrice || position < 0 && price <= targetPrice) FlattenAll("target");
    }
}
