using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;
using App.Resources;
using Charting;
using Flow.Terminal;
using Flow.Terminal.Controls;
// A level label's price is written with the decimals of its instrument's tick size.
using PriceFormat = Charting.Instrument;
// The cached and drawn volume profiles.
using ProfileData = Flow.Core.MarketProfile.VolumeProfile;

namespace App.Controls;

public sealed record ChartViewport(VpKind Kind, string Label, Rect Bounds, long StartTick, long EndTick);

public sealed class ChartRenderer
{
    /// <summary>Gaussian smoothing with a kernel reaching three sigmas on either side.</summary>
    private static double[] GaussianSmooth(double[] values, double sigma)
    {
        // Radius is at least 1 and reaches ceil(3·sigma); with sigma 1.5 it is 5, giving an 11-tap
        // kernel. A sigma of 0 makes every weight except the centre NaN, so sigma must be
        // positive.
        var radius = Math.Max(1, (int)Math.Ceiling(sigma * 3d));
        var kernel = new double[2 * radius + 1];
        for (var k = -radius; k <= radius; k++)
        {
            // The kernel is left unnormalised, because each output divides by the sum of only the
            // weights whose taps fall inside the array.
            kernel[k + radius] = Math.Exp(-0.5 * k * k / (sigma * sigma));
        }

        var smoothed = new double[values.Length];
        for (var i = 0; i < values.Length; i++)
        {
            var weightedSum = 0d;
            var weightTotal = 0d;
            for (var k = -radius; k <= radius; k++)
            {
                var index = i + k;
                // Taps beyond either end are dropped, not padded, so values near the edges average
                // over fewer samples and are not pulled toward zero.
                if (index < 0 || index >= values.Length) continue;
                weightedSum += values[index] * kernel[k + radius];
                weightTotal += kernel[k + radius];
            }
            // The centre weight is always 1, so the total is positive for any non-empty input; an
            // empty input returns an empty array.
            smoothed[i] = weightTotal > 0d ? weightedSum / weightTotal : 0d;
        }
        return smoothed;
    }

    /// <summary>
    /// Cached profile entries are keyed by string and kept for the life of the renderer; this file
    /// never evicts them.
    /// </summary>
    private readonly Dictionary<string, (ProfileData Profile, DateTime Time, long Volume, int Tf)> _vpCache = new();

    /// <summary>
    /// Theme colours are read once, when the type is first used, so a later light or dark switch
    /// does not recolour these brushes.
    /// </summary>
    private static readonly Color PrimaryColor = Color.Parse(Theme.IsLight() ? StringTable.PrimaryLight() : StringTable.PrimaryDark());
    private static readonly Color SecondaryColor = Color.Parse(Theme.IsLight() ? StringTable.SecondaryLight() : StringTable.SecondaryDark());
    private static readonly Color TertiaryColor = Color.Parse(Theme.IsLight() ? StringTable.TertiaryLight() : StringTable.TertiaryDark());
    private static readonly IBrush PrimaryBrush = new SolidColorBrush(PrimaryColor, 1d);
    private static readonly IBrush SecondaryBrush = new SolidColorBrush(SecondaryColor, 1d);
    private static readonly IBrush NeutralBrush = new SolidColorBrush(Color.Parse(Theme.IsLight() ? StringTable.NeutralLight() : StringTable.NeutralDark()), 1d);
    private static readonly IBrush LabelBrush = new SolidColorBrush(Color.Parse(Theme.IsLight() ? StringTable.LabelLight() : StringTable.LabelDark()), 1d);
    private static readonly IBrush GridBrush = new SolidColorBrush(Color.Parse(Theme.IsLight() ? StringTable.GridLight() : StringTable.GridDark()), 1d);
    private static readonly IBrush AxisBrush = new SolidColorBrush(Color.Parse(Theme.IsLight() ? StringTable.AxisLight() : StringTable.AxisDark()), 1d);
    private static readonly IBrush FixedBrush = new SolidColorBrush(Color.Parse(StringTable.FixedColor()), 1d);
    private static readonly IBrush SubtleBrush = new SolidColorBrush(Color.Parse(Theme.IsLight() ? StringTable.SubtleLight() : StringTable.NeutralDark()), 1d);
    private static readonly IBrush UpBrush = new SolidColorBrush(Color.Parse(Theme.IsLight() ? StringTable.UpLight() : StringTable.UpDark()), 1d);
    private static readonly IBrush DownBrush = new SolidColorBrush(Color.Parse(Theme.IsLight() ? StringTable.DownLight() : StringTable.DownDark()), 1d);

    private static void DrawLevelLine(double price, IBrush brush, double[]? dash, double thickness, string label, bool showLabel, ref PlotContext plot)
    {
        // Rounding and then adding 0.5 centres a one-pixel horizontal line on a pixel row, which
        // keeps it sharp instead of smeared over two rows.
        var y = Math.Round(plot.ValueToPixel(price)) + 0.5;
        // Levels whose pixel position falls outside the plot area are skipped entirely, and so is
        // their label.
        if (y < plot.PlotArea.Top || y > plot.PlotArea.Bottom) return;

        plot.Canvas.DrawLine(
            Theme.Pen(brush, thickness, dash == null ? null : new DashStyle(dash, 0d)),
            new Point(plot.LineStart, y), new Point(plot.LineEnd, y));

        // The line is drawn even when labels are off; only the text needs both the per-call flag
        // and the VpLabels setting.
        if (!showLabel || !plot.Settings.VpLabels) return;

        var prefix = plot.UseRelative ? StringTable.RelativeLevelPrefix() : plot.Prefix + StringTable.LevelLabelSeparator();
        var text = Theme.FormatText(prefix + label + StringTable.LevelLabelSeparator() + OverlayPainter.FormatPrice(plot.Style, price), 8.5, brush, false);
        var textX = plot.LineEnd - text.Width - 2d;
        var centerY = y - text.Height / 2d - 1d;
        // When exclusion rectangles are given, placement may move the label away from labels
        // already drawn; otherwise it is centred on the line.
        var textY = plot.Exclusions != null
            ? OverlayPainter.PlaceLabelRow(plot.Exclusions, textX, centerY, text.Width, text.Height, false)
            : centerY;
        plot.Canvas.FillRectangle(
            Theme.Brush(Color.Parse(StringTable.LevelLabelBackground()), 0.6),
            new Rect(textX - 1d, textY - text.Height / 2d, text.Width + 2d, text.Height), 0f);
        plot.Canvas.DrawText(text, new Point(textX, textY - text.Height / 2d));
    }

    private struct PlotContext
    {
        public int Row;
        public ProfileData Series;
        public long Timestamp;
        public double Origin;
        public double Step;
        public double Spacing;
        public DrawingContext Canvas;
        public double LineStart;
        public double LabelSpace;
        public bool IsCompact;
        public bool IsReversed;
        public double Gap;
        public double Width;
        public double Margin;
        public double Spread;
        public double Baseline;
        public double Extent;
        public Func<double, double> ValueToPixel;
        public Rect PlotArea;
        public double LineEnd;
        public AppSettings Settings;
        public bool UseRelative;
        public string Prefix;
        public PriceFormat Style;
        public List<Rect>? Exclusions;
    }
}
