global using GroupStats = Charting.BreakdownRow;

namespace Charting;

/// <summary>
/// Journal statistics of one group of trades (also named GroupStats): count, wins, net result,
/// average win, average loss (negative), average trade and average R (null without R values).
/// </summary>
public sealed record BreakdownRow(string Key, int Count, int Wins, double Net, double AvgWin, double AvgLoss, double AvgTrade, double? AvgR)
{
    /// <summary>Share of winning trades, 0..1.</summary>
    public double WinRate => Count > 0 ? (double)Wins / Count : 0;
    public int TradeCount => Count;
    public double NetPnl => Net;
    public double Expectancy => AvgTrade;
    public double? AverageR => AvgR;

    public string a() => Key;
    public double C() => Net;
    /// <summary>Sum of the winning trades.</summary>
    public double GrossProfit() => AvgWin * Wins;
    /// <summary>Sum of the losing trades (negative).</summary>
    public double GrossLoss() => Net - GrossProfit();
}
