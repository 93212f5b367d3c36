// Stand-in for the platform's chart (the host that loads indicators): it keeps the candles of one instrument,
// the prints and the book fed to it, and calls the indicators' callbacks as the platform would.
using System.Drawing;
using ATAS.DataFeedsCore;
using OFT.Rendering.Context;

namespace ATAS.Indicators;

public sealed class Chart
{
    private readonly List<IndicatorCandle> _candles = new();
    private readonly List<MarketDataArg> _prints = new();
    private readonly List<Indicator> _indicators = new();
    private readonly object _gate = new();
    private readonly TimeSpan _bar;

    public Chart(InstrumentInfo instrument, TimeSpan barLength, TradingManager trading = null)
    {
        InstrumentInfo = instrument;
        Trading = trading;
        _bar = barLength;
        ChartInfo = new ChartInfo(this);
    }

    public InstrumentInfo InstrumentInfo { get; }
    public TradingManager Trading { get; }
    public ChartInfo ChartInfo { get; }
    public MarketDepthInfo Depth { get; } = new();
    public Rectangle Area { get; set; } = new(0, 0, 1200, 600);
    public Rectangle Region => new(Area.Left, Area.Top, Area.Width - 60, Area.Height - 20);
    public int VisibleBars { get; set; } = 120;
    public int Count { get { lock (_gate) return _candles.Count; } }
    internal int FirstVisibleBar => Math.Max(0, Count - VisibleBars);

    internal IndicatorCandle Candle(int bar) { lock (_gate) return bar >= 0 && bar < _candles.Count ? _candles[bar] : null; }

    internal (decimal Lo, decimal Hi) VisibleRange()
    {
        lock (_gate)
        {
            var vis = _candles.Skip(FirstVisibleBar).Where(c => c.Close > 0).ToList();
            return vis.Count == 0 ? (0m, 0m) : (vis.Min(c => c.Low), vis.Max(c => c.High));
        }
    }

    public void Add(Indicator indicator)
    {
        lock (_gate) _indicators.Add(indicator);
        indicator.Attach(this);
    }

    public void Remove(Indicator indicator)
    {
        lock (_gate) _indicators.Remove(indicator);
        indicator.Detach();
    }

    private Indicator[] Indicators() { lock (_gate) return _indicators.ToArray(); }

    /// <summary>A print: it builds the candles, moves the trading manager's price and reaches every indicator.</summary>
    public void NewTrade(DateTime utc, decimal price, decimal volume, TradeDirection direction)
    {
        var t = new MarketDataArg { Time = utc, Price = price, Volume = volume, Direction = direction, DataType = MarketDataType.Trade };
        int bar;
        lock (_gate)
        {
            var start = new DateTime(utc.Ticks - utc.Ticks % _bar.Ticks, DateTimeKind.Utc);
            if (_candles.Count == 0 || _candles[^1].Time < start) _candles.Add(new IndicatorCandle { Time = start });
            _candles[^1].Add(t);
            _prints.Add(t);
            bar = _candles.Count - 1;
        }
        Trading?.SetPrice(price, utc);
        foreach (var i in Indicators())
        {
            i.Trade(t);
            i.Calculate(bar, price);
        }
    }

    public void BestBidAsk(MarketDataType side, decimal price, decimal volume)
    {
        var d = new MarketDataArg { Time = DateTime.UtcNow, Price = price, Volume = volume, DataType = side };
        foreach (var i in Indicators()) i.BestBidAsk(d);
    }

    /// <summary>One book level; volume 0 removes it.</summary>
    public void DepthChanged(MarketDataType side, decimal price, decimal volume)
    {
        var d = new MarketDataArg { Time = DateTime.UtcNow, Price = price, Volume = volume, DataType = side };
        Depth.Set(d);
        foreach (var i in Indicators()) i.Depths(new[] { d });
    }

    /// <summary>One frame: every indicator draws into a fresh context.</summary>
    public RenderContext Render()
    {
        var dc = new RenderContext();
        foreach (var i in Indicators()) i.Render(dc);
        return dc;
    }

    /// <summary>The stored prints in the request's span, consecutive same-side prints at one time joined into one trade.</summary>
    internal List<CumulativeTrade> CumulativeTrades(CumulativeTradesRequest r)
    {
        var list = new List<CumulativeTrade>();
        lock (_gate)
            foreach (var p in _prints.Where(p => p.Time >= r.From && p.Time <= r.To))
            {
                var last = list.Count > 0 ? list[^1] : null;
                if (last == null || last.Time != p.Time || last.Direction != p.Direction)
                    list.Add(last = new CumulativeTrade { Time = p.Time, Direction = p.Direction });
                last.Ticks.Add(p);
                last.Volume += p.Volume;
                last.Lastprice = p.Price;
            }
        return list.Where(c => (r.MinVolume <= 0 || c.Volume >= r.MinVolume) && (r.MaxVolume <= 0 || c.Volume <= r.MaxVolume)).ToList();
    }
}
