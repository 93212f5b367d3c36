/*
 * Draws a wave-cluster analysis of the chart's bars directly on the price chart. When the last bar
 * updates, OnCalculate copies the candles into a bar list and passes it, with a copy of the
 * settings, to a background task that runs Build. The resulting TrendAnalysis and the bar times
 * are published together under a lock. OnRender reads that pair under the same lock and paints, in
 * order: density shading, bands and pivot, clusters, and then the front (smoothed line, box,
 * imprints, stats). Settings that change the analysis trigger a rebuild; display-only settings
 * just redraw. Labels avoid overprinting through one list of used rectangles shared across a
 * frame.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Analysis;
using App.Text;
using ATAS.Indicators;
using OFT.Rendering.Context;
using OFT.Rendering.Tools;

namespace LorbeRio;

/// <summary>
/// SELVOLOR Wave Clusters. Micro lens = one agg per chart bar; Intermediate lens =
/// the chart's bars aggregated to 1 hour. Everything is drawn on the price chart.
/// </summary>
[DisplayName("SELVOLOR Wave Clusters")]
[Category("SELVOLOR")]
public sealed class SelvolorWaveClusters : Indicator
{
    /// <summary>
    /// Up and Dn colour bullish and bearish bands, cluster direction, edge strips and imprint
    /// lines; Vec colours the smoothed line and its price label.
    /// </summary>
    private static readonly Color Up = Color.FromArgb(127, 212, 155);
    private static readonly Color Dn = Color.FromArgb(240, 98, 146);
    private static readonly Color Vec = Color.FromArgb(199, 125, 255);

    /// <summary>
    /// Settings that shape the analysis (lens, wave, look-back, max per side, range) call Rebuild
    /// from their setters; display switches only call RedrawChart.
    /// </summary>
    private LensKind _lens;
    private int _wave = 20, _days = 5, _maxSide = 3;
    private ClusterKind _kind = ClusterKind.Both;
    /// <summary>
    /// Kept as a percent here; OnCalculate divides it by 100 before handing it to Build, so 2
    /// becomes 0.02.
    /// </summary>
    private decimal _range = 2m;
    private bool _shading = true, _bands = true, _pivot = true, _vector = true, _boxIgn = true, _imprints = true, _stats = true;
    private int _opacity = 100;

    [Display(Name = "Lens", GroupName = "1. Waves", Order = 0, Description = "Micro = one agg per chart bar; Intermediate = the chart's bars aggregated to 1 hour.")]
    public LensKind Lens { get => _lens; set { _lens = value; Rebuild(); } }

    [Display(Name = "Wave", GroupName = "1. Waves", Order = 1, Description = "Vector length in aggs (1 = the close). Higher = smoother, fewer frames.")]
    [Range(1, 200)]
    public int Wave { get => _wave; set { _wave = Math.Max(1, value); Rebuild(); } }

    [Display(Name = "Look-back (days)", GroupName = "1. Waves", Order = 2, Description = "Completed waves inside this window feed the bands, stats and clusters.")]
    [Range(1, 5000)]
    public int LookbackDays { get => _days; set { _days = Math.Max(1, value); Rebuild(); } }

    /// <summary>
    /// Only a redraw is needed here, because Build always computes both projection lists and
    /// DrawClusters picks which ones to show.
    /// </summary>
    [Display(Name = "Clusters", GroupName = "2. Clusters", Order = 0)]
    public ClusterKind Kind { get => _kind; set { _kind = value; RedrawChart(); } }

    [Display(Name = "Max per side", GroupName = "2. Clusters", Order = 1)]
    [Range(1, 10)]
    public int MaxPerSide { get => _maxSide; set { _maxSide = Math.Max(1, value); Rebuild(); } }

    [Display(Name = "Range around price (%)", GroupName = "2. Clusters", Order = 2)]
    [Range(0.1, 50)]
    public decimal RangePct { get => _range; set { _range = Math.Max(0.1m, value); Rebuild(); } }

    [Display(Name = "Density shading", GroupName = "3. Display", Order = 0)]
    public bool ShowShading { get => _shading; set { _shading = value; RedrawChart(); } }

    [Display(Name = "% bands", GroupName = "3. Display", Order = 1)]
    public bool ShowBands { get => _bands; set { _bands = value; RedrawChart(); } }

    [Display(Name = "Pivot", GroupName = "3. Display", Order = 2)]
    public bool ShowPivot { get => _pivot; set { _pivot = value; RedrawChart(); } }

    [Display(Name = "Vector", GroupName = "3. Display", Order = 3)]
    public bool ShowVector { get => _vector; set { _vector = value; RedrawChart(); } }

    [Display(Name = "Box of ignorance", GroupName = "3. Display", Order = 4)]
    public bool ShowBox { get => _boxIgn; set { _boxIgn = value; RedrawChart(); } }

    [Display(Name = "Open imprints", GroupName = "3. Display", Order = 5)]
    public bool ShowImprints { get => _imprints; set { _imprints = value; RedrawChart(); } }

    [Display(Name = "Stats panel", GroupName = "3. Display", Order = 6)]
    public bool ShowStats { get => _stats; set { _stats = value; RedrawChart(); } }

    [Display(Name = "Opacity (%)", GroupName = "3. Display", Order = 7)]
    [Range(0, 300)]
    public int Opacity { get => _opacity; set { _opacity = Math.Clamp(value, 0, 300); RedrawChart(); } }

    // Detector state. The calc thread builds a whole new analysis and publishes it
    // together with the bar times under _gate; the UI thread reads both under the
    // same lock, so it always sees a consistent pair.
    private readonly object _gate = new();
    /// <summary>
    /// Latest finished analysis; null until a build succeeds or when Build had too few bars, in
    /// which case OnRender draws nothing.
    /// </summary>
    private TrendAnalysis _f;
    /// <summary>
    /// Unix-millisecond times of the snapshot the analysis was built from, used by DrawFront to map
    /// detector times back to chart bars.
    /// </summary>
    private long[] _barTs = Array.Empty<long>();
    /// <summary>
    /// Close of the last bar, refreshed on every tick even when no rebuild starts, so the box of
    /// ignorance tracks live price.
    /// </summary>
    private double _lastPx;
    /// <summary>
    /// Bar index and time of the last started build; together they throttle rebuilds of the same
    /// bar to at most one per second. -1 forces the next tick to rebuild.
    /// </summary>
    private int _builtBar = -1;
    /// <summary>
    /// 1 while a background build is running, 0 otherwise; it is set with Interlocked.Exchange and
    /// cleared in the task's finally block.
    /// </summary>
    private int _busy;
    private DateTime _builtAt;

    public SelvolorWaveClusters()
        : base(true)
    {
        // Everything is drawn in OnRender, so custom drawing must be on and the indicator stays on
        // the price panel.
        EnableCustomDrawing = true;
        DenyToChangePanel = true;
        DrawAbovePrice = false;
        // The indicator pane is not used — everything is drawn on the price chart.
        if (DataSeries.Count > 0 && DataSeries[0] is ValueDataSeries artificial)
        {
            // The series is hidden and shows only its axis value.
            artificial.IsHidden = true;
            artificial.VisualType = VisualMode.OnlyValueOnAxis;
        }
    }

    /// <summary>
    /// OnRender is called for the Final layout only.
    /// </summary>
    protected override void OnInitialize() => SubscribeToDrawingEvents(DrawingLayouts.Final);

    /// <summary>
    /// Clearing _builtBar defeats the one-second throttle so the next OnCalculate rebuilds. Any
    /// exception from RecalculateValues is discarded, so a setter never throws.
    /// </summary>
    private void Rebuild()
    {
        _builtBar = -1;
        try { RecalculateValues(); } catch { }
    }

    protected override void OnCalculate(int bar, decimal value)
    {
        // Only the newest bar triggers work; historic bars passing through during a recalculation
        // are skipped, and a single build covers them all.
        if (bar != CurrentBar - 1)
        {
            return;
        }

        var candle = GetCandle(bar);
        if (candle is not null && candle.Close > 0)
        {
            _lastPx = (double)candle.Close;
        }

        // Repeated ticks on an unchanged last bar rebuild at most once a second; a new bar or a
        // Rebuild call passes straight through.
        if (bar == _builtBar && DateTime.UtcNow - _builtAt < TimeSpan.FromSeconds(1))
        {
            return;
        }

        // Keep the detector off the calc thread; ticks arrive continuously and a
        // busy flag coalesces them.
        if (Interlocked.Exchange(ref _busy, 1) == 1)
        {
            return;
        }

        // Recorded before the snapshot, so a failed or slow build still counts toward the
        // one-second throttle.
        _builtBar = bar;
        _builtAt = DateTime.UtcNow;
        List<Bar> snap;
        // The candle copy happens on the calc thread; if it throws, the busy flag is released so
        // later ticks can build.
        try { snap = Snapshot(); }
        catch { _busy = 0; return; }

        // Settings are copied into locals so the background task sees one consistent set even if a
        // setter runs meanwhile.
        var lens = _lens;
        var wave = _wave;
        var days = _days;
        var maxSide = _maxSide;
        var range = (double)_range / 100.0;
        Task.Run(() =>
        {
            try
            {
                var f = Build(snap, lens, wave, days, maxSide, range);
                // Bar times come from the same snapshot as the analysis, which keeps the published
                // pair aligned.
                var ts = snap.Select(b => b.Time).ToArray();
                lock (_gate)
                {
                    _f = f;
                    _barTs = ts;
                }
                RedrawChart();
            }
            catch
            {
                // Keep the previous frame; the next tick retries.
            }
            finally
            {
                // Released whether the build succeeded or threw, so one failure never blocks later
                // builds.
                _busy = 0;
            }
        });
    }

    /// <summary>
    /// Returns one Bar per chart bar up to CurrentBar, in chart order, with times as Unix
    /// milliseconds read as UTC.
    /// </summary>
    private List<Bar> Snapshot()
    {
        var n = CurrentBar;
        var list = new List<Bar>(n);
        for (var i = 0; i < n; i++)
        {
            var c = GetCandle(i);
            // A missing candle gets time 0.
            var time = c is null ? 0 : new DateTimeOffset(DateTime.SpecifyKind(c.Time, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
            if (c is null || c.Close <= 0)
            {
                // Missing or non-positive candles become flat bars at the previous close with zero
                // volume; before any real price they are all zeros.
                var prev = list.Count > 0 ? list[^1] : null;
                list.Add(new Bar { Time = time, Open = prev?.Close ?? 0, High = prev?.Close ?? 0, Low = prev?.Close ?? 0, Close = prev?.Close ?? 0, Volume = 0 });
                continue;
            }

            list.Add(new Bar
            {
                Time = time,
                Open = (double)c.Open,
                High = (double)c.High,
                Low = (double)c.Low,
                Close = (double)c.Close,
                Volume = (double)c.Volume,
            });
        }

        // Trim the leading flat-line placeholder runs (bars the chart had no data
        // for, normally right after a session change) so the detector and the
        // stats start at real price.
        var firstReal = list.FindIndex(b => b.Close > 0);
        // FindIndex returns -1 when no bar has a price, and then the whole list is kept. Trimming
        // makes the list shorter than CurrentBar, which XOfTime offsets for.
        return firstReal > 0 ? list.Skip(firstReal).ToList() : list;
    }

    // Lens pipeline: on the intermediate lens the chart's bars are aggregated to 1h first.
    private static TrendAnalysis Build(List<Bar> bars, LensKind lens, int wave, int days, int maxSide, double range)
    {
        // Fewer than 5 bars yields null, and rendering then shows nothing.
        if (bars.Count < 5)
        {
            return null;
        }

        IReadOnlyList<Bar> aggs = bars;
        if (lens == LensKind.Intermediate)
        {
            // The bar period is taken from the gap between the last two bars. For example,
            // 1-minute bars give 60,000 ms and are resampled to hourly aggs, while bars already an
            // hour or longer are used as they are.
            var period = bars.Count > 1 ? bars[^1].Time - bars[^2].Time : 60_000;
            if (period < 3_600_000)
            {
                aggs = TrendAnalysis.Resample(bars, 3_600_000);
            }
        }

        // Resampling can shrink the list, so the 5-agg minimum is checked again.
        if (aggs.Count < 5)
        {
            return null;
        }

        // The look-back start is the last agg time minus days times 86,400,000 ms. For example, 5
        // days back from the last agg is 432,000,000 ms earlier.
        var f = TrendAnalysis.AnalyzeFrom(aggs, wave, aggs[^1].Time - days * 86_400_000L);
        if (f.Swings.Count > 0 && f.MeanPrice > 0)
        {
            // Only completed swings feed the clusters. Both lists are trimmed to at most maxSide
            // zones each, within range (a fraction) of the last close.
            var inRange = f.Swings.Where(s => s.IsDone).ToList();
            var close = aggs[^1].Close;
            f.UpProjections = Indicators2.SelectSeparatedZones(Indicators2.FindPriceClusters(inRange, f.MeanPrice, close, f.SmoothedValue), close, f.SmoothedValue, maxSide, 1.0, range);
            f.DownProjections = Indicators2.SelectSeparatedZones(Indicators2.FindRangeClusters(inRange, f.MeanPrice, f.SmoothedValue), close, f.SmoothedValue, maxSide, 1.0, range);
        }

        return f;
    }

    // ---------------------------------------------------------------- drawing

    private Color WithAlpha(Color color, double alpha)
    {
        // Opacity scales every alpha and may exceed 100%, so the result is clamped to 0..255.
        // Example: alpha = 0.3 at 300% gives 229.5, cast to 229.
        return Color.FromArgb((int)Math.Clamp(alpha * 255 * _opacity / 100.0, 0, 255), color);
    }

    /// <summary>
    /// Sets label colours for a dark or light background each frame. If the chart colours cannot be
    /// read, black is used, and a transparent background becomes black or white by brightness.
    /// </summary>
    private void Theme()
    {
        var bg = Color.Black;
        try { bg = ChartInfo.ColorsStore.BaseBackgroundColor; } catch { }
        var dark = bg.GetBrightness() < 0.5f;
        _bg = bg.A == 0 ? (dark ? Color.Black : Color.White) : Color.FromArgb(255, bg);
        _text = dark ? Color.FromArgb(230, 230, 230) : Color.FromArgb(26, 26, 26);
        _dim = dark ? Color.FromArgb(154, 154, 154) : Color.FromArgb(96, 96, 96);
        _faint = dark ? Color.FromArgb(85, 85, 85) : Color.FromArgb(176, 176, 176);
        // Fonts are created once on first render and reused afterwards.
        _f95b ??= new RenderFont(StringTable.GetText091(), 7.5f, FontStyle.Bold);
        _f95 ??= new RenderFont(StringTable.GetText091(), 7.5f);
        _f9b ??= new RenderFont(StringTable.GetText091(), 7f, FontStyle.Bold);
        _f9 ??= new RenderFont(StringTable.GetText091(), 7f);
        _f85b ??= new RenderFont(StringTable.GetText091(), 6.5f, FontStyle.Bold);
        _f85 ??= new RenderFont(StringTable.GetText091(), 6.5f);
    }

    // Label colours; refreshed from the chart theme every frame.
    private Color _text = Color.White, _dim = Color.Gray, _faint = Color.DimGray, _bg = Color.Black;
    private RenderFont _f95b, _f95, _f9b, _f9, _f85b, _f85;

    /// <summary>
    /// Draws the latest published analysis on the price chart; nothing is drawn until a build has
    /// produced one.
    /// </summary>
    protected override void OnRender(RenderContext context, DrawingLayouts layout)
    {
        var container = ChartInfo?.PriceChartContainer;
        if (container is null)
        {
            return;
        }

        TrendAnalysis f;
        long[] barTs;
        // Both references are read under the gate so the analysis and its bar times always come
        // from the same build.
        lock (_gate)
        {
            f = _f;
            barTs = _barTs;
        }

        if (f is null)
        {
            return;
        }

        Theme();
        var plot = container.Region;
        // Falls back to the whole chart area when the price container reports an empty region.
        if (plot.Width <= 0 || plot.Height <= 0)
        {
            plot = ChartArea;
        }

        // Rectangles already drawn this frame (labels, panels). Texts are dodged
        // against these so two bands or two price tags never overprint.
        var used = new List<Rectangle>();

        // Converts a price to a screen y on the price container; higher prices have smaller y.
        int Y(double px) => container.GetYByPrice((decimal)px, false);

        // Shading needs at least two profile rows, because the row height comes from their
        // spacing.
        if (_shading && f.PriceProfile.Count > 1)
        {
            DrawDensity(context, f, plot, Y);
        }
        // Bands and the pivot register their labels in used before clusters, so cluster labels are
        // the ones moved out of the way.
        DrawBands(context, f, plot, Y, used);
        if (_kind != ClusterKind.None)
        {
            DrawClusters(context, f, plot, Y, used);
        }
        DrawFront(context, f, plot, Y, barTs);
    }

    /// <summary>
    /// Shades each price-profile row across the full width. Darkness grows with the row's weight o:
    /// o = 1 gives alpha 0.155, which is 39 of 255 at 100% opacity.
    /// </summary>
    private void DrawDensity(RenderContext dc, TrendAnalysis f, Rectangle plot, Func<double, int> Y)
    {
        // The row height is the pixel gap between the first two profile prices plus 1, and it is
        // used for every row.
        var rowH = Math.Abs(Y(f.PriceProfile[0].Item1) - Y(f.PriceProfile[1].Item1)) + 1;
        foreach (var (price, o) in f.PriceProfile)
        {
            var y = Y(price);
            // Rows are skipped only when they lie more than one row height outside the plot, so
            // partly visible rows at the edges still draw.
            if (y < plot.Top - rowH || y > plot.Bottom + rowH)
            {
                continue;
            }
            dc.FillRectangle(WithAlpha(_text, 0.025 + 0.13 * o), new Rectangle(plot.Left, y - rowH / 2, plot.Width, rowH));
        }
    }

    /// <summary>
    /// Draws level bands as 4-pixel strips with right-aligned labels. Bands above or below the view
    /// are collected into text lists for the edge strips instead.
    /// </summary>
    private void DrawBands(RenderContext dc, TrendAnalysis f, Rectangle plot, Func<double, int> Y, List<Rectangle> used)
    {
        var edgeUp = new List<string>();
        var edgeDn = new List<string>();
        var tick = Tick();
        if (_bands)
        {
            foreach (var band in f.Levels)
            {
                // A band within one tick of the mean price is skipped, because the pivot line
                // marks that price.
                if (Math.Abs(band.Price - f.MeanPrice) < tick)
                {
                    continue;
                }
                var y = Y(band.Price);
                if (y < plot.Top)
                {
                    edgeUp.Add($"{(band.IsBullish ? StringTable.GetText038() : StringTable.GetText138())}{(band.Share * 100).ToString(StringTable.GetText034())}{StringTable.GetText139()}{Fmt(band.Price)}");
                    continue;
                }
                if (y > plot.Bottom)
                {
                    edgeDn.Add($"{(band.IsBullish ? StringTable.GetText038() : StringTable.GetText138())}{(band.Share * 100).ToString(StringTable.GetText034())}{StringTable.GetText139()}{Fmt(band.Price)}");
                    continue;
                }
                var col = band.IsBullish ? Up : Dn;
                // Stronger bands are more opaque: a share of 0.6 gives 0.30, 0.3 gives 0.22, and
                // 0.1 gives 0.15.
                var a = band.Share >= 0.5 ? 0.30 : band.Share >= 0.2 ? 0.22 : 0.15;
                dc.FillRectangle(WithAlpha(col, a), new Rectangle(plot.Left, y - 2, plot.Width, 4));
                var label = $"{(band.Share * 100).ToString(StringTable.GetText034())}{StringTable.GetText140()}{Fmt(band.Price)}";
                var sz = dc.MeasureString(label, _f95b);
                var w = sz.Width + 8;
                var h = sz.Height + 2;
                var lx = plot.Right - w - 4;
                var ly = Dodge(used, lx, y, w, h);
                var box = new Rectangle(lx, ly - h / 2, w, h);
                dc.FillRectangle(col, box);
                dc.DrawString(label, _f95b, _bg, box.X + 4, box.Y + 1);
            }
        }

        // The edge strips are drawn inside this block, so off-chart bands are listed only while
        // the pivot is shown.
        if (_pivot)
        {
            var yp = Y(f.MeanPrice);
            // Comparisons at the edges are inclusive, so a pivot exactly on the top or bottom edge
            // goes to the strip, and the line below draws only strictly inside.
            if (yp <= plot.Top)
            {
                // Inserted at index 0 so the pivot leads its edge strip.
                edgeUp.Insert(0, StringTable.GetText141() + Fmt(f.MeanPrice));
            }
            if (yp >= plot.Bottom)
            {
                edgeDn.Insert(0, StringTable.GetText141() + Fmt(f.MeanPrice));
            }
            EdgeList(dc, plot, edgeUp, true);
            EdgeList(dc, plot, edgeDn, false);
            if (yp > plot.Top && yp < plot.Bottom)
            {
                dc.DrawLine(new RenderPen(_text, 1.2f), plot.Left, yp, plot.Right, yp);
                var label = StringTable.GetText142() + Fmt(f.MeanPrice);
                var sz = dc.MeasureString(label, _f95b);
                var w = sz.Width + 8;
                var h = sz.Height + 2;
                var lx = plot.Right - w - 4;
                var ly = Dodge(used, lx, yp, w, h);
                var box = new Rectangle(lx, ly - h / 2, w, h);
                dc.FillRectangle(_bg, box);
                dc.DrawRectangle(new RenderPen(_text, 1f), box);
                dc.DrawString(label, _f95b, _text, box.X + 4, box.Y + 1);
            }
        }
    }

    // One list of off-chart levels per edge, drawn as a single strip.
    private void EdgeList(RenderContext dc, Rectangle plot, List<string> items, bool top)
    {
        if (items.Count == 0)
        {
            return;
        }
        var label = (top ? StringTable.GetText144() : StringTable.GetText143()) + string.Join(StringTable.GetText145(), items);
        var sz = dc.MeasureString(label, _f95b);
        var x = plot.Left + plot.Width / 2 - sz.Width / 2;
        var y = top ? plot.Top + 4 : plot.Bottom - sz.Height - 8;
        var box = new Rectangle(x - 6, y - 1, sz.Width + 12, sz.Height + 2);
        dc.FillRectangle(_bg, box);
        dc.DrawRectangle(new RenderPen(top ? Up : Dn, 1f), box);
        dc.DrawString(label, _f95b, _text, box.X + 6, box.Y + 1);
    }

    /// <summary>
    /// ClusterKind.Percent or Both adds UpProjections, and Price or Both adds DownProjections; each
    /// zone is shaded between its From and To prices.
    /// </summary>
    private void DrawClusters(RenderContext dc, TrendAnalysis f, Rectangle plot, Func<double, int> Y, List<Rectangle> used)
    {
        var all = new List<ClusterLevel>();
        if (_kind is ClusterKind.Percent or ClusterKind.Both)
        {
            all.AddRange(f.UpProjections);
        }
        if (_kind is ClusterKind.Price or ClusterKind.Both)
        {
            all.AddRange(f.DownProjections);
        }

        foreach (var cl in all)
        {
            var y1 = Y(cl.To);
            var y2 = Y(cl.From);
            // From and To may come in either order; the swap keeps y1 as the top edge.
            if (y2 < y1)
            {
                (y1, y2) = (y2, y1);
            }
            if (y2 < plot.Top || y1 > plot.Bottom)
            {
                continue;
            }
            // Very thin zones are widened to 3 px around their middle. For example, y1 = y2 = 100
            // becomes 99..102.
            if (y2 - y1 < 3)
            {
                var mid = (y1 + y2) / 2;
                y1 = mid - 1;
                y2 = mid + 2;
            }

            var col = cl.Dir > 0 ? Up : Dn;
            // Alpha rises with density until density reaches 0.25: a density of 0.1 gives 0.05 +
            // 0.25 × 0.4 = 0.15.
            dc.FillRectangle(WithAlpha(col, 0.05 + 0.25 * Math.Min(1, cl.Density * 4)), new Rectangle(plot.Left, y1, plot.Width, y2 - y1));
            var pen = new RenderPen(WithAlpha(col, 0.7));
            // Vital zones get dashed edges (4 px on, 3 off); passing 0 for the dash makes Line
            // draw a solid line.
            Line(dc, pen, plot.Left, plot.Right, y1, cl.Vital ? 4 : 0, 3);
            Line(dc, pen, plot.Left, plot.Right, y2, cl.Vital ? 4 : 0, 3);

            var label = $"{(cl.Vital ? StringTable.GetText147() : StringTable.GetText146())}{StringTable.GetText148()}{cl.Count}{StringTable.GetText057()}{Fmt(cl.From)}{StringTable.GetText149()}{Fmt(cl.To)}";
            var sz = dc.MeasureString(label, _f85b);
            // Two separate clusters never overprint; a single wide cluster keeps
            // its own row.
            var ty = Dodge(used, plot.Left + 6, (y1 + y2) / 2, sz.Width + 4, sz.Height);
            dc.DrawString(label, _f85b, col, plot.Left + 6, ty - sz.Height / 2);
        }
    }

    /// <summary>
    /// Draws the time-anchored items: the smoothed step line, the box of ignorance, open imprints
    /// and the stats panel.
    /// </summary>
    private void DrawFront(RenderContext dc, TrendAnalysis f, Rectangle plot, Func<double, int> Y, long[] barTs)
    {
        var first = FirstVisibleBarNumber;
        var last = LastVisibleBarNumber;
        // Screen x of a detector bar time: the chart bar whose timestamp is the
        // first one at-or-after it.
        int? XOfTime(long t)
        {
            // BinarySearch assumes barTs is ascending. A miss returns the complement of the first
            // later index, which ~idx recovers. Times past the end are clamped to the last bar.
            var idx = Array.BinarySearch(barTs, t);
            if (idx < 0)
            {
                idx = ~idx;
            }
            if (idx >= barTs.Length)
            {
                idx = barTs.Length - 1;
            }
            // The offset accounts for bars trimmed from the snapshot and for bars added since it
            // was taken. For example, CurrentBar 1000 and 990 timestamps map index 0 to bar 10.
            var bn = idx + (CurrentBar - barTs.Length);
            // Returns null when the bar is outside the visible range, so callers skip or
            // substitute an x.
            return bn < first || bn > last ? null : ChartInfo.GetXByBar(bn, false);
        }

        // 60 px at the right stay free for the smoothed-value price label.
        var rightX = plot.Right - 60;
        var barW = Math.Max(1, (int)ChartInfo.PriceChartContainer.BarsWidth);

        // The carried-forward line: one polyline whose corners are the points of
        // the smoothed series, connected vertically where the level moved.
        if (_vector && f.SmoothedSeries.Count > 0)
        {
            var pen = new RenderPen(Vec, 1.6f);
            bool have = false;
            int px = 0, py = 0;
            // Each visible point adds a horizontal segment at the previous level, then a vertical
            // step to the new level. Off-screen points are skipped, so the line joins only visible
            // points.
            foreach (var (t, arg) in f.SmoothedSeries)
            {
                var x = XOfTime(t);
                if (x is null)
                {
                    continue;
                }
                var y = Y(arg);
                if (have)
                {
                    dc.DrawLine(pen, px, py, x.Value, py);
                    dc.DrawLine(pen, x.Value, py, x.Value, y);
                }
                have = true;
                px = x.Value;
                py = y;
            }
            if (have)
            {
                // The last level is carried forward to rightX.
                dc.DrawLine(pen, px, py, rightX, py);
            }
            else
            {
                // With no visible point, the current value is shown as a dashed line (8 on, 4 off)
                // across the plot, if it lies in view.
                var yp = Y(f.LastValue());
                if (yp > plot.Top && yp < plot.Bottom)
                {
                    Line(dc, pen, plot.Left, rightX, yp, 8, 4);
                }
            }
        }

        // Box of ignorance: between the last value and the live close.
        var cp = f.LastValue();
        var last2 = _lastPx;
        // Requires a real last value and a positive live close; a NaN value or a missing close
        // skips both the box and the label.
        if (!double.IsNaN(cp) && last2 > 0)
        {
            if (_boxIgn)
            {
                var y1 = Y(Math.Max(cp, last2));
                var y2 = Y(Math.Min(cp, last2));
                // The box spans 24 bars or 35% of the plot width, whichever is smaller. For
                // example, 5 px bars on an 800 px plot give min(280, 120) = 120 px.
                var x = rightX - (int)Math.Min(plot.Width * 0.35, barW * 24.0);
                // Gaps under 2 px draw no box, and the caption appears only if the box is taller
                // than the text.
                if (y2 - y1 >= 2)
                {
                    var box = new Rectangle(x, y1, rightX - x, y2 - y1);
                    dc.FillRectangle(WithAlpha(_text, 0.06), box);
                    var pen = new RenderPen(_faint);
                    Line(dc, pen, box.Left, box.Right, box.Top, 3, 3);
                    Line(dc, pen, box.Left, box.Right, box.Bottom, 3, 3);
                    VLine(dc, pen, box.Left, box.Top, box.Bottom);
                    VLine(dc, pen, box.Right, box.Top, box.Bottom);
                    if (box.Height > dc.MeasureString(StringTable.GetText150(), _f85).Height + 2)
                    {
                        dc.DrawString(StringTable.GetText150(), _f85, _dim, box.X + 4, box.Y + 2);
                    }
                }
            }

            if (_vector)
            {
                var cpLabel = StringTable.GetText151() + Fmt(cp);
                var sz = dc.MeasureString(cpLabel, _f9b);
                dc.DrawString(cpLabel, _f9b, Vec, rightX + 2, Y(cp) - sz.Height - 1);
            }
        }

        if (_imprints)
        {
            // Each signal in view gets a short tick at the right edge. Open ones also get a dashed
            // line from their bar, or from the plot's left edge when that bar is off-screen.
            foreach (var im in f.Signals)
            {
                var y = Y(im.Price);
                if (y < plot.Top || y > plot.Bottom)
                {
                    continue;
                }
                dc.DrawLine(new RenderPen(_text, 2f), plot.Right - 8, y, plot.Right - 1, y);
                if (im.IsOpen)
                {
                    var ox = XOfTime(im.Timestamp) ?? plot.Left;
                    // Long signals use the Dn colour and others use Up.
                    Line(dc, new RenderPen(im.IsLong ? Dn : Up), ox, plot.Right - 10, y, 4, 4);
                    var lbl = $"{Fmt(im.Price)}{StringTable.GetText152()}{im.Bars}{StringTable.GetText153()}";
                    var sz = dc.MeasureString(lbl, _f9);
                    // The label x is clamped so it starts at least 4 px inside the left edge and
                    // no later than 200 px before the right edge.
                    dc.DrawString(lbl, _f9, _dim, Math.Max(plot.Left + 4, Math.Min(ox + 4, plot.Right - 200)), y - sz.Height - 1);
                }
            }
        }

        if (_stats)
        {
            var lines = StatsLines(f);
            // The panel is as wide as the widest line plus padding, with a fixed 14 px per line;
            // the first line is bold and brighter.
            var w = lines.Max(l => dc.MeasureString(l, _f95).Width) + 14;
            var h = lines.Length * 14 + 8;
            var b = new Rectangle(plot.Left + 8, plot.Top + 8, w, h);
            dc.FillRectangle(_bg, b);
            dc.DrawRectangle(new RenderPen(_faint), b);
            for (var i = 0; i < lines.Length; i++)
            {
                dc.DrawString(lines[i], i == 0 ? _f95b : _f95, i == 0 ? _text : _dim, b.X + 7, b.Y + 4 + i * 14);
            }
        }
    }

    /// <summary>
    /// Builds the six stats lines shown in the panel from the analysis and the current lens and
    /// look-back.
    /// </summary>
    private string[] StatsLines(TrendAnalysis f)
    {
        var lens = _lens == LensKind.Micro ? StringTable.GetText155() : StringTable.GetText154();
        var last = DateTimeOffset.FromUnixTimeMilliseconds(f.LastSwingTime);
        // The last swing time is stored in Unix ms and shown in local time.
        var last2 = last.ToLocalTime();
        var dir = f.LastSwingDirection > 0 ? StringTable.GetText030() : StringTable.GetText029();
        var pct = StringTable.GetText034();

        string winLine;
        // The win-rate line appears only when the analysis has a rate; otherwise one fixed text
        // replaces it. A NaN ratio is replaced by a fixed text as well.
        if (f.WinRatePercent is double rate)
        {
            var ratio = double.IsNaN(f.RatioBetween)
                ? StringTable.GetText038()
                : $"{StringTable.GetText171()}{(f.RatioBetween * 100).ToString(pct)}{StringTable.GetText172()}{f.StrongerSwingCount}{StringTable.GetText037()}";
            winLine = $"{rate.ToString(pct)}{StringTable.GetText035()}{dir}{StringTable.GetText169()}{f.MedianDuration}{StringTable.GetText125()}{f.EightyPercentDuration}{StringTable.GetText125()}{f.NinetyPercentDuration}{StringTable.GetText170()}{ratio}{(f.HasHighWinRate() ? StringTable.GetText173() : StringTable.GetText038())}";
        }
        else
        {
            winLine = StringTable.GetText168();
        }

        return new[]
        {
            $"{StringTable.GetText156()}{lens}{StringTable.GetText157()}{f.WindowLength}{StringTable.GetText031()}{f.BarCount}{StringTable.GetText158()}{_days}{StringTable.GetText159()}{f.SwingCount}{StringTable.GetText160()}{(f.SwingCount >= 30 ? StringTable.GetText162() : StringTable.GetText161())}",
            $"{f.Headline}{StringTable.GetText057()}{(f.LastSwingDirection > 0 ? StringTable.GetText164() : StringTable.GetText163())}{StringTable.GetText165()}{Fmt(f.MeanPrice)}{StringTable.GetText166()}{last2.ToString(StringTable.GetText167())}",
            winLine,
            f.Summary,
            $"{StringTable.GetText174()}{f.AverageUpRun.ToString(pct)}{StringTable.GetText175()}{f.AverageDownRun.ToString(pct)}{StringTable.GetText176()}{f.AverageFlatRun.ToString(pct)}{StringTable.GetText177()}{f.MaxFlatRun}{StringTable.GetText178()}{f.Signals.Count(s => s.IsOpen && s.IsLong)}{StringTable.GetText179()}{f.Signals.Count(s => s.IsOpen && !s.IsLong)}",
            $"{StringTable.GetText180()}{f.UpProjections.Count}{StringTable.GetText181()}{f.DownProjections.Count}{StringTable.GetText182()}",
        };
    }

    // --------------------------------------------------------------- helpers

    private static int Dodge(List<Rectangle> used, int x, int y, int w, int h)
    {
        // After 12 moves the last position is accepted even if it overlaps, which bounds the work
        // per label.
        for (var k = 0; k < 12; k++)
        {
            var r = new Rectangle(x, y - h / 2, w, h);
            var hit = used.FirstOrDefault(u => u.IntersectsWith(r));
            if (hit == default)
            {
                used.Add(r);
                return y;
            }
            y = hit.Bottom + h / 2 + 2;
        }
        used.Add(new Rectangle(x, y - h / 2, w, h));
        return y;
    }

    /// <summary>
    /// Draws a horizontal line from x1 to x2. When on is positive it draws dashes of on px
    /// separated by off px, with the last dash clipped at x2.
    /// </summary>
    private static void Line(RenderContext dc, RenderPen pen, int x1, int x2, int y, int on, int off)
    {
        if (on <= 0)
        {
            dc.DrawLine(pen, x1, y, x2, y);
            return;
        }
        for (var x = x1; x < x2; x += on + off)
        {
            dc.DrawLine(pen, x, y, Math.Min(x + on, x2), y);
        }
    }

    /// <summary>
    /// Draws vertical dashes of 3 px every 6 px from y1 to y2.
    /// </summary>
    private static void VLine(RenderContext dc, RenderPen pen, int x, int y1, int y2)
    {
        for (var y = y1; y < y2; y += 6)
        {
            dc.DrawLine(pen, x, y, x, Math.Min(y + 3, y2));
        }
    }

    private double Tick()
    {
        // Falls back to 0.01 when the instrument has no positive tick size.
        var tick = (double)(InstrumentInfo?.TickSize ?? 0);
        return tick > 0 ? tick : 0.01;
    }

    // Price formatting from the instrument tick size; fixed fallback.
    private string Fmt(double px)
    {
        // The decimal count comes from the tick text after trailing zeros are trimmed, capped at
        // 6. For example, 0.25 gives 2 digits, 0.50 gives 1, and 1.00 gives 0.
        var tick = InstrumentInfo?.TickSize ?? 0m;
        var ts = tick > 0 ? tick.ToString(System.Globalization.CultureInfo.InvariantCulture).TrimEnd('0') : StringTable.GetText183();
        var decimals = ts.Contains('.') ? ts.Length - ts.IndexOf('.') - 1 : 0;
        return px.ToString(StringTable.GetText137() + Math.Min(decimals, 6), System.Globalization.CultureInfo.InvariantCulture);
    }
}
