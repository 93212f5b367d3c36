/*
 * A chart that draws recent bars of the symbol in Caption on a price scale counted in strike
 * steps, with each strike's net exposure as a bar and copyable badges along the top. Each
 * DrawContent rebuilds _copyZones through Badge, and OnPointerPressed tests those zones first. A
 * click that misses them resets the view on double-click or starts a drag. The wheel changes
 * _scale and dragging sets _center; a NaN _center means the view follows the current price.
 * DrawContent's Y and P and OnPointerMoved convert between pixels and prices using _scale pixels
 * per step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Controls;
using App.Resources;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Charting;

namespace App.Views;

public sealed class PriceChart2 : SafeRenderControl
{
    private const double MarginTop = 30;
    private const double AxisWidth = 46;
    private const double LabelWidth = 70;
    private const double PanelWidth = 92;
    private readonly TradeManager _mw;
    private Point? _dragStart;
    private double _dragStartCenter;
    private Point? _hover;
    /// <summary>
    /// Pixels per strike step; the wheel keeps it within 3 to 40.
    /// </summary>
    private double _scale = 16;
    /// <summary>
    /// NaN until a drag, meaning centre on the current price.
    /// </summary>
    private double _center = double.NaN;
    /// <summary>
    /// Filled only during drawing, so clicks hit-test the zones of the last frame.
    /// </summary>
    private readonly List<(Rect bounds, string text)> _copyZones = new();
    public string Caption { get => _caption; set => _caption = value; }

    public PriceChart2(TradeManager mw)
    {
        _mw = mw;
        ClipToBounds = true;
    }

    public void ResetView()
    {
        _center = double.NaN;
        _scale = 16;
        InvalidateVisual();
    }

    /// <summary>
    /// Sizes the badge from its texts and snaps it to whole pixels plus 0.5 for crisp borders. It
    /// registers a copy zone holding copy, or else the shown value. It returns the x for the next
    /// badge, 8 px past this one's right edge.
    /// </summary>
    private double Badge(DrawingContext ctx, double x, double y, IBrush dot, string label, string value, string? copy = null)
    {
        var labelText = Charting.Theme.CreateText(label, 9.5, Charting.Theme.MutedBrush, false);
        var valueText = Charting.Theme.CreateText(value, 10.5, Charting.Theme.FgBrush, true);
        var hintText = Charting.Theme.CreateText(StringTable.Copy(), 10, Charting.Theme.MutedBrush, false);
        // Width is padding and the dot (22), the label, the value plus 8 only when a value exists,
        // the copy hint, and 14 more.
        var jj = 22 + labelText.Width + (value.Length > 0 ? valueText.Width + 8 : 0) + hintText.Width + 14;
        var curBounds = new Rect(Math.Round(x) + 0.5, Math.Round(y) + 0.5, Math.Round(jj), 26);
        ctx.DrawRectangle(Charting.Theme.BadgeFill(), Charting.Theme.BadgeBorder, curBounds, 0, 0);
        ctx.FillRectangle(dot, new Rect(curBounds.X + 8, curBounds.Y + 10.5, 5, 5));
        ctx.DrawText(labelText, new Point(curBounds.X + 19, curBounds.Y + (curBounds.Height - labelText.Height) / 2));
        if (value.Length > 0)
            ctx.DrawText(valueText, new Point(curBounds.X + 27 + labelText.Width, curBounds.Y + (curBounds.Height - valueText.Height) / 2));
        ctx.DrawText(hintText, new Point(curBounds.Right - hintText.Width - 7, curBounds.Y + (curBounds.Height - hintText.Height) / 2));
        _copyZones.Add((curBounds, copy ?? value));
        return curBounds.Right + 8;
    }

    /// <summary>
    /// Moves the sign into a prefix and scales the magnitude. Example: -2,500,000 becomes the Short
    /// prefix and 2.5 with the M unit; zero or positive values take the Long prefix.
    /// </summary>
    private static string Compact(double value)
    {
        var abs = Math.Abs(value);
        var text = abs >= 1000000000 ? (abs / 1000000000).ToString(StringTable.NumFmt()) + StringTable.UnitB()
            : abs >= 1000000 ? (abs / 1000000).ToString(StringTable.NumFmtShort()) + StringTable.UnitM()
            : abs >= 1000 ? (abs / 1000).ToString(StringTable.NumFmtShort()) + StringTable.UnitK()
            : abs.ToString(StringTable.NumFmt2());
        return (value < 0 ? StringTable.Short() : StringTable.Long()) + text;
    }

    /// <summary>
    /// Returns the median gap between consecutive bar times, in seconds here; with an even count it
    /// takes the upper middle. Example: gaps 600, 300, 300 sort to 300, 300, 600, giving 300. Fewer
    /// than two bars give 1. The 0.000001 floor keeps later divisions finite when bars share a
    /// time.
    /// </summary>
    private static double BuildDensityBuckets(List<Candle> candles)
    {
        if (candles.Count < 2)
            return 1;

        var values = new List<double>();
        for (var i = 1; i < candles.Count; i++)
            values.Add(candles[i].T - candles[i - 1].T);

        values.Sort();
        return Math.Max(0.000001, values[values.Count / 2]);
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        // Each notch scales by 1.12 one way or the other; a zero delta counts as zooming out.
        _scale = Math.Clamp(_scale * (e.Delta.Y > 0 ? 1.12 : 1.0 / 1.12), 3.0, 40.0);
        e.Handled = true;
        InvalidateVisual();
    }

    protected override async void OnPointerPressed(PointerPressedEventArgs e)
    {
        var p = e.GetPosition(this);
        // Badges are checked before anything else, so a click on one copies its text and never
        // starts a drag or reset.
        foreach (var (bounds, text) in _copyZones)
        {
            if (!bounds.Contains(p))
                continue;

            var top = TopLevel.GetTopLevel(this);
            if (top?.Clipboard is { } clip && text.Length > 0)
                await clip.SetTextAsync(text);

            _mw.GetState().Notify(StringTable.CopiedLabel(), StringTable.StringAt4526() + text);
            return;
        }

        // A double-click returns the view to following the price at the default zoom.
        if (e.ClickCount == 2)
        {
            ResetView();
            return;
        }

        _dragStart = p;
        // Keeps the centre at press time, which may be NaN, for OnPointerMoved to measure the drag
        // from. Capturing the pointer keeps moves arriving outside the control.
        _dragStartCenter = _center;
        e.Pointer.Capture(this);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        _dragStart = null;
        e.Pointer.Capture(null);
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        // Clearing the hover point hides the crosshair.
        _hover = null;
        InvalidateVisual();
    }

    /// <summary>The underlying shown (the options page's window list reads it).</summary>
    public string GetUnderlying() => _caption;

    /// <summary>
    /// Recent bars of the underlying on a price scale of _scale pixels per strike step, centred on the
    /// last price until dragged; beside the price axis the strikes with their net gamma exposure, and
    /// badges for the price, the call and put walls and the dealers' net position.
    /// </summary>
    protected override void DrawContent(DrawingContext ctx)
    {
        // Zones from the last frame are dropped before the Badge calls below add the current ones.
        _copyZones.Clear();
        var bounds = new Rect(Bounds.Size);
        ctx.FillRectangle(Charting.Theme.Bg, bounds);
        var chain = _mw.GetPnl().GetChain(_caption);
        var bars = _mw.GetActivePlan().GetBars(_caption, "5m", 2);
        // Bar times arrive in milliseconds and become seconds.
        var candles = bars.Select(b => new Candle(b.Ts / 1000.0, b.Open, b.High, b.Low, b.Close, b.Volume)).ToList();
        // The chain's price is used when positive, else the last close. With neither, only the
        // caption badge showing no data is drawn.
        double price = chain?.Price > 0 ? chain.Price : candles.Count > 0 ? candles[^1].C : double.NaN;
        double x = 8;
        x = Badge(ctx, x, 2, Charting.Theme.Accent, _caption, double.IsNaN(price) ? StringTable.NoData() : price.ToString(StringTable.NumFmt2()));
        if (double.IsNaN(price)) return;
        var legs = chain?.Legs ?? new List<App.Controls.OptionPricing.OptionLeg>();
        if (legs.Count > 0)
        {
            // The call wall is the strike with the largest call exposure, and the put wall the one
            // with the lowest put exposure.
            var callWall = legs.MaxBy(l => l.CallExposure).Strike;
            var putWall = legs.MinBy(l => l.PutExposure).Strike;
            x = Badge(ctx, x, 2, Charting.Theme.Up, StringTable.Long(), callWall.ToString(StringTable.NumFmt2()));
            x = Badge(ctx, x, 2, Charting.Theme.Down, StringTable.Short(), putWall.ToString(StringTable.NumFmt2()));
            Badge(ctx, x, 2, Charting.Theme.FgBrush, _caption, Compact(legs.Sum(l => l.NetExposure())));
        }
        // The step is the median positive gap between neighbouring legs in list order, so
        // duplicate or descending neighbours are ignored. Without legs it falls back to 0.2% of
        // the price, e.g. 1.0 at 500.
        var steps = legs.Zip(legs.Skip(1), (a, b) => b.Strike - a.Strike).Where(d => d > 0).OrderBy(d => d).ToList();
        double step = steps.Count > 0 ? steps[steps.Count / 2] : Math.Max(1e-6, price * 0.002);
        double center = double.IsNaN(_center) ? price : _center;
        // The plot leaves room on the right for the axis, the strike labels and the exposure
        // panel, and never shrinks below 10 px.
        var plot = new Rect(8, MarginTop + 4, Math.Max(10, bounds.Width - AxisWidth - LabelWidth - PanelWidth - 16), Math.Max(10, bounds.Height - MarginTop - 12));
        // The centre price sits mid-plot and each step is _scale pixels. Example: centre 100, step
        // 5 and _scale 16 put 110 two steps, or 32 px, above the middle. P is the inverse.
        double Y(double p) => plot.Y + plot.Height / 2 - (p - center) / step * _scale;
        double P(double y) => center + (plot.Y + plot.Height / 2 - y) / _scale * step;
        using (ctx.PushClip(new Rect(0, plot.Y, bounds.Width, plot.Height)))
        {
            // Bars sit at their time; the median gap between bars sets the slot width.
            double gap = BuildDensityBuckets(candles), slot = Math.Max(2, _scale * 0.6);
            foreach (var c in candles)
            {
                // The newest bar sits 6 px inside the right edge, and older bars sit one slot left
                // per median gap. Example: gap 300 s and _scale 16 give a 9.6 px slot, so a bar
                // 600 s older sits 19.2 px further left.
                double cx = plot.Right - 6 - (candles[^1].T - c.T) / gap * slot;
                if (cx < plot.X) continue;
                var brush = c.C >= c.O ? Charting.Theme.Up : Charting.Theme.Down;
                ctx.DrawLine(Charting.Theme.CreatePen(brush), new Point(cx, Y(c.H)), new Point(cx, Y(c.L)));
                // Bodies are at least 1 px tall, so bars that open and close at the same price
                // stay visible.
                ctx.FillRectangle(brush, new Rect(cx - slot * 0.35, Y(Math.Max(c.O, c.C)), slot * 0.7, Math.Max(1, Math.Abs(Y(c.O) - Y(c.C)))));
            }
            double axisX = plot.Right + 4;
            // Lines start at the step multiple at or below the bottom price and run to the top
            // price.
            for (double p = Math.Floor(P(plot.Bottom) / step) * step; p <= P(plot.Y); p += step)
            {
                // Below a scale of 10, lines at odd step multiples are skipped.
                if (_scale < 10 && Math.Round(p / step) % 2 != 0) continue;
                ctx.DrawLine(Charting.Theme.GridPen, new Point(plot.X, Y(p)), new Point(plot.Right, Y(p)));
                var t = Charting.Theme.CreateText(p.ToString(StringTable.NumFmt2()), 9.5, Charting.Theme.MutedBrush, false);
                ctx.DrawText(t, new Point(axisX, Y(p) - t.Height / 2));
            }
            // The largest absolute net exposure sets the full bar length; when it is 0, no bars
            // are drawn, avoiding a division by zero.
            double max = legs.Count > 0 ? legs.Max(l => Math.Abs(l.NetExposure())) : 0;
            double panelX = axisX + AxisWidth + LabelWidth;
            foreach (var l in legs)
            {
                double y = Y(l.Strike);
                if (y < plot.Y - 10 || y > plot.Bottom + 10) continue;
                // A strike within half a step of the price is labelled in bold.
                var t = Charting.Theme.CreateText(l.Strike.ToString(StringTable.NumFmt2()), 9.5, Charting.Theme.FgBrush, Math.Abs(l.Strike - price) < step / 2);
                ctx.DrawText(t, new Point(axisX + AxisWidth + LabelWidth - t.Width - 6, y - t.Height / 2));
                if (max > 0)
                    ctx.FillRectangle(l.NetExposure() >= 0 ? Charting.Theme.Up : Charting.Theme.Down, new Rect(panelX, y - Math.Max(1, _scale * 0.35), Math.Abs(l.NetExposure()) / max * (PanelWidth - 8), Math.Max(2, _scale * 0.7)));
            }
            ctx.DrawLine(Charting.Theme.CreatePen(Charting.Theme.Accent, 1, new DashStyle(new double[] { 4, 3 }, 0)), new Point(plot.X, Y(price)), new Point(bounds.Width, Y(price)));
            if (_hover is { } h && plot.Contains(h))
            {
                ctx.DrawLine(Charting.Theme.CrosshairPen, new Point(plot.X, h.Y), new Point(plot.Right, h.Y));
                Badge(ctx, plot.X + 4, h.Y - 13, Charting.Theme.MutedBrush, StringTable.E(), P(h.Y).ToString(StringTable.NumFmt2()));
            }
        }
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        var p = e.GetPosition(this);
        _hover = p;
        // A drag moves the centre by the dragged price distance, starting from the last price.
        if (_dragStart is { } start)
        {
            // A NaN start centre means the view was following the price, so the drag begins from
            // the chain's price. Without a chain, from stays NaN and the centre is left unchanged.
            var from = double.IsNaN(_dragStartCenter) ? _mw.GetPnl().GetChain(_caption)?.Price ?? double.NaN : _dragStartCenter;
            var legs = _mw.GetPnl().GetChain(_caption)?.Legs;
            // The step here is the gap between the first two legs, or 0.2% of the start price when
            // there are fewer than two.
            var step = legs is { Count: > 1 } ? Math.Abs(legs[1].Strike - legs[0].Strike) : Math.Abs(from) * 0.002;
            // Dragging down raises the centre, so the content follows the pointer. Example: _scale
            // 16 and step 5 with a 32 px drag move the centre up by 10.
            if (!double.IsNaN(from) && step > 0) _center = from + (p.Y - start.Y) / _scale * step;
        }
        InvalidateVisual();
    }

    private string _caption = StringTable.NoData();
}
