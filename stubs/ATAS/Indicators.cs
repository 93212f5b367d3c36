// Stand-in for the platform's indicator API (ATAS.Indicators): the Indicator base class with the members and
// callbacks the indicators use, candles, market data and cumulative-trade requests. Chart (Chart.cs) plays the
// platform's part and drives them.
using System.Drawing;
using ATAS.DataFeedsCore;
using OFT.Rendering.Context;

namespace ATAS.Indicators;

public enum TradeDirection { Between, Buy, Sell }
public enum MarketDataType { Trade, Bid, Ask }
public enum VisualMode { Line, Hide, OnlyValueOnAxis }
public enum DrawingLayouts { None, Final }

public sealed class MarketDataArg
{
    public DateTime Time { get; set; }
    public decimal Price { get; set; }
    public decimal Volume { get; set; }
    public TradeDirection Direction { get; set; }
    public MarketDataType DataType { get; set; }
}

public sealed class PriceVolumeInfo
{
    public decimal Price { get; set; }
    public decimal Ask { get; set; }
    public decimal Bid { get; set; }
}

public sealed class IndicatorCandle
{
    private readonly SortedDictionary<decimal, PriceVolumeInfo> _levels = new();
    public DateTime Time { get; set; }
    public decimal Open { get; set; }
    public decimal High { get; set; }
    public decimal Low { get; set; }
    public decimal Close { get; set; }
    public decimal Volume { get; set; }

    public IEnumerable<PriceVolumeInfo> GetAllPriceLevels() { lock (_levels) return _levels.Values.ToArray(); }

    internal void Add(MarketDataArg t)
    {
        if (Volume == 0 && Open == 0) Open = High = Low = t.Price;
        High = Math.Max(High, t.Price);
        Low = Math.Min(Low, t.Price);
        Close = t.Price;
        Volume += t.Volume;
        lock (_levels)
        {
            if (!_levels.TryGetValue(t.Price, out var l)) _levels[t.Price] = l = new PriceVolumeInfo { Price = t.Price };
            if (t.Direction == TradeDirection.Buy) l.Ask += t.Volume;
            else if (t.Direction == TradeDirection.Sell) l.Bid += t.Volume;
        }
    }
}

public sealed class CumulativeTradesRequest
{
    private static int _next;
    public CumulativeTradesRequest(DateTime from, DateTime to, decimal minVolume, decimal maxVolume)
    {
        From = from; To = to; MinVolume = minVolume; MaxVolume = maxVolume;
        RequestId = Interlocked.Increment(ref _next);
    }
    public int RequestId { get; }
    public DateTime From { get; }
    public DateTime To { get; }
    public decimal MinVolume { get; }
    public decimal MaxVolume { get; }
}

public sealed class CumulativeTrade
{
    public DateTime Time { get; set; }
    public decimal Lastprice { get; set; }
    public decimal Volume { get; set; }
    public TradeDirection Direction { get; set; }
    public List<MarketDataArg> Ticks { get; } = new();
}

public sealed class InstrumentInfo
{
    public string Instrument { get; set; }
    public string Exchange { get; set; }
    public decimal TickSize { get; set; }
}

public sealed class ColorsStore
{
    public Color BaseBackgroundColor { get; set; } = Color.Black;
}

public sealed class PriceChartContainer
{
    private readonly Chart _chart;
    internal PriceChartContainer(Chart chart) => _chart = chart;
    public Rectangle Region => _chart.Region;
    public int BarsWidth => Math.Max(1, Region.Width / _chart.VisibleBars);

    /// <summary>Maps a price linearly onto the region between the lowest low and highest high of the visible bars.</summary>
    public int GetYByPrice(decimal price, bool _)
    {
        var (lo, hi) = _chart.VisibleRange();
        if (hi <= lo) return Region.Top + Region.Height / 2;
        return Region.Bottom - (int)Math.Round((price - lo) / (hi - lo) * Region.Height);
    }
}

public sealed class ChartInfo
{
    private readonly Chart _chart;
    internal ChartInfo(Chart chart) { _chart = chart; PriceChartContainer = new PriceChartContainer(chart); }
    public string ChartType { get; set; } = "TimeFrame";
    public PriceChartContainer PriceChartContainer { get; }
    public ColorsStore ColorsStore { get; } = new();
    public int GetXByBar(int bar, bool _) => _chart.Region.Left + (bar - _chart.FirstVisibleBar) * PriceChartContainer.BarsWidth;
}

public sealed class MarketDepthInfo
{
    private readonly Dictionary<(MarketDataType, decimal), decimal> _book = new();
    public IEnumerable<MarketDataArg> GetMarketDepthSnapshot()
    {
        lock (_book) return _book.Select(kv => new MarketDataArg { DataType = kv.Key.Item1, Price = kv.Key.Item2, Volume = kv.Value }).ToArray();
    }
    internal void Set(MarketDataArg d)
    {
        lock (_book)
        {
            if (d.Volume > 0) _book[(d.DataType, d.Price)] = d.Volume;
            else _book.Remove((d.DataType, d.Price));
        }
    }
}

public interface IDataSeries { }

public sealed class ValueDataSeries : IDataSeries
{
    public bool IsHidden { get; set; }
    public VisualMode VisualType { get; set; }
}

