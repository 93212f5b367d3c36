/*
 * Plots each currency in the endpoint table as a point, with its latest yearly inflation across
 * and the change in that rate over a lookback up. DrawContent rebuilds everything on each render:
 * the period rail, the data fetched through MarketDataClient and parsed by MacroSeries, the axes
 * and the points. While drawing the rail it also refills Moves with clickable rectangles, and
 * OnPointerPressed hit-tests against these, so clicks act on what the last render drew. Exceptions
 * thrown while drawing are caught by SafeRenderControl, which paints a message instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using App.Controls;
using App.Resources;
using Charting;
using ChartRenderer = Charting.ChartRenderer;
namespace App.Views
{
    public sealed class PriceChart : SafeRenderControl
    {
        /// <summary>
        /// The lookback is the selected entry's index plus one, so "V" compares against one reading
        /// back and "V++" against nine.
        /// </summary>
        public static readonly string[] Periods = ["V", "M", "M-2", "P", "S", "B", "B+", "M+", "V++"];
        private readonly TradeManager data;
        private Point? buttonHover;
        private string select = StringTable.Ef(), zone = StringTable.E(), rangeType = StringTable.ao();
        /// <summary>
        /// Hit rectangles paired with their click actions. Only DrawContent fills this list, and it
        /// clears it first, so the list holds just the current rail.
        /// </summary>
        private readonly List<(Rect Rect, Action Do)> Moves = [];
        public PriceChart(TradeManager d) { data = d; ClipToBounds = true; }
        /// <summary>
        /// A value not found in Periods gives IndexOf -1, and the lookback then clamps to 1.
        /// </summary>
        public string Select { get => select; set { select = value; InvalidateVisual(); } }
        /// <summary>
        /// The time zone id differs between Windows and other systems; where the system has no zone
        /// data (Linux without tzdata) the page shows UTC instead of failing to load.
        /// </summary>
        internal static readonly TimeZoneInfo NewYorkTime = TimeZoneInfo.TryFindSystemTimeZoneById(OperatingSystem.IsWindows() ? "Eastern Standard Time" : "America/New_York", out var zone) ? zone : TimeZoneInfo.Utc;
        /// <summary>
        /// Each key is the label drawn beside its point. The enumeration order decides which error
        /// message is shown when nothing can be plotted.
        /// </summary>
        private static readonly Dictionary<string, string> InflationEndpoint = new() { ["EUR"] = "https://api.eurostat.ec.europa.eu/statistics/1.0/data/prc_hicp_midx?coicop=CP00&unit=I15&geo=EA",
            ["JPY"] = "https://stats-data.oecd.org/restsdmx/sdmx.ashx/GetData/DP_LIVE/JPN.CPI.CPSRC.IDX2015.Q/all?startPeriod=2024-Q1",
            ["GBP"] = "https://api.ons.gov.uk/timeseries/L55O/dataset/MM23/data", ["CNY"] = "https://api.worldbank.org/v2/country/CN/indicator/FP.CPI.TOTL?format=json" };
        private static IBrush BrushFor(string name) => name == StringTable.ala() ? ChartRenderer.AccentBrush() : name == StringTable.alB() ? ChartRenderer.MutedBrush() : Charting.Theme.Dim;
        private static string Capitalize(string text) => text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..].ToLowerInvariant();
        /// <summary>
        /// Maps data in [-scale, scale] on both axes onto the plot rectangle, with y growing
        /// upward. With scale 5, X 0 and Width 200, x=-5 gives 0, x=0 gives 100 and x=5 gives 200.
        /// </summary>
        private static Point P(double x, double y, ref PlotArea f) => new(f.Bounds.X + (x / f.scale + 1d) / 2d * f.Bounds.Width, f.Bounds.Bottom - (y / f.scale + 1d) / 2d * f.Bounds.Height);
        /// <summary>Selects a period by name (the command line and the palette).</summary>
        public void SelectPeriod(string period) => Select = period;
        public string Timeframe() => Select;
        public void Timeframe(string period) => Select = period;
        /// <summary>
        /// Inflation of the currencies whose price index series the page holds: each currency is a
        /// point at its latest yearly inflation across and its change over the selected number of
        /// readings up, so the four quadrants read rising or falling, high or low inflation. The side
        /// rail picks the period; the time the page was drawn is shown in New York time.
        /// </summary>
        protected override void DrawContent(DrawingContext ctx)
        {
            Moves.Clear();
            ctx.FillRectangle(Charting.Theme.Bg, new Rect(Bounds.Size));
            var page = ChartRenderer.DrawSidebarPanel(ctx, Bounds);
            double y = 12;
            ChartRenderer.DrawSectionHeader(ctx, ref y, Capitalize(select));
            foreach (var period in Periods)
            {
                var captured = period;
                ChartRenderer.DrawMenuItem(ctx, ref y, period, period == select, buttonHover, Moves, () => Select = captured);
            }
            // With "M-2" selected, the index is 2, so the lookback is 3.
            int lookback = Math.Max(1, Array.IndexOf(Periods, select) + 1);
            var points = new List<(string Currency, double Rate, double Change)>();
            foreach (var (currency, address) in InflationEndpoint)
            {
                var series = MarketDataClient.GetText(MarketDataClient.Rebase(address), MacroSeries.Parse);
                // A currency whose fetch or parse returned null is skipped and has no point.
                if (series == null) continue;
                var rates = MacroSeries.Inflation(series);
                // This needs more than lookback readings. With a lookback of 3 and 10 rates, the
                // change is rates[9].Rate minus rates[6].Rate.
                if (rates.Count > lookback) points.Add((currency, rates[^1].Rate, rates[^1].Rate - rates[rates.Count - 1 - lookback].Rate));
            }
            // The scale is 1.25 times the largest absolute rate or change, and never below 1. A
            // largest value of 4 gives 5, and no points gives 1.
            var f = new PlotArea { Bounds = page.Deflate(24), scale = Math.Max(1, points.Select(p => Math.Max(Math.Abs(p.Rate), Math.Abs(p.Change))).DefaultIfEmpty(0).Max() * 1.25) };
            var pen = Charting.Theme.GridPen;
            ctx.DrawLine(pen, P(-f.scale, 0, ref f), P(f.scale, 0, ref f));
            ctx.DrawLine(pen, P(0, -f.scale, ref f), P(0, f.scale, ref f));
            // The scale value is printed near the right end of the horizontal axis.
            ChartRenderer.DrawTextAndMeasure(ctx, f.scale.ToString(StringTable.qb()) + StringTable.Qa(), f.Bounds.Right - 40, P(0, 0, ref f).Y + 4, 10, ChartRenderer.SecondaryTextBrush(), false);
            if (points.Count == 0)
                ChartRenderer.DrawCenteredText(ctx, f.Bounds, InflationEndpoint.Values.Select(a => MarketDataClient.Error(MarketDataClient.Rebase(a))).FirstOrDefault(e => e != null) ?? StringTable.E());
            foreach (var (currency, rate, change) in points)
            {
                var at = P(rate, change, ref f);
                // A change of exactly zero gets the same brush as a rise.
                var brush = BrushFor(change >= 0 ? StringTable.ala() : StringTable.alB());
                ctx.DrawEllipse(brush, null, at, 5, 5);
                ChartRenderer.DrawTextAndMeasure(ctx, currency + StringTable.Ct() + rate.ToString(StringTable.qb()) + StringTable.Qa(), at.X + 8, at.Y - 8, 11, brush, true);
            }
            // If the zone lookup failed, this shows UTC.
            var now = TimeZoneInfo.ConvertTime(DateTime.UtcNow, NewYorkTime);
            ChartRenderer.DrawTextAndMeasure(ctx, now.ToString(StringTable.adG()), page.X, page.Bottom - 4, 10, ChartRenderer.SecondaryTextBrush(), false);
        }
        protected override void OnPointerPressed(Avalonia.Input.PointerPressedEventArgs e)
        { var pt = e.GetPosition(this); foreach (var (rc, act) in Moves) if (rc.Contains(pt)) { act(); InvalidateVisual(); return; } }
        protected override void OnPointerMoved(Avalonia.Input.PointerEventArgs e)
        { var pt = e.GetPosition(this); var wasInside = buttonHover is { } last && last.X < 214d; var isInside = pt.X < 214d; buttonHover = pt; if (wasInside | isInside) InvalidateVisual(); }
        protected override void OnPointerExited(Avalonia.Input.PointerEventArgs e) { buttonHover = null; InvalidateVisual(); }
        /// <summary>
        /// Carries the target rectangle and the half-range that P maps from.
        /// </summary>
        private struct PlotArea
        {
            public Rect Bounds;
            public double scale;
        }
    }
}
