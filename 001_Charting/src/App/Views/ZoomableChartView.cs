/*
 * Builds a volume profile from the current instrument's trade ticks and paints it as a zoomable,
 * pannable chart. The pointer handlers only change _scale, _panY and the pointer fields and
 * request a repaint; DrawContent reads them on every paint. DrawContent rebuilds the cached
 * profile when the tick count or price extent changes, and rebuilds the layout each time. A drag
 * needs a press first, which snapshots _panY, and each move recomputes the pan from the total
 * displacement since that press. Panning stays inactive until one paint has built _profile.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using App.Controls;
using App.Resources;
using Charting;
using Flow.Core;
using Flow.Core.MarketProfile;
using System;
using System.Collections.Generic;
using System.Linq;
using Flow.Protocol;

namespace App.Views;

public sealed class ZoomableChartView : SafeRenderControl
{
    /// <summary>
    /// The plot band starts at TopMargin + HeaderHeight (68 px) and leaves BottomSummaryHeight
    /// under it. The drag handler subtracts the same sum, so both agree on the plot height.
    /// </summary>
    private const double TopMargin = 40d;
    private const double BottomSummaryHeight = 66d;
    private const double HeaderHeight = 28d;
    /// <summary>
    /// Caps the bar area. Its width is bounds.Width − 140, clamped to between 40 and 400 px.
    /// </summary>
    private const double MaxProfileWidth = 400d;
    private readonly TradeManager _tradeManager;
    /// <summary>
    /// Divides the visible half-range, so values above 1 zoom in. The wheel keeps it between 0.2
    /// and 20.
    /// </summary>
    private double _scale = 1.0;
    /// <summary>
    /// A price offset added to the reference price to give the centre of the visible range.
    /// </summary>
    private double _panY;
    private Point? _lastPoint;
    /// <summary>
    /// The value of _panY at press time; each move adds the whole displacement since the press to
    /// it, not a per-move step.
    /// </summary>
    private double _panStartY;
    private Point? _hoverPoint;
    private VolumeProfile? _profile;
    private ProfileLayout? _layout;
    /// <summary>
    /// The tick count and price extent the cached _profile was built from; a change in either
    /// forces a rebuild.
    /// </summary>
    private int _cachedCount;
    private double _cachedExtent;

    public string Title { get; set; } = StringTable.av();

    public bool ShowPriceAxis { get; set; } = true;

    public bool ShowTimeAxis { get; set; } = true;

    public bool ShowLegend { get; set; } = true;

    public bool ShowGrid { get; set; } = true;

    public ZoomableChartView(TradeManager tradeManager)
    {
        _tradeManager = tradeManager;
        ClipToBounds = true;
    }

    public void ResetView()
    {
        _scale = 1.0;
        _panY = 0.0;
        InvalidateVisual();
    }

    private static string GetMatchModeLabel(MatchMode mode)
    {
        if (mode == MatchMode.Exact)
        {
            return StringTable.anI();
        }

        if (mode == MatchMode.Fuzzy)
        {
            return StringTable.anh();
        }

        // Any mode other than Exact or Fuzzy gets this label.
        return StringTable.E();
    }

    private static void DrawTextAt(DrawingContext context, string text, double x, double y, IBrush brush, double fontSize, IBrush? box = null)
    {
        FormattedText formatted = Charting.Theme.CreateText(text, fontSize, brush, false);
        if (box != null)
        {
            context.FillRectangle(box, new Rect(x - 2.0, y, formatted.Width + 4.0, formatted.Height));
        }

        context.DrawText(formatted, new Point(x, y));
    }

    private static void DrawAxisText(DrawingContext context, string text, double x, double y)
    {
        context.DrawText(Charting.Theme.CreateText(text, 9.5, Charting.Theme.SecondaryBrush, true), new Point(x, y - 12.0 > 0.0 ? y - 0.0 : y));
    }

    /// <summary>
    /// Samples yAt at 49 points, t = 0, 1/48 … 1, spread evenly from startX to endX, and strokes
    /// them as an open polyline with no fill.
    /// </summary>
    private static void DrawCurve(DrawingContext context, double startX, double endX, Func<double, double> yAt, IBrush brush)
    {
        var geometry = new StreamGeometry();
        using (StreamGeometryContext figure = geometry.Open())
        {
            figure.BeginFigure(new Point(startX, yAt(0.0)), false);
            for (int step = 1; step <= 48; step++)
            {
                double t = step / 48.0;
                figure.LineTo(new Point(startX + (endX - startX) * t, yAt(t)));
            }

            figure.EndFigure(false);
        }

        context.DrawGeometry(null, Charting.Theme.CreatePen(brush, 1.0, null), geometry);
    }

    private static void DrawConnector(DrawingContext context, Point from, Point to, IBrush brush, double overshoot)
    {
        // When both ends share a Y, direction is forced to 1 so the overshoot still bends the
        // curve downward.
        double direction = System.Math.Sign(to.Y - from.Y);
        if (direction == 0.0)
        {
            direction = 1.0;
        }

        var geometry = new StreamGeometry();
        using (StreamGeometryContext figure = geometry.Open())
        {
            figure.BeginFigure(from, false);
            // The first control point keeps from.Y at 55 % of the way across, so the curve leaves
            // horizontally. The second sits overshoot px past to.Y at 85 %, so the curve swings
            // beyond the target and settles back onto it.
            var control1 = new Point(from.X + (to.X - from.X) * 0.55, from.Y);
            var control2 = new Point(from.X + (to.X - from.X) * 0.85, to.Y + direction * overshoot);
            figure.CubicBezierTo(control1, control2, to);
            figure.EndFigure(false);
        }

        context.DrawGeometry(null, Charting.Theme.CreatePen(brush, 1.0, null), geometry);
    }

    private static void DrawArrow(DrawingContext context, double x, double fromY, double toY, IBrush brush, string label)
    {
        // Snapping x to a half pixel keeps the vertical shaft crisp. The head's tip is at toY and
        // its 12 px wide base lies 12 px back toward fromY. An upward arrow (toY < fromY)
        // therefore gets direction 1 and a base below the tip.
        x = System.Math.Round(x) + 0.5;
        context.DrawLine(Charting.Theme.CreatePen(brush, 1.4, null), new Point(x, fromY), new Point(x, toY));
        double direction = toY < fromY ? 1 : -1;
        var head = new StreamGeometry();
        using (StreamGeometryContext figure = head.Open())
        {
            figure.BeginFigure(new Point(x, toY), true);
            figure.LineTo(new Point(x - 6.0, toY + direction * 12.0));
            figure.LineTo(new Point(x + 6.0, toY + direction * 12.0));
            figure.EndFigure(true);
        }

        context.DrawGeometry(brush, null, head);
        FormattedText text = Charting.Theme.CreateText(label, 9.0, Charting.Theme.PrimaryBrush, false);
        context.DrawText(text, new Point(x - text.Width / 2.0, (fromY + toY) / 2.0 - text.Height / 2.0));
    }

    private static void DrawTag(DrawingContext context, double x, double y, string text, IBrush borderBrush)
    {
        FormattedText formatted = Charting.Theme.CreateText(text, 10.0, Charting.Theme.AccentBrush, true);
        // The box is snapped to half pixels, vertically centred on y, and padded 5 px left and
        // right and 2 px above and below the text.
        var box = new Rect(System.Math.Round(x) + 0.5, System.Math.Round(y - formatted.Height / 2.0 - 2.0) + 0.5, formatted.Width + 10.0, formatted.Height + 4.0);
        context.FillRectangle(Charting.Theme.SecondaryBrush, box);
        context.DrawRectangle(null, Charting.Theme.CreatePen(borderBrush, 1.0, null), box, 0.0, 0.0, default);
        context.DrawText(formatted, new Point(box.X + 5.0, box.Y + 2.0));
    }

    private static void DrawBoxedText(DrawingContext context, string text, double x, double y)
    {
        FormattedText formatted = Charting.Theme.CreateText(text, 9.5, Charting.Theme.AccentBrush, true);
        context.FillRectangle(Charting.Theme.SecondaryBrush, new Rect(x - 3.0, y, formatted.Width + 6.0, formatted.Height + 2.0));
        context.DrawText(formatted, new Point(x, y + 1.0));
    }

    private static void DrawVolumeStats(DrawingContext context, double x, double y, string label, double bidVolume, double askVolume)
    {
        double total = bidVolume + askVolume;
        DrawTextAt(context, label, x, y, Charting.Theme.PrimaryBrush, 9.5, null);
        DrawTextAt(context, StringTable.anu() + bidVolume.ToString(StringTable.wO()), x, y + 13.0, Charting.Theme.SecondaryBrush, 9.5, null);
        DrawTextAt(context, StringTable.anV() + askVolume.ToString(StringTable.wO()), x, y + 26.0, Charting.Theme.SecondaryBrush, 9.5, null);
        // The ask share of the total as a percentage. Bid 300 and ask 100 give 25; zero volume
        // gives 0 instead of dividing by zero.
        double share = total > 0.0 ? askVolume / total * 100.0 : 0.0;
        DrawTextAt(context, StringTable.anv() + share.ToString(StringTable.qb()) + StringTable.Qa(), x, y + 39.0, Charting.Theme.SecondaryBrush, 9.5, null);
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        // 0.8695… is 1/1.15, so one notch in and one out restore the scale unless the clamp bit. A
        // Delta.Y of 0 counts as zooming out.
        _scale = System.Math.Clamp(_scale * (e.Delta.Y > 0 ? 1.15 : 0.8695652173913044), 0.2, 20.0);
        e.Handled = true;
        InvalidateVisual();
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        // A double click resets the view and does not start a drag.
        if (e.ClickCount == 2)
        {
            ResetView();
            return;
        }

        _lastPoint = e.GetPosition(this);
        _panStartY = _panY;
        // Capture keeps move and release events coming when the pointer leaves the control
        // mid-drag.
        e.Pointer.Capture(this);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        Point position = e.GetPosition(this);
        _hoverPoint = position;
        Point lastPoint;
        // Panning happens only while a press is held; the hover point updates on every move.
        if (_lastPoint.HasValue)
        {
            lastPoint = _lastPoint.GetValueOrDefault();
            if (_profile != null)
            {
                double num = _profile.ReferencePrice;
                double num2 = num * 0.012;
                ProfileLevel? profileLevel = _profile.FindNearestLevel(0.01);
                // For example, a reference of 100 and a nearest level of 99.5–101 give max(1, 0.5)
                // × 1.08 = 1.08. The 1.2 floor then wins, and at scale 2 the half-range is 0.6.
                double val = ((!profileLevel.HasValue) ? (num * 0.02) : System.Math.Max(profileLevel.GetValueOrDefault().High - num, num - profileLevel.GetValueOrDefault().Low) * 1.08);
                double num3 = System.Math.Max(num2, val) / _scale;
                double num4 = System.Math.Max(50.0, Bounds.Height - TopMargin - HeaderHeight - BottomSummaryHeight);
                // A drag the full plot height pans by 2 × half, the whole visible range. With a
                // 400 px plot, a half-range of 0.6 and a 100 px drag down, the centre rises by
                // 0.3, so the bars follow the pointer.
                _panY = _panStartY + (position.Y - lastPoint.Y) / num4 * num3 * 2.0;
            }
        }

        InvalidateVisual();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        // Ends the drag; _panY keeps the offset reached.
        _lastPoint = null;
        e.Pointer.Capture(null);
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        // Clears the hover price readout on the next paint.
        _hoverPoint = null;
        InvalidateVisual();
    }

    /// <summary>
    /// The volume profile of the current instrument's trades: bid and ask volume by price, the point
    /// of control, the value area and the last price, with the bid and ask totals below. The wheel
    /// zooms the price range around the last price and a vertical drag pans it.
    /// </summary>
    protected override void DrawContent(DrawingContext context)
    {
        var bounds = Bounds;
        context.FillRectangle(Charting.Theme.Bg, new Rect(bounds.Size));
        var instrument = _tradeManager.CurrentInstrument;
        DrawTextAt(context, instrument == null ? Title : Title + StringTable.Ct() + instrument.GetInfo().Sym, 8, 8, Charting.Theme.PrimaryBrush, 12);
        if (instrument == null) return;
        List<TradeTick> ticks;
        // The ticks are copied under the trade manager's lock, so the rest of the paint works on a
        // snapshot.
        lock (_tradeManager.GetState().SyncRoot) ticks = instrument.GetTicks().ToList();
        if (ticks.Count == 0) return;
        // The profile is rebuilt when trades arrive or their price extent changes; bins are whole
        // ticks, widened so that the extent spans at most 200 of them.
        double extent = ticks.Max(t => t.Px) - ticks.Min(t => t.Px);
        if (_profile == null || ticks.Count != _cachedCount || extent != _cachedExtent)
        {
            // A non-positive tick size falls back to 0.01.
            double tick = instrument.GetInfo().TickSize > 0 ? instrument.GetInfo().TickSize : 0.01;
            // For example, a tick of 0.25 over an extent of 120 is 480 ticks; 480 / 200 = 2.4
            // rounds up to 3, so the bins are 0.75 wide and there are 160 of them.
            var profile = new VolumeProfile(tick * Math.Max(1, Math.Ceiling(extent / tick / 200)));
            // The third argument is true only for ticks whose Side is positive.
            foreach (var t in ticks) profile.Add(t.Px, t.Qty, t.Side > 0);
            _profile = profile;
            _cachedCount = ticks.Count;
            _cachedExtent = extent;
        }
        double reference = _profile.ReferencePrice;
        var near = _profile.FindNearestLevel(0.01);
        // The same half-range the drag uses: the nearest level's reach padded by 8 %, at least 1.2 %
        // of the price, shrinking with zoom.
        double half = Math.Max(reference * 0.012, near.HasValue ? Math.Max(near.Value.High - reference, reference - near.Value.Low) * 1.08 : reference * 0.02) / _scale;
        // The plot is kept at least 50 px tall even when the control is shorter.
        double top = TopMargin + HeaderHeight, height = Math.Max(50, bounds.Height - top - BottomSummaryHeight);
        double center = reference + _panY;
        double width = Math.Min(MaxProfileWidth, Math.Max(40, bounds.Width - 140));
        // The visible range is centre ± half, and it changes with zoom and pan, so the layout is
        // rebuilt on every paint.
        _layout = new ProfileLayout(_profile, top, height, center - half, center + half, width);
        var mode = _profile.Match(reference, 0.01);
        DrawTextAt(context, GetMatchModeLabel(mode), bounds.Width - 120, 8, Charting.Theme.SecondaryBrush, 10);
        double x0 = 12;
        // The clip keeps bars, curve, tags and labels outside the visible price range from
        // bleeding into the header and summary.
        using (context.PushClip(new Rect(0, top, bounds.Width, height)))
        {
            if (ShowGrid)
                for (var i = 0; i <= 4; i++)
                    context.DrawLine(Charting.Theme.GridPen, new Point(0, top + height * i / 4), new Point(bounds.Width, top + height * i / 4));
            foreach (var level in _layout.Levels)
            {
                // Each bar leaves a 1 px gap to the next bin and is never thinner than 1 px.
                double yTop = _layout.PriceToY(level.High), yBottom = _layout.PriceToY(level.Low), h = Math.Max(1, yBottom - yTop - 1);
                double bid = _layout.Width(level.BidVolume), ask = _layout.Width(level.AskVolume);
                context.FillRectangle(Charting.Theme.Down, new Rect(x0, yTop, bid, h));
                // The ask bar is stacked to the right of the bid bar, both starting from x0.
                context.FillRectangle(Charting.Theme.Up, new Rect(x0 + bid, yTop, ask, h));
            }
            // The cumulative share of volume from the lowest band up, as a curve across the profile.
            var levels = _profile.Levels;
            if (levels.Count > 1 && _profile.TotalVolume > 0)
            {
                var cumulative = new List<(double Share, double Price)>();
                double sum = 0;
                // For volumes 10, 30 and 60 the shares are 0.1, 0.4 and 1.0, each paired with its
                // band's High.
                foreach (var l in levels) { sum += l.Volume; cumulative.Add((sum / _profile.TotalVolume, l.High)); }
                // Each sample t plots the High of the first band whose share reaches t, so t =
                // 0.25 lands on the 0.4 band and the curve climbs in steps. The 1e-9 tolerance
                // lets t = 1 still match the last band despite rounding.
                DrawCurve(context, x0, x0 + width, t => _layout.PriceToY(cumulative.First(c => c.Share >= t - 1e-9).Price), Charting.Theme.SecondaryBrush);
            }
            if (_profile.PointOfControl is { } poc)
            {
                DrawTag(context, x0 + width + 8, _layout.PriceToY(poc.Price), poc.Price.ToString(StringTable.cl()), Charting.Theme.AccentBrush);
                // The connector runs from the tip of the point-of-control bar to the tag column at
                // the reference price.
                DrawConnector(context, new Point(x0 + _layout.Width(poc.Volume), _layout.PriceToY(poc.Price)), new Point(x0 + width + 8, _layout.PriceToY(reference)), Charting.Theme.SecondaryBrush, 6);
            }
            if (_profile.ValueArea() is { } va)
                DrawArrow(context, x0 + width + 90, _layout.PriceToY(va.Low), _layout.PriceToY(va.High), Charting.Theme.AccentBrush, (va.High - va.Low).ToString(StringTable.cl()));
            context.DrawLine(Charting.Theme.CreatePen(Charting.Theme.PrimaryBrush, 1, new DashStyle(new double[] { 4, 3 }, 0)), new Point(0, _layout.PriceToY(reference)), new Point(bounds.Width, _layout.PriceToY(reference)));
            if (ShowPriceAxis)
                for (var i = 0; i <= 4; i++)
                    DrawAxisText(context, (center + half - 2 * half * i / 4).ToString(StringTable.cl()), bounds.Width - 60, top + height * i / 4);
            if (_hoverPoint is { } hover && hover.Y > top && hover.Y < top + height)
                DrawTextAt(context, (center + half - (hover.Y - top) / height * 2 * half).ToString(StringTable.cl()), hover.X + 8, hover.Y - 6, Charting.Theme.PrimaryBrush, 9.5, Charting.Theme.SecondaryBrush);
        }
        if (ShowLegend && _profile.ValueArea() is { } area)
            DrawBoxedText(context, area.Low.ToString(StringTable.cl()) + StringTable.Ct() + area.High.ToString(StringTable.cl()), bounds.Width - 220, 10);
        double yStats = top + height + 6;
        // Totals over every level of the profile, not just the visible ones.
        DrawVolumeStats(context, 12, yStats, Title, _profile.Levels.Sum(l => l.BidVolume), _profile.Levels.Sum(l => l.AskVolume));
        // A second stats block for the level found near the reference, labelled with the match
        // mode.
        if (near is { } inside) DrawVolumeStats(context, 160, yStats, GetMatchModeLabel(mode), inside.BidVolume, inside.AskVolume);
        if (ShowTimeAxis)
            DrawAxisText(context, DateTimeOffset.FromUnixTimeMilliseconds(ticks[0].Ts).ToLocalTime().ToString(StringTable.jF()) + StringTable.Ct() + DateTimeOffset.FromUnixTimeMilliseconds(ticks[^1].Ts).ToLocalTime().ToString(StringTable.jF()), 310, yStats + 12);
    }
}