public abstract class Indicator
{
    private Chart _chart;

    /// <summary>
    /// The useCandles argument is ignored, so the first series is always a ValueDataSeries. In
    /// ATAS, passing true gives the indicator a candle series instead.
    /// </summary>
    protected Indicator(bool useCandles = false) => DataSeries.Add(new ValueDataSeries());

    public List<IDataSeries> DataSeries { get; } = new();
    public bool EnableCustomDrawing { get; set; }
    public bool DenyToChangePanel { get; set; }
    public bool DrawAbovePrice { get; set; }

    protected ITradingManager TradingManager => _chart?.Trading;
    protected InstrumentInfo InstrumentInfo => _chart?.InstrumentInfo;
    protected ChartInfo ChartInfo => _chart?.ChartInfo;
    protected MarketDepthInfo MarketDepthInfo => _chart?.Depth;
    protected int CurrentBar => _chart?.Count ?? 0;
    protected int FirstVisibleBarNumber => _chart?.FirstVisibleBar ?? 0;
    /// <summary>
    /// Always the last bar on the chart, whatever the scroll position. In ATAS this follows the
    /// bars actually on screen.
    /// </summary>
    protected int LastVisibleBarNumber => (_chart?.Count ?? 0) - 1;
    protected Rectangle ChartArea => _chart?.Area ?? Rectangle.Empty;

    protected IndicatorCandle GetCandle(int bar) => _chart.Candle(bar);
    /// <summary>The stand-in draws a frame whenever Chart.Render is called, so there is nothing to ask for.</summary>
    public void RedrawChart() { }
    /// <summary>
    /// Empty in this stub, so the layouts asked for have no effect, and Render always passes
    /// DrawingLayouts.Final. In ATAS, OnRender is called only for the layouts the indicator
    /// subscribed to here.
    /// </summary>
    protected void SubscribeToDrawingEvents(DrawingLayouts layouts) { }

    protected void RecalculateValues()
    {
        var chart = _chart ?? throw new InvalidOperationException("indicator is not on a chart");
        for (int i = 0; i < chart.Count; i++) OnCalculate(i, chart.Candle(i).Close);
    }

    protected void RequestForCumulativeTrades(CumulativeTradesRequest request)
    {
        var chart = _chart ?? throw new InvalidOperationException("indicator is not on a chart");
        var trades = chart.CumulativeTrades(request);
        Task.Run(() => OnCumulativeTradesResponse(request, trades));
    }

    protected virtual void OnInitialize() { }
    protected abstract void OnCalculate(int bar, decimal value);
    protected virtual void OnDispose() { }
    protected virtual void OnRender(RenderContext context, DrawingLayouts layout) { }
    protected virtual void OnNewTrade(MarketDataArg trade) { }
    protected virtual void OnBestBidAskChanged(MarketDataArg depth) { }
    protected virtual void MarketDepthChanged(MarketDataArg depth) { }
    protected virtual void MarketDepthsChanged(IEnumerable<MarketDataArg> depths) { foreach (var d in depths) MarketDepthChanged(d); }
    protected virtual void OnCumulativeTradesResponse(CumulativeTradesRequest request, IEnumerable<CumulativeTrade> cumulativeTrades) { }
    protected virtual void OnNewOrder(Order order) { }
    protected virtual void OnOrderChanged(Order order) { }
    protected virtual void OnOrderRegisterFailed(Order order, string message) { }
    protected virtual void OnOrderCancelFailed(Order order, string message) { }
    protected virtual void OnOrderModifyFailed(Order order, Order newOrder, string error) { }
    protected virtual void OnNewMyTrade(MyTrade myTrade) { }
    protected virtual void OnPositionChanged(Position position) { }

    // ── the platform's side: Chart calls these ──
    internal void Attach(Chart chart)
    {
        _chart = chart;
        // OnOrderCancelFailed and OnOrderModifyFailed are never subscribed, so they never fire in
        // this stub. ATAS calls them when a cancel or a modify is rejected.
        if (chart.Trading is { } t)
        {
            t.NewOrder += OnNewOrder;
            t.OrderChanged += OnOrderChanged;
            t.OrderRegisterFailed += OnOrderRegisterFailed;
            t.NewMyTrade += OnNewMyTrade;
            t.PositionChanged += OnPositionChanged;
        }
        OnInitialize();
        RecalculateValues();
    }

    internal void Detach()
    {
        if (_chart?.Trading is { } t)
        {
            t.NewOrder -= OnNewOrder;
            t.OrderChanged -= OnOrderChanged;
            t.OrderRegisterFailed -= OnOrderRegisterFailed;
            t.NewMyTrade -= OnNewMyTrade;
            t.PositionChanged -= OnPositionChanged;
        }
        OnDispose();
        _chart = null;
    }

    internal void Calculate(int bar, decimal value) => OnCalculate(bar, value);
    internal void Trade(MarketDataArg t) => OnNewTrade(t);
    internal void BestBidAsk(MarketDataArg d) => OnBestBidAskChanged(d);
    internal void Depths(IEnumerable<MarketDataArg> d) => MarketDepthsChanged(d);
    internal void Render(RenderContext context) => OnRender(context, DrawingLayouts.Final);
}
