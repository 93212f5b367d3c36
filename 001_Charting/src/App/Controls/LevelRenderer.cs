/*
 * Draws horizontal price zones onto a chart, clipped to the given bounds. Each zone gets a
 * translucent band between its low and high prices, a dashed line at its middle, and a
 * right-aligned label with its name and midpoint price. The caller supplies the price-to-pixel
 * mapping and the right inset to keep clear. Colours come from LevelTable by matching the zone's
 * Kind against each entry's first element.
 */
using Avalonia;
using Avalonia.Media;
using App.Resources;
using Charting;
using Flow.Core.MarketProfile;
using System;
using System.Collections.Generic;
using System.Linq;

namespace App.Controls;

public static class LevelRenderer
{
    /// <summary>
    /// Zones are drawn in list order, so when two labels would collide the earlier zone keeps its
    /// text. Its line and band are drawn either way.
    /// </summary>
    public static void DrawLevelLines(DrawingContext context, Instrument instrument, List<LevelZones.Zone> levels, Rect bounds, Func<double, double> priceToY, double rightInset)
    {
        if (levels.Count == 0)
        {
            return;
        }

        var labelPositions = new List<double>();
        using (context.PushClip(bounds))
        {
            foreach (LevelZones.Zone level in levels)
            {
                // With no matching entry, FirstOrDefault yields a tuple of nulls, so the ??
                // supplies the fallback colour string.
                Color color = Color.Parse(LevelTable.FirstOrDefault(entry => entry.Item1 == level.Kind).Item3 ?? StringTable.RG());
                double highY = priceToY(level.High);
                double lowY = priceToY(level.Low);
                // Only zones lying wholly above or below the visible area are skipped; a partly
                // visible zone is drawn and the clip trims it.
                if (System.Math.Max(highY, lowY) < bounds.Top || System.Math.Min(highY, lowY) > bounds.Bottom)
                {
                    continue;
                }

                // A band thinner than 2 px is left out; the dashed line alone marks the zone.
                if (System.Math.Abs(lowY - highY) >= 2.0)
                {
                    context.FillRectangle(Theme.CreateBrush(color, 0.1), new Rect(bounds.Left, System.Math.Min(highY, lowY), bounds.Width - rightInset, System.Math.Abs(lowY - highY)));
                }

                // Snapping to a pixel centre keeps the 1 px line crisp. For example, highY 100.2
                // and lowY 120.6 give a midpoint of 110.4, rounded to 110, then 110.5.
                double labelY = System.Math.Round((highY + lowY) / 2.0) + 0.5;
                context.DrawLine(Theme.CreatePen(Theme.CreateBrush(color, 0.75), 1.0, new DashStyle(new double[] { 5.0, 4.0 }, 0.0)), new Point(bounds.Left, labelY), new Point(bounds.Right - rightInset, labelY));

                // A label is placed only if no earlier label sits within 11 px. Labels at 110.5
                // and 118.5 are 8 px apart, so the second zone shows no text.
                if (!labelPositions.Any(y => System.Math.Abs(y - labelY) < 11.0))
                {
                    labelPositions.Add(labelY);
                    FormattedText text = Theme.CreateText(level.Name + StringTable.Ct() + OverlayPainter.FormatPrice(instrument, (level.Low + level.High) / 2.0), 9.0, new SolidColorBrush(color, 1.0), false);
                    context.DrawText(text, new Point(bounds.Right - rightInset - text.Width - 6.0, labelY - text.Height - 1.0));
                }
            }
        }
    }

    /// <summary>
    /// The first element is matched against Zone.Kind and the third is parsed as a colour; this
    /// file does not read the second.
    /// </summary>
    public static readonly (string, string, string)[] LevelTable = new (string, string, string)[]
    {
        (StringTable.abs(), StringTable.abv(), StringTable.Re()),
        (StringTable.abT(), StringTable.abW(), StringTable.aL()),
        (StringTable.abt(), StringTable.abw(), StringTable.al()),
        (StringTable.abU(), StringTable.abX(), StringTable.xR()),
        (StringTable.abu(), StringTable.abx(), StringTable.abY()),
        (StringTable.abV(), StringTable.aby(), StringTable.RG())
    };

    private static readonly Dictionary<string, (long, List<LevelZones.Zone>)> LevelCache = new Dictionary<string, (long, List<LevelZones.Zone>)>();
}
