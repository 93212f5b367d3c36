// Stand-in for the Quantower platform API (TradingPlatform.BusinessLayer): symbols, their live trades, quotes
// and book, and the tick and bar history kept from every trade pushed in. PushLast/PushQuote/PushBook play the
// data connection's part.
namespace TradingPlatform.BusinessLayer;

public enum SymbolType { Futures, Equities }
public enum FutureContractType { Specified, Continuous }
public enum AggressorFlag { NotSet, Buy, Sell }
public enum HistoryType { Last }
public enum AggregateMethod { ByPriceLVL }
public enum ConnectionState { Disconnected, Connected }

public sealed class Connection(string id, string name, string vendorName)
{
    public string Id { get; } = id;
    public string Name { get; } = name;
    public string VendorName { get; } = vendorName;
    public ConnectionState State { get; set; } = ConnectionState.Connected;
}

public sealed class Last(DateTime time, double price, double size, AggressorFlag aggressorFlag)
{
    public DateTime Time { get; } = time;
    public double Price { get; } = price;
    public double Size { get; } = size;
    public AggressorFlag AggressorFlag { get; } = aggressorFlag;
}

public sealed class Quote(DateTime time, double bid, double bidSize, double ask, double askSize)
{
    public DateTime Time { get; } = time;
    public double Bid { get; } = bid;
    public double BidSize { get; } = bidSize;
    public double Ask { get; } = ask;
    public double AskSize { get; } = askSize;
}

public sealed record Level2Item(double Price, double Size);

public delegate void LastHandler(Symbol symbol, Last last);
public delegate void QuoteHandler(Symbol symbol, Quote quote);
public delegate void Level2Handler(Symbol symbol, Level2Item[] bids, Level2Item[] asks);

public sealed class Period(TimeSpan duration)
{
    public static readonly Period MIN1 = new(TimeSpan.FromMinutes(1)), MIN5 = new(TimeSpan.FromMinutes(5)),
        MIN15 = new(TimeSpan.FromMinutes(15)), HOUR1 = new(TimeSpan.FromHours(1)), DAY1 = new(TimeSpan.FromDays(1));
    public TimeSpan Duration { get; } = duration;
}

public abstract class HistoryItem
{
    public DateTime TimeLeft { get; init; }
    public long TicksLeft => TimeLeft.Ticks;
}

public sealed class HistoryItemLast : HistoryItem
{
    public double Price { get; init; }
    public double Volume { get; init; }
    public AggressorFlag AggressorFlag { get; init; }
}

public sealed class HistoryItemBar : HistoryItem
{
    public double Open { get; init; }
    public double High { get; set; }
    public double Low { get; set; }
    public double Close { get; set; }
    public double Volume { get; set; }
}

public sealed class HistoricalData(List<HistoryItem> items) : IEnumerable<HistoryItem>, IDisposable
{
    public IEnumerator<HistoryItem> GetEnumerator() => items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    public void Dispose() => items.Clear();
}

public sealed class GetLevel2ItemsParameters
{
    public AggregateMethod AggregateMethod { get; set; }
    public int LevelsCount { get; set; }
    /// <summary>
    /// Ignored in this stub, so the sizes are always per level and never running totals. In
    /// Quantower, setting this gives cumulative sizes.
    /// </summary>
    public bool CalculateCumulative { get; set; }
}

public sealed class DepthOfMarketAggregatedCollections(Level2Item[] bids, Level2Item[] asks)
{
    public Level2Item[] Bids { get; } = bids;
    public Level2Item[] Asks { get; } = asks;
}

public sealed class DepthOfMarket
{
    private Level2Item[] _bids = [], _asks = [];

    internal void Set(Level2Item[] bids, Level2Item[] asks)
    {
        _bids = bids.GroupBy(l => l.Price).Select(g => new Level2Item(g.Key, g.Sum(l => l.Size))).OrderByDescending(l => l.Price).ToArray();
        _asks = asks.GroupBy(l => l.Price).Select(g => new Level2Item(g.Key, g.Sum(l => l.Size))).OrderBy(l => l.Price).ToArray();
    }

