/*
 * Groups trade ticks into same-side sweeps, keeps those that are large in total or in one print,
 * and draws each as a translucent bubble at its volume-weighted price. Bubble size comes from
 * InterpolateEased, which maps each sweep's volume between the smallest and largest kept sweeps.
 * FormatVolume labels only bubbles big enough to hold text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Avalonia;
using Avalonia.Media;
using Charting;
using Flow.Protocol;
using Flow.Terminal;

namespace App.Controls;

public sealed class ChartMath
{
    /// <summary>
    /// Returns a square-root-eased value between from and to. Example: value 25 with min 0 and max
    /// 100 gives a fraction of 0.25, whose root 0.5 lands halfway; values outside min..max clamp to
    /// the ends. When max &lt;= min, as when every sweep has the same volume, the result is always
    /// from.
    /// </summary>
    public static double InterpolateEased(double value, double min, double max, double from, double to)
    {
        if (max <= min)
            return from;

        var t = Math.Sqrt(Math.Clamp((value - min) / (max - min), 0.0, 1.0));
        return from + t * (to - from);
    }

    /// <summary>
    /// Big trades as bubbles: a sweep is a run of trades on one side within BigTradeWindowMs of its
    /// first trade and BigTradeMaxSpanTicks of price; it qualifies with BigTradeMinVolume in all or
    /// one print of BigTradeSinglePrint. Bubbles sit at the sweep's average price and grow from
    /// BubbleMinPx to BubbleMaxPx with their volume.
    /// </summary>
    public void DrawBigTrades(DrawingContext context, AppSettings settings, List<TradeTick> ticks, double tickSize, Func<long, double> timeToX, Func<double, double> priceToY, IBrush buy, IBrush sell)
    {
        var sweeps = new List<(long Ts, double Px, double Qty, int Side)>();
        // Each pass starts at the end of the previous run, so no tick joins two sweeps.
        // Math.Max(j, i + 1) forces progress when the first tick fails its own test, as with a
        // negative window.
        for (int i = 0, j; i < ticks.Count; i = Math.Max(j, i + 1))
        {
            TradeTick first = ticks[i];
            double qty = 0, notional = 0, largest = 0, low = first.Px, high = first.Px;
            // A run ends at the first tick on the other side, past the window from the run's first
            // tick, or widening high-low beyond the span; 1e-9 absorbs rounding. Example: tickSize
            // 0.25 with 4 ticks allows a 1.0 range.
            for (j = i; j < ticks.Count && ticks[j].Side == first.Side && ticks[j].Ts - first.Ts <= settings.BigTradeWindowMs
                 && Math.Max(high, ticks[j].Px) - Math.Min(low, ticks[j].Px) <= settings.BigTradeMaxSpanTicks * tickSize + 1e-9; j++)
            {
                qty += ticks[j].Qty;
                notional += ticks[j].Px * ticks[j].Qty;
                largest = Math.Max(largest, ticks[j].Qty);
                low = Math.Min(low, ticks[j].Px);
                high = Math.Max(high, ticks[j].Px);
            }
            // qty > 0 keeps the average price notional / qty from dividing by zero on
            // zero-quantity runs.
            if (qty > 0 && (qty >= settings.BigTradeMinVolume || largest >= settings.BigTradeSinglePrint))
                sweeps.Add((first.Ts, notional / qty, qty, first.Side));
        }
        if (sweeps.Count == 0) return;
        // Sizes are relative to the kept sweeps, so the smallest gets BubbleMinPx and the largest
        // BubbleMaxPx.
        double least = sweeps.Min(s => s.Qty), most = sweeps.Max(s => s.Qty);
        using (context.PushOpacity(0.55))
            foreach (var (ts, px, qty, side) in sweeps)
            {
                // The interpolated size is a diameter, so it is halved for the radius.
                double radius = InterpolateEased(qty, least, most, settings.BubbleMinPx, settings.BubbleMaxPx) / 2;
                var center = new Point(timeToX(ts), priceToY(px));
                context.DrawEllipse(side > 0 ? buy : sell, Theme.CreatePen(Theme.TextBrush), center, radius, radius);
                // Bubbles under 20 px across get no label.
                if (radius < 10) continue;
                var text = Theme.CreateText(FormatVolume(qty), 9, Theme.TextBrush, true);
                context.DrawText(text, new Point(center.X - text.Width / 2, center.Y - text.Height / 2));
            }
    }

    /// <summary>
    /// Scales by millions at 1,000,000 and thousands at 1,000. Example: 2500 becomes 2.5 with the
    /// small-k unit.
    /// </summary>
    private static string FormatVolume(double value)
    {
        if (value >= 1000000)
            return StringTable.VolumePrefix() + (value / 1000000).ToString(StringTable.NumFmtShort()) + StringTable.UnitM();
        if (value >= 1000)
            return StringTable.VolumePrefix() + (value / 1000).ToString(StringTable.NumFmt2()) + StringTable.UnitKSmall();
        return StringTable.VolumePrefix() + value.ToString(StringTable.NumFmt2());
    }
}
