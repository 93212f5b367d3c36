/*
 * Builds a multi-page PDF trading report from journal entries using PdfWriter drawing calls.
 * RenderReport computes figures through TradeStatistics and LINQ groupings, then draws from top to
 * bottom: a summary grid, a metric grid, an optional equity chart and several tables. Its local
 * functions share the captured canvas, a vertical cursor cursorY and the pageNumber counter.
 * Drawing steps read cursorY and advance it, and a new page is started when the next block would
 * pass the bottom limit of 785.89. StartPage writes the footer of the page being left, so one last
 * DrawFooter call is needed before the file is saved.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.Resources;
using Flow.Terminal;

namespace Charting;

/// <summary>
/// Exports Journal to a formatted PDF.
/// No external libraries - uses native PDF format.
/// </summary>
public static class ReportWriter
{
    /// <summary>
    /// Used for most numeric and date formatting, so output does not depend on the culture of the
    /// machine running the export.
    /// </summary>
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
    
    // Color palette (RGB 0-1)
    private static readonly (double R, double G, double B) DarkText = (0.1, 0.1, 0.12);      // Dark text
    private static readonly (double R, double G, double B) GrayText = (0.45, 0.45, 0.48);   // Gray text
    private static readonly (double R, double G, double B) ProfitGreen = (0.05, 0.5, 0.25);    // Green (profit)
    private static readonly (double R, double G, double B) LossRed = (0.75, 0.12, 0.2);  // Red (loss)
    /// <summary>
    /// Background fill for table header rows drawn by DrawTable.
    /// </summary>
    private static readonly (double R, double G, double B) LightGray = (0.94, 0.94, 0.95);  // Light gray bg
    /// <summary>
    /// HeaderDark, GoldAccent and White are used only by the page header band drawn in StartPage.
    /// </summary>
    private static readonly (double R, double G, double B) HeaderDark = (0.12, 0.12, 0.14);  // Dark header
    private static readonly (double R, double G, double B) White = (1, 1, 1);              // White
    private static readonly (double R, double G, double B) GoldAccent = (0.85, 0.62, 0.12); // Gold accent
    
    /// <summary>
    /// Generate PDF report from journal entries.
    /// </summary>
    public static void RenderReport(
        string path,                                    // Output file path
        IReadOnlyList<JournalEntry> entries,            // Journal entries
        string traderName,                              // Trader name
        string accountName,                             // Account name
        DateTime from,                                  // Period start
        DateTime to,                                    // Period end
        double? startingBalance = null,                 // Starting balance (optional)
        string notes = "")                              // Notes (optional)
    {
        // Calculate statistics
        var stats = new TradeStatistics(entries);
        
        // Build PDF
        var canvas = new PdfWriter();
        // Vertical drawing position on the current page; y grows downward from the top edge (the
        // header starts at 0, the footer sits near 802). The local functions below capture it, so
        // it must be assigned before the first StartPage call or the code will not compile.
        double cursorY = 0;
        // Incremented by StartPage, so the first page is numbered 1; the footer prints its value
        // at the time it is drawn.
        int pageNumber = 0;
        
        // Opens page 1 with the tall header and sets cursorY to 106.
        StartPage(true);
        
        // ─────────────────────────────────────────────────────────────────
        // PAGE 1: Summary
        // ─────────────────────────────────────────────────────────────────
        
        DrawSection(StringTable.Qv());
        
        var overall = stats.Overall();
        
        // Gross loss is the sum of negative P&L values, so it is zero or negative.
        double grossProfit = entries.Where(j => j.Pnl > 0).Sum(j => j.Pnl);
        double grossLoss = entries.Where(j => j.Pnl < 0).Sum(j => j.Pnl);
        
        // Summary boxes
        var boxes = new List<(string Label, string Value, (double R, double G, double B) Color)>
        {
            (StringTable.QW(), FormatMoney(overall.C()), FormatPnL(overall.C())),
            (StringTable.Qw(), FormatMoney(grossProfit), ProfitGreen),
            (StringTable.QX(), FormatMoney(grossLoss), LossRed)
        };
        
        // Trade count, total quantity and number of distinct trading days follow the three money
        // boxes.
        boxes.Add((StringTable.Qx(), overall.Count.ToString(Invariant), DarkText));
        boxes.Add((StringTable.QY(), entries.Sum(j => j.Qty).ToString(StringTable.cM(), Invariant), DarkText));
        // Counts distinct calendar dates of entry times; several trades on one day count once.
        boxes.Add((StringTable.Qy(), entries.Select(j => j.Time.Date).Distinct().Count().ToString(Invariant), DarkText));
        
        if (startingBalance.HasValue)
        {
            // Inserting at index 0 shifts every other box one slot along the two-column grid, so
            // the starting balance lands top-left.
            boxes.Insert(0, (StringTable.QZ(), FormatMoney(startingBalance.Value), DarkText));
        }
        
        // Draw boxes in 2 columns
        var halfWidth = 257.64;  // half width
        for (var i = 0; i < boxes.Count; i++)
        {
            // Box i goes to column i % 2 and row i / 2; with halfWidth 257.64, box 3 sits at x =
            // 40 + 257.64 = 297.64, one row (16 pt) down.
            var x = 40 + i % 2 * halfWidth;
            // Boxes are placed from the current cursor without a page-break check; DrawSection
            // just before ensured 40 pt of room.
            var y = cursorY + i / 2 * 16;  // 16 spacing
            // Label
            canvas.DrawText(x, y, boxes[i].Label, 8.5, StringTable.Qz(), GrayText);
            // Value - right-aligned to box right edge
            canvas.DrawRightAlignedText(x + halfWidth - 14, y, boxes[i].Value, 9, StringTable.qA(), boxes[i].Color);
        }
        
        // Rounds the row count up. With 7 boxes the block takes (7+1)/2 = 4 rows, so cursorY
        // advances 4 * 16 + 6 = 70.
        cursorY += (boxes.Count + 1) / 2 * 16 + 6;
        
        // ─────────────────────────────────────────────────────────────────
        // PERIOD STATISTICS
        // ─────────────────────────────────────────────────────────────────
        
        DrawSection(StringTable.qa());
        
        var sharpe = overall.AvgR;
        var captureRatio = stats.WinnerCaptureRatio();
        
        // Label and preformatted value pairs, laid out in the same two-column grid as the summary
        // boxes but with 15 pt rows.
        var metrics = new (string Label, string Value)[]
        {
            (StringTable.qB(), (overall.WinRate * 100).ToString(StringTable.qb()) + StringTable.qC() + overall.Wins + StringTable.qc() + (overall.Count - overall.Wins) + StringTable.qD()),
            (StringTable.qd(),
                double.IsInfinity(stats.ProfitFactor()) ? StringTable.qE() : stats.ProfitFactor().ToString(StringTable.cl(), Invariant)),
            (StringTable.qe(), FormatMoney(overall.AvgTrade)),
            (StringTable.qF(), FormatMoney(overall.AvgWin) + StringTable.Po() + FormatMoney(overall.AvgLoss)),
            (StringTable.qf(), FormatMoney(stats.LargestWin()) + StringTable.Po() + FormatMoney(stats.LargestLoss())),
            (StringTable.qG(), FormatMoney(-stats.MaxDrawdown())),
            (StringTable.qg(), sharpe.HasValue
                ? sharpe.Value.ToString(StringTable.cr(), Invariant) + (stats.HasEdge() ? StringTable.qI() : StringTable.qh())
                : StringTable.qH()),
            (StringTable.qi(), $"{stats.MaxConsecutiveWins()}{StringTable.Po()}{stats.MaxConsecutiveLosses()}"),
            (StringTable.qJ(), stats.AverageTrade() >= 3600 ? (stats.AverageTrade() / 3600).ToString(StringTable.qb()) + StringTable.qk()
                : stats.AverageTrade() >= 60 ? (stats.AverageTrade() / 60).ToString(StringTable.qb()) + StringTable.qK()
                : stats.AverageTrade().ToString(StringTable.cM()) + StringTable.qj()),
            (StringTable.qL(), captureRatio.HasValue ? (captureRatio.Value * 100).ToString(StringTable.cM()) + StringTable.Qa() : StringTable.qH())
        };
        
        for (var i = 0; i < metrics.Length; i++)
        {
            var x = 40 + i % 2 * halfWidth;
            var y = cursorY + i / 2 * 15;  // 15 spacing
            canvas.DrawText(x, y, metrics[i].Label, 8.3, StringTable.Qz(), GrayText);
            canvas.DrawRightAlignedText(x + halfWidth - 14, y, metrics[i].Value, 8.3, StringTable.cY(), DarkText);
        }
        
        // Ten metrics give (10+1)/2 = 5 rows, so cursorY advances 5 * 15 + 6 = 81.
        cursorY += (metrics.Length + 1) / 2 * 15 + 6;
        
        // ─────────────────────────────────────────────────────────────────
        // EQUITY CURVE (if we have data)
        // ─────────────────────────────────────────────────────────────────
        
        if (stats.EquityCurve.Count > 1)
        {
            // Reserves room for the 70 pt chart plus its 10 pt gap, starting a new page if needed
            // so the chart is not split.
            EnsureSpace(90);
            
            var chartHeight = 70.0;
            var chartLeft = 40.0;   // padding left
            var chartWidth = 515.28;
            
            // Background for chart
            canvas.FillRectangle(chartLeft, cursorY, chartWidth, chartHeight, (0.985, 0.985, 0.99));
            
            // Calculate min/max balance
            var min = Math.Min(0, stats.EquityCurve.Min(p => p.Item2));
            // Including 0 in both bounds keeps the zero line inside the chart even when every
            // balance has the same sign.
            var max = Math.Max(0, stats.EquityCurve.Max(p => p.Item2));
            // Guards the divisions in ScaleY: if all points are 0, min and max are both 0 and max
            // becomes 1.
            if (max - min < 1) max = min + 1;
            
            // Maps a balance to a y inside the chart with 6 pt padding top and bottom, higher
            // values drawn higher. With min -200, max 300, the value 0 maps to cursorY + 64 - 0.4
            // * 58 = cursorY + 40.8.
            double ScaleY(double value) => cursorY + chartHeight - 6 - (value - min) / (max - min) * (chartHeight - 12);
            // Spreads points evenly across the width minus padding; dividing by Count - 1 is why
            // the chart requires more than one point.
            double ScaleX(int index) => chartLeft + 6 + index * (chartWidth - 12) / (stats.EquityCurve.Count - 1);
            
            // Zero line
            canvas.DrawLine(chartLeft, ScaleY(0), chartLeft + chartWidth, ScaleY(0), 0.4, 0.7);
            
            // Draw equity curve
            var prevX = ScaleX(0);
            // The curve is drawn as straight segments from each point to the next, with line width
            // 1.1 and gray level 0.15.
            var prevY = ScaleY(stats.EquityCurve[0].Item2);
            for (var i = 1; i < stats.EquityCurve.Count; i++)
            {
                var x = ScaleX(i);
                var y = ScaleY(stats.EquityCurve[i].Item2);
                canvas.DrawLine(prevX, prevY, x, y, 1.1, 0.15);
                prevX = x;
                prevY = y;
            }
            
            // Labels
            var curve = stats.EquityCurve;
            // Writes the last equity value near the bottom-left corner inside the chart area.
            canvas.DrawText(chartLeft + 6, cursorY + chartHeight - 12, StringTable.ql() + FormatMoney(curve[curve.Count - 1].Item2) + StringTable.NX(), 7, StringTable.Qz(), GrayText);
            
            cursorY += chartHeight + 10;
        }
        
        // ─────────────────────────────────────────────────────────────────
        // DAILY BREAKDOWN
        // ─────────────────────────────────────────────────────────────────
        
        DrawSection(StringTable.qM());
        
        // Aggregate by day
        var runningTotal = 0.0;
        // Groups by calendar date and sorts ascending so the running total accumulates in date
        // order.
        var dailyRows = entries.GroupBy(j => j.Time.Date)
            .OrderBy(g => g.Key)
            .Select(g =>
            {
                var pnl = g.Sum(j => j.Pnl);
                // runningTotal is mutated inside the lambda, so it is right only if Select runs
                // once, in order; ToList forces that single pass, and enumerating the query again
                // would keep adding.
                runningTotal += pnl;
                return (g.Key, g.Count(), g.Count(j => j.Pnl > 0), g.Count(j => j.Pnl < 0), g.Sum(j => j.Qty), pnl, runningTotal);
            })
            .ToList();
        
        // Cells are built in the same order as dailyRows so the row index passed to the color
        // callback points at the matching tuple.
        var dailyCells = dailyRows.Select(d => new[]
        {
            d.Item1.ToString(StringTable.aDx(), Invariant),
            d.Item2.ToString(Invariant),
            d.Item3.ToString(Invariant),
            d.Item4.ToString(Invariant),
            d.Item5.ToString(StringTable.cM(), Invariant),
            FormatMoney(d.Item6),
            FormatMoney(d.Item7)
        }).ToList();
        
        // Each column tuple is label, x and right alignment; for right-aligned columns x is the
        // right edge, so the last column ends at 551.28, just inside the 555.28 margin.
        DrawTable(new[] { (StringTable.qm(), 44.0, false), (StringTable.qN(), 250.0, true), (StringTable.qn(), 295.0, true), (StringTable.qO(), 340.0, true), (StringTable.qo(), 405.0, true), (StringTable.qP(), 480.0, true), (StringTable.qp(), 551.28, true) }, dailyCells, (row, col) =>
        {
            // Only the P&L and cumulative columns are colored by sign; null makes DrawTable use
            // DarkText.
            if (col == 6) return FormatPnL(dailyRows[row].Item7);  // Cumulative
            if (col == 5) return FormatPnL(dailyRows[row].Item6);  // Day P&L
            return null;
        }, 7.6);
        
        // ─────────────────────────────────────────────────────────────────
        // SYMBOL PERFORMANCE
        // ─────────────────────────────────────────────────────────────────
        
        DrawSection(StringTable.qQ());
        
        // Entries whose symbols give the same key from TradeManager.NormalizeSymbol share one row,
        // sorted by that key.
        var symbolRows = entries.GroupBy(j => TradeManager.NormalizeSymbol(j.Sym))
            .OrderBy(g => g.Key)
            .Select(g => (g.Key, g.Count(), g.Sum(j => j.Qty), g.Count(j => j.Pnl > 0), g.Sum(j => j.Pnl), g.Sum(j => j.Points)))
            .ToList();
        
        // Tuple fields are key, count, quantity, winners, P&L sum and points sum; the win
        // percentage is winners * 100 / count.
        var symbolCells = symbolRows.Select(i => new[]
        {
            i.Item1, i.Item2.ToString(Invariant), i.Item3.ToString(StringTable.cM(), Invariant),
            (i.Item2 > 0 ? i.Item4 * 100.0 / i.Item2 : 0).ToString(StringTable.cM(), Invariant),
            i.Item6.ToString(StringTable.cr(), Invariant), FormatMoney(i.Item5)
        }).ToList();
        
        DrawTable(new[] { (StringTable.qq(), 44.0, false), (StringTable.qN(), 220.0, true), (StringTable.qo(), 290.0, true), (StringTable.qR(), 350.0, true), (StringTable.qr(), 430.0, true), (StringTable.qP(), 551.28, true) }, 
            symbolCells,
            (row, col) => col == 5 ? FormatPnL(symbolRows[row].Item5) : null, 7.6);
        
        // ─────────────────────────────────────────────────────────────────
        // ALL TRADES
        // ─────────────────────────────────────────────────────────────────
        
        DrawSection(StringTable.qS());
        
        // Sorts by time so the row number in the first column follows trade order.
        var trades = entries.OrderBy(j => j.Time).ToList();
        // The select overload supplies the zero-based index, shown as a one-based trade number.
        var tradeCells = trades.Select((j, i) => new[]
        {
            (i + 1).ToString(Invariant), j.Time.ToString(StringTable.adI(), Invariant), j.Sym, j.Side,
            j.Qty.ToString(StringTable.cM(), Invariant), j.Entry.ToString(StringTable.jh(), Invariant), j.Exit.ToString(StringTable.jh(), Invariant),
            j.Points.ToString(StringTable.cr(), Invariant), FormatDuration(j.DurationSec),
            FormatMoney(j.Pnl), stats.RMultiple(j)?.ToString(StringTable.cr(), Invariant) ?? StringTable.E()
        }).ToList();
        
        // Eleven columns, the first four left-aligned; right-aligned column positions are right
        // edges.
        DrawTable(new[] { (StringTable.qs(), 44.0, false), (StringTable.qT(), 62.0, false), (StringTable.qt(), 150.0, false), (StringTable.qU(), 197.0, false), (StringTable.gz(), 250.0, true), (StringTable.qu(), 305.0, true), (StringTable.qV(), 360.0, true), (StringTable.qr(), 410.0, true), (StringTable.qv(), 445.0, true), (StringTable.qP(), 505.0, true), (StringTable.cH(), 551.28, true) },
            tradeCells,
            (row, col) =>
            {
                // The P&L and R-multiple columns are both colored by the trade's P&L sign, not by
                // the R value.
                if (col == 9 || col == 10) return FormatPnL(trades[row].Pnl);
                // The side column is green when the side equals StringTable.cp() and red
                // otherwise.
                if (col == 3) return trades[row].Side == StringTable.cp() ? ProfitGreen : LossRed;
                return null;
            }, 7.2);
        
        // ─────────────────────────────────────────────────────────────────
        // GROUPED RESULTS
        // ─────────────────────────────────────────────────────────────────
        
        if (stats.BySetup().Count > 0)
        {
            // This section is drawn only when BySetup returns at least one group.
            DrawSection(StringTable.qW());
            
            var groupCells = stats.BySetup().Select(s => new[]
            {
                s.a(),
                s.Count.ToString(Invariant),
                (s.WinRate * 100).ToString(StringTable.cM(), Invariant),
                FormatMoney(s.AvgTrade),
                FormatMoney(s.C())
            }).ToList();
            
            // Columns 3 and 4 are colored by the sign of the group's C() value; the first three
            // keep the default color.
            DrawTable(new[] { (StringTable.dl(), 44.0, false), (StringTable.qN(), 300.0, true), (StringTable.qR(), 360.0, true), (StringTable.qw(), 450.0, true), (StringTable.qP(), 551.28, true) }, groupCells, 
                (row, col) => col < 3 ? null : FormatPnL(stats.BySetup()[row].C()), 7.6);
        }
        
        // ─────────────────────────────────────────────────────────────────
        // FOOTER
        // ─────────────────────────────────────────────────────────────────
        
        DrawFooter();
        
        // Save PDF
        canvas.SaveToFile(path);
        
        // Draws the rule, footer text and page number in the bottom band; it is called for each
        // earlier page from StartPage and here for the last page.
        void DrawFooter()
        {
            canvas.DrawLine(40, 801.89, 555.28, 801.89, 0.4, 0.75);
            canvas.DrawText(40, 807.89, StringTable.adc(), 6.5, StringTable.Qz(), GrayText);
            canvas.DrawRightAlignedText(555.28, 817.89, $"{StringTable.adD()}{pageNumber}", 7, StringTable.cY(), GrayText);
        }
        
        void StartPage(bool first)
        {
            // No footer on the first call, because no page exists yet.
            if (pageNumber > 0)
            {
                DrawFooter();
            }
            canvas.BeginPage();
            pageNumber++;
            
            // Header band with accent line
            canvas.FillRectangle(0, 0, 595.28, first ? 86 : 44, HeaderDark);
            // A 3 pt accent strip sits directly under the header band, whose height is 86 on the
            // first page and 44 on later pages.
            canvas.FillRectangle(0, first ? 86 : 44, 595.28, 3, GoldAccent);
            canvas.DrawText(40, first ? 22 : 13, StringTable.Dy(), first ? 18 : 12, StringTable.add(), White);
            canvas.DrawText(40 + (first ? 168 : 112), first ? 27 : 16, StringTable.adE(), first ? 9 : 7.5, StringTable.Qz(), (0.75, 0.75, 0.78));
            
            if (first)
            {
                // The trader name is appended only when it differs from the account name and is
                // not equal to StringTable.E().
                canvas.DrawText(40, 52, StringTable.ade() + accountName + (accountName != traderName && traderName != StringTable.E() ? StringTable.XP() + traderName + StringTable.NX() : StringTable.E()), 9, StringTable.Qz(), White);
                if (notes.Length > 0)
                {
                    canvas.DrawText(40, 66, StringTable.adF() + notes, 9, StringTable.Qz(), White);
                }
                canvas.DrawRightAlignedText(555.28, 52, StringTable.adf() + from.ToString(StringTable.adG()) + StringTable.adg() + to.ToString(StringTable.adG()), 8.5, StringTable.cY(), White);
                // Uses the local current time as the generation stamp.
                canvas.DrawRightAlignedText(555.28, 66, StringTable.adH() + DateTime.Now.ToString(StringTable.adh()), 8.5, StringTable.cY(), (0.75, 0.75, 0.78));
            }
            
            // Content starts 17 pt (first page) or 13 pt (later pages) below the accent strip.
            cursorY = first ? 106 : 60;
        }
        
        void EnsureSpace(double needed)
        {
            // 785.89 is the bottom limit for content, leaving room above the footer rule at
            // 801.89.
            if (cursorY + needed > 785.89)
            {
                // Later pages get the short header; the footer of the page being left is drawn
                // first.
                StartPage(false);
            }
        }
        
        void DrawSection(string title)
        {
            // Moves to a new page if fewer than 40 pt remain, so a title is not left alone at the
            // bottom of a page.
            EnsureSpace(40);
            cursorY += 8;
            canvas.DrawText(40, cursorY, title.ToUpperInvariant(), 9.5, StringTable.add(), DarkText);
            cursorY += 14;
            canvas.DrawLine(40, cursorY, 555.28, cursorY, 0.8, 0.2);
            cursorY += 6;
        }
        
        // The color callback gets the row index counted across all pages and the column index; a
        // null result falls back to DarkText.
        void DrawTable((string Label, double X, bool RightAligned)[] cols, IEnumerable<string[]> rows, Func<int, int, (double, double, double)?> color = null, double fontSize = 7.6)
        {
            // Requires room for the header row plus some rows before drawing the header on this
            // page.
            EnsureSpace(30);
            
            // Header row
            canvas.FillRectangle(40, cursorY - 2, 515.28, 13, LightGray);
            foreach (var col in cols)
            {
                if (col.RightAligned)
                {
                    canvas.DrawRightAlignedText(col.X, cursorY + 1, col.Label, 7, StringTable.qA(), GrayText);
                }
                else
                {
                    canvas.DrawText(col.X, cursorY + 1, col.Label, 7, StringTable.qA(), GrayText);
                }
            }
            // Header row takes 15 pt; data rows take 11.5 pt each.
            cursorY += 15;
            
            var rowIndex = 0;
            foreach (var row in rows)
            {
                // New page repeats the header row
                if (cursorY + 12 > 785.89)
                {
                    // StartPage resets cursorY to 60, then the column header is drawn again so
                    // each page of the table is labeled.
                    StartPage(false);
                    canvas.FillRectangle(40, cursorY - 2, 515.28, 13, LightGray);
                    foreach (var col in cols)
                    {
                        if (col.RightAligned)
                        {
                            canvas.DrawRightAlignedText(col.X, cursorY + 1, col.Label, 7, StringTable.qA(), GrayText);
                        }
                        else
                        {
                            canvas.DrawText(col.X, cursorY + 1, col.Label, 7, StringTable.qA(), GrayText);
                        }
                    }
                    cursorY += 15;
                }
                
                // Zebra striping
                if (rowIndex % 2 == 1)
                {
                    // rowIndex is not reset on a page break, so striping continues the alternation
                    // across pages.
                    canvas.FillRectangle(40, cursorY - 2, 515.28, 11.5, (0.975, 0.975, 0.98));
                }
                
                // Extra cells beyond the column count, or missing cells, are skipped.
                for (var c = 0; c < cols.Length && c < row.Length; c++)
                {
                    var rgb = color?.Invoke(rowIndex, c) ?? DarkText;
                    if (cols[c].RightAligned)
                    {
                        canvas.DrawRightAlignedText(cols[c].X, cursorY, row[c], fontSize, StringTable.cY(), rgb);
                    }
                    else
                    {
                        canvas.DrawText(cols[c].X, cursorY, row[c], fontSize, StringTable.cY(), rgb);
                    }
                }
                
                cursorY += 11.5;
                rowIndex++;
            }
            
            // Gap after the table before the next section.
            cursorY += 6;
        }
    }
    
    /// <summary>
    /// Format a money amount with sign and fixed decimals.
    /// </summary>
    private static string FormatMoney(double v)
    {
        // Sign marker and absolute value are built separately, so the marker comes before the
        // StringTable.HG() prefix rather than inside the number.
        var neg = v < 0 ? StringTable.FV() : StringTable.E();
        var x = Math.Abs(v);
        return neg + StringTable.HG() + x.ToString(StringTable.QV(), Invariant);
    }

    /// <summary>
    /// Get color for PnL value.
    /// </summary>
    private static (double R, double G, double B) FormatPnL(double pnl)
    {
        // Zero maps to the neutral dark text color.
        return pnl > 0 ? ProfitGreen : pnl < 0 ? LossRed : DarkText;  // Green / Red / Dark
    }
    
    internal static string FormatDuration(double seconds)
    {
        // The same thresholds as the average-duration metric: 90 seconds is under 3600 and at
        // least 60, so it is shown as 1.5 in the minute branch.
        if (seconds >= 3600) return (seconds / 3600).ToString(StringTable.qb()) + StringTable.lI();
        else if (seconds >= 60) return (seconds / 60).ToString(StringTable.qb()) + StringTable.Dg();
        else return seconds.ToString(StringTable.cM()) + StringTable.DF();
    }
}
