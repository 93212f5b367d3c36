/*
 * Draws a price-over-time chart of an underlying's expected-move cone, built from the at-the-money
 * volatility of its option chains. The chart is drawn on a self-rendered Avalonia control. Each
 * DrawContent pass rebuilds the toolbar hit rects and the legend chip list. The pointer handlers
 * use those rects and chips, and change zoom, panX and the crosshair before asking for a redraw.
 * Curve mode picks how many chains are drawn and how many sigmas, and whether the recent daily
 * path is shown. Clicking a legend chip copies its text and logs the copy through the trade
 * manager's state.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using App.Controls;
using App.Resources;
using Charting;

namespace Charting2;

/// <summary>
/// 图表视图
/// 纯 Avalonia 自绘，缩放 + 平移 + 工具栏 + 图例（点击复制）。
/// </summary>
public sealed class ChartView : SafeRenderControl
{
    // ---------- 布局 ----------
    private const double ChipHeight = 26d;
    private const double LeftPad    = 82d;
    private const double RightPad   = 66d;
    private const double TopPad     = 28d;
    /// <summary>
    /// The bottom margin leaves room below the plot for the legend chips, drawn 28 px under it, and
    /// for the toolbar, drawn 30 px above the control's bottom edge.
    /// </summary>
    private const double BottomPad  = 120d;

    // ---------- 状态 ----------
    private readonly TradeManager tradeManager;
    private string caption                = StringTable.av();
    private Flow.Core.CurveMode curve     = Flow.Core.CurveMode.Prediction;

    /// <summary>标题。</summary>
    public string Caption { get => caption; set => caption = value; }

    /// <summary>曲线显示模式。</summary>
    public Flow.Core.CurveMode Curve { get => curve; set => curve = value; }
    /// <summary>
    /// Zoom divides the day span that is shown; it stays between 0.3 and 12.
    /// </summary>
    private double zoom                   = 1.0;
    /// <summary>
    /// Horizontal pan in pixels. It is converted to days in DrawContent.
    /// </summary>
    private double panX;
    /// <summary>
    /// This is null unless a drag is in progress; it holds the press position.
    /// </summary>
    private Point? dragStart;
    private double panStart;
    /// <summary>
    /// Last pointer position, used to draw the crosshair. It is cleared when the pointer leaves.
    /// </summary>
    private Point? crosshair;

    // 工具栏命中区
    private Rect zoomInRect, zoomOutRect, resetRect;
    /// <summary>
    /// Legend chip rects paired with the text that a click copies. The list is cleared and refilled
    /// on every DrawContent, so hits always match the last frame.
    /// </summary>
    private readonly List<(Rect rect, string copyText)> chips = new();

    /// <summary>
    /// ClipToBounds stops labels that sit outside the plot margins from spilling past the control.
    /// </summary>
    public ChartView(TradeManager manager) { tradeManager = manager; ClipToBounds = true; }

    /// <summary>复位视图。</summary>
    public void ResetView() { zoom = 1.0; panX = 0; InvalidateVisual(); }

    // =================== 绘制 ===================
    private static void DrawTextChip(DrawingContext ctx, double left, double centerY, string text)
    {
        FormattedText f = Charting.Theme.FormatText(text, 9.5, Charting.Theme.Text, true);
        // Adding 0.5 after rounding puts 1 px borders on pixel centres, so they draw sharp. The
        // same trick is used throughout.
        Rect          r = new Rect(Math.Round(left) + 0.5, Math.Round(centerY - f.Height / 2 - 2) + 0.5,
                                    f.Width + 8, f.Height + 4);
        ctx.DrawRectangle(Charting.Theme.Panel, Charting.Theme.LinePen, r);
        ctx.DrawText(f, new Point(r.X + 4, r.Y + 2));
    }

    /// <summary>参考线 + 标注，自动避让冲突。</summary>
    private static void DrawRef(DrawingContext ctx, Rect r, Func<double, double> yOf, double val,
                                string label, IBrush c, IPen lp, List<Rect> used)
    {
        // A reference value that maps above or below the plot is skipped entirely, with no line
        // and no label.
        double py = Math.Round(yOf(val)) + 0.5;
        if (py < r.Top || py > r.Bottom) return;
        ctx.DrawLine(lp, new Point(r.X, py), new Point(r.Right, py));
        FormattedText f = Charting.Theme.FormatText(label + StringTable.Ct() + val.ToString(StringTable.cl()), 10, Charting.Theme.Text, true);
        double w = f.Width + 10, h = f.Height + 4;
        // The label sits just right of the plot. The used list of rects already placed is handed
        // to PlaceLabel, whose result is treated as the label's centre y.
        double y = AxisLabelPlacement.PlaceLabel(used, r.Right + 3, py, w, h, false);
        Rect lb = new Rect(Math.Round(r.Right + 3) + 0.5, Math.Round(y - h / 2) + 0.5,
                           Math.Round(w), Math.Round(h));
        ctx.DrawRectangle(Charting.Theme.Panel, Charting.Theme.CreatePen(c, 1, null), lb);
        ctx.DrawText(f, new Point(lb.X + 5, lb.Y + 2));
    }

    /// <summary>箭头标注。</summary>
    private static void DrawFlag(DrawingContext ctx, string text, double cx, double cy)
    {
        FormattedText f = Charting.Theme.FormatText(text, 10.5, Charting.Theme.Panel, true);
        double w = f.Width + 12, h = f.Height + 4;
        StreamGeometry geom = new StreamGeometry();
        using (StreamGeometryContext g = geom.Open())
        {
            // The outline is a box with a 6 px point at each horizontal end, filled in the text
            // colour. The label is then drawn in the panel colour for contrast.
            g.BeginFigure(new Point(cx - w / 2 - 6, cy), true);
            g.LineTo(new Point(cx - w / 2, cy - h / 2));
            g.LineTo(new Point(cx + w / 2, cy - h / 2));
            g.LineTo(new Point(cx + w / 2 + 6, cy));
            g.LineTo(new Point(cx + w / 2, cy + h / 2));
            g.LineTo(new Point(cx - w / 2, cy + h / 2));
            g.EndFigure(true);
        }
        ctx.DrawGeometry(Charting.Theme.Text, null, geom);
        ctx.DrawText(f, new Point(cx - f.Width / 2, cy - f.Height / 2));
    }

    private double DrawLegendChip(DrawingContext ctx, double left, double y, IBrush swatch, string name, string text, string? copy = null)
    {
        FormattedText fName  = Charting.Theme.FormatText(name, 9.5, Charting.Theme.Dim, false);
        FormattedText fText  = Charting.Theme.FormatText(text, 10.5, Charting.Theme.Text, true);
        FormattedText fValue = Charting.Theme.FormatText(StringTable.aHF(), 10, Charting.Theme.Dim, false);
        // The width adds fixed padding to the name, the optional text (plus a 10 px gap) and the
        // trailing value text.
        double        w      = 22 + fName.Width + (text.Length > 0 ? fText.Width + 10 : 0) + fValue.Width + 16;
        Rect          rect   = new Rect(Math.Round(left) + 0.5, Math.Round(y) + 0.5, Math.Round(w), 26);

        ctx.DrawRectangle(Charting.Theme.Panel, Charting.Theme.LinePen, rect);
        ctx.FillRectangle(swatch, new Rect(rect.X + 8, rect.Y + 10.5, 5, 5));              // 图色点

        ctx.DrawText(fName, new Point(rect.X + 19, rect.Y + (rect.Height - fName.Height) / 2));

        if (text.Length > 0)
            ctx.DrawText(fText, new Point(rect.X + 29 + fName.Width, rect.Y + (rect.Height - fText.Height) / 2));

        // 数值文本（右端）
        ctx.DrawText(fValue, new Point(rect.Right - fValue.Width - 8, rect.Y + (rect.Height - fValue.Height) / 2));

        // If no separate copy text is given, the chip copies its displayed text.
        chips.Add((rect, copy ?? text));
        // Returns the x where the next chip starts, 8 px to the right, so chips chain left to
        // right.
        return rect.Right + 8;
    }

    private void DrawToolbar(DrawingContext ctx, Rect area)
    {
        // The buttons are anchored 112 px from the right edge and 30 px from the bottom. Their
        // rects are saved for hit-testing in OnPointerPressed.
        double bx = area.Right - 112, by = area.Bottom - 30;
        zoomOutRect = new Rect(bx,      by, 28, 22);
        zoomInRect  = new Rect(bx + 28, by, 28, 22);
        resetRect   = new Rect(bx + 56, by, 44, 22);
        foreach (var (r, t) in new[] { (zoomOutRect, StringTable.FV()), (zoomInRect, StringTable.Ha()), (resetRect, StringTable.fK()) })
        {
            ctx.DrawRectangle(Charting.Theme.Panel, Charting.Theme.LinePen, r);
            FormattedText f = Charting.Theme.FormatText(t, 11, Charting.Theme.Dim, false);
            ctx.DrawText(f, new Point(r.X + (r.Width - f.Width) / 2, r.Y + (r.Height - f.Height) / 2));
        }
    }

    private static double NiceStep(double raw)
    {
        // Zero, negative and NaN inputs all fall back to a step of 1.
        if (!(raw > 0)) return 1;
        double mag = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        double nm  = raw / mag;
        // The normalised mantissa is snapped to 1, 2, 5 or 10. For example, raw 37 gives mag 10
        // and nm 3.7, so the step is 50.
        return (nm < 1.5 ? 1 : nm < 3 ? 2 : nm < 7 ? 5 : 10) * mag;
    }

    // ---------- 交互（图表专属：缩放/平移/复位/点击复制）----------
    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        // Each wheel notch multiplies or divides zoom by 1.15 before the clamp.
        zoom = System.Math.Clamp(zoom * (e.Delta.Y > 0 ? 1.15 : 1 / 1.15), 0.3, 12);
        e.Handled = true; InvalidateVisual();
    }

    protected override async void OnPointerPressed(PointerPressedEventArgs e)
    {
        // The checks run in order: toolbar buttons, then reset by button or double click, then
        // legend chips, and only then a drag start.
        Point p = e.GetPosition(this);
        // The buttons step zoom by 1.25 within the wheel's 0.3 to 12.
        if (zoomOutRect.Contains(p)) { zoom = System.Math.Max(0.3, zoom / 1.25); InvalidateVisual(); return; }
        if (zoomInRect.Contains(p))  { zoom = System.Math.Min(12, zoom * 1.25); InvalidateVisual(); return; }
        if (resetRect.Contains(p) || e.ClickCount == 2) { ResetView(); return; }

        foreach (var (rect, txt) in chips)
            if (rect.Contains(p))
            {
                // The copy is skipped when there is no top level, no clipboard, or the text is
                // empty. The log entry is still written.
                if (Avalonia.Controls.TopLevel.GetTopLevel(this)?.Clipboard is { } cb && !string.IsNullOrEmpty(txt))
                    await cb.SetTextAsync(txt);
                tradeManager.GetState().Log(StringTable.Ji(), StringTable.StringAt4526() + txt);
                return;
            }

        // Capturing the pointer keeps move and release events coming while a drag leaves the
        // control.
        dragStart = p; panStart = panX; e.Pointer.Capture(this);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e) { dragStart = null; e.Pointer.Capture(null); }
    protected override void OnPointerExited(PointerEventArgs e) { crosshair = null; InvalidateVisual(); }

    /// <summary>Sets the curve mode and redraws.</summary>
    public void SetCurveMode(Flow.Core.CurveMode mode) { curve = mode; InvalidateVisual(); }

    /// <summary>Sets the underlying shown and redraws.</summary>
    public void SetUnderlying(string underlying) { caption = underlying; InvalidateVisual(); }

    /// <summary>Redraws after the options window changed.</summary>
    public void Redraw() => InvalidateVisual();

    /// <summary>At-the-money volatility of a chain: the mean of call and put volatility at the strike nearest the price.</summary>
    private static double AtmIv(OptionQuote chain)
    {
        // An empty chain gives NaN, which the DrawContent filter (AtmIv > 0) rejects.
        if (chain.Legs.Count == 0) return double.NaN;
        var atm = chain.Legs.MinBy(l => Math.Abs(l.Strike - chain.Price));
        // Non-positive volatilities are dropped. If both are dropped, the result is NaN; if one is
        // left, it is used alone.
        var ivs = new[] { atm.CallIv, atm.PutIv }.Where(v => v > 0).ToList();
        return ivs.Count > 0 ? ivs.Average() : double.NaN;
    }

    /// <summary>
    /// Time to expiry is measured to 21:00 on the expiry date, in days, and never falls below 1.
    /// This keeps cones from collapsing to zero width.
    /// </summary>
    private static double DaysTo(OptionQuote chain) =>
        Math.Max(1, (DateTime.Parse(chain.Expiry, System.Globalization.CultureInfo.InvariantCulture).Date.AddHours(21) - chain.Time).TotalDays);

    /// <summary>
    /// The expected-move cone of the underlying from its at-the-money volatility, price over time:
    /// Prediction draws the nearest expiry's one and two sigma cone, Walk puts the recent daily
    /// path in front of the one sigma cone, and Layer draws one cone per expiry. The price, the call
    /// and put walls are reference lines; each cone's end is flagged with its expiry.
    /// </summary>
    protected override void DrawContent(DrawingContext ctx)
    {
        // Clearing first means chips drawn on earlier frames stop catching clicks.
        chips.Clear();
        ctx.FillRectangle(Charting.Theme.Bg, new Rect(Bounds.Size));
        // The plot never shrinks below 10×10, even in a tiny control.
        var plot = new Rect(LeftPad, TopPad, Math.Max(10, Bounds.Width - LeftPad - RightPad), Math.Max(10, Bounds.Height - TopPad - BottomPad));
        ctx.DrawText(Charting.Theme.FormatText(caption, 12, Charting.Theme.Text, true), new Point(plot.X, 6));
        DrawToolbar(ctx, new Rect(Bounds.Size));
        // Only chains with a positive price and a positive ATM volatility are kept. With none
        // left, only the caption and an error line are drawn.
        var chains = tradeManager.GetPnl().GetChains(caption)?.Where(q => q.Price > 0 && AtmIv(q) > 0).ToList();
        if (chains == null || chains.Count == 0)
        {
            ctx.DrawText(Charting.Theme.FormatText(caption + StringTable.Ct() + (tradeManager.GetPnl().a(caption).Error ?? StringTable.FV()), 11, Charting.Theme.Dim, false), new Point(plot.X, plot.Y));
            return;
        }
        // The first kept chain's price is the spot that every cone starts from.
        var spot = chains[0].Price;
        // Layer shows at most 4 chains, which matches the 4 cone brushes indexed by k below.
        var shown = curve == Flow.Core.CurveMode.Layer ? chains.Take(4).ToList() : chains.Take(1).ToList();
        // The cone runs to the furthest shown expiry. Walk also looks back at least 10 days, or as
        // far back as it looks ahead.
        double ahead = shown.Max(DaysTo), back = curve == Flow.Core.CurveMode.Walk ? Math.Max(10, ahead) : 0;
        // Daily bars are only requested in Walk mode; other modes use an empty path.
        var path = back > 0 ? tradeManager.GetActivePlan().GetBars(caption, "1d", back) : new List<Bar>();
        // Zoom narrows the days shown around their middle; a drag moves them by panX pixels.
        double span = (back + ahead) / zoom, mid = (ahead - back) / 2 - panX / plot.Width * span, d0 = mid - span / 2, d1 = mid + span / 2;
        int sigmas = curve == Flow.Core.CurveMode.Prediction ? 2 : 1;
        // Log-space sigma move: for example, a volatility of 0.2 over 91.25 days gives
        // sqrt(0.25)·0.2 = 0.1. A spot of 100 then spans about 90.5 to 110.5 at one sigma.
        double Move(OptionQuote q, double days) => Math.Sqrt(Math.Max(0, days) / 365) * AtmIv(q);
        // The price range covers the outermost sigma band of every shown cone at its own expiry.
        double top = shown.Max(q => spot * Math.Exp(sigmas * Move(q, DaysTo(q)))), bottom = shown.Min(q => spot * Math.Exp(-sigmas * Move(q, DaysTo(q))));
        // In Walk mode the range also widens to fit the path's highs and lows.
        foreach (var b in path) { top = Math.Max(top, b.High); bottom = Math.Min(bottom, b.Low); }
        // The range is padded 6% on each side. The spot·1e-4 term keeps the range from being zero
        // when top equals bottom.
        double pad = (top - bottom) * 0.06 + spot * 1e-4;
        top += pad; bottom -= pad;
        // Day d0 maps to the left edge and d1 to the right. For example, Walk with ahead 30, zoom
        // 1 and no pan gives span 60 and mid 0, so days −30 to 30 fill the width with today in the
        // centre.
        double X(double days) => plot.X + (days - d0) / (d1 - d0) * plot.Width;
        double Y(double price) => plot.Bottom - (price - bottom) / (top - bottom) * plot.Height;
        // Aims for a grid line roughly every 46 px. A 460 px plot over a range of 20 gives a raw
        // step of 2, so the step is 2.
        var step = NiceStep((top - bottom) / Math.Max(2, plot.Height / 46));
        // Starts at the first multiple of step at or above bottom.
        for (var v = Math.Ceiling(bottom / step) * step; v <= top; v += step)
        {
            ctx.DrawLine(Charting.Theme.GridPen, new Point(plot.X, Y(v)), new Point(plot.Right, Y(v)));
            var f = Charting.Theme.FormatText(v.ToString(StringTable.cl()), 9.5, Charting.Theme.Dim, false);
            ctx.DrawText(f, new Point(plot.X - f.Width - 6, Y(v) - f.Height / 2));
        }
        using (ctx.PushClip(plot))
        {
            if (path.Count > 1)
            {
                var g = new StreamGeometry();
                using (var gc = g.Open())
                {
                    for (var i = 0; i < path.Count; i++)
                    {
                        // Bars are placed one per day, so the last bar lands on day 0, where the
                        // cones begin.
                        var pt = new Point(X(i - path.Count + 1), Y(path[i].Close));
                        if (i == 0) gc.BeginFigure(pt, false); else gc.LineTo(pt);
                    }
                    gc.EndFigure(false);
                }
                ctx.DrawGeometry(null, Charting.Theme.CreatePen(Charting.Theme.Text, 1.4, null), g);
            }
            IBrush[] brushes = { Charting.Theme.Accent, Charting.Theme.Up, Charting.Theme.Down, Charting.Theme.Dim };
            for (var k = 0; k < shown.Count; k++)
                for (var s = 1; s <= sigmas; s++)
                    foreach (var sign in new[] { 1, -1 })
                    {
                        var g = new StreamGeometry();
                        using (var gc = g.Open())
                        {
                            // Each cone edge starts at today's spot. It is traced in 48 steps out
                            // to its expiry, once upward and once downward for each sigma.
                            gc.BeginFigure(new Point(X(0), Y(spot)), false);
                            for (var i = 1; i <= 48; i++)
                            {
                                var days = DaysTo(shown[k]) * i / 48;
                                gc.LineTo(new Point(X(days), Y(spot * Math.Exp(sign * s * Move(shown[k], days)))));
                            }
                            gc.EndFigure(false);
                        }
                        // One sigma is drawn solid at 1.6 px; two sigma is drawn dashed at 1 px.
                        ctx.DrawGeometry(null, Charting.Theme.CreatePen(brushes[k], s == 1 ? 1.6 : 1, s == 1 ? null : new DashStyle(new double[] { 4, 3 }, 0)), g);
                    }
            // Each expiry flag sits 12 px above the one-sigma upper edge at that expiry.
            for (var k = 0; k < shown.Count; k++)
                DrawFlag(ctx, shown[k].Expiry, X(DaysTo(shown[k])), Y(spot * Math.Exp(Move(shown[k], DaysTo(shown[k])))) - 12);
        }
        // The wall reference lines come only from the first kept chain's legs.
        var legs = chains[0].Legs;
        var used = new List<Rect>();
        DrawRef(ctx, plot, Y, spot, StringTable.av(), Charting.Theme.Accent, Charting.Theme.CreatePen(Charting.Theme.Accent, 1, null), used);
        if (legs.Count > 0)
        {
            // The call wall is the strike with the largest CallExposure.
            DrawRef(ctx, plot, Y, legs.MaxBy(l => l.CallExposure).Strike, StringTable.rJ(), Charting.Theme.Up, Charting.Theme.CreatePen(Charting.Theme.Up, 1, new DashStyle(new double[] { 4, 3 }, 0)), used);
            // The put wall is the strike with the smallest PutExposure.
            DrawRef(ctx, plot, Y, legs.MinBy(l => l.PutExposure).Strike, StringTable.rj(), Charting.Theme.Down, Charting.Theme.CreatePen(Charting.Theme.Down, 1, new DashStyle(new double[] { 4, 3 }, 0)), used);
        }
        // The crosshair only shows while the pointer is inside the plot rect.
        if (crosshair is { } ch && plot.Contains(ch))
        {
            ctx.DrawLine(Charting.Theme.CrosshairPen, new Point(plot.X, ch.Y), new Point(plot.Right, ch.Y));
            // This inverts Y, so the chip shows the price at the pointer's height.
            DrawTextChip(ctx, plot.Right + 3, ch.Y, (bottom + (plot.Bottom - ch.Y) / plot.Height * (top - bottom)).ToString(StringTable.cl()));
        }
        double cx = plot.X;
        foreach (var q in shown)
        {
            double up = spot * Math.Exp(Move(q, DaysTo(q))), down = spot * Math.Exp(-Move(q, DaysTo(q)));
            var text = down.ToString(StringTable.cl()) + StringTable.Ct() + up.ToString(StringTable.cl());
            // Each shown expiry gets a chip with its one-sigma low and high. Clicking the chip
            // copies that range text.
            cx = DrawLegendChip(ctx, cx, plot.Bottom + 28, Charting.Theme.Accent, q.Expiry, text);
        }
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        var p = e.GetPosition(this);
        crosshair = p;
        // The pan follows the pointer's x offset from the press point and is added to the pan at
        // press time. Dragging right raises panX, which lowers mid and moves the chart content
        // right.
        if (dragStart is { } start) panX = panStart + (p.X - start.X);
        InvalidateVisual();
    }
}
