/*
 * Draws one indicator's output into a chart panel and works out that panel's vertical value range.
 * RenderIndicator paints in a fixed order, with later layers on top: bar background shading, bands
 * filled between two series, horizontal reference lines, plot series, then markers. Line-style
 * plots are handed to DrawLinePlot and triangle markers to DrawTriangle. Callers pass xFn to map a
 * bar index to an x pixel and yFn to map a value to a y pixel. Every colour string goes through
 * Brush, which reuses brushes from one static cache shared by all calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Avalonia;
using Avalonia.Media;
using Selvolor.Indicators;

namespace Charting;

/// <summary>
/// Gosterge ciktilarini (arka plan, dolgu, yatay cizgi, seri ve isaretler)
/// grafik paneline cizer.
/// </summary>
public static class IndicatorRenderer
{
    /// <summary>
    /// Keyed by the colour string, "@" and the opacity, so one colour used at two opacities takes
    /// two entries.
    /// </summary>
    private static readonly Dictionary<string,IBrush> brushCache = new();

    /// <summary>
    /// Trims and lower-cases the text, compares it with six theme keywords from StringTable, and
    /// otherwise parses it as a colour; null, empty or unparseable text gives fallback.
    /// </summary>
    public static Color ResolveColor(string s, Color fallback)
    {
        var key = s?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(key)) return fallback;
        if (key == StringTable.aE()) return Theme.PrimaryColor;
        if (key == StringTable.ae()) return Theme.SecondaryColor;
        if (key == StringTable.nC()) return Theme.DefaultColor;
        // A theme brush only yields a colour when it is solid; any other brush kind gives
        // fallback.
        if (key == StringTable.zj()) return Theme.Highlight is ISolidColorBrush hb ? hb.Color : fallback;
        if (key == StringTable.R()) return Theme.Text_ is ISolidColorBrush tb ? tb.Color : fallback;
        if (key == StringTable.aF()) return Theme.Red is ISolidColorBrush rb ? rb.Color : fallback;
        // Parsing uses the original string s, not the trimmed key.
        return Color.TryParse(s, out var c) ? c : fallback;
    }

    private static IBrush Brush(string s, double a = 1.0)
    {
        var key = s + "@" + a.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (brushCache.TryGetValue(key, out var b)) return b;
        // The whole cache is dropped at once rather than one entry at a time, so the brushes that
        // follow are rebuilt.
        if (brushCache.Count > 2000) brushCache.Clear(); // cap — skins rarely change beyond this
        // Text that cannot be resolved becomes Theme.DefaultColor, and that brush is stored under
        // the original key.
        return brushCache[key] = Theme.Brush(ResolveColor(s, Theme.DefaultColor), a);
    }

    /// <summary>
    /// from and to are inclusive bar indices. from is raised to 0 here, while to is limited later
    /// against each array's length. barWidth is the pixel width of one bar slot and sizes the
    /// shading, columns, step segments and markers.
    /// </summary>
    public static void RenderIndicator(DrawingContext ctx, IndicatorOutput o, Rect rect,
        Func<int,double> xFn, Func<double,double> yFn, int from, int to, double barWidth)
    {
        if (o.Plots.Count > 0) o.Plots.Max(s => s.Values.Length);

        from = Math.Max(0, from);
        // All drawing below is clipped to rect, so shapes that reach past the panel do not paint
        // over neighbouring areas.
        using (ctx.PushClip(rect))
        {
            // arka plan renkleri
            foreach (var bg in o.Backgrounds)
                if (bg.Bar >= from && bg.Bar <= to)
                    ctx.FillRectangle(Brush(bg.Color, bg.Opacity),
                        new Rect(xFn(bg.Bar) - barWidth / 2, rect.Top, barWidth, rect.Height));

            // iki seri arasi dolgu (fill)
            foreach (var f in o.Fills)
            {
                // The band covers only indices present in both arrays, so a shorter Lower array
                // cuts the fill short.
                var n = Math.Min(f.Upper.Length, f.Lower.Length);
                var geo = new StreamGeometry();
                using (var gc = geo.Open())
                {
                    // Splits the window into runs where both edges are numbers, and each run
                    // becomes one closed polygon. Example: valid at 3..6, NaN at 7, valid at 8..9
                    // gives the figures 3..6 and 8..9.
                    int i = from;
                    while (i <= to && i < n)
                    {
                        while (i <= to && i < n && (double.IsNaN(f.Upper[i]) || double.IsNaN(f.Lower[i]))) i++;
                        int start = i;
                        while (i <= to && i < n && !double.IsNaN(f.Upper[i]) && !double.IsNaN(f.Lower[i])) i++;
                        int end = i - 1;
                        // A one-bar run (end == start) encloses no area and is skipped, as is an
                        // empty run at the end of the window (end < start).
                        if (end > start)
                        {
                            gc.BeginFigure(new Point(xFn(start), yFn(f.Upper[start])), true);
                            for (int k = start + 1; k <= end; k++) gc.LineTo(new Point(xFn(k), yFn(f.Upper[k])));
                            // The outline goes forward along Upper and back along Lower, so the
                            // polygon closes without crossing itself.
                            for (int k = end; k >= start; k--) gc.LineTo(new Point(xFn(k), yFn(f.Lower[k])));
                            gc.EndFigure(true);
                        }
                    }
                }
                // All runs share one geometry and one fill call, with no outline pen.
                ctx.DrawGeometry(Brush(f.Color, f.Opacity), null, geo);
            }

            // yatay cizgiler
            for (int h = 0; h < o.HLines.Count; h++)
            {
                var hl = o.HLines[h];
                // Rounding and then adding 0.5 centres a 1-pixel line on a pixel row, e.g. 120.3
                // becomes 120.5.
                double y = Math.Round(yFn(hl.Value)) + 0.5;
                // A line whose value maps outside the panel is skipped together with its label.
                if (y < rect.Top || y > rect.Bottom) continue;
                // Drawn at 0.8 opacity, and when dashed the pattern is 4 px on, 4 px off.
                ctx.DrawLine(Theme.Pen(Brush(hl.Color, 0.8), 1, hl.Dashed ? new DashStyle(new[] { 4.0, 4 }, 0) : null),
                    new Point(rect.Left, y), new Point(rect.Right, y));
                if (hl.Label != null)
                {
                    var ft = Theme.FormatText(hl.Label, 9.5, Brush(hl.Color));
                    ctx.DrawText(ft, new Point(rect.Left + 6, y - ft.Height - 1));
                }
            }

            foreach (var p in o.Plots)
            {
                var vals = p.Values;
                // Stops at the plot's own last index. An empty Values array gives to2 = -1, so
                // nothing is drawn.
                int to2 = Math.Min(to, vals.Length - 1);
                switch (p.Style)
                {
                    case PlotStyle.Columns:
                    case PlotStyle.Histogram:
                    {
                        // Bars grow from the pixel of value 0. A non-finite result falls back to
                        // the panel bottom, and the baseline is clamped into rect so that an
                        // off-panel zero still anchors the bars at the edge.
                        var zutil = yFn(0);
                        if (double.IsNaN(zutil) || double.IsInfinity(zutil)) zutil = rect.Bottom;
                        zutil = Math.Clamp(zutil, rect.Top, rect.Bottom);
                        // Columns take two thirds of the bar slot, floored (barWidth 10 gives 6
                        // px), and histograms use the plot's Width; both are at least 1 px wide.
                        double w = p.Style == PlotStyle.Columns ? Math.Max(1.0, Math.Floor(barWidth * 0.66)) : Math.Max(1.0, p.Width);
                        for (int i = from; i <= to2; i++)
                        {
                            if (double.IsNaN(vals[i])) continue;
                            double y = yFn(vals[i]);
                            // A colour for a single bar replaces p.Color only when it exists and
                            // is non-empty at that index.
                            var c = p.Colors != null && i < p.Colors.Length && !string.IsNullOrEmpty(p.Colors[i])
                                ? p.Colors[i] : p.Color;
                            // The rectangle runs from the value to the baseline in either
                            // direction and is at least 1 px tall, so zero values stay visible;
                            // columns are drawn at 0.7 opacity.
                            ctx.FillRectangle(Brush(c, p.Style == PlotStyle.Columns ? 0.7 : 1.0),
                                new Rect(xFn(i) - w / 2, Math.Min(y, zutil), w, Math.Max(1, Math.Abs(y - zutil))));
                        }
                        break;
                    }
                    case PlotStyle.Dots:
                        for (int i = from; i <= to2; i++)
                        {
                            if (double.IsNaN(vals[i])) continue;
                            var c = p.Colors != null && i < p.Colors.Length && !string.IsNullOrEmpty(p.Colors[i])
                                ? p.Colors[i] : p.Color;
                            // The radius is Width + 0.5, so a Width of 0 still gives a half-pixel
                            // dot.
                            ctx.DrawEllipse(Brush(c), null, new Point(xFn(i), yFn(vals[i])), p.Width + 0.5, p.Width + 0.5);
                        }
                        break;
                    default:
                        // Every other style, Step and Area included, goes to DrawLinePlot with the
                        // already limited to2.
                        DrawLinePlot(ctx, p, rect, xFn, yFn, from, to2, barWidth);
                        break;
                }
            }

            foreach (var mk in o.Markers)
            {
                if (mk.Bar < from || mk.Bar > to || double.IsNaN(mk.Price)) continue;
                double x = xFn(mk.Bar), y = yFn(mk.Price);
                // Half-size follows bar width but stays within 3..7 px: barWidth 10 gives 4.5,
                // barWidth 30 gives 7.
                double s = Math.Clamp(barWidth * 0.45, 3, 7);
                var br = Brush(mk.Color);
                switch (mk.Shape)
                {
                    case MarkerShape.TriangleUp:
                        // An up triangle is centred s + 3 px below the price and a down triangle s
                        // + 3 px above it, so the shape sits beside the point.
                        DrawTriangle(ctx, br, x, y + s + 3, s, true);
                        break;
                    case MarkerShape.TriangleDown:
                        DrawTriangle(ctx, br, x, y - s - 3, s, false);
                        break;
                    case MarkerShape.Cross:
                        ctx.DrawLine(Theme.Pen(br, 1.5), new Point(x - s, y - s), new Point(x + s, y + s));
                        ctx.DrawLine(Theme.Pen(br, 1.5), new Point(x - s, y + s), new Point(x + s, y - s));
                        break;
                    case MarkerShape.Diamond:
                        var geo2 = new StreamGeometry();
                        using (var gc = geo2.Open())
                        {
                            gc.BeginFigure(new Point(x, y - s), true);
                            gc.LineTo(new Point(x + s, y));
                            gc.LineTo(new Point(x, y + s));
                            gc.LineTo(new Point(x - s, y));
                            gc.EndFigure(true);
                        }
                        ctx.DrawGeometry(br, null, geo2);
                        break;
                    case MarkerShape.Label:
                        break; // metin asagida zaten label arka plani cizilir
                    default:
                        ctx.DrawEllipse(br, null, new Point(x, y), s * 0.8, s * 0.8);
                        break;
                }
                if (!string.IsNullOrEmpty(mk.Text))
                {
                    var ft = Theme.FormatText(mk.Text, 9.5, mk.Shape == MarkerShape.Label ? Theme.Mantle : br, mk.Shape == MarkerShape.Label);
                    // Text goes below an up triangle, above a down triangle, and is otherwise
                    // centred vertically on the price.
                    double ty = mk.Shape == MarkerShape.TriangleDown
                        ? y - s * 2 - 6 - ft.Height
                        : mk.Shape == MarkerShape.TriangleUp ? y + s * 2 + 6 : y - ft.Height / 2;
                    // A Label shows as a rectangle in the marker colour, padded 4 px on each side
                    // and 1 px top and bottom, with text in Theme.Mantle on it.
                    if (mk.Shape == MarkerShape.Label) ctx.FillRectangle(br, new Rect(x - ft.Width / 2 - 4, ty - 1, ft.Width + 8, ft.Height + 2));
                    // Text for a cross starts just right of it; for every other shape it is
                    // centred on x.
                    ctx.DrawText(ft, new Point(mk.Shape == MarkerShape.Cross ? x + s + 3 : x - ft.Width / 2, ty));
                }
            }
        }
    }

    /// <summary>
    /// Without colours for single bars, the whole series is one geometry stroked with one pen. With
    /// them, each segment between two bars is drawn on its own so it can take its own colour.
    /// </summary>
    private static void DrawLinePlot(DrawingContext ctx, PlotSeries p, Rect rect,
        Func<int,double> xFn, Func<double,double> yFn, int from, int to, double barWidth)
    {
        var vals = p.Values;
        bool step = p.Style == PlotStyle.Step;

        if (p.Colors == null)
        {
            var geo = new StreamGeometry();
            using (var gc = geo.Open())
            {
                // open records whether a figure is in progress, and last holds the previous y for
                // the vertical part of a step.
                bool open = false;
                double last = 0;
                for (int i = from; i <= to; i++)
                {
                    if (double.IsNaN(vals[i]))
                    {
                        // A NaN ends the current figure, leaving a gap until the next valid value
                        // starts a new one.
                        if (open) { gc.EndFigure(false); open = false; }
                        continue;
                    }
                    var pt = new Point(xFn(i), yFn(vals[i]));
                    if (!open)
                    {
                        // A step figure starts at the left edge of its first bar's slot.
                        gc.BeginFigure(step ? new Point(pt.X - barWidth / 2, pt.Y) : pt, false);
                        open = true;
                    }
                    else if (step)
                    {
                        // Step trace with bars at x=100 and 110 and barWidth 10: flat 95..105 at
                        // the old level, vertical at 105 to the new level, then flat 105..115.
                        gc.LineTo(new Point(pt.X - barWidth / 2, last));
                        gc.LineTo(new Point(pt.X - barWidth / 2, pt.Y));
                    }
                    else gc.LineTo(pt);
                    if (step) gc.LineTo(new Point(pt.X + barWidth / 2, pt.Y));
                    last = pt.Y;
                }
                if (open) gc.EndFigure(false);
            }

            // Area adds a fill at 0.12 opacity from the panel bottom up to the values; it is drawn
            // before the outline, so the line stays on top.
            if (p.Style == PlotStyle.Area)
            {
                var geo2 = new StreamGeometry();
                using (var gc = geo2.Open())
                {
                    int first = from;
                    while (first <= to && double.IsNaN(vals[first])) first++;
                    // Needs the first valid index before to. NaN values after it are passed over,
                    // not treated as gaps.
                    if (first < to)
                    {
                        gc.BeginFigure(new Point(xFn(first), rect.Bottom), true);
                        for (int i = first; i <= to; i++) if (!double.IsNaN(vals[i])) gc.LineTo(new Point(xFn(i), yFn(vals[i])));
                        gc.LineTo(new Point(xFn(to), rect.Bottom));
                        gc.EndFigure(true);
                    }
                }
                ctx.DrawGeometry(Brush(p.Color, 0.12), null, geo2);
            }
            ctx.DrawGeometry(null, Theme.Pen(Brush(p.Color), p.Width), geo);
        }
        else
        {
            // Begins at 1 or more because each segment needs the previous bar. A segment is
            // dropped when either end is NaN and takes the colour of its right-hand bar.
            for (int i = Math.Max(from, 1); i <= to; i++)
            {
                if (double.IsNaN(vals[i]) || double.IsNaN(vals[i - 1])) continue;
                var c = i < p.Colors.Length && !string.IsNullOrEmpty(p.Colors[i])
                    ? p.Colors[i] : p.Color;
                var pen = Theme.Pen(Brush(c), p.Width);
                if (step)
                {
                    // Vertical part at the slot's left edge from the previous value to this one,
                    // then the flat part across the slot.
                    ctx.DrawLine(pen, new Point(xFn(i) - barWidth / 2, yFn(vals[i - 1])),
                        new Point(xFn(i) - barWidth / 2, yFn(vals[i])));
                    ctx.DrawLine(pen, new Point(xFn(i) - barWidth / 2, yFn(vals[i])), new Point(xFn(i) + barWidth / 2, yFn(vals[i])));
                }
                else ctx.DrawLine(pen, new Point(xFn(i - 1), yFn(vals[i - 1])), new Point(xFn(i), yFn(vals[i])));
            }
        }
    }

    /// <summary>
    /// Apex s above the centre for up or s below for down, with a base 2s wide on the opposite
    /// side.
    /// </summary>
    private static void DrawTriangle(DrawingContext ctx, IBrush br, double cx, double cy, double s, bool up)
    {
        var geo = new StreamGeometry();
        using (var gc = geo.Open())
        {
            if (up) { gc.BeginFigure(new Point(cx, cy - s), true); gc.LineTo(new Point(cx + s, cy + s)); gc.LineTo(new Point(cx - s, cy + s)); }
            else { gc.BeginFigure(new Point(cx, cy + s), true); gc.LineTo(new Point(cx + s, cy - s)); gc.LineTo(new Point(cx - s, cy - s)); }
            gc.EndFigure(true);
        }
        ctx.DrawGeometry(br, null, geo);
    }

    /// <summary>Panel olcegini gorunur (from..to) penceredeki seri ve dolgu
    /// degerlerinden hesaplar; PaneMin/PaneMax verilmisse onlari kullanir,
    /// verilmeyen tarafa %8 bosluk ekler.</summary>
    public static (double min, double max) ComputePaneRange(IndicatorOutput o, int from, int to)
    {
        // Sentinel bounds: if no finite value is seen, minV stays MaxValue and the range becomes
        // 0..1.
        double minV = double.MaxValue, maxV = double.MinValue;
        foreach (var p in o.Plots)
        {
            for (int i = Math.Max(0, from); i <= to && i < p.Values.Length; i++) Min(p.Values[i], ref minV, ref maxV);
            // Columns and histograms grow from zero, so zero is pulled into the range to keep
            // their baseline in view.
            if (p.Style is PlotStyle.Columns or PlotStyle.Histogram) Min(0, ref minV, ref maxV);
        }
        foreach (var f in o.Fills)
            for (int i = Math.Max(0, from); i <= to && i < Math.Min(f.Upper.Length, f.Lower.Length); i++)
            { Min(f.Upper[i], ref minV, ref maxV); Min(f.Lower[i], ref minV, ref maxV); }
        if (minV == double.MaxValue) { minV = 0; maxV = 1; }
        if (!double.IsNaN(o.PaneMin)) minV = o.PaneMin;
        if (!double.IsNaN(o.PaneMax)) maxV = o.PaneMax;
        // A flat range such as a constant 5 widens to 4.5..5.5, and then no padding is added.
        if (maxV - minV < 1e-12) { maxV += 0.5; minV -= 0.5; }
        else if (double.IsNaN(o.PaneMin) || double.IsNaN(o.PaneMax))
        {
            // With data 0..100 and neither bound given, the result is -8..108.
            double pad = (maxV - minV) * 0.08;
            if (double.IsNaN(o.PaneMin)) minV -= pad;
            if (double.IsNaN(o.PaneMax)) maxV += pad;
        }
        return (minV, maxV);
    }

    /// <summary>
    /// Widens both bounds with v, ignoring NaN and infinite values so that gaps cannot distort the
    /// scale.
    /// </summary>
    private static void Min(double v, ref double minV, ref double maxV)
    {
        if (double.IsNaN(v) || double.IsInfinity(v)) return;
        minV = Math.Min(minV, v);
        maxV = Math.Max(maxV, v);
    }

    /// <summary>
    /// Writes the indicator name, then either its error in red or the values at bar of up to six
    /// plots, 8 px apart. Plots that are out of range or NaN at bar leave no space.
    /// </summary>
    public static void DrawLegend(DrawingContext ctx, IndicatorOutput o, Point at, int bar)
    {
        double x = at.X;
        var name = Theme.FormatText(o.Name, 10.5, Theme.Text_);
        ctx.DrawText(name, new Point(x, at.Y));
        x += name.Width + 8;
        if (o.Error != null)
        {
            var e = Theme.FormatText(o.Error, 10, Theme.Red);
            ctx.DrawText(e, new Point(x, at.Y));
            return;
        }
        foreach (var p in o.Plots.Take(6))
        {
            if (bar < 0 || bar >= p.Values.Length || double.IsNaN(p.Values[bar])) continue;
            var c = p.Colors != null && bar < p.Colors.Length && !string.IsNullOrEmpty(p.Colors[bar])
                ? p.Colors[bar] : p.Color;
            var v = Theme.FormatText(IndicatorOutput.Fmt(p.Values[bar]), 10.5, Brush(c));
            ctx.DrawText(v, new Point(x, at.Y));
            x += v.Width + 8;
        }
    }
}
