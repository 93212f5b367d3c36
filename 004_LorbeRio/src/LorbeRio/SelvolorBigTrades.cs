/*
 * Detects large aggregated orders and draws them as bubbles on the price chart. When OnCalculate
 * reaches the last bar, it asks ATAS once for cumulative trades over the look-back. The response
 * is flattened into time-sorted ticks, merged with live prints queued meanwhile, and replayed
 * through a fresh detector to build the big-trade list. After that, OnNewTrade appends each live
 * print and offers it to the same detector, while OnRender filters the list to the visible bars.
 * Fields shared between the data callbacks and rendering are touched under _gate, and changing a
 * detector input rebuilds the detector and replays the stored ticks.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

using System.Drawing;

using Analysis;

using App.Text;

using ATAS.Indicators;

using Flow.Protocol;

using OFT.Rendering.Context;
using OFT.Rendering.Tools;

namespace LorbeRio;

/// <summary>
/// Big Trades indicator.
/// Same-side prints are aggregated by the detector into single orders. An order of at
/// least <see cref="MinVolume"/> contracts, or one holding a print of at least
/// <see cref="SinglePrint"/>, is drawn as a bubble at its price.
/// <para>
/// No socket is opened. History is loaded once from ATAS cumulative trades; live prints
/// then arrive through the normal OnNewTrade callback.
/// </para>
/// </summary>
[DisplayName("SELVOLOR Big Trades")]
[Category("SELVOLOR")]
public sealed class SelvolorBigTrades : Indicator
{
    /// <summary>
    /// Holds the open-order state between Offer calls; it is null from a history request until that
    /// history finishes, and is replaced on every replay.
    /// </summary>
    private SelvolorTradeDetector? _det;
    /// <summary>
    /// _historyDone decides whether a live print is scanned at once or queued; _requested makes the
    /// first request happen once and lets Reload do nothing before it.
    /// </summary>
    private bool _historyDone, _requested;
    /// <summary>
    /// Kept so the response handler can ignore answers to superseded requests.
    /// </summary>
    private CumulativeTradesRequest? _req;
    private RenderFont? _font;

    #region inputs

    private decimal _minVol = 90m;
    [Display(Name = "Min order size", GroupName = "1. Detector", Order = 0,
        Description = "Total contracts for one aggregated order to count.")]
    [Range(1, 100_000)]
    public decimal MinVolume
    {
        get => _minVol;
        // Any detector input change replays every stored tick through a new detector, so the new
        // value applies to history as well as to live prints; values below 1 become 1.
        set { _minVol = Math.Max(1m, value); Rescan(); }
    }

    private decimal _single = 30m;
    [Display(Name = "Single print min", GroupName = "1. Detector", Order = 1,
        Description = "Any single print this size marks the order, whatever its total.")]
    [Range(1, 100_000)]
    public decimal SinglePrint
    {
        get => _single;
        set { _single = Math.Max(1m, value); Rescan(); }
    }

    private int _window = 100;
    [Display(Name = "Window (ms)", GroupName = "1. Detector", Order = 2,
        Description = "Same-side prints closer than this are one order.")]
    [Range(1, 5000)]
    public int WindowMs
    {
        get => _window;
        set { _window = Math.Max(1, value); Rescan(); }
    }

    private int _span = 10;
    [Display(Name = "Max span (ticks)", GroupName = "1. Detector", Order = 3)]
    [Range(1, 200)]
    public int MaxSpanTicks
    {
        get => _span;
        set { _span = Math.Max(1, value); Rescan(); }
    }

    private int _hours = 8;
    [Display(Name = "Look-back (hours)", GroupName = "1. Detector", Order = 4,
        Description = "History loaded from ATAS cumulative trades when the indicator starts.")]
    [Range(1, 72)]
    public int LookbackHours
    {
        get => _hours;
        // A longer or shorter look-back needs different data rather than a replay, so this
        // re-requests history, but only once the first request has been made.
        set { _hours = Math.Clamp(value, 1, 72); Reload(); }
    }

    private Color _buy = Color.FromArgb(233, 185, 73);
    [Display(Name = "Buy colour", GroupName = "2. Display", Order = 0)]
    public Color BuyColor { get => _buy; set { _buy = value; this.RedrawChart(); } }

    private Color _sell = Color.FromArgb(157, 123, 255);
    [Display(Name = "Sell colour", GroupName = "2. Display", Order = 1)]
    public Color SellColor { get => _sell; set { _sell = value; this.RedrawChart(); } }

    private int _minPx = 10, _maxPx = 34;
    [Display(Name = "Min bubble (px)", GroupName = "2. Display", Order = 2)]
    [Range(2, 100)]
    public int MinBubblePx { get => _minPx; set { _minPx = Math.Clamp(value, 2, 100); this.RedrawChart(); } }

    [Display(Name = "Max bubble (px)", GroupName = "2. Display", Order = 3)]
    [Range(4, 200)]
    public int MaxBubblePx { get => _maxPx; set { _maxPx = Math.Clamp(value, 4, 200); this.RedrawChart(); } }

    private bool _labels = true;
    [Display(Name = "Size labels", GroupName = "2. Display", Order = 4)]
    public bool Labels { get => _labels; set { _labels = value; this.RedrawChart(); } }

    #endregion

    private readonly object _gate = new();
    private readonly List<TradeTick> _ticks = new();
    private readonly List<TradeTick> _pendingLive = new();
    /// <summary>
    /// Replaced rather than cleared on each replay; render copies a filtered subset of it while
    /// holding the lock.
    /// </summary>
    private List<BigTrade> _big = new(); // whole session, chart = subset of visible bars (cheap redraw)

    public SelvolorBigTrades() : base(true)
    {
        this.EnableCustomDrawing = true;
        DenyToChangePanel = true;
        DrawAbovePrice = true;

        // Only custom drawing is used, so the default value series is hidden.
        if (DataSeries.Count > 0 && DataSeries[0] is ValueDataSeries series)
        {
            series.IsHidden = true;
            series.VisualType = VisualMode.Hide;
        }
    }

    protected override void OnInitialize()
    {
        SubscribeToDrawingEvents(DrawingLayouts.Final);
    }

    private SelvolorTradeDetector NewDetector()
    {
        // Reads the current field values, so a replay started after a setter change uses the new
        // settings; tick size falls back to 0.25 when the instrument is unknown or reports zero or
        // less.
        var d = new SelvolorTradeDetector
        {
            MinOrderVolume = (double)_minVol,
            SinglePrintVolume = (double)_single,
            WindowMillis = _window,
            MaxSpanTicks = _span,
            TickSize = (double)(InstrumentInfo?.TickSize is > 0m ? InstrumentInfo.TickSize : 0.25m),
        };
        return d;
    }

    /// <summary>
    /// A time whose kind is Local or Unspecified is relabelled as UTC without shifting, so 09:30
    /// Local and 09:30 UTC give the same number; ticks and candle times both pass through here, so
    /// they compare on one scale.
    /// </summary>
    private static long Ms(DateTime t) => new DateTimeOffset(t.Kind == DateTimeKind.Utc ? t : DateTime.SpecifyKind(t, DateTimeKind.Utc)).ToUnixTimeMilliseconds();

    protected override void OnCalculate(int bar, decimal value)
    {
        // Only the last bar triggers the request, so history is fetched once the chart's bars
        // exist and never again from this path.
        if (_requested || bar != CurrentBar - 1 || InstrumentInfo is null)
            return;
        _requested = true;
        RequestHistory();
    }

    private void RequestHistory()
    {
        // After this reset, live prints are queued in _pendingLive until the response arrives.
        lock (_gate)
        {
            _historyDone = false;
            _ticks.Clear();
            _pendingLive.Clear();
            _big = new();
            _det = null;
        }

        try
        {
            _req = new CumulativeTradesRequest(
                DateTime.UtcNow.AddHours(-_hours),
                DateTime.UtcNow,
                0,
                0);
            RequestForCumulativeTrades(_req);
        }
        catch
        {
            // If issuing the request throws, history finishes empty so queued prints are still
            // scanned and later ones are not parked forever.
            lock (_gate)
                FinishHistory(new List<TradeTick>());
        }
    }

    private void Reload()
    {
        if (_requested)
            RequestHistory();
    }

    protected override void OnCumulativeTradesResponse(
        CumulativeTradesRequest request,
        IEnumerable<CumulativeTrade> trades)
    {
        // Only the current request, matched by reference or by id, is accepted, so a response that
        // arrives after Reload has issued a newer request is dropped.
        if (_req is null || (!ReferenceEquals(request, _req) && request.RequestId != _req.RequestId))
            return;

        var ticks = new List<TradeTick>();
        try
        {
            foreach (var trade in trades ?? Enumerable.Empty<CumulativeTrade>())
            {
                // Direction of the aggregate: +1 buy, -1 sell, 0 otherwise; used as the fallback
                // for ticks that carry no direction.
                var volumeDirection =
                    trade.Direction == TradeDirection.Buy ? 1 :
                    trade.Direction == TradeDirection.Sell ? -1 : 0;

                // When individual ticks are present, each positive-volume tick becomes its own
                // print and the aggregate is skipped, so volume is not counted twice.
                if (trade.Ticks is { Count: > 0 })
                {
                    foreach (var tick in trade.Ticks)
                    {
                        if (tick.Volume <= 0m)
                            continue;
                        var d = tick.Direction == TradeDirection.Buy ? 1 :
                            tick.Direction == TradeDirection.Sell ? -1 : volumeDirection;
                        ticks.Add(new TradeTick(StringTable.GetText038(), Ms(tick.Time), (double)tick.Price, (double)tick.Volume, d));
                    }
                    continue;
                }

                // Without ticks, the whole cumulative trade becomes one print at its last price.
                if (trade.Volume > 0m)
                    ticks.Add(new TradeTick(StringTable.GetText038(), Ms(trade.Time), (double)trade.Lastprice, (double)trade.Volume, volumeDirection));
            }

            // Sorted because the detector groups prints by time and FinishHistory treats the last
            // element as the end of history.
            ticks.Sort((c, d) => c.Ts.CompareTo(d.Ts));
        }
        catch
        {
        }

        // Whatever was parsed before an exception is still used.
        lock (_gate)
            FinishHistory(ticks);
        RedrawChart();
    }

    /// <summary>
    /// Must be called while holding _gate; it replaces the tick list, appends queued prints, marks
    /// history done and replays everything.
    /// </summary>
    private void FinishHistory(List<TradeTick> hist)
    {
        _ticks.Clear();
        _ticks.AddRange(hist);

        // ATAS can deliver live trades while the historical package is being built.
        // Keeping the prints newer than the history makes the first scan
        // session-continuous without requiring a separate market-data connection.
        var end = hist.Count > 0 ? hist[^1].Ts : 0L;
        // With history ending at 1000 ms and prints queued at 990 and 1005, only 1005 is appended;
        // 990 is treated as already covered.
        _ticks.AddRange(_pendingLive.Where(t => t.Ts > end));
        _pendingLive.Clear();
        _historyDone = true;
        RescanLocked();
    }

    private void Rescan()
    {
        // Before history is in there is nothing to replay, and FinishHistory will pick up the new
        // values through NewDetector anyway.
        lock (_gate)
            if (_historyDone)
                RescanLocked();
        RedrawChart();
    }

    private void RescanLocked()
    {
        _det = NewDetector();
        var outList = new List<BigTrade>();
        foreach (var t in _ticks)
            if (_det.Offer(t) is { } b)
                outList.Add(b);
        _big = outList;
    }

    protected override void OnNewTrade(MarketDataArg trade)
    {
        if (trade is null || trade.Volume <= 0m)
            return;
        // Unlike history, a live print without a direction stays 0, with no fallback.
        var d = trade.Direction == TradeDirection.Buy ? 1 :
            trade.Direction == TradeDirection.Sell ? -1 : 0;
        var tick = new TradeTick(StringTable.GetText038(), Ms(trade.Time), (double)trade.Price, (double)trade.Volume, d);

        bool changed = false;
        lock (_gate)
        {
            if (!_historyDone)
            {
                // Returning here also skips the redraw; the print is merged by FinishHistory.
                _pendingLive.Add(tick);
                return;
            }

            _ticks.Add(tick);
            // At 3,000,000 ticks the oldest 500,000 are dropped; big trades already found stay in
            // the list, but a later replay sees only the remaining ticks.
            if (_ticks.Count > 3_000_000)
                _ticks.RemoveRange(0, 500_000);

            var b = _det?.Offer(tick);
            if (b is not null)
            {
                _big.Add(b);
                changed = true;
            }
        }

        // Redraw is requested only when a new big trade has been completed.
        if (changed)
            RedrawChart();
    }

    protected override void OnRender(RenderContext dc, DrawingLayouts layout)
    {
        var container = ChartInfo?.PriceChartContainer;
        if (container is null)
            return;

        var firstVisible = FirstVisibleBarNumber;
        var lastVisible = LastVisibleBarNumber;
        if (lastVisible < firstVisible || CurrentBar <= 0)
            return;
        // The last visible bar is capped at the final existing bar index so GetCandle stays in
        // range.
        lastVisible = Math.Min(lastVisible, CurrentBar - 1);
        firstVisible = Math.Max(0, firstVisible);

        var clip = container.Region;
        // Falls back to the whole chart area when the container region has no size.
        if (clip.Width <= 0 || clip.Height <= 0)
            clip = ChartArea;

        List<BigTrade> all;
        lock (_gate)
        {
            // Once the tape has been quiet for three windows, flush the detector's
            // open order so the last one is drawn too.
            if (_det is not null && _ticks.Count > 0 &&
                DateTime.UtcNow - DateTimeOffset.FromUnixTimeMilliseconds(_ticks[^1].Ts).UtcDateTime > TimeSpan.FromMilliseconds(_window * 3))
            {
                // A swept order is added to _big and stays there, so flushing depends on render
                // calls happening, not on a timer; the age check compares wall-clock UTC with the
                // last tick's timestamp.
                if (_det.Sweep() is { } b)
                    _big.Add(b);
            }
        }

        // Time range (UTC ms) of the visible bars; BigTrade.Ts uses the same epoch.
        long xFlo = Ms(GetCandle(firstVisible).Time);
        // The range is half-open, ending at the next bar's start; when the last visible bar is the
        // final bar, there is no upper bound, so the newest trades are kept.
        long xFloHi = lastVisible + 1 < CurrentBar ? Ms(GetCandle(lastVisible + 1).Time) : long.MaxValue;
        lock (_gate)
            all = _big.Where(b => b.Ts >= xFlo && b.Ts < xFloHi).ToList();

        if (all.Count == 0)
            return;

        // Paint-scope bar cache: time(ms) of each visible bar, searched to find a bubble's bar.
        var tByBar = new long[lastVisible - firstVisible + 1];
        // Candle times are expected to rise with the bar index, which the binary search in BarOf
        // relies on.
        for (int i = firstVisible; i <= lastVisible; ++i)
            tByBar[i - firstVisible] = Ms(GetCandle(i).Time);

        int BarOf(long ms)
        {
            // With tByBar [0, 60000, 120000] and ms 90000, the search returns -3, so ~(-3) - 1 = 1
            // and the bar is firstVisible + 1; a time before the first visible bar gives -1 and is
            // skipped.
            var i = Array.BinarySearch(tByBar, ms);
            if (i < 0)
                i = ~i - 1; // largest index with tByBar[e] <= ms
            if (i < 0)
                return -1;
            return firstVisible + i;
        }

        // Reuse the RenderFont across redraws. Creating a font every chart
        // paint forces GDI handle churn, and numeric labels make that visible when
        // idle redraws or strategy callbacks arrive many times per second.
        _font ??= new RenderFont(StringTable.GetText091(), 7f, FontStyle.Bold);

        var labelColor = Color.FromArgb(240, 240, 240);

        // Smaller orders first, so the heaviest rings are painted on top.
        double largest = all.Max(b => b.Volume), max = (double)_minVol, reference = Math.Max(largest, max * 3.0);
        foreach (var b in all.OrderBy(b => b.Volume))
        {
            var bar = BarOf(b.Ts);
            if (bar < firstVisible)
                continue;

            // Bubbles are centred horizontally in the bar and skipped when their price lies more
            // than 40 px beyond the clip region.
            var xc = ChartInfo.GetXByBar(bar, false) + (int)(container.BarsWidth / 2);
            var xp = container.GetYByPrice((decimal)b.Price, false);
            if (xp < clip.Top - 40 || xp > clip.Bottom + 40)
                continue;

            var t = reference <= max ? 0.0 : Math.Sqrt(Math.Clamp((b.Volume - max) / (reference - max), 0.0, 1.0));
            var r = (int)Math.Round((_minPx + t * (_maxPx - _minPx)) / 2.0);
            var c = b.Direction > 0 ? _buy : _sell;
            var rect = new Rectangle(xc - r, xp - r, 2 * r, 2 * r);
            // The fill uses alpha 77 and the outline alpha 242, so overlapping bubbles remain
            // visible through each other.
            dc.FillEllipse(Color.FromArgb(77, c), rect);
            dc.DrawEllipse(new RenderPen(Color.FromArgb(242, c), 1.2f), rect);

            // Labels appear only when the radius is at least 9 px; volumes of 10,000 or more are
            // divided by 1000 before formatting.
            if (_labels && r >= 9)
            {
                var txt = b.Volume >= 10_000 ? (b.Volume / 1000d).ToString(StringTable.GetText092(), System.Globalization.CultureInfo.InvariantCulture) : b.Volume.ToString(StringTable.GetText034(), System.Globalization.CultureInfo.InvariantCulture);
                var fs = dc.MeasureString(txt, _font);
                dc.DrawString(txt, _font, labelColor, xc - fs.Width / 2, xp - fs.Height / 2);
            }
        }
    }
}
