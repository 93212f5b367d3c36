/*
 * Draws the app's charts, tables, cards and sidebar controls straight onto an Avalonia
 * DrawingContext, taking colours, pens and typefaces from Theme on every call. The larger helpers
 * are built from a few text primitives: CreateText builds a FormattedText, and the measure, right,
 * centre, fitted and wrapped variants place it, so all layout maths rests on FormattedText.Width
 * and Height. Layout methods take a Rect or a ref y cursor and return the space they used or the
 * next free position, which lets callers stack pieces down a panel. Interactive state such as the
 * mouse point, the active flag and the scroll row comes in as arguments. Hit areas go out through
 * a list the caller owns, so nothing is kept between frames.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.Resources;
using Avalonia;
using Avalonia.Media;

namespace Charting
{
    /// <summary>
    /// Shared drawing primitives for the UI. Everything here is IMMEDIATE-MODE: it draws
    /// whatever the current state says and stores nothing between frames.
    /// </summary>
    public static class ChartRenderer
    {
        // Layout constants.
        public const double SidebarWidth = 214;
        /// <summary>
        /// CardSpacing also sets default heights: menu items are 30 tall (CardSpacing + 10) and
        /// table rows 28 (CardSpacing + 8), so changing it resizes those as well.
        /// </summary>
        public const double CardSpacing = 20;
        /// <summary>
        /// BaseFontSize is also the 12-pixel horizontal gap between tiles in DrawStatCards.
        /// </summary>
        public const double BaseFontSize = 12;

        /// <summary>
        /// Wrapped text and every formatted number use this culture, so their output does not
        /// depend on the user's locale.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // ---- brushes --------------------------------------------------------

        public static IBrush PanelBrush() =>
            !Theme.IsLightMode() ? Theme.WithAlpha(Theme.ForegroundColor, 0.03) : Theme.PanelFill;

        /// <summary>
        /// This is a property, so each read calls Theme.WithAlpha again; DrawSidebarPanel fills the
        /// side rail with it.
        /// </summary>
        public static IBrush ShadowBrush => Theme.WithAlpha(Colors.Black, 0.22);

        public static IBrush AccentBrush() => Theme.Highlight;

        public static IBrush MutedBrush() => Theme.TextMuted;

        /// <summary>
        /// The foreground colour at 42% alpha, used for axis labels, card subtitles and the
        /// right-hand text of menu items.
        /// </summary>
        public static IBrush SecondaryTextBrush() => Theme.WithAlpha(Theme.ForegroundColor, 0.42);

        // ---- formatted text -------------------------------------------------

        public static FormattedText CreateText(string s, double size, IBrush? b = null, bool heavy = false) =>
            Theme.MakeText(s, size, b ?? Theme.TextBright, heavy);

        /// <summary>Draws text and returns its width so callers can advance a run.</summary>
        public static double DrawTextAndMeasure(DrawingContext d, string s, double x, double y,
            double size = 12, IBrush? b = null, bool heavy = false)
        {
            // The returned width lets callers chain runs, with the next piece starting at x plus
            // this width, as the line chart legend does.
            var ft = CreateText(s, size, b, heavy);
            d.DrawText(ft, new Point(x, y));
            return ft.Width;
        }

        /// <summary>
        /// Same result as DrawTextAndMeasure; only the argument order differs, with the position
        /// before the string and the brush before the size.
        /// </summary>
        public static double DrawInlineText(DrawingContext d, double x, double y, string s,
            IBrush? b = null, double size = 12, bool heavy = false) => DrawTextAndMeasure(d, s, x, y, size, b, heavy);

        public static void DrawTextRight(DrawingContext d, string s, double rightX, double y,
            double size = 12, IBrush? b = null, bool heavy = false)
        {
            var ft = CreateText(s, size, b, heavy);
            // Anchors the text's right edge at rightX whatever its width; for example, a 40-wide
            // label with rightX 200 starts at 160.
            d.DrawText(ft, new Point(rightX - ft.Width, y));
        }

        public static void DrawTextCenter(DrawingContext d, string s, double cx, double y,
            double size = 12, IBrush? b = null, bool heavy = false)
        {
            var ft = CreateText(s, size, b, heavy);
            // Starts half the measured width left of cx, so the text's midpoint lands on cx.
            d.DrawText(ft, new Point(cx - ft.Width / 2, y));
        }

        public static void DrawTextFitted(DrawingContext d, string s, double x, double y,
            double maxW, double size = 12, IBrush? b = null, bool heavy = false)
        {
            var ft = CreateText(s, size, b, heavy);
            // Text that already fits is drawn whole, with no ellipsis.
            if (ft.Width <= maxW) { d.DrawText(ft, new Point(x, y)); return; }
            // Drops one character at a time from the end and remeasures the shortened text plus an
            // ellipsis, until it fits or one character is left. That last character plus the
            // ellipsis is drawn even if it still overflows. Each pass builds a new FormattedText,
            // so the cost grows with the string length.
            int n = s.Length;
            while (n > 1 && CreateText(s[..n] + "…", size, b, heavy).Width > maxW) n--;
            d.DrawText(CreateText(s[..n] + "…", size, b, heavy), new Point(x, y));
        }

        /// <summary>Wrapped text; returns the height it consumed.</summary>
        public static double DrawWrappedText(DrawingContext d, string s, double x, double y,
            double maxW, double size = 11.5, IBrush? b = null)
        {
            // Builds the FormattedText directly, not through CreateText, so it can set
            // MaxTextWidth and wrap at it. The width is clamped to at least 10, so a zero or
            // negative maxW still gives a usable layout.
            var ft = new FormattedText(s, Inv, FlowDirection.LeftToRight,
                Theme.UiTypeface, size,
                b ?? Theme.TextSecondary)
            { MaxTextWidth = Math.Max(10, maxW) };
            d.DrawText(ft, new Point(x, y));
            // Height covers every wrapped line, which is why DrawCardHeader adds it to its y
            // cursor.
            return ft.Height;
        }

        // ---- panel frames ---------------------------------------------------

        /// <summary>Side rail: shaded strip and hairline edge. Returns the content rect beside it.</summary>
        public static Rect DrawSidebarPanel(DrawingContext d, Rect bounds)
        {
            // The rail is painted from the drawing origin at the full bounds height, not offset by
            // bounds.X or bounds.Y.
            d.FillRectangle(ShadowBrush, new Rect(0, 0, SidebarWidth, bounds.Height));
            // The half-pixel offset puts a one-pixel pen on a single pixel column instead of
            // splitting it across two.
            d.DrawLine(Theme.LinePen, new Point(SidebarWidth + 0.5, 0),
                new Point(SidebarWidth + 0.5, bounds.Height));
            // Content starts one CardSpacing right of the rail and 16 down. Its width gives up the
            // rail plus 40, its height gives up 36, and both are clamped to at least 10. For
            // example, 1000x700 bounds give (234, 16, 746, 664).
            return new Rect(SidebarWidth + CardSpacing, 16,
                Math.Max(10, bounds.Width - SidebarWidth - 40), Math.Max(10, bounds.Height - 40 + 4));
        }

        /// <summary>
        /// Advances the caller's y cursor by 26 in all: 6 above the label, then 20 for the label
        /// and the gap below it.
        /// </summary>
        public static void DrawSectionHeader(DrawingContext d, ref double y, string label)
        {
            y += 6;
            // ToUpperInvariant gives the same capitals in every locale.
            DrawTextAndMeasure(d, label.ToUpperInvariant(), 18, y, 10, Theme.TextSecondary, true);
            y += 20;
        }

        /// <summary>One navigation item. Returns its bounds for hit-testing.</summary>
        public static Rect DrawMenuItem(DrawingContext d, ref double y, string text, bool active,
            Point? mouse, List<(Rect b, Action a)> hits, Action act, string? right = null,
            IBrush? rightBrush = null, double h = CardSpacing + 10)
        {
            // The item is inset 8 from both rail edges, and its height of h - 2 leaves a 2-pixel
            // gap between stacked items.
            var rec = new Rect(8, y, SidebarWidth - 16, h - 2);
            // Hover needs a mouse point inside the rect; a null mouse never counts as hover.
            bool hover = mouse is Point m && rec.Contains(m);
            if (active)
            {
                d.DrawRectangle(Theme.ActiveBg, null, rec, 6, 6);
                // The active marker is a 3-wide accent bar, inset 7 from the item's top and
                // bottom.
                d.DrawRectangle(Theme.Accent, null, new Rect(rec.X, rec.Y + 7, 3, rec.Height - 14), 1.5, 1.5);
            }
            else if (hover)
            {
                d.DrawRectangle(Theme.WithAlpha(Theme.ForegroundColor, 0.05), null, rec, 6, 6);
            }
            // The label is bright when the item is active or hovered, but heavy only when active;
            // the next line centres it vertically.
            var tw = CreateText(text, 12.5, active ? Theme.TextBright : hover ? Theme.TextBright : Theme.TextSecondary, active);
            d.DrawText(tw, new Point(rec.X + 12, rec.Y + (rec.Height - tw.Height) / 2));
            if (right != null)
            {
                var f = CreateText(right, 10.5, rightBrush ?? SecondaryTextBrush());
                // Right-hand text ends 10 in from the item's right edge and is centred vertically
                // like the label.
                d.DrawText(f, new Point(rec.Right - f.Width - 10, rec.Y + (rec.Height - f.Height) / 2));
            }
            // Every item appends its rect and action, whether active or not, so the list grows by
            // one entry per item per call.
            hits.Add((rec, act));
            // Moves the cursor by the full h, including the 2-pixel gap that is not part of the
            // returned rect.
            y += h;
            return rec;
        }

        public static double DrawCardHeader(DrawingContext d, Rect bounds, string title,
            string? sub = null, string? badge = null)
        {
            // The title's measured width places the badge 12 pixels after the title.
            double widt = DrawTextAndMeasure(d, title, bounds.X, bounds.Y, 20, Theme.TextBright, true);
            if (badge != null) DrawBadge(d, bounds.X + widt + 12, bounds.Y + 6, badge, Theme.Accent, 10.5);
            double yy = bounds.Y + 30;
            // The subtitle wraps to the full bounds width; its height plus 2 is added to the
            // cursor.
            if (sub != null) yy += DrawWrappedText(d, sub, bounds.X, yy, bounds.Width, 12) + 2;
            // Returns the next free Y; with no subtitle this is bounds.Y + 44.
            return yy + 14;
        }

        /// <summary>Small rounded label pill.</summary>
        public static double DrawBadge(DrawingContext d, double x, double y, string s, IBrush brush, double size = 10.5)
        {
            // The pill tint comes from the brush's colour when it is a solid brush, and from the
            // theme foreground otherwise.
            Color c = brush is ISolidColorBrush sb ? sb.Color : Theme.ForegroundColor;
            var f = CreateText(s, size, brush, true);
            // The pill is 14 wider and 4 taller than the text. A corner radius of half the height
            // gives fully round ends, and the text is inset 7 and 2 inside it.
            var rec = new Rect(x, y, f.Width + 14, f.Height + 4);
            d.DrawRectangle(Theme.WithAlpha(c, 0.16), null, rec, rec.Height / 2, rec.Height / 2);
            d.DrawText(f, new Point(x + 7, y + 2));
            // DrawStackedBarTable depends on this width being the text width plus 14 when it
            // right-aligns badges.
            return rec.Width;
        }

        /// <summary>Bordered panel frame. Returns the INNER content rect.</summary>
        public static Rect DrawCard(DrawingContext dc, Rect bounds, string? title = null, string? sub = null)
        {
            dc.DrawRectangle(PanelBrush(), Theme.MakePen(Theme.Line, 1, null), bounds, 10, 10);
            // The inner rect is inset 16 on the left and right and 14 on the top and bottom.
            var inner = bounds.Deflate(new Thickness(16, 14));
            // Without a title, the whole inner rect is returned for content.
            if (title == null) return inner;
            DrawTextAndMeasure(dc, title, inner.X, inner.Y, 13, Theme.TextBright, true);
            // The subtitle is fitted to one line, 19 below the title.
            if (sub != null) DrawTextFitted(dc, sub, inner.X, inner.Y + 19, inner.Width, 11, SecondaryTextBrush());
            // The header takes 26 pixels, or 42 with a subtitle; the remaining height is clamped
            // to at least 10.
            double h = sub != null ? 42 : 26;
            return new Rect(inner.X, inner.Y + h, inner.Width, Math.Max(10, inner.Height - h));
        }

        /// <summary>
        /// Stat strip: equal-width tiles, each with a label, a large value and an optional
        /// sub-line. Returns Y below the strip.
        /// </summary>
        public static double DrawStatCards(DrawingContext d, Rect bounds, params StatCard[] k)
        {
            // An empty strip draws nothing and leaves Y unchanged; returning here also avoids
            // dividing by zero below.
            if (k.Length == 0) return bounds.Y;
            double h = 84;
            // Tiles share the width after the 12-pixel gaps. For example, 600 wide with 3 tiles
            // gives (600 - 24) / 3 = 192, so each tile starts 204 after the previous one.
            double w = (bounds.Width - BaseFontSize * (k.Length - 1)) / k.Length;
            for (int i = 0; i < k.Length; i++)
            {
                var r = new Rect(bounds.X + i * (w + BaseFontSize), bounds.Y, w, h);
                d.DrawRectangle(PanelBrush(), Theme.MakePen(Theme.Line, 1, null), r, 10, 10);
                // Title, value and subtitle are each fitted to the tile width minus 16 padding on
                // each side.
                DrawTextFitted(d, k[i].Title, r.X + 16, r.Y + 13, r.Width - 32, 11, Theme.TextSecondary);
                DrawTextFitted(d, k[i].Value, r.X + 16, r.Y + 31, r.Width - 32, 22,
                    k[i].Tint ?? Theme.TextBright, true);
                if (k[i].Subtitle != null)
                    DrawTextFitted(d, k[i].Subtitle!, r.X + 16, r.Y + 62, r.Width - 32, 10.5, SecondaryTextBrush());
            }
            // Returns the Y below the strip: the 84-high tiles plus a 12-pixel gap.
            return bounds.Y + h + 12;
        }

        public readonly record struct StatCard(string Title, string Value, string? Subtitle = null,
                                               IBrush? Tint = null);

        public static void DrawCenteredText(DrawingContext d, Rect b, string msg)
        {
            var ft = CreateText(msg, 12.5, Theme.TextSecondary);
            // A message wider than the bounds minus 20 is wrapped instead, starting 20 above the
            // vertical centre.
            if (ft.Width > b.Width - 20)
            { DrawWrappedText(d, msg, b.X + 10, b.Y + b.Height / 2 - 20, b.Width - 20, 12.5); return; }
            d.DrawText(ft, new Point(b.X + (b.Width - ft.Width) / 2, b.Y + (b.Height - ft.Height) / 2));
        }

        // ---- table ----------------------------------------------------------

        /// <summary>
        /// Table column. An Amount of 20 or more is a fixed width in pixels; smaller amounts
        /// share the remaining width in proportion. IsHighlighted right-aligns the column.
        /// </summary>
        public readonly record struct StackSegment(string Label, double Amount, bool IsHighlighted = false);

        /// <summary>
        /// A table cell value. A Background draws the text as a badge; otherwise Foreground
        /// defaults to the theme text brush and IsBold draws it heavy.
        /// </summary>
        public readonly record struct TableCell(string Text, IBrush? Foreground = null, bool IsBold = false,
                                                IBrush? Background = null);

        /// <summary>
        /// Immediate-mode tabular view with FIXED ROW HEIGHT and vertical scroll. Rows are drawn
        /// only for the part that fits `bounds`, starting at `scrollRow`, the INDEX of the first
        /// visible data row. Returns how many data rows were actually painted this frame.
        /// </summary>
        public static int DrawStackedBarTable(DrawingContext d, Rect bounds, StackSegment[] cols,
            IReadOnlyList<TableCell[]> rows, double rowH = CardSpacing + 8, int scrollRow = 0,
            Func<int, IBrush?>? rowTint = null)
        {
            // Columns of 20 or more take their own width; the rest split what is left by their
            // amounts. For example, 420 wide with amounts 120, 1 and 2 gives weight 120, numWidth
            // 3, elastic 300 and widths 120, 100 and 200.
            double weight = cols.Where(c => c.Amount >= 20).Sum(c => c.Amount);
            double numWidth = cols.Where(c => c.Amount < 20).Sum(c => c.Amount);
            // When the fixed columns exceed the bounds, elastic is 0 and the proportional columns
            // get no width.
            double elastic = Math.Max(0, bounds.Width - weight);

            // x holds the column edges: column i runs from x[i] to x[i + 1], so the array has one
            // more entry than there are columns.
            var x = new double[cols.Length + 1];
            x[0] = bounds.X;
            for (int i = 0; i < cols.Length; i++)
                x[i + 1] = x[i] + (cols[i].Amount >= 20 ? cols[i].Amount
                                   : numWidth > 0 ? elastic * cols[i].Amount / numWidth : 0);

            double y = bounds.Y;
            // Header stays fixed at the top; rows scroll under it.
            for (int i = 0; i < cols.Length; i++)
            {
                double pad = 10;
                // Header labels follow their column's alignment, with 10 pixels of padding, except
                // the first column, which starts flush at bounds.X.
                if (cols[i].IsHighlighted)
                    DrawTextRight(d, cols[i].Label, x[i + 1] - pad, y, 10.5, Theme.TextSecondary, true);
                else DrawTextAndMeasure(d, cols[i].Label, x[i] + (i == 0 ? 0 : pad), y, 10.5, Theme.TextSecondary, true);
            }
            // rule is the running baseline: the header rule sits 17.5 below the header top, and
            // each row starts from rule.
            double rule = y + CardSpacing + 2;
            d.DrawLine(Theme.LinePen, new Point(bounds.X, rule - 4.5), new Point(bounds.Right, rule - 4.5));

            // The count of painted rows is returned, so callers can tell how many rows fit when
            // they scroll.
            int drawn = 0;
            // Rows live below the header and are clipped to the remaining rect, so a very
            // long table scrolls DOWN under the fixed header instead of painting over it.
            using (d.PushClip(new Rect(bounds.X, rule - 4, bounds.Width, bounds.Bottom - rule + 4)))
            {
                // Only whole rows are drawn, with a 1-pixel tolerance at the bottom; a scrollRow
                // at or past rows.Count draws nothing and returns 0.
                for (int ri = scrollRow; ri < rows.Count && rule + rowH <= bounds.Bottom + 1; ri++)
                {
                    // rowTint receives the absolute row index, not the visible position; a null
                    // brush means no band. A band overhangs the table by 6 pixels on each side.
                    var tint = rowTint?.Invoke(ri);
                    if (tint != null)
                        d.DrawRectangle(tint, null,
                            new Rect(bounds.X - 6, rule - 3, bounds.Width + 12, rowH - 2), 5, 5);
                    var row = rows[ri];
                    // Cells beyond either the column count or the row's length are ignored, so a
                    // short row leaves its trailing columns blank.
                    for (int c = 0; c < cols.Length && c < row.Length; c++)
                    {
                        var cell = row[c];
                        // Cells with a background draw as a badge; otherwise right columns
                        // right-align and the rest are fitted to the cell width.
                        double pad = 10;
                        // Centres a 22-high cell line in the row; with the default rowH of 28,
                        // text starts at rule + 5.
                        double top = rule + (rowH - 22) / 2 + 2;
                        // Fitted width takes padding off once for the first column, which has no
                        // left pad, and twice for the others.
                        double cellW = x[c + 1] - x[c] - pad * (c == 0 ? 1 : 2);
                        // In right-aligned columns the badge starts at the right edge minus pad,
                        // text width and 14. Since DrawBadge is 14 wider than its text, the pill
                        // ends exactly at x[c + 1] - pad.
                        if (cell.Background != null)
                            DrawBadge(d, cols[c].IsHighlighted ? x[c + 1] - pad - CreateText(cell.Text, 10.5, cell.Background, heavy: true).Width - 14
                                                               : x[c] + (c == 0 ? 0 : pad), top,
                                      cell.Text, cell.Background);
                        else if (cols[c].IsHighlighted)
                            DrawTextRight(d, cell.Text, x[c + 1] - pad, top, 12, cell.Foreground ?? Theme.TextBright, cell.IsBold);
                        else
                            DrawTextFitted(d, cell.Text, x[c] + (c == 0 ? 0 : pad), top, cellW, 12, cell.Foreground ?? Theme.TextBright, cell.IsBold);
                    }
                    rule += rowH;
                    // After advancing, a faint separator at 5% alpha is drawn just above the next
                    // row's start.
                    d.DrawLine(Theme.MakePen(Theme.WithAlpha(Theme.ForegroundColor, .05), 1, null), new Point(bounds.X, rule - 3.5), new Point(bounds.Right, rule - 3.5));
                    drawn++;
                }
            }
            return drawn;
        }

        // ---- line chart -----------------------------------------------------

        /// <summary>One line of a line chart.</summary>
        public readonly record struct ChartSeries(IReadOnlyList<double> Values, IBrush Brush,
                                                  bool IsFilled = false, double Thickness = 1.6,
                                                  string? Name = null, bool IsDashed = false);

        /// <summary>
        /// Line chart for one or more series on a shared value axis: five grid lines with
        /// labels on the right, an optional dashed zero line, x-axis end labels, a tag with the
        /// first series' last value and a legend of the named series. Shorter series are
        /// aligned to the right edge. Returns the value-to-Y and index-to-X projections.
        /// </summary>
        public static (Func<double, double> Y, Func<int, double> X) DrawLineChart(DrawingContext d, Rect b,
            IReadOnlyList<ChartSeries> series, string fmt = "0.##", double? min = null, double? max = null,
            bool includeZero = false, string? xLeft = null, string? xRight = null, bool lastLabel = true)
        {
            // The range is set from the finite values of every series; NaN and infinite entries
            // are left out.
            var values = series.SelectMany(s => s.Values)
                               .Where(v => !double.IsNaN(v) && !double.IsInfinity(v)).ToList();
            // The plot keeps 64 pixels on the right for grid labels and the last-value tag, and 24
            // at the bottom when x labels are shown, otherwise 8.
            var plot = new Rect(b.X, b.Y + 4, Math.Max(10, b.Width - 64),
                Math.Max(10, b.Height - (xLeft != null ? 24 : 8)));
            // With fewer than two finite values, only a message is drawn, and the projections
            // return constants so callers can still use them.
            if (values.Count < 2)
            {
                DrawCenteredText(d, b, StringTable.NotEnoughData());
                return (_ => plot.Bottom, _ => plot.X);
            }

            // An explicit min or max takes precedence over the data.
            double lo = min ?? values.Min();
            double hi = max ?? values.Max();
            if (includeZero)
            {
                lo = Math.Min(lo, 0);
                hi = Math.Max(hi, 0);
            }
            // Flat data would make hi - lo zero and divide by zero in Y; widening by 1 each way
            // means all values of 5 give a range of 4 to 6.
            if (hi - lo < 1e-12)
            {
                hi += 1;
                lo -= 1;
            }
            // Only the sides that are not pinned get a 6% margin. For example, values from 10 to
            // 50 give a margin of 2.4, so lo is 7.6 and hi is 52.4.
            double margin = (hi - lo) * 0.06;
            if (!min.HasValue) lo -= margin;
            if (!max.HasValue) hi += margin;
            // count is the longest series' length, NaN entries included; it sets the horizontal
            // spacing for all series.
            int count = series.Max(s => s.Values.Count);

            // Maps lo to plot.Bottom and hi to plot.Top in a straight line.
            double Y(double v) => plot.Bottom - (v - lo) / (hi - lo) * plot.Height;
            double X(int i) => plot.X + (count <= 1 ? 0 : i * plot.Width / (count - 1));

            var grid = Theme.MakePen(Theme.WithAlpha(Theme.ForegroundColor, 0.06), 1, null);
            for (int k = 0; k <= 4; k++)
            {
                double v = lo + (hi - lo) * k / 4;
                // Five grid lines sit at lo, the quarters and hi; rounding plus 0.5 puts each one
                // on a single pixel row.
                double gy = Math.Round(Y(v)) + 0.5;
                d.DrawLine(grid, new Point(plot.X, gy), new Point(plot.Right, gy));
                // For spans of 1000 or more, a format that contains StringTable's decimal
                // separator is swapped for its whole-number format.
                string f = Math.Abs(hi - lo) >= 1000 && fmt.Contains(StringTable.DecimalSeparator())
                    ? StringTable.WholeNumberFormat() : fmt;
                DrawTextAndMeasure(d, FormatValue(v, f), plot.Right + 10, gy - 7, 10.5, SecondaryTextBrush());
            }
            // The dashed zero line is drawn only when the range actually crosses zero.
            if (includeZero && lo < 0 && hi > 0)
                d.DrawLine(Theme.MakePen(Theme.WithAlpha(Theme.ForegroundColor, 0.25), 1, new DashStyle(new double[] { 3, 3 }, 0)),
                    new Point(plot.X, Y(0)), new Point(plot.Right, Y(0)));
            if (xLeft != null)
                DrawTextAndMeasure(d, xLeft, plot.X, plot.Bottom + 8, 10.5, SecondaryTextBrush());
            if (xRight != null)
                DrawTextRight(d, xRight, plot.Right, plot.Bottom + 8, 10.5, SecondaryTextBrush());

            // Drawn back to front so the first series ends up on top.
            foreach (var s in series.Reverse())
            {
                int n = s.Values.Count;
                // A series needs two entries to form a line, so shorter ones are skipped.
                if (n < 2) continue;
                // Shorter series are shifted right by the missing entries so their last point sits
                // at plot.Right. For example, with count 10, n 4 and a width of 90, the step is 10
                // and the offset 60, so points land at X + 60 to X + 90.
                double Xs(int i) => plot.X + i * plot.Width / Math.Max(1, count - 1)
                                    + (count - n) * plot.Width / Math.Max(1, count - 1);

                var line = new StreamGeometry();
                Point first = default, last = default;
                bool started = false;
                using (var g = line.Open())
                {
                    for (int i = 0; i < n; i++)
                    {
                        // NaN points are skipped, so the line joins the points on each side of a
                        // gap.
                        if (double.IsNaN(s.Values[i])) continue;
                        var p = new Point(Xs(i), Y(s.Values[i]));
                        if (!started) { g.BeginFigure(p, false); first = p; started = true; }
                        else g.LineTo(p);
                        last = p;
                    }
                }
                // A series made only of NaN has no figure and is skipped, fill included.
                if (!started) continue;

                if (s.IsFilled)
                {
                    var area = new StreamGeometry();
                    using (var g = area.Open())
                    {
                        // The area drops from the first point to the bottom, follows the points,
                        // then returns to the bottom under the last point and closes.
                        g.BeginFigure(new Point(first.X, plot.Bottom), true);
                        for (int i = 0; i < n; i++)
                            if (!double.IsNaN(s.Values[i]))
                                g.LineTo(new Point(Xs(i), Y(s.Values[i])));
                        g.LineTo(new Point(last.X, plot.Bottom));
                        g.EndFigure(true);
                    }
                    Color c = s.Brush is ISolidColorBrush sb ? sb.Color : Theme.AccentColor;
                    // The gradient runs top to bottom over the area's own bounds, from alpha 70 to
                    // fully clear.
                    var fill = new LinearGradientBrush
                    {
                        StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                        EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative)
                    };
                    fill.GradientStops.Add(new GradientStop(Color.FromArgb(70, c.R, c.G, c.B), 0));
                    fill.GradientStops.Add(new GradientStop(Color.FromArgb(0, c.R, c.G, c.B), 1));
                    d.DrawGeometry(fill, null, area);
                }
                // The stroke comes after the fill, so the line stays on top of its own area;
                // dashed lines use 4 on and 3 off.
                d.DrawGeometry(null, Theme.MakePen(s.Brush, s.Thickness,
                    s.IsDashed ? new DashStyle(new double[] { 4, 3 }, 0) : null), line);
            }

            // series[0] exists here because the early return above needs at least two values from
            // some series.
            var head = series[0];
            if (lastLabel && head.Values.Count > 0)
            {
                // The tag shows only the final entry; if it is NaN, no tag appears even when
                // earlier values exist.
                double lastValue = head.Values[head.Values.Count - 1];
                if (!double.IsNaN(lastValue))
                {
                    double vy = Y(lastValue);
                    Color c = head.Brush is ISolidColorBrush sb ? sb.Color : Theme.AccentColor;
                    // The text colour is chosen by Theme.TextOn for the series colour, so it sits
                    // on the tag's fill.
                    var tag = CreateText(FormatValue(lastValue, fmt), 10.5, Theme.TextOn(c), true);
                    // The tag starts 4 right of the plot, in the grid label column, and is centred
                    // vertically on the value.
                    var r = new Rect(plot.Right + 4, vy - tag.Height / 2 - 2, tag.Width + 12, tag.Height + 4);
                    d.DrawRectangle(head.Brush, null, r, 4, 4);
                    d.DrawText(tag, new Point(r.X + 6, r.Y + 2));
                }
            }

            double lx = plot.X;
            foreach (var s in series.Where(e => e.Name != null))
            {
                d.DrawRectangle(s.Brush, null, new Rect(lx, plot.Y + 6, 10, 3), 1.5, 1.5);
                // Each legend item is a 10x3 swatch with its name 16 to the right, and the next
                // item starts 18 after the name.
                lx += 16 + DrawTextAndMeasure(d, s.Name!, lx + 16, plot.Y, 11, Theme.TextSecondary) + 18;
            }
            // Both projections use the final lo, hi and count. X spaces by the longest series and
            // does not include the right shift that Xs gives shorter ones.
            return (new Func<double, double>(Y), new Func<int, double>(X));
        }

        // ---- bar chart ------------------------------------------------------

        /// <summary>
        /// Bar chart for a labelled series, with a label under each bar and a caption
        /// above/below it. Bars grow from a zero baseline, which sits in the middle when any
        /// value is negative.
        /// </summary>
        public static void DrawColumnChart(DrawingContext dc, Rect b,
            IReadOnlyList<(string Label, double Value, string? Caption)> bars,
            IBrush? up = null, IBrush? dwn = null)
        {
            // An empty list draws StringTable's empty message and nothing else.
            if (bars.Count == 0) { DrawCenteredText(dc, b, StringTable.Empty()); return; }
            // Keeps 18 pixels above for captions and 26 below for bar labels.
            var inner = new Rect(b.X, b.Y + 18, b.Width, Math.Max(10, b.Height - 44));
            // The scale comes from the largest absolute value, with NaN treated as 0; the floor of
            // 1e-12 keeps an all-zero list from dividing by zero.
            double max = Math.Max(1e-12, bars.Max(v => Math.Abs(double.IsNaN(v.Value) ? 0 : v.Value)));
            bool signed = bars.Any(v => v.Value < 0);
            // With any negative value the baseline sits mid-height and each direction gets half
            // the height.
            double zero = signed ? inner.Y + inner.Height / 2 : inner.Bottom;
            double scale = signed ? inner.Height / 2 : inner.Height;
            double slot = inner.Width / bars.Count;
            // Bars fill 62% of their slot, capped at 46. For example, 600 wide gives 46 with 6
            // bars and 18.6 with 20 bars.
            double barW = Math.Min(46, slot * 0.62);
            dc.DrawLine(Theme.MakePen(Theme.WithAlpha(Theme.ForegroundColor, 0.18), 1, null),
                new Point(inner.X, zero), new Point(inner.Right, zero));
            for (int i = 0; i < bars.Count; i++)
            {
                var(lab, v, cap) = bars[i];
                double cx = inner.X + i * slot + slot / 2;
                // Heights reach 92% of the scale at most. For example, with max 50, v 25 and an
                // inner height of 200, h is 92 when unsigned and 46 when signed.
                double h = double.IsNaN(v) ? 0 : v / max * scale * 0.92;
                var color = v >= 0 ? up ?? Theme.Accent : dwn ?? Theme.Down;
                // Bars grow from the baseline, up for positive and down for negative, with a
                // 1-pixel minimum so zero still shows a sliver.
                var r = new Rect(cx - barW / 2, h >= 0 ? zero - h : zero, barW, Math.Max(1, Math.Abs(h)));
                dc.DrawRectangle(color, null, r, 3, 3);
                if (cap != null)
                    DrawTextCenter(dc, cap, cx, h >= 0 ? r.Y - 16 : r.Bottom + 2, 10.5, Theme.TextSecondary);
                DrawTextCenter(dc, lab, cx, b.Bottom - 16, 11, Theme.TextBright);
            }
        }

        /// <summary>
        /// Horizontal bar chart: one bar per row, the suffix read off the right.
        /// </summary>
        public static void DrawHorizontalBarChart(DrawingContext dc, Rect b,
            IReadOnlyList<(string Label, double Value, string? Suffix)> rows,
            IBrush? brush = null, double rowH = 24)
        {
            // An empty list draws the empty message and nothing else.
            if (rows.Count == 0) { DrawCenteredText(dc, b, StringTable.Empty()); return; }
            double max = Math.Max(1e-12, rows.Max(v => Math.Abs(v.Value)));
            // The label column takes 38% of the width, capped at 140; the track gets what is left
            // after the 64-pixel tail.
            double labW = Math.Min(140, b.Width * 0.38);
            double tail = 64;                              // room for the numeric read-off
            double barW = Math.Max(10, b.Width - labW - tail);
            double y = b.Y;
            foreach (var (lab, v, suffix) in rows)
            {
                // Stops at the first row that would pass the bottom by more than 1 pixel, so no
                // partial row is drawn.
                if (y + rowH > b.Bottom + 1) return;
                DrawTextFitted(dc, lab, b.X, y + 3, labW - 8, 11.5, Theme.TextBright);
                var track = new Rect(b.X + labW, y + 8, barW - 10, 6);
                dc.DrawRectangle(Theme.WithAlpha(Theme.ForegroundColor, 0.06), null, track, 3, 3);
                dc.DrawRectangle(brush ?? Theme.Accent, null,
                    new Rect(track.X, track.Y, Math.Max(2, track.Width * Math.Abs(v) / max), track.Height), 3, 3);
                if (suffix != null)
                    DrawTextRight(dc, suffix, b.Right, y + 3, 11.5, Theme.TextSecondary);
                y += rowH;
            }
        }

        // ---- number formatting ----------------------------------------------

        // Numbers are always formatted with the invariant culture.
        public static string FormatValue(double v, string fmt) =>
            double.IsNaN(v) ? "—" : v.ToString(fmt, Inv);
        /// <summary>
        /// Writes an explicit sign before the absolute value: a minus sign character for negatives
        /// and '+' otherwise, zero included. For example, -1.5 gives "−1.50".
        /// </summary>
        public static string FormatSignedValue(double v, string fmt = "0.00") =>
            double.IsNaN(v) ? "—" : (v < 0 ? '−' : '+') + Math.Abs(v).ToString(fmt, Inv);
    }
}
