/*
 * Draws a candlestick chart for the settings' cluster symbol and timeframe, together with channel
 * lines, session breaks, swing zones, volume levels, swing labels and a statistics panel. The
 * series come from Candle.Build, which is rebuilt only when a key made of the settings and the
 * last bar changes. Otherwise the cached series are reused on every frame. Mouse input changes the
 * view: the wheel changes visibleBars, a left drag changes scrollOffset, a double click resets
 * both, and hovering shows a crosshair with that bar's values. DrawContent clamps this view state
 * on every frame before it works out the visible bar window and the price range.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using App.Controls;
using Charting;
using B.Charts;
using System.Collections.Generic;

namespace Charting2;
public sealed class LineChart:SafeRenderControl
{
    /// <summary>
    /// NaN means the view is not set up yet. The next draw sets it to at most 150 bars, and wheel
    /// input is ignored until then. It can hold a fraction after zooming.
    /// </summary>
    private double visibleBars  = double.NaN;
    /// <summary>
    /// Counts bars back from the newest bar, so 0 keeps the latest bar at the right. DrawContent
    /// clamps it to the range 0 to Count minus visibleBars.
    /// </summary>
    private double scrollOffset  = 0;

    /// <summary>
    /// A default key never equals a real one, because the real Sym is never null, so resetting the
    /// key to default forces a rebuild on the next draw.
    /// </summary>
    private (string Sym, int Sec, int Tf, int Idx, int Al, long Et, double Px) cacheKey;
    private DateTime cacheTime = DateTime.MinValue;
    /// <summary>
    /// Layout in pixels: the stats panel on the right, the price axis labels, the left margin and
    /// the strip at the bottom for the hover text.
    /// </summary>
    private const double PanelWidth = 200;
    private const double AxisWidth = 64;
    private const double Left = 20;
    private const double Bottom = 52;
    private B.Charts.Candle candle  = null!;
    /// <summary>
    /// This is the target number of grid intervals, and Nice rounds the resulting step.
    /// </summary>
    private int tickCount = 6;
    private Point? hoverPoint;
    /// <summary>
    /// Panning is measured from the press position and the offset at that moment, not added up move
    /// by move.
    /// </summary>
    private Point? dragStart;
    private double dragStartOffset;
    private string? statusText;
    private string? hoverText;
    private readonly TradeManager trades;
private static readonly CultureInfo Invariant=CultureInfo.InvariantCulture;

/// <summary>
/// Forces Candle.Build to run again on the next draw.
/// </summary>
private void ClearCacheKey()
{
  cacheKey = default; InvalidateVisual();
}

    public void ResetView() { visibleBars = double.NaN; scrollOffset = 0; cacheKey = default; InvalidateVisual(); }

    /// <summary>
    /// Draws the values as steps. At each bar it first runs level at the previous value and then
    /// jumps vertically to the new value. The corner is added only when the value changed by more
    /// than 1e-12. A NaN ends the figure, and the next number starts a new one.
    /// </summary>
    private static void StepLine(DrawingContext dc,int from,int to,Func<int,double> xAt,Func<double,double> yAt,double[] values,IPen pen)
    {
        var g=new StreamGeometry();bool started=false;double prev=double.NaN;using(var c=g.Open())for(int i=from;i<=to;i++){if(double.IsNaN(values[i])){started=false;continue;}double x=xAt(i);double y=yAt(values[i]);if(!started){c.BeginFigure(new(x,y),false);started=true;}else{if(Math.Abs(values[i]-prev)>1e-12)c.LineTo(new(x,yAt(prev)));c.LineTo(new(x,y));}prev=values[i];}dc.DrawGeometry(null,pen,g);
    }
    /// <summary>
    /// Draws a plain polyline through the values, breaking it at NaN entries.
    /// </summary>
    private static void Line(DrawingContext dc,int from,int to,Func<int,double> xAt,Func<double,double> yAt,double[] values,IPen pen)
    {
        var g=new StreamGeometry();bool started=false;using(var c=g.Open())for(int i=from;i<=to;i++){if(double.IsNaN(values[i])){started=false;continue;}var p=new Point(xAt(i),yAt(values[i]));if(!started){c.BeginFigure(p,false);started=true;}else c.LineTo(p);}dc.DrawGeometry(null,pen,g);
    }
    /// <summary>
    /// Rounds a positive step to 1, 2, 5 or 10 times a power of ten. For example, 0.37 gives a
    /// magnitude of 0.1 and n = 3.7, so the result is 0.5. Zero, negative or NaN input gives 1.
    /// </summary>
    private static double Nice(double v) { if(v<=0||double.IsNaN(v))return 1; double mag=Math.Pow(10,Math.Floor(Math.Log10(v)));double n=v/mag;return (n<1.5?1:n<3?2:n<7?5:10)*mag; }
    private static string CompactInt(long v) => v.ToString("n0", Invariant);
    /// <summary>
    /// Queues the cache clear and redraw on the UI thread, so the refresh callback does not touch
    /// control state from its own thread.
    /// </summary>
    private void Schedule()=>Dispatcher.UIThread.Post(ClearCacheKey);
        /// <summary>
        /// A wheel step up shows fewer bars (×0.85) and a step down shows more (×1.18), so 100 bars
        /// become 85 or 118. DrawContent then clamps the result to between 5 and Count.
        /// </summary>
        protected override void OnPointerWheelChanged(PointerWheelEventArgs e) { if (double.IsNaN(visibleBars)) return; visibleBars *= e.Delta.Y > 0 ? .85 : 1.18; e.Handled = true; InvalidateVisual(); }
    /// <summary>
    /// Only the left button starts a drag. Capturing the pointer keeps move events coming outside
    /// the control. A double click also restores the default view.
    /// </summary>
    protected override void OnPointerPressed(PointerPressedEventArgs e) { if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return; dragStart = e.GetPosition(this); dragStartOffset = scrollOffset; e.Pointer.Capture(this); if (e.ClickCount == 2) ResetView(); }
    protected override void OnPointerReleased(PointerReleasedEventArgs e) { dragStart = null; e.Pointer.Capture(null); }
    /// <summary>
    /// Converts the drag distance into bars by using an estimate of the bar width. With a width of
    /// 1000 and 100 visible bars, wX = 776 / 106 ≈ 7.3, so dragging 73 px right adds about 10 bars
    /// of offset and moves toward older bars. The divisor is at least 0.5.
    /// </summary>
    protected override void OnPointerMoved(PointerEventArgs e) { var c = e.GetPosition(this); hoverPoint = c; if (dragStart is var a && a.HasValue && !double.IsNaN(visibleBars) && Bounds.Width > 260) { var wX = (Bounds.Width - 200 - 24) / (visibleBars + 6); scrollOffset = dragStartOffset + (c.X - a.Value.X) / Math.Max(.5, wX); } InvalidateVisual(); }
    protected override void OnPointerExited(PointerEventArgs e) { hoverPoint = null; InvalidateVisual(); }

    public LineChart(TradeManager manager) { trades = manager; ClipToBounds = true; }

    // History that arrives later (FractalCache) redraws the chart.
    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e) { base.OnAttachedToVisualTree(e); FractalCache.AddRefreshed(Schedule); }
    /// <summary>
    /// Removes the same handler that OnAttachedToVisualTree added.
    /// </summary>
    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e) { FractalCache.RemoveRefreshed(Schedule); base.OnDetachedFromVisualTree(e); }

    /// <summary>
    /// Bars of the cluster symbol and timeframe over the chosen days, with the wave channel and,
    /// as the panel's toggles say, the session breaks, the zones between swings, the most traded
    /// levels, the swing labels and a statistics panel on the right.
    /// </summary>
    protected override void DrawContent(DrawingContext dc)
    {
        var s = trades.GetSettings();
        var bounds = new Rect(Bounds.Size);
        dc.FillRectangle(Charting.Theme.Bg, bounds);
        // Falls back to the first watchlist symbol, and then to an empty string, so sym is never
        // null.
        string sym = s.ClusterSymbol.Length > 0 ? s.ClusterSymbol : s.Watchlist.FirstOrDefault() ?? "";
        var bars = trades.GetActivePlan().GetBars(sym, s.ClusterTfSec.ToString(Invariant), s.ClusterDays);
        // Packs the five display toggles into bits, so changing any toggle changes the key and
        // rebuilds the candle.
        int flags = (s.ClusterLevels ? 1 : 0) | (s.ClusterZones ? 2 : 0) | (s.ClusterLabels ? 4 : 0) | (s.ClusterStats ? 8 : 0) | (s.ClusterSessions ? 16 : 0);
        // The last bar's time and close are part of the key, so a new bar or a changed last close
        // causes a rebuild.
        var key = (sym, s.ClusterTfSec, s.ClusterWave, s.ClusterDays, flags, bars.Count > 0 ? bars[^1].Ts : 0L, bars.Count > 0 ? bars[^1].Close : 0d);
        // The candle is null on the first draw.
        if (candle == null || key != cacheKey)
        {
            candle = Candle.Build(bars, s.ClusterWave);
            cacheKey = key;
            cacheTime = DateTime.UtcNow;
        }
        // The plot takes the width that is left after the margin, the axis and the panel, and it
        // is never less than 10 px in either direction.
        var plot = new Rect(Left, 10, Math.Max(10, bounds.Width - Left - AxisWidth - PanelWidth), Math.Max(10, bounds.Height - Bottom - 10));
        // With no bars, only "symbol · Ns" is shown, and the view state is left untouched.
        statusText = candle.Count == 0 ? sym + " · " + s.ClusterTfSec + "s" : null;
        if (statusText != null)
        {
            dc.DrawText(Charting.Theme.FormatText(statusText, 11, Charting.Theme.Dim, false), new Point(plot.X, plot.Y));
            return;
        }
        if (double.IsNaN(visibleBars)) visibleBars = Math.Min(candle.Count, 150);
        visibleBars = Math.Clamp(visibleBars, 5, Math.Max(5, candle.Count));
        scrollOffset = Math.Clamp(scrollOffset, 0, Math.Max(0, candle.Count - visibleBars));
        // Works out the visible window from the newest bar. With 300 bars, 150 visible and an
        // offset of 20, to = 279 and from = 130.
        int to = Math.Clamp((int)Math.Round(candle.Count - 1 - scrollOffset), 0, candle.Count - 1);
        int from = Math.Max(0, to - (int)visibleBars + 1);
        // Dividing by six more bars than are visible leaves empty space at the right. With a 716
        // px plot and 150 bars, each bar gets about 4.6 px.
        double barW = plot.Width / (visibleBars + 6);
        double hi = double.MinValue, lo = double.MaxValue;
        for (int i = from; i <= to; i++) { hi = Math.Max(hi, candle.Highs[i]); lo = Math.Min(lo, candle.Lows[i]); }
        // If all the visible bars have the same price, the range is widened by 1 on each side so
        // the scale never divides by zero.
        if (hi - lo < 1e-12) { hi += 1; lo -= 1; }
        // Puts bar i at the centre of its slot within the visible window.
        double XAt(int i) => plot.X + (i - from + 0.5) * barW;
        double YAt(double v) => plot.Bottom - (v - lo) / (hi - lo) * plot.Height;
        var step = Nice((hi - lo) / tickCount);
        // The grid starts at the first multiple of the step at or above lo.
        for (var v = Math.Ceiling(lo / step) * step; v <= hi; v += step)
        {
            dc.DrawLine(Charting.Theme.GridPen, new Point(plot.X, YAt(v)), new Point(plot.Right, YAt(v)));
            dc.DrawText(Charting.Theme.FormatText(v.ToString("0.##", Invariant), 9.5, Charting.Theme.Dim, false), new Point(plot.Right + 6, YAt(v) - 7));
        }
        using (dc.PushClip(plot))
        {
            // Draws a dashed separator at the left edge of each bar whose UTC calendar date
            // differs from the previous bar's date. The times are Unix milliseconds.
            for (int i = from + 1; i <= to && s.ClusterSessions; i++)
                if (DateTimeOffset.FromUnixTimeMilliseconds(candle.Times[i]).Date != DateTimeOffset.FromUnixTimeMilliseconds(candle.Times[i - 1]).Date)
                    dc.DrawLine(Charting.Theme.CreatePen(Charting.Theme.Dim, 1, new DashStyle(new double[] { 2, 4 }, 0)), new Point(XAt(i) - barW / 2, plot.Y), new Point(XAt(i) - barW / 2, plot.Bottom));
            if (s.ClusterZones)
                for (int k = 1; k < candle.Swings.Count; k++)
                {
                    var (a, pa, _) = candle.Swings[k - 1];
                    var (b, pb, up) = candle.Swings[k];
                    // Skips a zone only when it lies entirely outside the visible window. A zone
                    // spans swing a to swing b in both bars and price, and it is coloured by the
                    // later swing's flag.
                    if (b < from || a > to) continue;
                    dc.FillRectangle(Charting.Theme.WithOpacity(up ? Charting.Theme.Up : Charting.Theme.Down, 0.08), new Rect(XAt(a), YAt(Math.Max(pa, pb)), XAt(b) - XAt(a), Math.Abs(YAt(pa) - YAt(pb))));
                }
            for (int i = from; i <= to; i++)
            {
                // Bars with a close at or above the open use the up brush. Each bar gets a wick
                // line, and its body is 70% of the bar width, at least 1 px wide and tall.
                var brush = candle.Closes[i] >= candle.Opens[i] ? Charting.Theme.Up : Charting.Theme.Down;
                dc.DrawLine(Charting.Theme.CreatePen(brush, 1, null), new Point(XAt(i), YAt(candle.Highs[i])), new Point(XAt(i), YAt(candle.Lows[i])));
                double top = YAt(Math.Max(candle.Opens[i], candle.Closes[i]));
                dc.FillRectangle(brush, new Rect(XAt(i) - barW * 0.35, top, Math.Max(1, barW * 0.7), Math.Max(1, YAt(Math.Min(candle.Opens[i], candle.Closes[i])) - top)));
            }
            // The Upper and Lower series are drawn as steps and Mid as a dashed straight line.
            StepLine(dc, from, to, XAt, YAt, candle.Upper, Charting.Theme.CreatePen(Charting.Theme.Up, 1.2, null));
            StepLine(dc, from, to, XAt, YAt, candle.Lower, Charting.Theme.CreatePen(Charting.Theme.Down, 1.2, null));
            Line(dc, from, to, XAt, YAt, candle.Mid, Charting.Theme.CreatePen(Charting.Theme.Dim, 1, new DashStyle(new double[] { 4, 3 }, 0)));
            // Each level is a line across the whole plot, labelled with its volume cut down to a
            // whole number.
            if (s.ClusterLevels)
                foreach (var (price, volume) in candle.Levels)
                {
                    dc.DrawLine(Charting.Theme.CreatePen(Charting.Theme.Accent, 1, null), new Point(plot.X, YAt(price)), new Point(plot.Right, YAt(price)));
                    dc.DrawText(Charting.Theme.FormatText(CompactInt((long)volume), 9, Charting.Theme.Accent, false), new Point(plot.X + 4, YAt(price) - 12));
                }
            // Only swings inside the window are labelled. The label goes above the price when the
            // third field is true and below it otherwise.
            if (s.ClusterLabels)
                foreach (var (i, price, high) in candle.Swings)
                    if (i >= from && i <= to)
                    {
                        var f = Charting.Theme.FormatText(price.ToString("0.##", Invariant), 9, high ? Charting.Theme.Up : Charting.Theme.Down, false);
                        dc.DrawText(f, new Point(XAt(i) - f.Width / 2, high ? YAt(price) - f.Height - 2 : YAt(price) + 2));
                    }
        }
        if (hoverPoint is { } hp && plot.Contains(hp))
        {
            // Maps the pointer's x to a bar slot and clamps it to the window, so the right padding
            // still selects the last bar.
            int i = Math.Clamp(from + (int)((hp.X - plot.X) / barW), from, to);
            hoverText = DateTimeOffset.FromUnixTimeMilliseconds(candle.Times[i]).ToLocalTime().ToString("yyyy-MM-dd HH:mm", Invariant)
                + "  " + candle.Opens[i].ToString("0.##", Invariant) + " / " + candle.Highs[i].ToString("0.##", Invariant) + " / " + candle.Lows[i].ToString("0.##", Invariant)
                + " / " + candle.Closes[i].ToString("0.##", Invariant) + "  " + CompactInt((long)candle.Volumes[i]);
            dc.DrawLine(Charting.Theme.CrosshairPen, new Point(XAt(i), plot.Y), new Point(XAt(i), plot.Bottom));
            dc.DrawText(Charting.Theme.FormatText(hoverText, 10, Charting.Theme.Text, false), new Point(plot.X, plot.Bottom + 8));
        }
        // The channel figure gives the last close's position between Lower and Upper at the final
        // bar. For example, 107 between 100 and 110 gives 70%. It shows NaN when the channel has
        // no width. The volume figure sums only the visible bars.
        if (s.ClusterStats)
        {
            var panel = new Rect(bounds.Width - PanelWidth, 10, PanelWidth - 10, plot.Height);
            // Pairs each swing with the next one to get the absolute price moves between them.
            var moves = candle.Swings.Zip(candle.Swings.Skip(1), (a, b) => Math.Abs(b.Price - a.Price)).ToList();
            double last = candle.Closes[^1], up = candle.Upper[^1], down = candle.Lower[^1];
            var lines = new List<string>
            {
                sym,
                "x" + s.ClusterWave + " · " + s.ClusterTfSec + "s · " + s.ClusterDays + "d",
                DorteTra.Rules.RulesLoc.ClusterLabels + " " + candle.Swings.Count,
                DorteTra.Rules.RulesLoc.ClusterZones + " " + (moves.Count > 0 ? moves.Average() : 0).ToString("0.##", Invariant),
                DorteTra.Rules.RulesLoc.ClusterWave + " " + (up > down ? (last - down) / (up - down) * 100 : double.NaN).ToString("0", Invariant) + "%",
                DorteTra.Rules.RulesLoc.ClusterVolume + " " + CompactInt((long)candle.Volumes.Skip(from).Take(to - from + 1).Sum())
            };
            for (int k = 0; k < lines.Count; k++)
                dc.DrawText(Charting.Theme.FormatText(lines[k], k == 0 ? 12 : 10.5, k == 0 ? Charting.Theme.Text : Charting.Theme.Dim, k == 0), new Point(panel.X, panel.Y + k * 18));
        }
    }
}