    /// <summary>The best <see cref="GetLevel2ItemsParameters.LevelsCount"/> levels each side, sizes summed per price.</summary>
    public DepthOfMarketAggregatedCollections GetDepthOfMarketAggregatedCollections(GetLevel2ItemsParameters p)
        => new(_bids.Take(p.LevelsCount).ToArray(), _asks.Take(p.LevelsCount).ToArray());
}

public sealed class Symbol(string name, string root, Connection connection)
{
    private readonly List<HistoryItemLast> _ticks = new();

    public string Id { get; } = name + "@" + connection?.Id;
    public string Name { get; } = name;
    public string Root { get; } = root;
    public string Description { get; set; }
    public Connection Connection { get; } = connection;
    public string ConnectionId => Connection?.Id;
    public SymbolType SymbolType { get; set; } = SymbolType.Futures;
    public FutureContractType FutureContractType { get; set; }
    public DateTime ExpirationDate { get; set; }
    public double TickSize { get; set; }
    /// <summary>Money value of one tick.</summary>
    public double TickCost { get; set; }
    public double Last { get; private set; }
    public double Bid { get; private set; }
    public double Ask { get; private set; }
    public double BidSize { get; private set; }
    public double AskSize { get; private set; }
    public double Volume { get; private set; }
    public double OpenInterest { get; set; }
    public DepthOfMarket DepthOfMarket { get; } = new();

    public event LastHandler NewLast;
    public event QuoteHandler NewQuote;
    public event Level2Handler NewLevel2;

    /// <summary>
    /// The price argument is ignored, so one tick size and one tick cost apply at every price. In
    /// Quantower, symbols can have tick sizes that depend on the price.
    /// </summary>
    public double GetTickSize(double price) => TickSize;
    public double GetTickCost(double price) => TickCost;

    /// <summary>A trade on the exchange: kept in the history, sent to listeners, and working orders are matched against it.</summary>
    public void PushLast(double price, double size, AggressorFlag aggressor, DateTime utc)
    {
        lock (_ticks) _ticks.Add(new HistoryItemLast { TimeLeft = utc, Price = price, Volume = size, AggressorFlag = aggressor });
        Last = price;
        Volume += size;
        NewLast?.Invoke(this, new Last(utc, price, size, aggressor));
        Core.Instance.Match(this);
    }

    public void PushQuote(double bid, double bidSize, double ask, double askSize, DateTime utc)
    {
        (Bid, BidSize, Ask, AskSize) = (bid, bidSize, ask, askSize);
        NewQuote?.Invoke(this, new Quote(utc, bid, bidSize, ask, askSize));
    }

    public void PushBook(Level2Item[] bids, Level2Item[] asks)
    {
        DepthOfMarket.Set(bids, asks);
        NewLevel2?.Invoke(this, bids, asks);
    }

    /// <summary>
    /// Only trades pushed in through PushLast are returned, and the history type is ignored.
    /// Quantower loads history from the connection.
    /// </summary>
    public HistoricalData GetTickHistory(HistoryType type, DateTime from, DateTime to)
    {
        lock (_ticks) return new(_ticks.Where(t => t.TimeLeft >= from && t.TimeLeft < to).ToList<HistoryItem>());
    }

    /// <summary>Bars of the period built from the trades kept, each opening at a multiple of the period.</summary>
    public HistoricalData GetHistory(Period period, HistoryType type, DateTime from, DateTime to)
    {
        var bars = new List<HistoryItem>();
        HistoryItemBar bar = null;
        long span = period.Duration.Ticks;
        foreach (HistoryItemLast t in GetTickHistory(type, from, to).OrderBy(t => t.TicksLeft))
        {
            var start = new DateTime(t.TicksLeft - t.TicksLeft % span, DateTimeKind.Utc);
            if (bar is null || bar.TimeLeft != start)
                bars.Add(bar = new HistoryItemBar { TimeLeft = start, Open = t.Price, High = t.Price, Low = t.Price });
            bar.High = Math.Max(bar.High, t.Price);
            bar.Low = Math.Min(bar.Low, t.Price);
            bar.Close = t.Price;
            bar.Volume += t.Volume;
        }
        return new(bars);
    }
}
