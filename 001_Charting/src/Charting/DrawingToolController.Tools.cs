/*
 * Draws the chart tools that need two or more anchor points and turns mouse positions into chart
 * coordinates. Each drawing's stored points (time and price) are mapped to screen points first,
 * and every tool is drawn from those. Stored prices and times are read again only where a label
 * shows a price, a tick count or a time span. All shapes share a translucent fill and a dashed
 * faint pen made from the drawing's color, plus two local helpers, one for labels and one for
 * closed polygons.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.Resources;
using Avalonia;
using Avalonia.Media;
using Flow.Terminal.Controls;

namespace Charting {
    // The other part of DrawingToolController: screen-to-chart conversion and the multi-point tools.
    public sealed partial class DrawingToolController {
        /// <summary>Screen point to chart point; pinned snaps the price to the instrument's tick.</summary>
        private static DPoint ToChartPoint(ChartTransform transform, Point point, bool pinned) {
            // The price comes from the transform's y-to-price function and the time from its
            // x-to-time function, so the point follows the current zoom and scroll.
            double price = transform.GetYToPrice().Invoke(point.Y);
            if (pinned) {
                // A non-positive tick size in the instrument info falls back to 0.25, so rounding
                // always has a positive step.
                double tick = transform.GetInstrument().GetInfo().TickSize > 0 ? transform.GetInstrument().GetInfo().TickSize : 0.25;
                price = PriceMath.RoundToTick(price, tick);
            }
            return new DPoint(transform.GetXToTime().Invoke(point.X), price);
        }

        /// <summary>Draws the channel, fan, pattern and range tools.</summary>
        private static void DrawMultiPointTool(DrawingContext context, ChartTransform transform, ChartDrawing drawing, IBrush brush, IPen pen, Func<double, string> formatPrice) {
            Rect bounds = transform.GetBounds();
            // Screen points keep the stored order, and at least one point must exist because
            // pts[0] is read unconditionally.
            List<Point> pts = drawing.Pts.Select(p => ToScreen(transform, p)).ToList();
            Point p0 = pts[0];
            // A drawing with only one point draws with both ends on that point.
            Point p1 = pts.Count > 1 ? pts[1] : p0;
            Color color = ParseColor(drawing.Color);
            // The fill is the drawing color at 12% opacity; the faint pen is 60% opacity, 1 px
            // wide, and dashed 4 on and 3 off.
            IBrush fill = Theme.Alpha(color, 0.12);
            IPen faint = Theme.CreatePen(Theme.Alpha(color, 0.6), 1.0, new DashStyle(new double[] { 4.0, 3.0 }, 0.0));

            // Label places text 3 px right of the point, with the text's bottom 1 px above it.
            void Label(string text, Point at) {
                FormattedText label = Theme.FormatText(text, 9.5, brush, false);
                context.DrawText(label, new Point(at.X + 3.0, at.Y - label.Height - 1.0));
            }

            // Polygon closes the figure back to the first corner and fills it only when a brush is
            // given, so a null area gives an outline alone.
            void Polygon(IBrush area, IPen outline, params Point[] corners) {
                StreamGeometry geometry = new StreamGeometry();
                using (StreamGeometryContext g = geometry.Open()) {
                    g.BeginFigure(corners[0], area != null);
                    foreach (Point corner in corners.Skip(1)) { g.LineTo(corner); }
                    g.EndFigure(true);
                }
                context.DrawGeometry(area, outline, geometry);
            }

            switch (drawing.Tool) {
                case DrawTool.Channel: {
                        context.DrawLine(pen, p0, p1);
                        if (pts.Count < 3) { return; }
                        // The third point sets the parallel's offset from the base line at its x.
                        double slope = Math.Abs(p1.X - p0.X) < 1e-9 ? 0.0 : (p1.Y - p0.Y) / (p1.X - p0.X);
                        // Take p0 (0,100), p1 (100,50) and a third point (50,120). The slope is
                        // -0.5 and the base line is at y 75 at x 50, so the offset is 45. The
                        // parallel runs from (0,145) to (100,95), and the dashed middle line sits
                        // 22.5 px below the base.
                        double offset = pts[2].Y - (p0.Y + slope * (pts[2].X - p0.X));
                        Point q0 = new Point(p0.X, p0.Y + offset), q1 = new Point(p1.X, p1.Y + offset);
                        Polygon(fill, null, p0, p1, q1, q0);
                        context.DrawLine(pen, q0, q1);
                        context.DrawLine(faint, new Point(p0.X, p0.Y + offset / 2.0), new Point(p1.X, p1.Y + offset / 2.0));
                        return;
                    }
                case DrawTool.RegChannel: {
                        // Normalize makes the width and height positive whichever corner was
                        // placed first.
                        Rect box = new Rect(p0, p1).Normalize();
                        context.FillRectangle(fill, box);
                        context.DrawLine(pen, p0, p1);
                        // The two dashed lines sit half the box height above and below the base
                        // line, so their gap equals the box height.
                        context.DrawLine(faint, new Point(p0.X, p0.Y - box.Height / 2.0), new Point(p1.X, p1.Y - box.Height / 2.0));
                        context.DrawLine(faint, new Point(p0.X, p0.Y + box.Height / 2.0), new Point(p1.X, p1.Y + box.Height / 2.0));
                        return;
                    }
                case DrawTool.Pitchfork: {
                        // With fewer than three points only the line between the first two is
                        // shown.
                        if (pts.Count < 3) { context.DrawLine(pen, p0, p1); return; }
                        Point p2 = pts[2];
                        Point mid = new Point((p1.X + p2.X) / 2.0, (p1.Y + p2.Y) / 2.0);
                        // The median runs from the pivot through the midpoint of the other two
                        // points; its parallels start at those points.
                        (Point _, Point medianEnd) = ExtendLine(bounds, p0, mid, false);
                        // The same vector is added to p1 and p2, so both side lines are parallel
                        // to the median and as long as it.
                        Vector along = medianEnd - p0;
                        context.DrawLine(pen, p0, medianEnd);
                        context.DrawLine(pen, p1, p1 + along);
                        context.DrawLine(pen, p2, p2 + along);
                        context.DrawLine(faint, p1, p2);
                        return;
                    }
                case DrawTool.FibExt: {
                        context.DrawLine(faint, p0, p1);
                        if (pts.Count < 3) { return; }
                        context.DrawLine(faint, p1, pts[2]);
                        // The move is measured in chart prices, not screen pixels, between the
                        // first two stored points.
                        double move = drawing.Pts[1].Px - drawing.Pts[0].Px;
                        // Level lines start at the third point's x. They reach past the later of
                        // p1 and the third point by the first leg's width, and are always at least
                        // 40 px long.
                        double left = pts[2].X, right = Math.Max(left + 40.0, Math.Max(p1.X, pts[2].X) + (Math.Abs(p1.X - p0.X)));
                        foreach (double level in FibExtensionLevels) {
                            // Each level projects the move from the third point's price: prices
                            // 100, 110 and 105 with level 1.618 give 105 + 10 × 1.618 = 121.18.
                            double price = drawing.Pts[2].Px + move * level;
                            // Rounding and then adding 0.5 puts a 1 px line on a pixel center, so
                            // it draws sharp.
                            double y = Math.Round(transform.GetPriceToY().Invoke(price)) + 0.5;
                            context.DrawLine(pen, new Point(left, y), new Point(right, y));
                            Label(level.ToString(StringTable.zK(), CultureInfo.InvariantCulture) + StringTable.jw() + formatPrice(price) + StringTable.NX(), new Point(left, y));
                        }
                        return;
                    }
                case DrawTool.FibTime: {
                        // With one point the span is 0, so every step lands on the start time.
                        long span = drawing.Pts.Count > 1 ? drawing.Pts[1].Ts - drawing.Pts[0].Ts : 0;
                        context.DrawLine(faint, p0, p1);
                        foreach (int step in FibTimeSequence) {
                            // Step n is drawn at start + span × n: a start of 1000 and a second
                            // point at 1060 put step 3 at 1180. Lines that fall outside the plot's
                            // left and right edges are skipped.
                            double x = Math.Round(transform.GetTimeToX().Invoke(drawing.Pts[0].Ts + span * step)) + 0.5;
                            if (x < bounds.Left || x > bounds.Right) { continue; }
                            context.DrawLine(pen, new Point(x, bounds.Top), new Point(x, bounds.Bottom));
                            Label(step.ToString(CultureInfo.InvariantCulture), new Point(x, bounds.Top + 14.0));
                        }
                        return;
                    }
                case DrawTool.FibFan: {
                        context.DrawLine(faint, p0, p1);
                        foreach (double level in FibFanLevels) {
                            // Each fan line runs from p0 through a point at p1's x whose height is
                            // that level's fraction of the vertical move: p0.Y 100, p1.Y 200 and
                            // level 0.5 give y 150.
                            Point through = new Point(p1.X, p0.Y + (p1.Y - p0.Y) * level);
                            (Point _, Point end) = ExtendLine(bounds, p0, through, false);
                            context.DrawLine(pen, p0, end);
                            Label(level.ToString(StringTable.zK(), CultureInfo.InvariantCulture), through);
                        }
                        return;
                    }
                case DrawTool.GannFan: {
                        // Each ratio scales the base slope of the two points; 1 is the 1x1 line.
                        foreach ((double ratio, string label) in GannRatios) {
                            Point through = new Point(p1.X, p0.Y + (p1.Y - p0.Y) * ratio);
                            (Point _, Point end) = ExtendLine(bounds, p0, through, false);
                            // Only the ratio-1 line, which passes through p1 itself, uses the full
                            // pen; the others use the faint one.
                            context.DrawLine(ratio == 1.0 ? pen : faint, p0, end);
                            Label(label, through);
                        }
                        return;
                    }
                case DrawTool.Ellipse: {
                        Rect box = new Rect(p0, p1).Normalize();
                        // The ellipse is inscribed in the box spanned by the two points.
                        context.DrawEllipse(fill, pen, box.Center, box.Width / 2.0, box.Height / 2.0);
                        return;
                    }
                case DrawTool.Triangle:
                    // Until the third point exists, the triangle shows as its first side only.
                    if (pts.Count < 3) { context.DrawLine(pen, p0, p1); return; }
                    Polygon(fill, pen, p0, p1, pts[2]);
                    return;
                case DrawTool.Supply:
                case DrawTool.Demand: {
                        // Zones run from their left point to the right edge of the plot.
                        Color zone = drawing.Tool == DrawTool.Supply ? Theme.LossColor : Theme.ProfitColor;
                        // The box spans the two points vertically and runs from the leftmost point
                        // to the plot's right edge; with one point its height is zero.
                        Rect box = new Rect(new Point(Math.Min(p0.X, p1.X), Math.Min(p0.Y, p1.Y)), new Point(bounds.Right, Math.Max(p0.Y, p1.Y)));
                        context.FillRectangle(Theme.Alpha(zone, 0.16), box);
                        context.DrawRectangle(null, Theme.CreatePen(new SolidColorBrush(zone), 1.0, null), box);
                        // The label shows the higher of the two stored prices, 14 px below the
                        // box's top-left corner.
                        Label(formatPrice(Math.Max(drawing.Pts[0].Px, drawing.Pts.Count > 1 ? drawing.Pts[1].Px : drawing.Pts[0].Px)), box.TopLeft + new Vector(0, 14.0));
                        return;
                    }
                case DrawTool.Callout: {
                        context.DrawLine(pen, p0, p1);
                        // The text is drawn in the panel color on a box filled with the drawing's
                        // brush; empty text falls back to a fixed string.
                        FormattedText text = Theme.FormatText(string.IsNullOrEmpty(drawing.Text) ? StringTable.Gf() : drawing.Text, 11.0, Theme.Panel, true);
                        // The box sits just above p1, with 5 px of padding on each side and 3 px
                        // above and below the text.
                        Rect box = new Rect(p1.X - 5.0, p1.Y - text.Height - 6.0, text.Width + 10.0, text.Height + 6.0);
                        context.FillRectangle(brush, box);
                        context.DrawText(text, new Point(box.X + 5.0, box.Y + 3.0));
                        return;
                    }
                case DrawTool.Elliott:
                case DrawTool.ElliottAbc: {
                        // The first loop draws the legs between consecutive points; labels then go
                        // on every point after the start.
                        for (int i = 1; i < pts.Count; i++) { context.DrawLine(pen, pts[i - 1], pts[i]); }
                        // Wave labels: 1-5 for an impulse, A-C for a correction; the start point has none.
                        for (int i = 1; i < pts.Count; i++) {
                            // An impulse numbers its points from 1, and a correction letters them
                            // from 'A': i 1 gives A, and i 3 gives C.
                            string label = drawing.Tool == DrawTool.Elliott ? i.ToString(CultureInfo.InvariantCulture) : ((char)('A' + i - 1)).ToString();
                            FormattedText text = Theme.FormatText(label, 11.0, brush, true);
                            // Screen y grows downward, so a point that is no lower than the one
                            // before it counts as a peak and gets its label above; otherwise the
                            // label goes below.
                            bool above = pts[i].Y <= pts[i - 1].Y;
                            context.DrawText(text, new Point(pts[i].X - text.Width / 2.0, above ? pts[i].Y - text.Height - 4.0 : pts[i].Y + 4.0));
                        }
                        return;
                    }
                case DrawTool.PriceRange:
                case DrawTool.DateRange: {
                        Rect box = new Rect(p0, p1).Normalize();
                        context.FillRectangle(fill, box);
                        string text;
                        if (drawing.Tool == DrawTool.PriceRange) {
                            context.DrawLine(pen, new Point(box.Center.X, p0.Y), new Point(box.Center.X, p1.Y));
                            // The change is the second price minus the first, or 0 with one point;
                            // its sign picks the prefix string.
                            double change = (drawing.Pts.Count > 1 ? drawing.Pts[1].Px : drawing.Pts[0].Px) - drawing.Pts[0].Px;
                            double tick = transform.GetInstrument().GetInfo().TickSize > 0 ? transform.GetInstrument().GetInfo().TickSize : 0.25;
                            // The tick count is the change divided by the tick size, rounded: a
                            // change of 2.5 with tick 0.25 gives 10. A non-positive tick size
                            // again falls back to 0.25.
                            text = (change >= 0.0 ? StringTable.Ha() : StringTable.E()) + formatPrice(change) + StringTable.jw() + Math.Round(change / tick).ToString(StringTable.aaG()) + StringTable.aag();
                        }
                        else {
                            context.DrawLine(pen, new Point(p0.X, box.Center.Y), new Point(p1.X, box.Center.Y));
                            long span = (drawing.Pts.Count > 1 ? drawing.Pts[1].Ts : drawing.Pts[0].Ts) - drawing.Pts[0].Ts;
                            // The span is counted in bar intervals, with the interval held at 1 ms
                            // or more: 300000 ms over 60000 ms bars gives 5.
                            text = Math.Round((double)span / Math.Max(1L, transform.GetInterval())).ToString(StringTable.cM()) + StringTable.aaH();
                        }
                        FormattedText measured = Theme.FormatText(text, 10.0, brush, true);
                        // The measurement is centered under the box, 4 px below it.
                        context.DrawText(measured, new Point(box.Center.X - measured.Width / 2.0, box.Bottom + 4.0));
                        return;
                    }
            }
        }
    }
}
