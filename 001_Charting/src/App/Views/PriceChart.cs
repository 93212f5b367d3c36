using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;
using App.Controls;
using App.Resources;
using Charting;
namespace App.Views
{
    public sealed class PriceChart : SafeRenderControl
    {
        public static readonly string[] Periods = ["V", "M", "M-2", "P", "S", "B", "B+", "M+", "V++"];
        private readonly TradeManager data;
        private Point? buttonHover;
        private string select = StringTable.Ef(), zone = StringTable.E(), rangeType = StringTable.ao();
        private readonly List<(Rect Rect, Action Do)> Moves = [];
        public PriceChart(TradeManager d) { data = d; ClipToBounds = true; }
        public string Select { get => select; set { select = value; InvalidateVisual(); } }
        /// <summary>
        /// The time zone id differs between Windows and other systems. An unknown id throws while
        /// the type initializes.
        /// </summary>
        private static readonly TimeZoneInfo NewYorkTime = TimeZoneInfo.FindSystemTimeZoneById(OperatingSystem.IsWindows() ? "Eastern Standard Time" : "America/New_York");
        private static readonly Dictionary<string, string> InflationEndpoint = new() { ["EUR"] = "https://api.eurostat.ec.europa.eu/statistics/1.0/data/prc_hicp_midx?coicop=CP00&unit=I15&geo=EA",
            ["JPY"] = "https://stats-data.oecd.org/restsdmx/sdmx.ashx/GetData/DP_LIVE/JPN.CPI.CPSRC.IDX2015.Q/all?startPeriod=2024-Q1",
            ["GBP"] = "https://api.ons.gov.uk/timeseries/L55O/dataset/MM23/data", ["CNY"] = "https://api.worldbank.org/v2/country/CN/indicator/FP.CPI.TOTL?format=json" };
        private static IBrush BrushFor(string name) => name == StringTable.ala() ? ChartRenderer.AccentBrush() : name == StringTable.alB() ? ChartRenderer.MutedBrush() : Theme.c;
        /// <summary>
        /// Returns an empty string as it is. Otherwise the first character is upper-cased and the
        /// rest lower-cased, so "mARKET" becomes "Market".
        /// </summary>
        private static string Capitalize(string text) => text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..].ToLowerInvariant();
        /// <summary>
        /// Maps a value in the range -scale..scale onto the plot bounds, with y growing upward.
        /// Example: with scale 2, x = 0 lands at the horizontal centre and y = 2 lands on the top
        /// edge.
        /// </summary>
        private static Point P(double x, double y, ref PlotArea f) => new(f.Bounds.X + (x / f.scale + 1d) / 2d * f.Bounds.Width, f.Bounds.Bottom - (y / f.scale + 1d) / 2d * f.Bounds.Height);
        protected override void OnPointerPressed(Avalonia.Input.PointerPressedEventArgs e)
        { var pt = e.GetPosition(this); foreach (var (rc, act) in Moves) if (rc.Contains(pt)) { act(); InvalidateVisual(); return; } }
        protected override void OnPointerMoved(Avalonia.Input.PointerEventArgs e)
        { var pt = e.GetPosition(this); var wasInside = buttonHover is { } last && last.X < 214d; var isInside = pt.X < 214d; buttonHover = pt; if (wasInside | isInside) InvalidateVisual(); }
        protected override void OnPointerExited(Avalonia.Input.PointerEventArgs e) { buttonHover = null; InvalidateVisual(); }
        private struct PlotArea
        {
            public Rect Bounds;
            public double scale;
        }
    }
}
