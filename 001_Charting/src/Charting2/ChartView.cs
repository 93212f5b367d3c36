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
    private const double BottomPad  = 120d;

    // ---------- 状态 ----------
    private readonly TradeManager tradeManager;
    private string caption                = StringTable.av();
    private Flow.Core.CurveMode curve     = Flow.Core.CurveMode.Prediction;

    /// <summary>标题。</summary>
    public string Caption { get => caption; set => caption = value; }

    /// <summary>曲线显示模式。</summary>
    public Flow.Core.CurveMode Curve { get => curve; set => curve = value; }
    private double zoom                   = 1.0;
    private double panX;
    private Point? dragStart;
    private double panStart;
    private Point? crosshair;

    // 工具栏命中区
    private Rect zoomInRect, zoomOutRect, resetRect;
    private readonly List<(Rect rect, string copyText)> chips = new();

    public ChartView(TradeManager manager) { tradeManager = manager; ClipToBounds = true; }

    /// <summary>复位视图。</summary>
    public void ResetView() { zoom = 1.0; panX = 0; InvalidateVisual(); }

    // =================== 绘制 ===================
    private static void DrawTextChip(DrawingContext ctx, double left, double centerY, string text)
    {
        FormattedText f = Theme.A(text, 9.5, Theme.cwt, true);
        Rect          r = new Rect(Math.Round(left) + 0.5, Math.Round(centerY - f.Height / 2 - 2) + 0.5,
                                    f.Width + 8, f.Height + 4);
        ctx.DrawRectangle(Theme.C(), Theme.cxb, r);
        ctx.DrawText(f, new Point(r.X + 4, r.Y + 2));
    }

    /// <summary>参考线 + 标注，自动避让冲突。</summary>
    private static void DrawRef(DrawingContext ctx, Rect r, Func<double, double> yOf, double val,
                                string label, IBrush c, IPen lp, List<Rect> used)
    {
        // Rounding then adding 0.5 centres a one-pixel line on a pixel so it stays sharp.
        double py = Math.Round(yOf(val)) + 0.5;
        // A value that maps outside the plot draws neither a line nor a label.
        if (py < r.Top || py > r.Bottom) return;
        ctx.DrawLine(lp, new Point(r.X, py), new Point(r.Right, py));
        FormattedText f = Theme.A(label + StringTable.Ct() + val.ToString(StringTable.cl()), 10, Theme.cwt, true);
        double w = f.Width + 10, h = f.Height + 4;
        // The label's centre y is picked against the rectangles already in used, so labels at
        // nearby prices don't overlap.
        double y = W.A(used, r.Right + 3, py, w, h, false);
        Rect lb = new Rect(Math.Round(r.Right + 3) + 0.5, Math.Round(y - h / 2) + 0.5,
                           Math.Round(w), Math.Round(h));
        ctx.DrawRectangle(Theme.C(), Theme.A(c, 1, null), lb);
        ctx.DrawText(f, new Point(lb.X + 5, lb.Y + 2));
    }

    /// <summary>箭头标注。</summary>
    private static void DrawFlag(DrawingContext ctx, string text, double cx, double cy)
    {
        FormattedText f = Theme.A(text, 10.5, Theme.cwp, true);
        double w = f.Width + 12, h = f.Height + 4;
        StreamGeometry geom = new StreamGeometry();
        using (StreamGeometryContext g = geom.Open())
        {
            // The outline is a hexagon, a w by h box with 6 px points on the left and right
            // centred on cy.
            g.BeginFigure(new Point(cx - w / 2 - 6, cy), true);
            g.LineTo(new Point(cx - w / 2, cy - h / 2));
            g.LineTo(new Point(cx + w / 2, cy - h / 2));
            g.LineTo(new Point(cx + w / 2 + 6, cy));
            g.LineTo(new Point(cx + w / 2, cy + h / 2));
            g.LineTo(new Point(cx - w / 2, cy + h / 2));
            g.EndFigure(true);
        }
        ctx.DrawGeometry(Theme.cwt, null, geom);
        ctx.DrawText(f, new Point(cx - f.Width / 2, cy - f.Height / 2));
    }

    private double DrawLegendChip(DrawingContext ctx, double left, double y, IBrush swatch, string name, string text, string? copy = null)
    {
        FormattedText fName  = Theme.A(name, 9.5, Theme.c, false);
        FormattedText fText  = Theme.A(text, 10.5, Theme.cwt, true);
        FormattedText fValue = Theme.A(StringTable.aHF(), 10, Theme.c, false);
        // The width adds the swatch and padding to the name, the value and, when present, the text
        // plus a 10 px gap; the text is drawn 29 px in, after the name.
        double        w      = 22 + fName.Width + (text.Length > 0 ? fText.Width + 10 : 0) + fValue.Width + 16;
        Rect          rect   = new Rect(Math.Round(left) + 0.5, Math.Round(y) + 0.5, Math.Round(w), 26);

        ctx.DrawRectangle(Theme.C(), Theme.cwz, rect);
        ctx.FillRectangle(swatch, new Rect(rect.X + 8, rect.Y + 10.5, 5, 5));              // 图色点

        ctx.DrawText(fName, new Point(rect.X + 19, rect.Y + (rect.Height - fName.Height) / 2));

        if (text.Length > 0)
            ctx.DrawText(fText, new Point(rect.X + 29 + fName.Width, rect.Y + (rect.Height - fText.Height) / 2));

        // 数值文本（右端）
        ctx.DrawText(fValue, new Point(rect.Right - fValue.Width - 8, rect.Y + (rect.Height - fValue.Height) / 2));

        chips.Add((rect, copy ?? text));
        // Returns the x where the next chip starts, leaving an 8 px gap.
        return rect.Right + 8;
    }

    private void DrawToolbar(DrawingContext ctx, Rect area)
    {
        // The toolbar is anchored 112 px from the right and 30 px above the bottom, and its hit
        // rectangles are rebuilt on every draw.
        double bx = area.Right - 112, by = area.Bottom - 30;
        zoomInRect  = new Rect(bx,      by, 28, 22);
        zoomOutRect = new Rect(bx + 28, by, 28, 22);
        resetRect   = new Rect(bx + 56, by, 44, 22);
        foreach (var (r, t) in new[] { (zoomInRect, StringTable.FV()), (zoomOutRect, StringTable.Ha()), (resetRect, StringTable.fK()) })
        {
            ctx.DrawRectangle(Theme.C(), Theme.cwz, r);
            FormattedText f = Theme.A(t, 11, Theme.c, false);
            ctx.DrawText(f, new Point(r.X + (r.Width - f.Width) / 2, r.Y + (r.Height - f.Height) / 2));
        }
    }

    private static double NiceStep(double raw)
    {
        // The negated test also catches NaN and zero, which would break Log10; they give a step of
        // 1.
        if (!(raw > 0)) return 1;
        double mag = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        double nm  = raw / mag;
        // The mantissa is snapped to 1, 2, 5 or 10; for example, raw 0.034 gives mag 0.01 and nm
        // 3.4, so the step is 0.05.
        return (nm < 1.5 ? 1 : nm < 3 ? 2 : nm < 7 ? 5 : 10) * mag;
    }

    // ---------- 交互（图表专属：缩放/平移/复位/点击复制）----------
    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        // Each wheel notch scales zoom by 1.15 either way, so one notch in and one out returns the
        // same value; the clamp keeps it within 0.3 to 12.
        zoom = System.Math.Clamp(zoom * (e.Delta.Y > 0 ? 1.15 : 1 / 1.15), 0.3, 12);
        e.Handled = true; InvalidateVisual();
    }

    protected override async void OnPointerPressed(PointerPressedEventArgs e)
    {
        Point p = e.GetPosition(this);
        // The zoom-in button divides zoom, the opposite of the wheel, where a positive delta
        // multiplies it; both paths stay within 0.3 to 12.
        if (zoomInRect.Contains(p))  { zoom = System.Math.Max(0.3, zoom / 1.25); InvalidateVisual(); return; }
        if (zoomOutRect.Contains(p)) { zoom = System.Math.Min(12, zoom * 1.25); InvalidateVisual(); return; }
        // A double click anywhere outside the toolbar buttons resets the view before any chip or
        // drag handling.
        if (resetRect.Contains(p) || e.ClickCount == 2) { ResetView(); return; }

        // Chip rectangles are added during drawing, so a click only hits chips from the latest
        // render; anything still in the list from an earlier frame is matched too.
        foreach (var (rect, txt) in chips)
            if (rect.Contains(p))
            {
                // The copy is skipped when there is no top-level clipboard or the text is empty,
                // but the notice below is still posted.
                if (Avalonia.Controls.TopLevel.GetTopLevel(this)?.Clipboard is { } cb && !string.IsNullOrEmpty(txt))
                    await cb.SetTextAsync(txt);
                tradeManager.GetState().A(StringTable.Ji(), StringTable.StringAt4526() + txt);
                return;
            }

        // Drag panning records the press point and the current panX; capturing the pointer keeps
        // release events coming when the cursor leaves the control.
        dragStart = p; panStart = panX; e.Pointer.Capture(this);
    }

    /// <summary>
    /// Releasing always ends the drag and frees the capture, even when no drag started.
    /// </summary>
    protected override void OnPointerReleased(PointerReleasedEventArgs e) { dragStart = null; e.Pointer.Capture(null); }
    protected override void OnPointerExited(PointerEventArgs e) { crosshair = null; InvalidateVisual(); }
}
