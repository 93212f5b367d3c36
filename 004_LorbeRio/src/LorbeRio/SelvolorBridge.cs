/*
 * An ATAS chart indicator links the chart's instrument to a shared bridge registry. Once
 * instrument info exists it registers itself, then passes trades, best bid/ask, order, fill and
 * position events to whatever BridgeRegistry.Current() returns. The registry can pull history back
 * through Bars, PriceLevels and the asynchronous Trades call. Trades parks a TaskCompletionSource
 * in _pending until OnCumulativeTradesResponse, a 90-second timeout or disposal completes it.
 * Depth handlers update the book fields and raise BookDirty, and OnRender draws a one-line status.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Drawing;
using Analysis;
using App.Text;
using ATAS.DataFeedsCore;
using ATAS.Indicators;
using Flow.Protocol;
using OFT.Rendering.Context;
using OFT.Rendering.Tools;

namespace LorbeRio;

[DisplayName("SELVOLOR Bridge")]
[Category("SELVOLOR")]
public sealed class SelvolorBridge : Indicator
{
    /// <summary>
    /// True only after BridgeRegistry.Register succeeds; it is cleared when the resolved key
    /// changes and on dispose, which lets OnCalculate register again.
    /// </summary>
    private bool _registered;
    /// <summary>
    /// Outstanding history requests keyed by the request object; TryRemove before completion means
    /// only one of response or timeout takes an entry.
    /// </summary>
    private readonly ConcurrentDictionary<CumulativeTradesRequest, TaskCompletionSource<List<BridgeBackend.Trade>>> _pending = new();

    [Display(Name = "Port", GroupName = "1. Terminal link", Order = 0)]
    public int Port { get; set; } = Flow.Protocol.ProtocolInfo.DefaultPort;

    [Display(Name = "Token (same as terminal settings)", GroupName = "1. Terminal link", Order = 1)]
    public string Token { get; set; } = StringTable.GetText046();

    [Display(Name = "Max qty per order", GroupName = "2. Risk", Order = 0), Range(1, 100)]
    public int MaxOrderQty { get; set; } = 2;

    [Display(Name = "Max position (contracts)", GroupName = "2. Risk", Order = 1), Range(1, 100)]
    public int MaxPositionQty { get; set; } = 2;

    [Display(Name = "Book publish interval (ms)", GroupName = "3. Data", Order = 0), Range(25, 2000)]
    public int BookIntervalMs { get; set; } = 100;

    [Display(Name = "Root aliases (canonical=vendor)", GroupName = "3. Data", Order = 1)]
    public string RootAliases { get; set; } = StringTable.GetText098();

    [Display(Name = "Show status", GroupName = "3. Data", Order = 2)]
    public bool ShowStatus { get; set; } = true;



    // ── identity helpers ───────────────────────────────────────────────────────
    internal string Key { get; set; } = StringTable.GetText038();
    internal Security? Security => TradingManager?.Security;
    internal Portfolio? Portfolio => TradingManager?.Portfolio;
    internal ITradingManager? Trading => TradingManager;
    internal string InstrumentName => InstrumentInfo?.Instrument ?? StringTable.GetText038();
    internal string Exchange => InstrumentInfo?.Exchange ?? StringTable.GetText038();
    /// <summary>
    /// Zero when there is no instrument info, so RoundTick then returns the price unrounded; with
    /// Tick 0.25, a price of 100.13 gives 400.52 ticks, rounds to 401 and returns 100.25.
    /// </summary>
    internal decimal Tick => InstrumentInfo?.TickSize ?? 0m;
    /// <summary>
    /// Falls back to the instrument name when the security code is null or empty; OnCalculate
    /// resolves this value to compare against Key.
    /// </summary>
    internal string Code => Security?.Code is { Length: > 0 } c ? c : InstrumentName;

    /// <summary>Base bar length in ms, detected from the chart's candles.</summary>
    internal long BarMs;
    /// <summary>
    /// With BarMs 300000 the hour case fails (not a multiple of 3600000) and the minute case yields
    /// 5 followed by its suffix; 0 means undetected and shows the chart type instead.
    /// </summary>
    internal string BarLabel => BarMs switch
    {
        0 => ChartInfo?.ChartType ?? StringTable.GetText093(),
        86400000 => StringTable.GetText094(),
        >= 3600000 when BarMs % 3600000 == 0 => BarMs / 3600000 + StringTable.GetText095(),
        >= 60000 when BarMs % 60000 == 0 => BarMs / 60000 + StringTable.GetText096(),
        _ => BarMs / 1000 + StringTable.GetText097()
    };

    // ── book snapshot ──────────────────────────────────────────────────────────
    internal bool DepthLogged;
    /// <summary>
    /// Last best prices and sizes, each side written separately by OnBestBidAskChanged.
    /// </summary>
    internal double Bid, BidQty, Ask, AskQty;
    // dirty flag set by every depth handler
    internal volatile bool BookDirty = true;
    internal DateTime LastTradeUtc;

    public SelvolorBridge() : base(true)
    {
        EnableCustomDrawing = true;
        DenyToChangePanel = true;
        DrawAbovePrice = true;
        // Hides the default value series so the indicator draws nothing but its status text.
        if (DataSeries.Count > 0 && DataSeries[0] is ValueDataSeries s) { s.IsHidden = true; s.VisualType = VisualMode.Hide; }
    }

    protected override void OnInitialize()
    {
        // Needed for OnRender to be called on the final layout.
        SubscribeToDrawingEvents(DrawingLayouts.Final);
    }

    protected override void OnCalculate(int bar, decimal value)
    {
        // Only the newest completed bar does work, so historical recalculation does not repeat
        // detection or registration.
        if (bar != CurrentBar - 1) return;

        // Detection is refreshed while unknown and again every 500 bars, e.g. at bar 1000.
        if (BarMs == 0 || bar % 500 == 0) BarMs = DetectBarMs();

        // if this instrument now resolves to a different key, drop the registration and register again
        if (_registered && BridgeRegistry.Current() is { } cur && cur.ResolveSymbol(Code) != Key)
        {
            BridgeRegistry.Unregister(this);
            _registered = false;
            DepthLogged = false;
        }
        // A failed Register leaves _registered false, so the next last-bar calculation tries
        // again.
        if (_registered || InstrumentInfo == null) return;
        _registered = BridgeRegistry.Register(this);
    }

    /// <summary>Detect the native bar length (ms) from consecutive candle times.</summary>
    private long DetectBarMs()
    {
        int cb = CurrentBar;
        // Fewer than three bars gives 0, which BarLabel treats as undetected.
        if (cb < 3) return 0;
        var hist = new Dictionary<long, int>();
        int total = 0;
        // Builds a histogram of positive gaps between consecutive candle open times over at most
        // the last 300 bars.
        for (int i = Math.Max(1, cb - 300); i < cb; i++)
        {
            long ms = (long)(GetCandle(i).Time - GetCandle(i - 1).Time).TotalMilliseconds;
            if (ms > 0) { hist[ms] = hist.GetValueOrDefault(ms) + 1; total++; }
        }
        if (total == 0) return 0;
        var top = hist.OrderByDescending(kv => kv.Value).First();
        // The most common gap must cover at least 60% of gaps and be at least one second; e.g. 200
        // of 300 gaps at 60000 ms passes (200 ≥ 180) and returns 60000.
        return top.Value >= 0.6 * total && top.Key >= 1000 ? top.Key : 0;
    }

    protected override void OnDispose()
    {
        // Awaiters of pending history get empty lists rather than waiting for the 90-second
        // timeout.
        foreach (var tcs in _pending.Values) tcs.TrySetResult(new List<BridgeBackend.Trade>());
        BridgeRegistry.Unregister(this);
        _registered = false;
    }

    // ── forwarding ─────────────────────────────────────────────────────────────
    protected override void OnNewTrade(MarketDataArg trade)
    {
        // Stamped with receive time on the local clock, not the trade's own time.
        LastTradeUtc = DateTime.UtcNow;
        BridgeRegistry.Current()?.PublishTrade(this, trade);
    }

    protected override void OnBestBidAskChanged(MarketDataArg depth)
    {
        if (depth.DataType == MarketDataType.Bid) { Bid = (double)depth.Price; BidQty = (double)depth.Volume; }
        else if (depth.DataType == MarketDataType.Ask) { Ask = (double)depth.Price; AskQty = (double)depth.Volume; }
        BookDirty = true;
        // A quote is published only once both sides have a positive price; until then updates are
        // stored only.
        if (Bid > 0 && Ask > 0) BridgeRegistry.Current()?.PublishQuote(this, Bid, BidQty, Ask, AskQty);
    }

    protected override void MarketDepthsChanged(IEnumerable<MarketDataArg> depths)
    {
        BookDirty = true;
        base.MarketDepthsChanged(depths);
    }

    protected override void MarketDepthChanged(MarketDataArg depth) => BookDirty = true;

    /// <summary>Full order-book snapshot.</summary>
    internal IEnumerable<MarketDataArg> DepthSnapshot() => MarketDepthInfo?.GetMarketDepthSnapshot() ?? Enumerable.Empty<MarketDataArg>();

    protected override void OnNewOrder(Order order) => BridgeRegistry.Current()?.OnOrderChanged(order);
    protected override void OnOrderChanged(Order order) => BridgeRegistry.Current()?.OnOrderChanged(order);
    protected override void OnOrderRegisterFailed(Order order, string message) => BridgeRegistry.Current()?.ReportOrderError(order, message);
    protected override void OnOrderCancelFailed(Order order, string message) => BridgeRegistry.Current()?.ReportOrderError(order, StringTable.GetText099() + message);
    protected override void OnOrderModifyFailed(Order order, Order newOrder, string error) => BridgeRegistry.Current()?.ReportOrderError(order, StringTable.GetText100() + error);
    protected override void OnNewMyTrade(MyTrade myTrade) => BridgeRegistry.Current()?.OnMyTrade(myTrade);
    protected override void OnPositionChanged(Position position) => BridgeRegistry.Current()?.OnPositionChanged(position);

    // ── history ────────────────────────────────────────────────────────────────
    internal decimal RoundTick(double px) => Tick > 0 ? Math.Round((decimal)px / Tick) * Tick : (decimal)px;
    /// <summary>
    /// Relabels the kind without shifting the clock value, so local or unspecified times are taken
    /// as already UTC.
    /// </summary>
    private static DateTime Utc(DateTime t) => t.Kind == DateTimeKind.Utc ? t : DateTime.SpecifyKind(t, DateTimeKind.Utc);

    /// <summary>OHLCV of the base-timeframe candles in [fromMs, chart end].</summary>
    internal List<BridgeBackend.Bar> Bars(long fromMs)
    {
        // The backward walk stops at the first candle whose predecessor opened before fromMs; with
        // minute candles 0 to 4 and fromMs at minute 2 it returns candles 2, 3 and 4.
        var list = new List<BridgeBackend.Bar>();
        int total = CurrentBar;
        int i = total - 1;
        while (i > 0 && Wire.ToMs(Utc(GetCandle(i - 1).Time)) >= fromMs) i--;
        for (; i < total; i++)
        {
            var c = GetCandle(i);
            // Null candles and those with a non-positive close are left out.
            if (c == null || c.Close <= 0) continue;
            list.Add(new BridgeBackend.Bar(Wire.ToMs(Utc(c.Time)), (double)c.Open, (double)c.High, (double)c.Low, (double)c.Close, (double)c.Volume));
        }
        return list;
    }

    /// <summary>Price-by-price buy/sell volume per base-timeframe bar (Ask=buy aggressor, Bid=sell), with bar open time.</summary>
    internal IEnumerable<(long, double, double, double)> PriceLevels(long fromMs)
    {
        // Same start search as Bars; results are produced lazily, candle by candle, as the caller
        // enumerates.
        int total = CurrentBar;
        int i = total - 1;
        while (i > 0 && Wire.ToMs(Utc(GetCandle(i - 1).Time)) >= fromMs) i--;
        for (; i < total; i++)
        {
            var candle = GetCandle(i);
            long t = Wire.ToMs(Utc(candle.Time));
            List<PriceVolumeInfo> levels;
            // A candle whose level lookup throws is skipped; each yielded tuple is open time,
            // price, ask volume and bid volume, and levels with neither volume are dropped.
            try { levels = candle.GetAllPriceLevels()?.ToList() ?? new List<PriceVolumeInfo>(); } catch { continue; }
            foreach (var l in levels)
                if (l.Ask > 0 || l.Bid > 0) yield return (t, (double)l.Price, (double)l.Ask, (double)l.Bid);
        }
    }

    internal Task<List<BridgeBackend.Trade>> Trades(long fromMs)
    {
        // Continuations run asynchronously, so code awaiting this task does not run inside the
        // platform callback that completes it.
        var tcs = new TaskCompletionSource<List<BridgeBackend.Trade>>(TaskCreationOptions.RunContinuationsAsynchronously);
        var req = new CumulativeTradesRequest(DateTimeOffset.FromUnixTimeMilliseconds(fromMs).UtcDateTime, DateTime.UtcNow, 0, 0);
        // Stored before the request is sent so that an immediate response can find it.
        _pending[req] = tcs;
        try { RequestForCumulativeTrades(req); }
        catch (Exception ex) { _pending.TryRemove(req, out _); tcs.TrySetException(ex); }
        // After 90 seconds a still-pending request completes with an empty list; if the response
        // already removed it, nothing happens.
        _ = Task.Delay(TimeSpan.FromSeconds(90)).ContinueWith(_ =>
        {
            if (_pending.TryRemove(req, out var pending)) pending.TrySetResult(new List<BridgeBackend.Trade>());
        });
        return tcs.Task;
    }

    protected override void OnCumulativeTradesResponse(CumulativeTradesRequest request, IEnumerable<CumulativeTrade> cumulativeTrades)
    {
        // correlate by identity or by the request id
        CumulativeTradesRequest? m = _pending.Keys.FirstOrDefault(k => ReferenceEquals(k, request) || k.RequestId == request.RequestId);
        // Responses that match nothing, or whose request already timed out, are ignored.
        if (m == null || !_pending.TryRemove(m, out var tcs)) return;
        // expand each cumulative trade into its individual ticks when they are present
        var list = new List<BridgeBackend.Trade>();
        try
        {
            foreach (var ct in cumulativeTrades ?? Enumerable.Empty<CumulativeTrade>())
            {
                int aggr = ct.Direction == TradeDirection.Buy ? 1 : ct.Direction == TradeDirection.Sell ? -1 : 0;
                // Individual ticks keep their own direction and fall back to the aggregate's when
                // they have none; zero-volume entries are skipped.
                if (ct.Ticks is { Count: > 0 })
                {
                    foreach (var t in ct.Ticks)
                        if (t.Volume > 0) list.Add(new BridgeBackend.Trade(Wire.ToMs(Utc(t.Time)), (double)t.Price, (double)t.Volume,
                            t.Direction == TradeDirection.Buy ? 1 : t.Direction == TradeDirection.Sell ? -1 : aggr));
                }
                else if (ct.Volume > 0)
                    list.Add(new BridgeBackend.Trade(Wire.ToMs(Utc(ct.Time)), (double)ct.Lastprice, (double)ct.Volume, aggr));
            }
            // Ensures ascending time order across the expanded ticks.
            list.Sort((a, b) => a.Time.CompareTo(b.Time));
        }
        catch (Exception ex) { BridgeRegistry.Log(StringTable.GetText101() + ex.Message); }
        // Completes even after a logged exception, possibly with a partial list.
        tcs.TrySetResult(list);
    }

    // ── status text ────────────────────────────────────────────────────────────
    protected override void OnRender(RenderContext context, DrawingLayouts layout)
    {
        // Nothing is drawn when status is switched off or the chart has no price container.
        if (!ShowStatus || ChartInfo?.PriceChartContainer == null) return;
        string err = BridgeRegistry.LastError(), txt;
        if (_registered)
        {
            // The connection state is shown as a number and also selects the trailing text by
            // comparing it with 1.
            txt = StringTable.GetText102() + Key + StringTable.GetText031() + BarLabel + StringTable.GetText031() + err +
                  StringTable.GetText031() + BridgeRegistry.ConnectionState() + StringTable.GetText103() +
                  (BridgeRegistry.ConnectionState() == 1 ? StringTable.GetText038() : StringTable.GetText097());
        }
        else
            txt = StringTable.GetText104() + (err.Length > 0 ? err : StringTable.GetText105());
        // Drawn 8 px in from the left and 20 px above the bottom of the chart area, in a partly
        // transparent colour.
        context.DrawString(txt, new RenderFont(StringTable.GetText091(), 9), Color.FromArgb(170, 233, 185, 73), ChartArea.X + 8, ChartArea.Bottom - 20);
    }
}
