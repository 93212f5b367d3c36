/*
 * Paints gamma-exposure data for one underlying inside a render control, choosing a layout from
 * the Symbol string. The layouts are a scrollable text list of the newest history point, a
 * turnable surface of all history points, or a two-panel chart with top-strike runs over time
 * above a step line of the newest values by strike. DrawContent is the single paint entry: it
 * fetches levels by a path built from DisplaySymbol, and the helpers DrawAxes, DrawPolyline,
 * DrawStepLine, DrawVerticalMarker and FlushDeferredLabels draw into the same DrawingContext. The
 * pointer handlers only change shared state (the surface view and the list scroll offset) and
 * request a repaint, so the next DrawContent reads that state. headerRect is written by
 * DrawContent and read by the press and wheel handlers, so their hit tests use the area from the
 * last paint.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.Controls;
using App.Resources;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Charting;

namespace Charting2
{
    public sealed partial class GexChart : SafeRenderControl
    {
        // ─── Public bindable properties ─────────────────────────────────

        public string Symbol
        {
            // Symbol selects the drawing mode: DrawContent, both pointer handlers and
            // HandleListScroll compare it with fixed table strings, and UnderlyingDisplayName maps
            // it to the middle part of the header text.
            get => symbol;
            set => symbol = value;
        }

        public string Interval
        {
            get => interval;
            set => interval = value;
        }

        public bool ShowGrid
        {
            get => showGrid;
            set => showGrid = value;
        }

        /// <summary>
        /// Title heads the upper plot and Subtitle heads the lower plot; DrawAxes gives the plot
        /// extra room only when the heading is not null.
        /// </summary>
        public string Title
        {
            get => title;
            set => title = value;
        }

        public string Subtitle
        {
            get => subtitle;
            set => subtitle = value;
        }

        /// <summary>
        /// Read only by TrendFilterLabel, which maps it to the third part of the header line;
        /// ApplyTabMoneyness sets it.
        /// </summary>
        public string XAxisLabel
        {
            get => xAxisLabel;
            set => xAxisLabel = value;
        }

        public string YAxisLabel
        {
            get => yAxisLabel;
            set => yAxisLabel = value;
        }

        public string Footer
        {
            get => footer;
            set => footer = value;
        }

        /// <summary>
        /// A non-blank Caption overrides the settings' last underlying in DisplaySymbol, so it
        /// decides which data path DrawContent and Reload use.
        /// </summary>
        public string Caption
        {
            get => caption;
            set => caption = value;
        }

        public string LegendText
        {
            get => legendText;
            set => legendText = value;
        }

        /// <summary>Caption in upper case, or the last underlying from the
        /// settings when no caption is set.</summary>
        public string DisplaySymbol
        {
            get
            {
                // Trimming and upper-casing make input such as " abc " and "ABC" resolve to the
                // same data path.
                if (!string.IsNullOrWhiteSpace(Caption)) return Caption.Trim().ToUpperInvariant();
                return data.GetSettings().LastUnderlying;
            }
        }

        // ─── Styled properties ──────────────────────────────────────────

        private string symbol = StringTable.RW();
        private string interval = StringTable.Rw();
        private bool   showGrid = true;
        private string title = StringTable.RX();
        private string subtitle = StringTable.Rx();
        private string xAxisLabel = StringTable.gm();
        private string yAxisLabel = StringTable.gm();
        private string footer = StringTable.RW();
        private string caption = StringTable.E();
        private string legendText = StringTable.RY();

        // ─── Private state ──────────────────────────────────────────────

        private readonly TradeManager data;

        /// <summary>
        /// Set to the body area when a surface mode is painted and to default in the two-panel
        /// mode; the list and no-data paths leave it unchanged, but the handlers also test Symbol
        /// before acting on it.
        /// </summary>
        private Rect headerRect;
        /// <summary>
        /// HandleListScroll clamps this at zero, and DrawContent subtracts it from the first row's
        /// y.
        /// </summary>
        private double yOffset; // list scroll offset in pixels
        /// <summary>
        /// Reset to 30 on each paint; the body area starts below it.
        /// </summary>
        private double headerH;
        /// <summary>
        /// Position of the previous move while a surface drag is in progress, null otherwise;
        /// OnPointerMoved rotates by the delta from it and then moves it, so rotation is
        /// incremental.
        /// </summary>
        private Point? pointerDown;
        /// <summary>
        /// Updated on every move and cleared on exit; each change requests a repaint.
        /// </summary>
        private Point? lastPointerPos;
        /// <summary>
        /// Holds the levels object fetched by the last DrawContent, which is null when nothing came
        /// back.
        /// </summary>
        private object renderState;
        /// <summary>
        /// Rotation and zoom of the surface: rotated by drags, zoomed by the wheel within 0.4 to 3,
        /// reset by a double click, and read through Project in DrawSurface.
        /// </summary>
        private readonly SurfacePlot viewState = new SurfacePlot();
        /// <summary>
        /// When it differs from StringTable.E(), DrawContent shows it in the no-data message
        /// instead of the client's error; Refresh resets it.
        /// </summary>
        private string statusText = StringTable.E();
        /// <summary>
        /// Six label lanes used by DrawVerticalMarker in the default style; each lane holds the
        /// horizontal (lo, hi) spans already taken, stored in the tuple's X and W slots.
        /// </summary>
        private readonly List<(double X, double W)>[] oiBarQueue = Enumerable.Range(0, 6).Select(_ => new List<(double, double)>()).ToArray();
        /// <summary>
        /// Filled by DrawVerticalMarker in the default style, then painted and emptied by
        /// FlushDeferredLabels.
        /// </summary>
        private readonly List<(FormattedText Label, Point Origin, Color Accent)> oiDeferredLabels = new();

        // ─── Rendering state ───────────────────────────────────────────

        // Cached typefaces and brushes shared by every paint.
        static readonly Typeface tfRegular = new Typeface(new FontFamily(StringTable.Cm()), FontStyle.Normal, FontWeight.Normal, FontStretch.Normal);
        static readonly Typeface tfBold    = new Typeface(new FontFamily(StringTable.Cm()), FontStyle.Normal, FontWeight.SemiBold, FontStretch.Normal);
        static readonly IBrush brGrid      = new SolidColorBrush(Color.Parse(StringTable.agP()));
        internal static readonly IBrush accentBrush = new SolidColorBrush(Color.Parse(StringTable.aFc()));
        // Per (text, size, brush, bold) FormattedText cache.
        static readonly Dictionary<(string, double, IBrush, bool), FormattedText> ftCache = new Dictionary<(string, double, IBrush, bool), FormattedText>();
        /// <summary>
        /// Used by GetPanelBackground when the default style is off.
        /// </summary>
        static readonly Color selvolorPanelBg = Color.Parse(StringTable.agp());
        static readonly IPen penPriceLineDash = new Pen(Brushes.White, 1, new DashStyle(new double[] { 3, 3 }, 0));
        static readonly IBrush brHeaderBg = new SolidColorBrush(Color.Parse(StringTable.agQ()));
        static readonly IPen penPadDashLine = new Pen(new SolidColorBrush(Color.Parse(StringTable.sa()), 1), 1);
        /// <summary>
        /// Holds 26 keys: the first 13 are exactly those UnderlyingDisplayName maps, and the
        /// remaining keys include those DrawContent tests for the list, surface and charm modes.
        /// </summary>
        public static readonly string[] legendKeys = new[] {
            StringTable.RW(), StringTable.rJ(), StringTable.rj(), StringTable.rK(),
            StringTable.rp(), StringTable.rQ(), StringTable.rS(), StringTable.rT(),
            StringTable.rt(), StringTable.Gz(), StringTable.rk(), StringTable.ru(),
            StringTable.rL(), StringTable.RZ(), StringTable.ri(), StringTable.Fm(),
            StringTable.rV(), StringTable.rn(), StringTable.rO(), StringTable.Ry(),
            StringTable.ro(), StringTable.Rz(), StringTable.rA(), StringTable.rm(),
            StringTable.rM(), StringTable.rl()
        };

        /// <summary>
        /// Backing fields for the lazily created brushes below; each stays null until its first
        /// use.
        /// </summary>
        private static IBrush positiveBrush;
        private static IBrush negativeBrush;
        private static IBrush positiveFillBrush;
        private static IBrush negativeFillBrush;

        /// <summary>
        /// The loader is used only to read the settings in DisplaySymbol; clipping keeps drawing
        /// inside the control, and Focusable lets it take keyboard focus.
        /// </summary>
        public GexChart(TradeManager loader)
        {
            data = loader;
            ClipToBounds = true;
            Focusable = true;
        }

        /// <summary>
        /// These accessors pick the shared theme resource when Charting.Theme.IsDefaultStyle holds
        /// and this class's own static typeface, brush or pen otherwise, and they are evaluated
        /// again on each access.
        /// </summary>
        internal static Typeface RegularTypeface => Charting.Theme.IsDefaultStyle ? Charting.Theme.MonoTypeface : tfRegular;

        internal static Typeface BoldTypeface => Charting.Theme.IsDefaultStyle ? Charting.Theme.BoldTypeface : tfBold;

        internal static IBrush LabelBackground => Charting.Theme.IsDefaultStyle ? Charting.Theme.Display : brGrid;

        private static IBrush HeaderBrush => Charting.Theme.IsDefaultStyle ? Charting.Theme.Panel : brHeaderBg;

        private static IPen BorderPen => Charting.Theme.IsDefaultStyle ? Charting.Theme.CreatePen(Brushes.Transparent, 0, null) : penPadDashLine;

        /// <summary>
        /// Parses a colour string on every call; the lazy brushes below call it at most once each.
        /// </summary>
        private static Color PositiveColor => Charting.Theme.IsDefaultStyle ? Color.Parse(StringTable.aFY()) : Color.Parse(StringTable.bR());

        private static Color NegativeColor => Charting.Theme.IsDefaultStyle ? Charting.Theme.LossColor : Color.Parse(StringTable.wo());

        /// <summary>
        /// Each brush is created on first access and then kept for the life of the process. The
        /// Charting.Theme.IsDefaultStyle check in the colour is evaluated only once.
        /// </summary>
        private static IBrush PositiveBrush => positiveBrush ??= new ImmutableSolidColorBrush(PositiveColor);

        private static IBrush NegativeBrush => negativeBrush ??= new ImmutableSolidColorBrush(NegativeColor);

        /// <summary>
        /// Fill variants use opacity 0.9 in the default style and 0.85 otherwise.
        /// </summary>
        private static IBrush PositiveFillBrush => positiveFillBrush ??= new ImmutableSolidColorBrush(PositiveColor, Charting.Theme.IsDefaultStyle ? 0.9 : 0.85);

        private static IBrush NegativeFillBrush => negativeFillBrush ??= new ImmutableSolidColorBrush(NegativeColor, Charting.Theme.IsDefaultStyle ? 0.9 : 0.85);

        private string TrendFilterLabel
        {
            get
            {
                // Any value other than the three matched keys, including null, falls through to
                // the last label.
                string filter = XAxisLabel;
                if (filter == StringTable.ST()) return StringTable.Ss();
                if (filter == StringTable.SS()) return StringTable.aga();
                if (filter == StringTable.SR()) return StringTable.Sq();
                return StringTable.SQ();
            }
        }

        internal static FormattedText FormattedTextFor(
            string text, double size, IBrush brush, bool bold = false)
        {
            // The key holds the requested size, not the drawn size; outside the default style the
            // text is built at 90% of it, so a requested 10 is drawn at 9.
            var key = (text, size, brush, bold);
            if (ftCache.TryGetValue(key, out var ft)) return ft;
            // Once more than 20,000 entries are held, the whole shared cache is emptied before the
            // new entry is added, which bounds memory at the cost of rebuilding text.
            if (ftCache.Count > 20_000) ftCache.Clear();
            ft = new FormattedText(
                text,
                CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                bold ? BoldTypeface : RegularTypeface,
                Charting.Theme.IsDefaultStyle ? size : size * 0.9,
                brush);
            ftCache[key] = ft;
            return ft;
        }

        private static void DrawPriceTag(DrawingContext ctx, double x, double y, string text, IBrush background, IBrush foreground)
        {
            FormattedText ft = FormattedTextFor(text, 9.5, foreground, true);
            // The box is centred vertically on y, with 4 px padding at each side and 1 px above
            // and below; for example, 30×12 text at y=100 gives a 38×14 box starting at y=93.
            var box = new Rect(x, y - ft.Height / 2 - 1, ft.Width + 8, ft.Height + 2);
            ctx.FillRectangle(background, box);
            ctx.DrawText(ft, new Point(box.X + 4, box.Y + 1));
        }

        /// <summary>
        /// Outlines the runs of consecutive history points in which a strike
        /// is one of the two largest by absolute GEX (or charm).
        /// </summary>
        private void DrawTopStrikeRuns(DrawingContext ctx, List<App.Controls.GammaExposure.HistoryPoint> history, double[] strikes, Func<double, double> toX, Func<double, double> toY, double rowHeight, bool useCharm)
        {
            // Only the strikes passed in take part in the ranking; DrawContent passes the newest
            // point's strikes, so strikes seen only in older points are ignored.
            var visible = new HashSet<double>(strikes);
            var topPerPoint = new List<HashSet<double>>(history.Count);
            foreach (var point in history)
            {
                var magnitudes = new List<(double Strike, double Value)>();
                for (int k = 0; k < point.Strikes.Length; k++)
                {
                    if (visible.Contains(point.Strikes[k]))
                        magnitudes.Add((point.Strikes[k], Math.Abs(useCharm ? point.Charm[k] : point.Gex[k])));
                }
                // OrderByDescending is stable, so equal magnitudes keep input order; a point with
                // fewer than two visible strikes yields a smaller set.
                topPerPoint.Add(magnitudes.OrderByDescending(v => v.Value).Take(2).Select(v => v.Strike).ToHashSet());
            }

            IPen pen = Charting.Theme.CreatePen(new SolidColorBrush(Color.Parse(StringTable.aL())), 1.2, null);
            // The pill height is 80% of the row height, clamped to 6 to 18 px; for example, a 10
            // px row gives 8 px and a 40 px row gives 18 px.
            double pillHeight = Math.Max(6, Math.Min(rowHeight * 0.8, 18));
            foreach (double strike in strikes)
            {
                int runStart = -1;
                // The loop runs one step past the end, so a run still open at the last point is
                // closed when k equals history.Count.
                for (int k = 0; k <= history.Count; k++)
                {
                    bool inTop = k < history.Count && topPerPoint[k].Contains(strike);
                    if (inTop && runStart < 0) runStart = k;
                    if (!inTop && runStart >= 0)
                    {
                        // A run of a single point is not drawn; for example, top ranks at points
                        // 3, 4 and 5 give runStart 3 and k 6, drawing from point 3 to point 5.
                        if (k - 1 > runStart)
                        {
                            // The pill extends half its height beyond each end point, so its
                            // rounded ends enclose the first and last point of the run.
                            double x0 = toX(history[runStart].Ts) - pillHeight / 2;
                            double x1 = toX(history[k - 1].Ts) + pillHeight / 2;
                            double y = toY(strike);
                            ctx.DrawRectangle(null, pen, new RoundedRect(new Rect(x0, y - pillHeight / 2, x1 - x0, pillHeight), pillHeight / 2));
                        }
                        runStart = -1;
                    }
                }
            }
        }

        private bool HandleListScroll(PointerWheelEventArgs e)
        {
            // Only the list mode scrolls; in every other mode this returns false so the wheel
            // handler can try the surface zoom.
            if (Symbol != StringTable.rm()) return false;
            // Each notch (Delta.Y of 1) moves 60 px, and scrolling up with a positive Delta.Y
            // lowers the offset, clamped at zero.
            yOffset = Math.Max(0, yOffset - e.Delta.Y * 60);
            e.Handled = true;
            InvalidateVisual();
            return true;
        }

        internal static string CapitalizeFirst(string text)
        {
            // This only changes text when Charting.Theme.IsDefaultStyle holds and the first character is a lowercase
            // letter. Empty text is returned unchanged.
            if (Charting.Theme.IsDefaultStyle && text.Length != 0 && !char.IsUpper(text[0]) && char.IsLetter(text[0]))
                return char.ToUpperInvariant(text[0]) + text.Substring(1);
            return text;
        }

        private void FlushDeferredLabels(DrawingContext ctx)
        {
            foreach (var (label, origin, accent) in oiDeferredLabels)
            {
                // The box adds 4 px at each side and 1 px above and below; the label background is
                // filled first and the 18% accent tint is blended over it.
                var box = new Rect(origin.X - 4, origin.Y - 1, label.Width + 8, label.Height + 2);
                ctx.DrawRectangle(LabelBackground, null, box, 4, 4);
                ctx.DrawRectangle(Charting.Theme.Alpha(accent, 0.18), null, box, 4, 4);
                ctx.DrawText(label, origin);
            }
            // Clearing here keeps the labels of one paint out of the next.
            oiDeferredLabels.Clear();
        }

        private static string FormatCompact(double value)
        {
            // The thresholds choose billions, millions, thousands or the plain value; for example,
            // -2,500,000 takes the 1e6 branch, where 2.5 is formatted with cL and suffixed with
            // aBS, and FV is then prefixed.
            double abs = Math.Abs(value);
            string text;
            if (abs >= 1e9)
                text = (abs / 1e9).ToString(StringTable.cL()) + StringTable.cx();
            else if (abs >= 1e6)
                text = (abs / 1e6).ToString(StringTable.cL()) + StringTable.aBS();
            else if (abs >= 1000)
                text = (abs / 1000).ToString(StringTable.tJ()) + StringTable.afe();
            else
                text = abs.ToString(StringTable.cL(), CultureInfo.InvariantCulture);
            // The sign is added here because every branch above formats the absolute value.
            return value < 0 ? StringTable.FV() + text : text;
        }

        private static string FormatStrike(double value)
        {
            // Values of 1000 and above use the cM format and smaller ones use cL, both with the
            // invariant culture.
            return value.ToString(value >= 1000 ? StringTable.cM() : StringTable.cL(), CultureInfo.InvariantCulture);
        }

        private static void DrawCenteredMessage(DrawingContext ctx, Rect area, string text)
        {
            // Centred on the area using the measured width and height of the text.
            FormattedText ft = FormattedTextFor(text, 11, Charting.Theme.Dim);
            ctx.DrawText(ft, new Point(area.Center.X - ft.Width / 2, area.Center.Y - ft.Height / 2));
        }

        /// <summary>Rounds a raw tick step to 1, 2, 5 or 10 times a power of ten.</summary>
        private static double NiceStep(double raw)
        {
            // Zero, negative and NaN input fall back to a step of 1.
            if (raw <= 0 || double.IsNaN(raw)) return 1;
            double magnitude = Math.Pow(10, Math.Floor(Math.Log10(raw)));
            double normalized = raw / magnitude;
            // For example, raw 0.37 gives magnitude 0.1 and normalized 3.7, which is below 7, so
            // the step is 0.5; raw 140 gives normalized 1.4 and a step of 100.
            return (normalized < 1.5 ? 1 : normalized < 3 ? 2 : normalized < 7 ? 5 : 10) * magnitude;
        }

        /// <summary>
        /// Draws the grid, tick labels and zero line for a plot and returns
        /// the value-to-pixel mappings for both axes.
        /// </summary>
        private static (Func<double, double> ToX, Func<double, double> ToY) DrawAxes(DrawingContext ctx, Rect area, double xMin, double xMax, double yMin, double yMax, Func<double, string> formatX, Func<double, string> formatY, string title = null)
        {
            // A near-empty range is widened by 1 on each side so that the mappings below do not
            // divide by zero; for example, a single strike of 4500 yields 4499 to 4501.
            if (xMax - xMin < 1e-12)
            {
                xMax += 1;
                xMin -= 1;
            }
            if (yMax - yMin < 1e-12)
            {
                yMax += 1;
                yMin -= 1;
            }
            // The plot leaves 6 px at the left and 58 px at the right for y labels, 22 px above
            // when there is a title (6 px without one), and 22 px below for x labels.
            var plot = new Rect(area.X + 6, area.Y + (title != null ? 22 : 6), area.Width - 64, area.Height - (title != null ? 44 : 28));

            // These are linear maps with y growing downward, so yMin lands on plot.Bottom and yMax
            // on plot.Y; they are returned so callers can place data in the same plot.
            double ToX(double v) => plot.X + (v - xMin) / (xMax - xMin) * plot.Width;
            double ToY(double v) => plot.Bottom - (v - yMin) / (yMax - yMin) * plot.Height;

            if (title != null)
            {
                ctx.DrawEllipse(null, Charting.Theme.CreatePen(Charting.Theme.Accent, 1.2, null), new Point(area.X + 9, area.Y + 9), 3.5, 3.5);
                ctx.DrawText(FormattedTextFor(Charting.Theme.IsDefaultStyle ? CapitalizeFirst(title) : title.ToLowerInvariant(), Charting.Theme.IsDefaultStyle ? 11.5 : 10.5, Charting.Theme.Text, true), new Point(area.X + 18, area.Y + 2));
            }

            IPen gridPen = Charting.Theme.CreatePen(Charting.Theme.Alpha(Charting.Theme.TextColor, 0.06), 1, new DashStyle(new double[] { 1, 4 }, 0));
            // Aims for about one y tick per 46 px and at least 3 intervals; for example, 0 to 1000
            // on a 230 px plot gives a raw step of 200, which NiceStep keeps as 200.
            double yStep = NiceStep((yMax - yMin) / Math.Max(3, plot.Height / 46));
            // Starts at the first multiple of the step at or above yMin; the 1e-9 slack keeps a
            // tick meant to fall exactly on yMax despite floating-point error.
            for (double v = Math.Ceiling(yMin / yStep) * yStep; v <= yMax + 1e-9; v += yStep)
            {
                // Rounding and then adding 0.5 puts the 1 px line on a pixel centre so it renders
                // sharp.
                double y = Math.Round(ToY(v)) + 0.5;
                ctx.DrawLine(gridPen, new Point(plot.X, y), new Point(plot.Right, y));
                FormattedText label = FormattedTextFor(formatY(v), 9.5, Charting.Theme.Dim);
                ctx.DrawText(label, new Point(plot.Right + 8, y - label.Height / 2));
            }

            // X ticks aim for about one per 90 px with at least 2 intervals; only their labels are
            // drawn, with no vertical grid lines.
            double xStep = NiceStep((xMax - xMin) / Math.Max(2, plot.Width / 90));
            for (double v = Math.Ceiling(xMin / xStep) * xStep; v <= xMax + 1e-9; v += xStep)
            {
                double x = Math.Round(ToX(v)) + 0.5;
                FormattedText label = FormattedTextFor(formatX(v), 9.5, Charting.Theme.Dim);
                ctx.DrawText(label, new Point(x - label.Width / 2, plot.Bottom + 5));
            }

            // A zero line is drawn only when zero lies strictly inside the y range.
            if (yMin < 0 && yMax > 0)
                ctx.DrawLine(Charting.Theme.CreatePen(Charting.Theme.Alpha(Charting.Theme.TextColor, 0.25), 1, null), new Point(plot.X, ToY(0)), new Point(plot.Right, ToY(0)));
            // The vertical rule at the plot's right edge separates the data from the y labels.
            ctx.DrawLine(Charting.Theme.CreatePen(Charting.Theme.Alpha(Charting.Theme.TextColor, 0.12), 1, null), new Point(plot.Right + 0.5, plot.Y), new Point(plot.Right + 0.5, plot.Bottom));
            return (new Func<double, double>(ToX), new Func<double, double>(ToY));
        }

        /// <summary>Draws a polyline; NaN points break it into separate figures.</summary>
        private static void DrawPolyline(DrawingContext ctx, IPen pen, IEnumerable<Point> points)
        {
            var geometry = new StreamGeometry();
            using (StreamGeometryContext g = geometry.Open())
            {
                // open tracks whether a figure has begun, so the first valid point after a gap
                // starts a new figure; for example, A, B, NaN, C, D draws A–B and C–D.
                bool open = false;
                foreach (Point p in points)
                {
                    if (double.IsNaN(p.Y) || double.IsNaN(p.X))
                    {
                        if (open)
                        {
                            g.EndFigure(false);
                            open = false;
                        }
                    }
                    else if (!open)
                    {
                        g.BeginFigure(p, false);
                        open = true;
                    }
                    else
                    {
                        g.LineTo(p);
                    }
                }
                if (open) g.EndFigure(false);
            }
            // No fill brush is given, so the unclosed figures are only stroked.
            ctx.DrawGeometry(null, pen, geometry);
        }

        /// <summary>
        /// Draws a dotted vertical marker with its label. In the light theme
        /// labels are stacked into free lanes and painted later by
        /// <see cref="FlushDeferredLabels"/>.
        /// </summary>
        private void DrawVerticalMarker(DrawingContext ctx, double x, Rect plot, IBrush brush, string text, int lane)
        {
            // A marker outside the plot horizontally draws nothing, not even a queued label.
            if (x < plot.X || x > plot.Right) return;
            FormattedText label = FormattedTextFor(Charting.Theme.IsDefaultStyle ? text : text.ToLowerInvariant(), Charting.Theme.IsDefaultStyle ? 9.5 : 9, brush, Charting.Theme.IsDefaultStyle);
            // The label is clamped so it stays inside the plot horizontally, even for markers near
            // the edges. A plot narrower than the label keeps the label at its left edge.
            var origin = new Point(Math.Max(plot.X, Math.Min(x - label.Width / 2, plot.Right - label.Width)), 0);
            if (Charting.Theme.IsDefaultStyle)
            {
                // A lane-0 call empties all six lanes; DrawContent passes 0 for its first marker
                // (the price) and 1 for the second.
                if (lane == 0)
                {
                    foreach (var laneList in oiBarQueue) laneList.Clear();
                }
                // The label span is padded by 8 px on each side and placed in the first lane with
                // no overlapping span; for example, spans 100–160 and 150–210 overlap, so the
                // second label moves down a lane.
                double lo = origin.X - 8;
                double hi = origin.X + label.Width + 8;
                int free = Array.FindIndex(oiBarQueue, ln => ln.All(iv => iv.W <= lo || iv.X >= hi));
                // When all six lanes are taken, the label shares the last lane.
                if (free < 0) free = oiBarQueue.Length - 1;
                oiBarQueue[free].Add((lo, hi));
                lane = free;
            }
            // The dotted line starts below the label's lane, so deeper lanes get shorter lines;
            // for example, lane 1 in the default style puts the label at plot.Y + 16 and starts
            // the line at plot.Y + 30.
            double laneHeight = Charting.Theme.IsDefaultStyle ? 14 : 12;
            origin = origin.WithY(plot.Y + 2 + lane * laneHeight);
            ctx.DrawLine(Charting.Theme.CreatePen(brush, 1, new DashStyle(new double[] { 1, 3 }, 0)), new Point(Math.Round(x) + 0.5, origin.Y + laneHeight), new Point(Math.Round(x) + 0.5, plot.Bottom));
            if (Charting.Theme.IsDefaultStyle)
            {
                // Labels are queued here so they are painted after all marker lines and sit on top
                // of them. The accent falls back to Charting.Theme.TextColor for non-solid brushes.
                oiDeferredLabels.Add((label, origin, brush is ISolidColorBrush solid ? solid.Color : Charting.Theme.TextColor));
                return;
            }
            // Outside the default style, the label is drawn at once over a background strip 2 px
            // wider on each side.
            ctx.FillRectangle(LabelBackground, new Rect(origin.X - 2, origin.Y, label.Width + 4, label.Height));
            ctx.DrawText(label, origin);
        }

        private static string UnderlyingDisplayName(string key)
        {
            // Only the first 13 legendKeys have display names; any other key, including the mode
            // keys, returns StringTable.E().
            if (key == StringTable.RW()) return StringTable.afK();
            if (key == StringTable.rJ()) return StringTable.afk();
            if (key == StringTable.rj()) return StringTable.afL();
            if (key == StringTable.rK()) return StringTable.afl();
            if (key == StringTable.rp()) return StringTable.afM();
            if (key == StringTable.rQ()) return StringTable.afm();
            if (key == StringTable.rS()) return StringTable.afN();
            if (key == StringTable.rT()) return StringTable.afn();
            if (key == StringTable.rt()) return StringTable.afO();
            if (key == StringTable.Gz()) return StringTable.afo();
            if (key == StringTable.rk()) return StringTable.afP();
            if (key == StringTable.ru()) return StringTable.afp();
            if (key == StringTable.rL()) return StringTable.afQ();
            return StringTable.E();
        }

        private static void DrawStepLine(DrawingContext ctx, List<Point> points, IBrush brush, double baseline)
        {
            // An empty point list draws nothing.
            if (points.Count == 0) return;
            var geometry = new StreamGeometry();
            using (StreamGeometryContext g = geometry.Open())
            {
                // The path starts on the baseline below the first point, then reaches each point
                // by going across at the previous height and then up or down; for example, points
                // (10,50) and (20,30) with baseline 80 trace (10,80), (10,50), (20,50), (20,30).
                g.BeginFigure(new Point(points[0].X, baseline), false);
                double lastY = baseline;
                foreach (Point p in points)
                {
                    g.LineTo(new Point(p.X, lastY));
                    g.LineTo(p);
                    lastY = p.Y;
                }
                g.EndFigure(false);
            }
            ctx.DrawGeometry(null, Charting.Theme.CreatePen(brush, 1.6, null), geometry);
        }

        /// <summary>
        /// Call IV at or above spot, put IV below it, each falling back to the
        /// other side; returns <paramref name="fallback"/> when neither is set.
        /// </summary>
        private static double PickIv(App.Controls.StrikeVolatility quote, double spot, double fallback)
        {
            // The quote values are scaled by 1/100, so a CallIv of 18.5 becomes 0.185.
            double callIv = quote.CallIv / 100;
            double putIv = quote.PutIv / 100;
            // A zero or negative IV on the preferred side falls back to the other side.
            double iv = quote.Strike >= spot ? (callIv > 0 ? callIv : putIv) : (putIv > 0 ? putIv : callIv);
            return iv > 0 ? iv : fallback;
        }

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            Point pos = e.GetPosition(this);
            // A press counts only inside the last painted surface area and only while one of the
            // three surface modes is selected.
            bool onSurface = headerRect.Contains(pos);
            if (onSurface)
            {
                string sym = Symbol;
                onSurface = sym == StringTable.RZ() || sym == StringTable.rn() || sym == StringTable.Rz();
            }
            if (onSurface)
            {
                // A double click resets the view and returns without starting a drag.
                if (e.ClickCount == 2)
                {
                    viewState.Reset();
                    InvalidateVisual();
                    return;
                }
                pointerDown = pos;
                // Capture keeps move and release events coming to this control after the pointer
                // leaves it, so the release still clears pointerDown.
                e.Pointer.Capture(this);
            }
        }

        protected override void OnPointerMoved(PointerEventArgs e)
        {
            Point pos = e.GetPosition(this);
            // Rotation uses the delta since the previous move; moving pointerDown to the new
            // position keeps deltas from being counted twice.
            if (pointerDown is Point down)
            {
                viewState.Rotate(pos.X - down.X, pos.Y - down.Y);
                pointerDown = pos;
            }
            lastPointerPos = pos;
            // Every move requests a repaint, even when no drag is in progress.
            InvalidateVisual();
        }

        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            // Ends any drag; capture is released whether or not it was taken.
            pointerDown = null;
            e.Pointer.Capture(null);
        }

        protected override void OnPointerExited(PointerEventArgs e)
        {
            lastPointerPos = null;
            InvalidateVisual();
        }

        protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
        {
            // List scrolling takes priority, and the surface zoom is considered only when
            // HandleListScroll declines.
            if (HandleListScroll(e)) return;
            bool onSurface = headerRect.Contains(e.GetPosition(this));
            if (onSurface)
            {
                string sym = Symbol;
                onSurface = sym == StringTable.RZ() || sym == StringTable.rn() || sym == StringTable.Rz();
            }
            if (onSurface)
            {
                // Each notch scales zoom by 1.1 or its inverse, clamped to 0.4 to 3; for example,
                // a zoom-in from 2.9 gives 3.19, which is clamped to 3.
                viewState.zoom = Math.Clamp(viewState.zoom * (e.Delta.Y > 0 ? 1.1 : 1 / 1.1), 0.4, 3);
                e.Handled = true;
                InvalidateVisual();
            }
        }

        // The workspace hands a tab's settings to the view through these (WorkspacePanel.ApplyTab).
        public void ApplyTabView(string view) => Symbol = view;
        /// <summary>
        /// These setters only store values; none of them requests a repaint.
        /// </summary>
        public void ApplyTabSymbol(string symbol) => Caption = symbol;
        public void ApplyTabWindow(string window) => Interval = window;
        public void ApplyTabVertical(bool vertical) => ShowGrid = vertical;
        public void ApplyTabFieldZ(string fieldZ) => Title = fieldZ;
        public void ApplyTabFieldY(string fieldY) => Subtitle = fieldY;
        public void ApplyTabMoneyness(string moneyness) => XAxisLabel = moneyness;
        public void ApplyTabLegs(string legs) => YAxisLabel = legs;
        public void ApplyTabHeatMetric(string heatMetric) => Footer = heatMetric;
        public void ApplyTabSymbols(string symbols) => LegendText = symbols;
        /// <summary>Reloads: drops what the levels service gave, then repaints.</summary>
        public void Reload()
        {
            // The key is built exactly as in DrawContent, so it names the same entry the next
            // paint reads.
            MarketDataClient.Clear("gex/" + Uri.EscapeDataString(DisplaySymbol));
            Refresh();
        }

        /// <summary>Background of the panel the view sits in.</summary>
        public static IBrush GetPanelBackground() => Charting.Theme.IsDefaultStyle ? Charting.Theme.Bg : new ImmutableSolidColorBrush(selvolorPanelBg);

        public void Refresh()
        {
            // With statusText cleared, the no-data message falls back to the client's error or the
            // default text.
            statusText = StringTable.E();
            InvalidateVisual();
        }

        private sealed record StrikeBand(double Start, double End, double Low, double High, double Open, double Close, double Volume);

        private sealed partial record ChartSeriesSet
        {
            public double[] Prices { get; init; }
            public double[] Volumes { get; init; }
            public string Label { get; init; }
            public Func<double, string> Formatter { get; init; }
            public double[,] Deltas { get; init; }
            public double[,] Gammas { get; init; }
            public double[,] Charms { get; init; }
            public StrikeBand Band { get; init; }
        }

        /// <summary>
        /// Draws the levels service's exposure data for the shown underlying. The list mode lists the
        /// newest exposure and volatility by strike; the three surface modes draw gamma, charm or
        /// absolute gamma over strike and time as a turnable surface; every other mode draws where the
        /// two largest strikes stayed over time above the newest gamma (or, in the charm modes, charm)
        /// by strike with the price marked.
        /// </summary>
        protected override void DrawContent(DrawingContext ctx)
        {
            // Local bounds start at 0,0 wherever the control sits in its parent.
            var bounds = new Rect(Bounds.Size);
            ctx.FillRectangle(Charting.Theme.Bg, bounds);
            string underlying = DisplaySymbol;
            headerH = 30;
            ctx.DrawText(FormattedTextFor(underlying + StringTable.Ct() + UnderlyingDisplayName(Symbol) + StringTable.Ct() + TrendFilterLabel, 12, Charting.Theme.Text, true), new Point(8, 6));
            // Escaping the symbol keeps any of its characters from changing the structure of the
            // path.
            string path = "gex/" + Uri.EscapeDataString(underlying);
            var levels = MarketDataClient.Get(path, App.Controls.GammaExposure.Levels.Parse);
            renderState = levels;
            // The body keeps a height of at least 10 px even when the control is shorter than the
            // header.
            var body = new Rect(0, headerH, bounds.Width, Math.Max(10, bounds.Height - headerH));
            // Null levels or an empty history show a message instead: statusText if set, otherwise
            // the client's error for this path, otherwise a default string.
            if (levels == null || levels.History.Count == 0)
            {
                DrawCenteredMessage(ctx, body, statusText != StringTable.E() ? statusText : MarketDataClient.Error(path) ?? StringTable.aFN());
                return;
            }
            var last = levels.History[^1];
            // charm holds for two keys: rn, a surface mode, and rO, which uses the two-panel
            // layout.
            bool charm = Symbol == StringTable.rn() || Symbol == StringTable.rO();
            if (Symbol == StringTable.rm())
            {
                // List rows are 18 px apart, start 4 px into the body, and are shifted up by the
                // scroll offset.
                double y = body.Y + 4 - yOffset;
                for (int k = 0; k < last.Strikes.Length; k++, y += 18)
                {
                    // Rows outside the body are skipped but still advance y, so scrolling keeps
                    // every row's position.
                    if (y < body.Y - 18 || y > body.Bottom) continue;
                    // The quote is matched by exact strike equality; when none matches, the IV
                    // column is left out.
                    var quote = levels.Quotes.FirstOrDefault(q => q.Strike == last.Strikes[k]);
                    double iv = quote == null ? double.NaN : PickIv(quote, levels.Price, double.NaN);
                    var line = FormatStrike(last.Strikes[k]) + StringTable.Ct() + FormatCompact(last.Gex[k]) + StringTable.Ct() + FormatCompact(last.Charm[k])
                        + (double.IsNaN(iv) ? StringTable.E() : StringTable.Ct() + (iv * 100).ToString(StringTable.cL(), CultureInfo.InvariantCulture));
                    ctx.DrawText(FormattedTextFor(line, 10.5, last.Gex[k] >= 0 ? PositiveBrush : NegativeBrush), new Point(12, y));
                }
                return;
            }
            // The three surface keys are Symbol values that draw a surface: rn draws charm and Rz
            // draws absolute gamma.
            if (Symbol == StringTable.RZ() || Symbol == StringTable.rn() || Symbol == StringTable.Rz())
            {
                headerRect = body;
                DrawSurface(ctx, body, levels.History, charm, Symbol == StringTable.Rz());
                return;
            }
            headerRect = default;
            // The sorted copy gives the strike range; the newest point's own arrays stay unsorted
            // and are read through order below.
            double[] strikes = last.Strikes.OrderBy(v => v).ToArray();
            // The body splits into an upper half for strike runs over time and a lower part for
            // values by strike, with a 6 px gap between them.
            var top = new Rect(body.X + 4, body.Y, body.Width - 8, body.Height * 0.5);
            var bottom = new Rect(body.X + 4, top.Bottom + 6, body.Width - 8, body.Height - top.Height - 10);
            // The upper plot runs time across (Unix milliseconds shown in local time) and strike
            // up.
            var (toX, toY) = DrawAxes(ctx, top, levels.History[0].Ts, last.Ts, strikes[0], strikes[^1],
                v => DateTimeOffset.FromUnixTimeMilliseconds((long)v).ToLocalTime().ToString(StringTable.jF()), FormatStrike, Title);
            // Row height is the plot height divided by the strike count, with Math.Max guarding
            // against a zero count.
            DrawTopStrikeRuns(ctx, levels.History, strikes, toX, toY, top.Height / Math.Max(1, strikes.Length), charm);
            // A horizontal accent line marks the current price across the whole time range.
            DrawPolyline(ctx, Charting.Theme.CreatePen(accentBrush, 1, null), new[] { new Point(toX(levels.History[0].Ts), toY(levels.Price)), new Point(toX(last.Ts), toY(levels.Price)) });
            double[] values = charm ? last.Charm : last.Gex;
            // order lists indices of the newest point by ascending strike, so values and strikes
            // stay paired after sorting.
            var order = Enumerable.Range(0, last.Strikes.Length).OrderBy(k => last.Strikes[k]).ToArray();
            // The value range is widened to include zero, so the zero line and the step baseline
            // by(0) stay inside the plot.
            var (bx, by) = DrawAxes(ctx, bottom, strikes[0], strikes[^1], Math.Min(0, values.Min()), Math.Max(0, values.Max()), FormatStrike, FormatCompact, Subtitle);
            // The step line takes its colour from the sign of the summed values.
            DrawStepLine(ctx, order.Select(k => new Point(bx(last.Strikes[k]), by(values[k]))).ToList(), values.Sum() >= 0 ? PositiveBrush : NegativeBrush, by(0));
            DrawVerticalMarker(ctx, bx(levels.Price), bottom, accentBrush, FormatStrike(levels.Price), 0);
            // Picks the index with the largest absolute value; ties keep ascending strike order,
            // so the lowest strike wins.
            int top2 = order.OrderByDescending(k => Math.Abs(values[k])).FirstOrDefault();
            DrawVerticalMarker(ctx, bx(last.Strikes[top2]), bottom, values[top2] >= 0 ? PositiveBrush : NegativeBrush, FormatStrike(last.Strikes[top2]), 1);
            // Deferred labels are flushed after both markers so they sit above both dotted lines.
            FlushDeferredLabels(ctx);
            // The tag shows the summed value at the zero line, 60 px left of the lower area's
            // right edge.
            DrawPriceTag(ctx, bottom.Right - 60, by(0), FormatCompact(values.Sum()), LabelBackground, Charting.Theme.Text);
        }

        /// <summary>Strike across, time in depth, the value up: one line per history point, turned by the view state.</summary>
        private void DrawSurface(DrawingContext ctx, Rect area, List<App.Controls.GammaExposure.HistoryPoint> history, bool charm, bool absolute)
        {
            // The strike bounds span every history point; DefaultIfEmpty(0) lets a point with no
            // strikes count as 0.
            double lo = history.Min(h => h.Strikes.DefaultIfEmpty(0).Min()), hi = history.Max(h => h.Strikes.DefaultIfEmpty(0).Max());
            double Value(App.Controls.GammaExposure.HistoryPoint h, int k) => absolute ? Math.Abs(h.Gex[k]) : charm ? h.Charm[k] : h.Gex[k];
            // max is the largest absolute value over all points, at least 1e-9, so dividing by it
            // scales values to -1..1 without dividing by zero.
            double max = Math.Max(1e-9, history.Max(h => Enumerable.Range(0, h.Strikes.Length).Select(k => Math.Abs(Value(h, k))).DefaultIfEmpty(0).Max()));
            for (int i = 0; i < history.Count; i++)
            {
                var h = history[i];
                // depth maps the oldest point to -1 and the newest to +1, and a single point sits
                // at 0; for example, 5 points give -1, -0.5, 0, 0.5, 1.
                double depth = history.Count > 1 ? (double)i / (history.Count - 1) * 2 - 1 : 0;
                var order = Enumerable.Range(0, h.Strikes.Length).OrderBy(k => h.Strikes[k]);
                // Each strike is scaled to -1..1 across lo..hi and passed with depth, scaled value
                // and area to viewState.Project; for example, lo 4000, hi 5000 and strike 4250
                // give -0.5.
                var points = order.Select(k => viewState.Project(hi > lo ? (h.Strikes[k] - lo) / (hi - lo) * 2 - 1 : 0, depth, Value(h, k) / max, area)).ToList();
                // Each line takes its colour from the sign of the value at its highest strike.
                var brush = h.Strikes.Length > 0 && Value(h, order.Last()) < 0 ? NegativeBrush : PositiveBrush;
                // The newest point is drawn in the accent brush at 1.6 px, and older points at 0.8
                // px in their sign colour.
                DrawPolyline(ctx, Charting.Theme.CreatePen(i == history.Count - 1 ? accentBrush : brush, i == history.Count - 1 ? 1.6 : 0.8, null), points);
            }
        }
    }
}
