/*
 * Draws trading overlays on a price chart: a line and label for the account's open position on the
 * instrument, dashed lines for its live orders, and stacked price-reference labels. Every price is
 * mapped to a y coordinate through the caller's priceToY, rounded and offset by half a pixel, and
 * skipped or moved to an edge chip when it falls outside the plot. Reference labels are first
 * merged per tick by GroupLabels and then drawn one at a time by DrawPriceLabel. The caller
 * creates one shared list of placed rectangles, which PlaceLabelRow reads and extends so that
 * later labels move away from earlier ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Controls;
using Avalonia;
using Avalonia.Media;
using Flow.Protocol;

namespace Charting;

/// <summary>Grafik üstü çizim: emir/pozisyon seviyeleri ve hizalı etiketler.</summary>
public static class OverlayPainter
{
    /// <summary>
    /// Uses four decimals when the tick is finer than a cent, otherwise two: tick 0.0001 gives
    /// "1.2345", tick 0.25 gives "4500.25".
    /// </summary>
    public static string FormatPrice(SelvolorInstrument inst, double price) =>
        inst.Spec.TickSize < 0.01
            ? price.ToString("F4")
            : price.ToString("F2");

    /// <summary>
    /// One entry for each order line actually drawn, carrying its remaining quantity, so callers
    /// can match clicks to orders.
    /// </summary>
    public sealed record HitMarker(string OrderId, double Price, OrdType OrderType, int Side, double Quantity);

    public static void DrawPositionOverlay(
        DrawingContext dc,
        TradeManager manager,
        SelvolorInstrument inst,
        Rect plot,
        Func<double, double> priceToY,
        List<HitMarker>? hits = null)
    {
        var s = manager.GetState();
        var acct = manager.GetAccountId();
        if (acct == AccountState.Disconnected)
            return;

        // A flat position (Qty 0) draws nothing; the line sits at the average price and must lie
        // strictly inside the plot.
        if (s.GetPositionsSnapshot().TryGetValue((acct, inst.Spec.Sym), out var p) && p.Qty != 0)
        {
            double py = Math.Round(priceToY(p.AvgPx)) + 0.5;
            if (py > plot.Top && py < plot.Bottom)
            {
                IBrush lineBrush = p.Qty > 0 ? Theme.Teal : Theme.Rose;
                IPen avgLine = p.Qty > 0 ? Theme.AvgLong : Theme.AvgShort;
                dc.DrawLine(avgLine, new Point(plot.Left, py), new Point(plot.Right, py));
                // Long positions show "+" before the absolute quantity; short ones show only the
                // absolute quantity, and the colour tells the side.
                CurrencyFormat.Draw(
                    dc,
                    $"{(p.Qty > 0 ? "+" : "")} {Math.Abs(p.Qty)}",
                    string.Concat(FormatPrice(inst, p.AvgPx), "  ", CurrencyFormat.FormatPnl(p.OpenPnl)),
                    new Point(plot.Left + 10, py),
                    lineBrush,
                    false,
                    10.5);
            }
        }

        foreach (var o in s.GetLiveOrders(acct, inst.Spec.Sym))
        {
            // Stop orders rest at their trigger price, not their limit price; a price that is
            // zero, negative or NaN fails the check below and is skipped.
            double px = o.Type == OrdType.Stop ? o.TriggerPrice : o.Price;
            if (!(px > 0))
                continue;
            double py = Math.Round(priceToY(px)) + 0.5;
            // Unlike the position check, a line exactly on the plot edge is still drawn.
            if (py < plot.Top || py > plot.Bottom)
                continue;
            IBrush ls = o.Side > 0 ? Theme.Teal : Theme.Rose;
            dc.DrawLine(Theme.Pen(ls, 1, new DashStyle(new double[] { 2, 3 }, 0)), new Point(plot.Left, py), new Point(plot.Right, py));
            // Any type other than the three listed is labelled MKT.
            string typeBadge = o.Type switch
            {
                OrdType.Limit => "LMT",
                OrdType.Stop => "STP",
                OrdType.StopLimit => "STK",
                _ => "MKT"
            };
            CurrencyFormat.Draw(
                dc,
                $"{(o.Side > 0 ? "BUY" : "SELL")} {typeBadge} {(o.Qty - o.Filled)}",
                FormatPrice(inst, px),
                new Point(plot.Right - 8, py),
                ls,
                true,
                10.5);
            // Added only after the line is drawn, so hidden orders can't be hit.
            hits?.Add(new HitMarker(o.OrderId, px, o.Type, o.Side, o.Qty - o.Filled));
        }
    }

    public sealed record PriceLabel(string Text, double Price, double Size, IBrush Fill, IPen Outline, bool Highlight);

    /// <summary>Aynı tick'teki seviyeleri tek etikette toplar; vurgulu olan önde gelir.</summary>
    public static List<PriceLabel> GroupLabels(IEnumerable<PriceLabel> refs, double tickSize)
    {
        var list = new List<PriceLabel>();
        double groupWindow = tickSize > 0 ? tickSize : 0.01;
        // Levels are bucketed by rounded tick index: with tick 0.25, prices 100.0 and 100.1 give
        // 400 and 400.4, both round to 400, and merge.
        foreach (var g in refs.GroupBy(r => Math.Round(r.Price / groupWindow)))
        {
            // Highlighted entries sort first, so the merged label keeps the price, size, fill and
            // outline of a highlighted member when there is one.
            var ordered = g.OrderByDescending(r => r.Highlight).ToList();
            var first = ordered[0];
            if (ordered.Count == 1) { list.Add(first); continue; }
            // Texts are de-duplicated and joined, e.g. "VWAP / POC".
            string label = string.Join(" / ", ordered.Select(r => r.Text).Distinct());
            list.Add(first with { Text = label, Highlight = ordered.Any(r => r.Highlight) });
        }
        return list;
    }

    /// <summary>
    /// y is the row's centre. On a collision the row jumps just past the first overlapping
    /// rectangle with a 2 px gap, e.g. height 14 and hit Bottom 100 give y 109. After 12 tries it
    /// is placed anyway, even if it still overlaps.
    /// </summary>
    public static double PlaceLabelRow(List<Rect> placed, double x, double y, double width, double height, bool preferUp = false)
    {
        for (int iter = 0; iter < 12; iter++)
        {
            var candidate = new Rect(x, y - height / 2, width, height);
            var hit = placed.FirstOrDefault(r => r.Intersects(candidate));
            if (hit == default) { placed.Add(candidate); return y; }
            y = preferUp ? hit.Top - height / 2 - 2 : hit.Bottom + height / 2 + 2;
        }
        placed.Add(new Rect(x, y - height / 2, width, height));
        return y;
    }

    public static void DrawPriceLabel(DrawingContext dc, SelvolorInstrument inst, Rect plot, Func<double, double> priceToY, PriceLabel reference, string suffix, List<Rect> placed)
    {
        double y = Math.Round(priceToY(reference.Price)) + 0.5;
        // Size shows up to two decimals: 4500.25, suffix "vol" and size 1234.5 give "4500.25  (vol
        // 1234.5)".
        string priceText = $"{FormatPrice(inst, reference.Price)}  ({suffix} {reference.Size:0.##})";

        // Prices within 2 px of the plot edge or beyond it become an arrow chip pinned to the top
        // or bottom instead of a line.
        if (y < plot.Top + 2 || y > plot.Bottom - 2)
        {
            bool above = y < plot.Top;
            string arrow = above ? "▲" : "▼";
            var edgeText = Theme.Build($"{arrow} {reference.Text} {FormatPrice(inst, reference.Price)}", 9.5,
                reference.Fill == Theme.PriceChipText ? Theme.PriceChipText : reference.Fill, false);
            double ex = plot.Right - 96 - edgeText.Width;
            double ey = above ? plot.Top + 4 + edgeText.Height / 2 : plot.Bottom - 40 - edgeText.Height / 2;
            // Bottom chips first reserve the lowest 34 px across the full width, so they stack
            // above that strip.
            if (!above) placed.Add(new Rect(plot.Left, plot.Bottom - 34, plot.Width, 34));
            // Top chips stack downward and bottom chips stack upward, both away from the edge.
            ey = PlaceLabelRow(placed, ex, ey, edgeText.Width + 8, edgeText.Height + 2, preferUp: !above);

            dc.FillRectangle(Theme.PanelBg, new Rect(ex - 4, ey - edgeText.Height / 2 - 1, edgeText.Width + 8, edgeText.Height + 2));
            dc.DrawText(edgeText, new Point(ex, ey - edgeText.Height / 2));
            return;
        }

        dc.DrawLine(reference.Outline, new Point(plot.Left, y), new Point(plot.Right, y));
        // On dark themes a highlighted label is a rounded pill: a filled name segment, then the
        // price text, all inside a translucent white border.
        if (reference.Highlight && Theme.IsDark())
        {
            var badgeText = Theme.Build(reference.Text, 10, Theme.Solid(Theme.White), true);
            var priceBadgeText = Theme.Build(priceText, 10, Theme.PriceChipText, true);
            double w = badgeText.Width + priceBadgeText.Width + 26;
            double h = badgeText.Height + 6;
            double x = Math.Round(plot.Right - w - 90) + 0.5;
            // PlaceLabelRow returns a centre, so half the height is subtracted to get the pill's
            // top.
            double pillTop = Math.Round(PlaceLabelRow(placed, x, y, w, h) - h / 2) + 0.5;
            var pill = new Rect(x, pillTop, w, h);
            dc.DrawRectangle(Theme.PanelBg, Theme.Pen(Theme.WithAlpha(Theme.White, .55), 1, null), pill, 4, 4);
            dc.DrawRectangle(Theme.PriceChipText, null, new Rect(x, pillTop, badgeText.Width + 12, h), 4, 4);
            dc.DrawText(badgeText, new Point(x + 6, pillTop + 3));
            dc.DrawText(priceBadgeText, new Point(x + badgeText.Width + 19, pillTop + 3));
            return;
        }
        // On light themes the name and price sit in two square boxes, and only the price box has
        // an outline.
        if (reference.Highlight)
        {
            var badgeText = Theme.Build(reference.Text, 10, Theme.PriceBadgeText, true);
            var priceBadgeText = Theme.Build(priceText, 10, Theme.PriceChipText, true);
            double w = badgeText.Width + priceBadgeText.Width + 24;
            double h = badgeText.Height + 4;
            double x = Math.Round(plot.Right - w - 90) + 0.5;
            double pillTop = Math.Round(PlaceLabelRow(placed, x, y, w, h) - h / 2) + 0.5;
            dc.FillRectangle(Theme.PriceChipText, new Rect(x, pillTop, badgeText.Width + 12, h));
            dc.DrawText(badgeText, new Point(x + 6, pillTop + 2));
            dc.DrawRectangle(Theme.PanelBg, Theme.PriceBadgeOutline, new Rect(x + badgeText.Width + 12, pillTop, priceBadgeText.Width + 12, h));
            dc.DrawText(priceBadgeText, new Point(x + badgeText.Width + 18, pillTop + 2));
            return;
        }

        var labelText = Theme.Build(reference.Text, 10, reference.Fill, true);
        var valueText = Theme.Build(priceText, 10, Theme.PriceChipText, true);
        double plainWidth = labelText.Width + valueText.Width + 22;
        double plainHeight = Math.Max(labelText.Height, valueText.Height) + 4;
        double plainTop = PlaceLabelRow(placed, plot.Right - 90 - plainWidth, y, plainWidth, plainHeight);
        CurrencyFormat.Draw(dc, reference.Text, priceText, new Point(plot.Right - 90, plainTop), reference.Fill, true, 10);
    }

    /// <summary>
    /// Levels that are zero or negative are ignored; the label's price comes from the batch
    /// source's rounding, using its layout and instrument.
    /// </summary>
    private static void TryAdd(string text, double price, IBrush brush, IPen pen, bool emphasized, ref LabelBatch st)
    {
        if (price > 0)
            st.Labels.Add(new PriceLabel(text, st.Source.ComputeRoundedPrice(price, st.Layout, st.Context), price, brush, pen, emphasized));
    }

    /// <summary>
    /// Holds the output list together with the rounding inputs TryAdd needs; TryAdd takes it by
    /// ref, so the struct is not copied on each call.
    /// </summary>
    private struct LabelBatch
    {
        public List<PriceLabel> Labels;
        public TradeManager Source;
        public TradeManager.SizingResult Layout;
        public SelvolorInstrument Context;
    }
}
