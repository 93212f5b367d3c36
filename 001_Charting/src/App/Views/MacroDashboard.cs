/*
 * Draws a dashboard of positioning, fund and filer views from data held by a TradeManager, and
 * handles the keyboard, wheel and pointer input for them. Each draw method lays out cards, charts
 * and tables from top to bottom, passing the y returned by one ChartRenderer call into the next.
 * While drawing, it records clickable rectangles in hitTargets, along with the input box and
 * scrollable list rectangles. The pointer handlers test those recorded rectangles, so they act on
 * the layout of the latest draw. Scroll offsets are bounded only below when changed and are
 * clamped against row counts when drawn, while the active tab and committed fund code are written
 * into the manager's settings.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using App.Controls;
using App.Resources;
using Charting;
using ChartRenderer = Charting.ChartRenderer;
using System;
using System.Collections.Generic;
using System.Linq;

namespace App.Views;

public sealed partial class MacroDashboard : SafeRenderControl
{
    /// <summary>
    /// Valid tab keys; the constructor accepts a saved tab only if it appears here.
    /// </summary>
    private static readonly string[] Tabs = [StringTable.Bf(), StringTable.Ev(), StringTable.EW(), StringTable.Ez(), StringTable.eB(), StringTable.EY(), StringTable.ec(), StringTable.eD()];
    /// <summary>
    /// Maps each tab key to its display title.
    /// </summary>
    private static readonly Dictionary<string, string> TabTitles = new() { [StringTable.Bf()] = StringTable.ajK(), [StringTable.Ev()] = StringTable.Ev(), [StringTable.EW()] = StringTable.ajk(), [StringTable.Ez()] = StringTable.ajL(), [StringTable.eB()] = StringTable.eB(), [StringTable.EY()] = StringTable.ail(), [StringTable.ec()] = StringTable.aJj(), [StringTable.eD()] = StringTable.aJu() };
    private static readonly string[] Codes = [StringTable.aO(), StringTable.ao(), StringTable.BA(), StringTable.aq(), StringTable.aR(), StringTable.ajl(), StringTable.aQ(), StringTable.Bb(), StringTable.ap(), StringTable.Tu(), StringTable.TU()];
    private readonly TradeManager manager;
    private string activeTab;
    private string selectedCode;
    private string period;
    private string region;
    private string fundInput = StringTable.E();
    private string fundCode = StringTable.E();
    private string filerFilter = StringTable.E();
    private FundFilings.Filer selectedFiler;
    /// <summary>
    /// tableScroll and filerScroll count rows (moved 3 per wheel unit), while sidebarScroll moves
    /// 40 per wheel unit; none is capped above here, since the draw methods clamp the row offsets
    /// to the row count.
    /// </summary>
    private double tableScroll;
    private double filerScroll;
    private double sidebarScroll;
    /// <summary>
    /// Typing goes to the box only while both hold: the box was clicked (inputActive) and the
    /// control still has keyboard focus.
    /// </summary>
    public bool IsActive => inputActive && IsFocused;
    private bool inputActive;
    /// <summary>
    /// Set by DrawInput on each draw, so it holds the most recently drawn input box, which
    /// OnPointerPressed uses to decide when a click leaves the box.
    /// </summary>
    private Rect inputRect;
    private Rect listRect;
    /// <summary>
    /// Null when the pointer is outside the control; used to paint hover highlights on filer rows.
    /// </summary>
    private Point? hoverPoint;
    /// <summary>
    /// Filled during drawing and scanned in order by OnPointerPressed, where the first rectangle
    /// containing the click wins.
    /// </summary>
    private readonly List<(Rect Rect, Action Action)> hitTargets = [];
    public MacroDashboard(TradeManager manager)
    {
        // These defaults are set first; the tab is then replaced from settings when valid, and the
        // fund code is restored below.
        activeTab = StringTable.Bf();
        selectedCode = StringTable.aO();
        period = StringTable.aIm();
        region = StringTable.aIN();
        this.manager = manager;
        ClipToBounds = true;
        Focusable = true;
        // A saved tab that is not in Tabs falls back to the Bf() tab, so an unknown stored value
        // cannot select a view with no drawer.
        activeTab = Tabs.Contains(manager.GetSettings().MacroTab)
            ? manager.GetSettings().MacroTab
            : StringTable.Bf();
        // Both the committed code and the editable text start from the saved fund, so the box
        // shows what is loaded.
        var savedFund = manager.GetSettings().MacroFund ?? StringTable.E();
        fundCode = savedFund;
        fundInput = savedFund;
    }
    /// <summary>
    /// Setting a tab stores it in the settings object (without calling Save) and resets table and
    /// sidebar scroll; filerScroll and the filter text are kept.
    /// </summary>
    public string ActiveTab
    {
        get => activeTab;
        set
        {
            activeTab = value;
            manager.GetSettings().MacroTab = value;
            tableScroll = sidebarScroll = 0;
            InvalidateVisual();
        }
    }
    public string SelectedCode
    {
        get => selectedCode;
        set
        {
            selectedCode = value;
            InvalidateVisual();
        }
    }
    /// <summary>
    /// Gives the area below top with a floor of 40 in height, so message text still has room when
    /// the layout has already reached the bottom.
    /// </summary>
    private static Rect RemainingArea(Rect area, double top)
        => new(area.X, top, area.Width, Math.Max(40, area.Bottom - top));
    /// <summary>
    /// Shows the report for selectedCode: stat cards, a net-position line chart per group, and a
    /// table per group. With no report or no rows, only a header is drawn.
    /// </summary>
    private void DrawPositioning(DrawingContext context, Rect area)
    {
        var report = manager.GetQuotes().FindReport(selectedCode);
        if (report == null || report.GetRows().Count == 0)
        {
            ChartRenderer.DrawCardHeader(context, area, StringTable.aIO(),
                selectedCode + StringTable.aIo(), null);
            return;
        }
        var rows = report.GetRows();
        var last = rows[^1];
        var top = ChartRenderer.DrawCardHeader(context, area, StringTable.aIO(),
            StringTable.aIP() + report.GetName() + StringTable.aIp() + last.GetDate().ToString(StringTable.adG()) + StringTable.aIQ(), selectedCode);
        // Group k uses brushes[k % 4], so the cards, chart series and table rows of one group
        // share a color.
        var brushes = new IBrush[]
        {
            Charting.Theme.Text, Charting.Theme.Accent, Charting.Theme.Foreground, Charting.Theme.Alert
        };
        var cards = new List<ChartRenderer.StatCard>
        {
            new(StringTable.aIq(), last.GetOpenInterest().ToString(StringTable.PO()), StringTable.aIR(), null)
        };
        for (var k = 0; k < report.GetGroups().Length; k++)
        {
            // Net per row is longs minus shorts for group k; change compares the last two rows and
            // is 0 with one row.
            var nets = rows.Select(r => r.GetLongs()[k] - r.GetShorts()[k]).ToList();
            var net = nets[^1];
            var change = nets.Count > 1 ? net - nets[^2] : 0;
            cards.Add(new ChartRenderer.StatCard(report.GetGroups()[k],
                net.ToString(StringTable.abB()),
                StringTable.aIr() + change.ToString(StringTable.abB()),
                brushes[k % brushes.Length]));
        }
        // Only the first five cards are drawn: the open-interest card plus up to four groups.
        top = ChartRenderer.DrawStatCards(context, new Rect(area.X, top, area.Width, 84),
            cards.Take(5).ToArray());
        // The chart takes 60% of the height left after the cards and a 12 gap; the table gets the
        // rest.
        var chartHeight = (area.Bottom - top - 12) * 0.6;
        var chart = ChartRenderer.DrawCard(context, new Rect(area.X, top, area.Width, chartHeight),
            StringTable.aIS(), rows[0].GetDate().ToString(StringTable.aIs()) + StringTable.tK()
                + last.GetDate().ToString(StringTable.aIs()));
        // Group index 1 is drawn highlighted with a 2-wide line, and the others at 1.4.
        ChartRenderer.DrawLineChart(context, chart, Enumerable.Range(0, report.GetGroups().Length)
            .Select(k => new ChartRenderer.ChartSeries(
                rows.Select(r => r.GetLongs()[k] - r.GetShorts()[k]).ToList(),
                brushes[k % brushes.Length], k == 1, k == 1 ? 2 : 1.4,
                report.GetGroups()[k], false))
            .ToList(), StringTable.wO(), null, null, true, null, null, false);
        var table = ChartRenderer.DrawCard(context, new Rect(area.X, top + chartHeight + 12,
            area.Width, area.Bottom - top - chartHeight - 12), StringTable.aIT(), null);
        var tableRows = new List<ChartRenderer.TableCell[]>();
        for (var k = 0; k < report.GetGroups().Length; k++)
        {
            var nets = rows.Select(r => r.GetLongs()[k] - r.GetShorts()[k]).ToList();
            var net = nets[^1];
            var change = nets.Count > 1 ? net - nets[^2] : 0;
            // Percentile is the share of rows with a net strictly below the latest. With nets 1,
            // 3, 8, 5 the latest 5 beats 1 and 3, giving 2*100/4 = 50; the latest is never
            // counted, so a single row gives 0.
            var percentile = nets.Count(v => v < net) * 100.0 / nets.Count;
            tableRows.Add(
            [
                new(report.GetGroups()[k], brushes[k % brushes.Length],
                    true, null),
                new(last.GetLongs()[k].ToString(StringTable.PO()), null, false, null),
                new(last.GetShorts()[k].ToString(StringTable.PO()), null, false, null),
                new(net.ToString(StringTable.abB()),
                    net >= 0 ? ChartRenderer.AccentBrush() : ChartRenderer.MutedBrush(), true, null),
                new(change.ToString(StringTable.abB()),
                    change >= 0 ? ChartRenderer.AccentBrush() : ChartRenderer.MutedBrush(), false, null),
                new(percentile.ToString(StringTable.cM()) + StringTable.Qa(),
                    percentile is >= 90 or <= 10
                        ? Charting.Theme.Alert : Charting.Theme.Foreground, false, null),
                new(ChartRenderer.FormatSignedValue(last.GetOpenInterest() > 0 ? net / last.GetOpenInterest() * 100 : 0,
                    StringTable.qb()) + StringTable.Qa(), Charting.Theme.Text, false, null)
            ]);
        }
        ChartRenderer.DrawStackedBarTable(context, table,
            [
                new(StringTable.aIt(), 1.6, false), new(StringTable.aIU(), 1, true),
                new(StringTable.aIu(), 1, true), new(StringTable.aIV(), 1, true),
                new(StringTable.aIv(), 1, true), new(StringTable.aIW(), 1.1, true),
                new(StringTable.aIw(), 1, true)
            ], tableRows, 30, 0, null);
    }
    /// <summary>
    /// Draws the text box, records its rectangle as inputRect, and registers a click target that
    /// activates it.
    /// </summary>
    private void DrawInput(DrawingContext context, Rect rect, string placeholder,
        string value)
    {
        inputRect = rect;
        context.DrawRectangle(Charting.Theme.InputBackground, Charting.Theme.Pen(IsActive
            ? Charting.Theme.Accent : Charting.Theme.Border, 1, null), rect, 8, 8);
        // The placeholder is shown only when the value is empty and the box is inactive; an active
        // box shows the value plus a trailing marker.
        var text = value.Length > 0 || IsActive
            ? value + (IsActive ? StringTable.aJi() : StringTable.E()) : placeholder;
        ChartRenderer.DrawTextAndMeasure(context, text, rect.X + 12,
            rect.Y + (rect.Height - 16) / 2,
            12.5,
            value.Length > 0 || IsActive
                ? Charting.Theme.Foreground : ChartRenderer.SecondaryTextBrush(), false);
        hitTargets.Add((rect, ActivateInput));
    }
    /// <summary>
    /// Gatekeeper for the fund and filer views: while trade data is unavailable, it draws a message
    /// and the caller stops.
    /// </summary>
    private bool EnsureData(DrawingContext context, Rect area)
    {
        if (manager.GetTrades().IsAvailable()) return true;
        ChartRenderer.DrawCenteredText(context, area, StringTable.aJJ());
        return false;
    }
    /// <summary>
    /// Shows one fund's filing: name line, stat cards, three breakdown charts and a scrollable
    /// holdings table. It draws nothing past the input box until a fund code has been committed
    /// with Enter.
    /// </summary>
    private void DrawFund(DrawingContext context, Rect area)
    {
        var top = ChartRenderer.DrawCardHeader(context, area, StringTable.aJj(),
            StringTable.aJK(), null);
        DrawInput(context, new Rect(area.X, top - 4, 260, 34), StringTable.aJk(), fundInput);
        top += 42;
        if (!EnsureData(context, RemainingArea(area, top))) return;
        if (fundCode.Length == 0) return;
        var fund = manager.GetTrades().GetFund(fundCode);
        // With no fund yet, the message depends on whether a load is in progress for this code;
        // the error of this code's load, when present, replaces the text of an ended load.
        if (fund == null)
        {
            ChartRenderer.DrawCenteredText(context, RemainingArea(area, top),
                !manager.GetTrades().IsFundLoading(fundCode)
                    ? MarketDataClient.Error("funds/" + Uri.EscapeDataString(fundCode)) ?? fundCode + StringTable.aJL()
                    : fundCode + StringTable.aFN());
            return;
        }
        // The name and date lines sit right of the 260-wide input box, in the 42 band just added
        // to top.
        ChartRenderer.DrawTextAndMeasure(context, fund.GetName() + StringTable.hp() + fund.GetTicker(), area.X + 276,
            top - 42, 13, Charting.Theme.Foreground, true);
        ChartRenderer.DrawTextAndMeasure(context, fund.GetFilerName() + StringTable.aJl() +
            fund.GetPeriodDate().ToString(StringTable.adG()) + StringTable.aJM()
            + fund.GetFiledDate().ToString(StringTable.adG()), area.X + 276,
            top - 22, 11, ChartRenderer.SecondaryTextBrush(), false);
        // Sums the percent of assets of the first ten holdings in their returned order, counting
        // NaN as 0.
        var topTen = fund.GetHoldings().Take(10).Sum(h => double.IsNaN(h.GetPercentOfAssets()) ? 0 : h.GetPercentOfAssets());
        var cards = new List<ChartRenderer.StatCard>
        {
            new(StringTable.aJm(), FormatMoney(fund.GetNetAssets()),
                StringTable.aJN() + FormatMoney(fund.GetTotalAssets()), Charting.Theme.Accent),
            new(StringTable.aJn(),
                fund.GetHoldings().Count.ToString(StringTable.PO()),
                StringTable.aJO() + topTen.ToString(StringTable.qb()) +
                StringTable.aJo(), null)
        };
        // Only the first returns entry is used; Item4 is the headline, and Item2, Item3 and Item4
        // are joined in the detail line.
        if (fund.GetReturns().Count > 0)
        {
            var returns = fund.GetReturns()[0];
            cards.Add(new ChartRenderer.StatCard(StringTable.aJP(),
                returns.Item4.ToString(StringTable.cr()) + StringTable.Qa(),
                returns.Item2.ToString(StringTable.cr()) + StringTable.agt() +
                returns.Item3.ToString(StringTable.cr()) + StringTable.agt() +
                returns.Item4.ToString(StringTable.cr()) + StringTable.Qa(),
                returns.Item4 >= 0 ? ChartRenderer.AccentBrush() : ChartRenderer.MutedBrush()));
        }
        // Flow rows with a NaN first value are dropped; each net is Item1 plus Item2 (0 if NaN)
        // minus Item3, so (100, NaN, 40) gives 60.
        var flows = fund.GetFlows().Where(f => !double.IsNaN(f.Item1)).ToList();
        if (flows.Count > 0)
        {
            var netFlows = flows.Select(f => f.Item1 +
                (double.IsNaN(f.Item2) ? 0 : f.Item2) - f.Item3)
                .ToList();
            cards.Add(new ChartRenderer.StatCard(StringTable.aJp(),
                FormatMoney(netFlows.Sum(), true),
                string.Join(StringTable.hp(), netFlows.Select(v => FormatMoney(v, true))),
                netFlows.Sum() >= 0 ? ChartRenderer.AccentBrush() : ChartRenderer.MutedBrush()));
        }
        top = ChartRenderer.DrawStatCards(context, new Rect(area.X, top, area.Width, 84),
            [.. cards]);
        var chartHeight = 210;
        // Three equal charts share the width with two 12 gaps: width 900 gives (900-24)/3 = 292
        // each.
        var chartWidth = (area.Width - 24) / 3;
        ChartRenderer.DrawHorizontalBarChart(context, ChartRenderer.DrawCard(context,
                new Rect(area.X, top, chartWidth, chartHeight), StringTable.aJQ(), null),
            Breakdown(AssetCategoryOf), null, 24);
        ChartRenderer.DrawHorizontalBarChart(context, ChartRenderer.DrawCard(context,
                new Rect(area.X + chartWidth + 12, top, chartWidth, chartHeight), StringTable.aJq(), null),
            Breakdown(h => h.GetCountry()), null, 24);
        ChartRenderer.DrawHorizontalBarChart(context, ChartRenderer.DrawCard(context,
                new Rect(area.X + (chartWidth + 12) * 2, top, chartWidth, chartHeight),
                StringTable.aJR(), null),
            Breakdown(IssuerCategoryLabel), null, 24);
        top += chartHeight + 12;
        var table = ChartRenderer.DrawCard(context, RemainingArea(area, top),
            StringTable.aJr(), fund.GetHoldings().Count.ToString(StringTable.PO()) + StringTable.aJS());
        // Stored so hover tracking in OnPointerMoved repaints over this table.
        listRect = table;
        var rows = fund.GetHoldings().Select((h, n) => BuildHoldingRow(h, n)).ToList();
        // Rows are 26 tall after a 22 header: a 300-high table shows (int)(278/26) = 10 rows, and
        // with 25 holdings the first row is clamped to 0..15.
        var visibleRows = Math.Max(1, (int)((table.Height - 22) / 26));
        var firstRow = (int)Math.Clamp(tableScroll, 0, Math.Max(0, rows.Count - visibleRows));
        ChartRenderer.DrawStackedBarTable(context, table,
            [
                new(StringTable.qs(), 40, false), new(StringTable.aJs(), 3, false),
                new(StringTable.aJT(), 1.2, true),
                new(StringTable.aJt(), 0.8, true),
                new(StringTable.aJU(), 1.3, true), new(StringTable.bs(), 1, false),
                new(StringTable.aJq(), 0.7, false)
            ], rows, 26, firstRow, null);

        // Groups holdings by the given key (an empty key becomes the qH() label), sums percent of
        // assets with NaN as 0, and keeps the six largest by absolute value with a display string.
        IReadOnlyList<(string Label, double Value, string Display)> Breakdown(Func<FundFilings.Holding, string> key)
            => [.. fund.GetHoldings()
                .GroupBy(key)
                .Select(g => (Key: g.Key.Length > 0 ? g.Key : StringTable.qH(),
                    Value: g.Sum(h => double.IsNaN(h.GetPercentOfAssets()) ? 0 : h.GetPercentOfAssets())))
                .OrderByDescending(g => Math.Abs(g.Value))
                .Take(6)
                .Select(g => (g.Key, g.Value, g.Value.ToString(StringTable.qb()) + StringTable.Qa()))];
    }
    /// <summary>
    /// Maps a fixed set of issuer category codes to display labels; any other code is shown
    /// unchanged.
    /// </summary>
    private static string IssuerCategoryLabel(FundFilings.Holding holding)
    {
        var code = holding.GetIssuerCategory();
        if (code == StringTable.StringAt4527()) return StringTable.StringAt4534();
        if (code == StringTable.StringAt4530()) return StringTable.StringAt4535();
        if (code == StringTable.StringAt4528()) return StringTable.StringAt4536();
        if (code == StringTable.StringAt4532()) return StringTable.StringAt4537();
        if (code == StringTable.StringAt4531()) return StringTable.StringAt4538();
        if (code == StringTable.StringAt4529()) return StringTable.StringAt4539();
        if (code == StringTable.StringAt4533()) return StringTable.StringAt4540();
        if (code == StringTable.UO()) return StringTable.StringAt4541();
        return code;
    }
    /// <summary>
    /// Scales by the largest unit that fits (trillions, billions, millions), and smaller values
    /// keep their plain format. For 2.5e9 the magnitude divides to 2.5 with the cx() suffix. The
    /// prefix is FV() for negatives, Ha() for non-negatives when signed, and then HG(); NaN returns
    /// FV() alone.
    /// </summary>
    private static string FormatMoney(double value, bool signed = false)
    {
        if (double.IsNaN(value)) return StringTable.FV();
        var magnitude = Math.Abs(value);
        string text;
        if (magnitude >= 1_000_000_000_000) text = (magnitude / 1_000_000_000_000)
            .ToString(StringTable.cl()) + StringTable.GF();
        else if (magnitude >= 1_000_000_000) text = (magnitude / 1_000_000_000)
            .ToString(StringTable.cl()) + StringTable.cx();
        else if (magnitude >= 1_000_000) text = (magnitude / 1_000_000)
            .ToString(StringTable.qb()) + StringTable.aBS();
        else text = magnitude.ToString(StringTable.wO());
        return (value < 0 ? StringTable.FV()
                : signed ? StringTable.Ha() : StringTable.E()) + StringTable.HG() + text;
    }
    /// <summary>
    /// Shows a filterable list of filers on the left and, for the clicked filer, summary cards,
    /// three charts and a positions table on the right.
    /// </summary>
    private void DrawFilers(DrawingContext context, Rect area)
    {
        var top = ChartRenderer.DrawCardHeader(context, area, StringTable.aJu(),
            StringTable.aJV(), null);
        const double listWidth = 340;
        DrawInput(context, new Rect(area.X, top - 4, listWidth, 34), StringTable.aJv(), filerFilter);
        top += 42;
        if (!EnsureData(context, RemainingArea(area, top))) return;
        var filers = manager.GetTrades().GetFilers();
        // A null filer list means not yet loaded or failed; the list's error is shown when present.
        if (filers == null)
        {
            ChartRenderer.DrawCenteredText(context, RemainingArea(area, top),
                MarketDataClient.Error("filers") ?? StringTable.aJW());
            return;
        }
        var matches = filers.Where(MatchesFilter).ToList();
        var listArea = new Rect(area.X, top, listWidth, area.Bottom - top);
        var list = ChartRenderer.DrawCard(context, listArea, StringTable.aJw(),
            matches.Count + StringTable.vf() + filers.Count);
        listRect = list;
        // List rows are 26 tall on a 28 pitch: a 560-high list shows 20 filers, starting from the
        // clamped filerScroll.
        var visible = Math.Max(1, (int)(list.Height / 28));
        var first = (int)Math.Clamp(filerScroll, 0, Math.Max(0,
            matches.Count - visible));
        var y = list.Y;
        for (var n = first; n < Math.Min(matches.Count, first + visible); n++)
        {
            var filer = matches[n];
            // The highlight rectangle extends 6 past each side of the card's content area.
            var row = new Rect(list.X - 6, y,
                list.Width + 12, 26);
            // Selection is matched by id rather than by reference, so the highlight survives a
            // reloaded filer list.
            var selected = selectedFiler?.GetId() == filer.GetId();
            var hovered = hoverPoint is { } point && row.Contains(point);
            if (selected) context.DrawRectangle(Charting.Theme.Selection, null, row, 6, 6);
            else if (hovered) context.DrawRectangle(Charting.Theme.WithOpacity(Charting.Theme.Hover, 0.05), null,
                row, 6, 6);
            ChartRenderer.DrawTextFitted(context, filer.GetName(), row.X + 10, row.Y + 5,
                row.Width - 20, 11.5,
                selected ? Charting.Theme.Foreground : Charting.Theme.Text, selected);
            // The local function captures this row's filer; clicking selects it and resets the
            // positions table to its top.
            hitTargets.Add((row, SelectFiler));
            void SelectFiler()
            {
                selectedFiler = filer;
                tableScroll = 0;
            }
            y += 28;
        }
        var detail = new Rect(area.X + listWidth + 12, top,
            area.Width - listWidth - 12, area.Bottom - top);
        if (selectedFiler == null)
        {
            ChartRenderer.DrawCenteredText(context, detail, StringTable.aJX());
            return;
        }
        var positions = manager.GetTrades().GetPositions(selectedFiler);
        if (positions == null)
        {
            // With no positions, a load in progress shows a loading text, and otherwise the
            // filer's error or a distinct message.
            ChartRenderer.DrawCenteredText(context, detail,
                manager.GetTrades().IsFilerLoading(selectedFiler)
                    ? StringTable.aJY()
                    : MarketDataClient.Error("filers/" + Uri.EscapeDataString(selectedFiler.Id)) ?? StringTable.aJx());
            return;
        }
        // The first card's detail is current value over previous value as a percentage, and 0 when
        // the previous value is not positive.
        var summary = FundFilings.Summarize(positions);
        ChartRenderer.DrawTextFitted(context, selectedFiler.GetName() + StringTable.aJy() +
            selectedFiler.GetPeriodDate().ToString(StringTable.adG()) + StringTable.aJM() +
            selectedFiler.GetFiledDate().ToString(StringTable.adG()),
            detail.X, detail.Y, detail.Width, 12, Charting.Theme.Text, false);
        var cardsBottom = ChartRenderer.DrawStatCards(context, new Rect(detail.X, detail.Y + 22,
            detail.Width, 84),
        [
            new(StringTable.aJU(),
                FormatMoney(summary.GetValue()),
                (summary.GetPreviousValue() > 0 ? summary.GetValue() / summary.GetPreviousValue() * 100
                    : 0).ToString(StringTable.cM()) + StringTable.aJZ(), Charting.Theme.Accent),
            new(StringTable.aJz(), summary.GetPositionCount().ToString(),
                StringTable.ajA() + summary.GetNewCount(), null),
            new(StringTable.aja(), (summary.GetConcentration() * 100).ToString(StringTable.cl())
                + StringTable.Qa(),
                StringTable.ajB() +
                summary.GetEffectiveCount().ToString(StringTable.cl()) + StringTable.ajb()
                + (summary.GetTopWeight() * 100).ToString(StringTable.cM()) + StringTable.Qa(), null),
            new(StringTable.ajC(), summary.GetOptionsShare().ToString(StringTable.qb())
                + StringTable.Qa(),
                StringTable.ajc() + summary.GetOptionsNotional().ToString(StringTable.qb())
                + StringTable.Qa(),
                summary.GetOptionsShare() > 5 || summary.GetOptionsNotional() > 10
                    ? Charting.Theme.Alert : Charting.Theme.Foreground),
            new(StringTable.ajD(), summary.GetTurnover().ToString(StringTable.qb())
                + StringTable.Qa(), StringTable.ajd(),
                summary.GetTurnover() > 10
                    ? Charting.Theme.Alert : Charting.Theme.Foreground)
        ]);
        var chartHeight = 196;
        var chartWidth = (detail.Width - 24) / 3;
        ChartRenderer.DrawHorizontalBarChart(context, ChartRenderer.DrawCard(context,
                new Rect(detail.X, cardsBottom, chartWidth, chartHeight), StringTable.ajE(), null),
            summary.GetByClass().Take(6).Select(p
                => (p.Item1, p.Item2, p.Item2.ToString(StringTable.qb()) + StringTable.Qa())).ToList(), null, 24);
        ChartRenderer.DrawHorizontalBarChart(context, ChartRenderer.DrawCard(context,
                new Rect(detail.X + chartWidth + 12, cardsBottom, chartWidth, chartHeight), StringTable.aje(), null),
            summary.GetByType().Take(6).Select(p
                => (p.Item1, p.Item2, p.Item2.ToString(StringTable.qb()) + StringTable.Qa())).ToList(), null, 24);
        ChartRenderer.DrawHorizontalBarChart(context, ChartRenderer.DrawCard(context,
                new Rect(detail.X + (chartWidth + 12) * 2, cardsBottom, chartWidth, chartHeight),
                StringTable.ajF(), null),
            summary.GetByBucket().Take(6).Select(p
                => (p.Item1.ToString(), p.Item2, StringTable.HG()
                    + (p.Item2 / 1e6).ToString(StringTable.wO()) + StringTable.aBS())).ToList(), null, 24);
        cardsBottom += chartHeight + 12;
        var table = ChartRenderer.DrawCard(context, new Rect(detail.X, cardsBottom, detail.Width,
                detail.Bottom - cardsBottom), StringTable.ajf(), StringTable.ajG());
        // Only positions with a positive value are listed, largest first.
        var rows = positions.Where(p => p.GetValue() > 0).OrderByDescending(p => p.GetValue())
            .ToList().Select(p => PositionRow(p)).ToList();
        var visibleRows = Math.Max(1, (int)((table.Height - 22) / 26));
        var firstRow = (int)Math.Clamp(tableScroll, 0, Math.Max(0, rows.Count - visibleRows));
        ChartRenderer.DrawStackedBarTable(context, table,
            [
                new(StringTable.qs(), 40, false),
                new(StringTable.ajg(), 2.4, false),
                new(StringTable.bs(), 0.6, false),
                new(StringTable.ajH(), 1.6, false),
                new(StringTable.aJU(), 0.9, true),
                new(StringTable.ajh(), 0.7, true),
                new(StringTable.ajI(), 0.6, true),
                new(StringTable.aji(), 0.6, true),
                new(StringTable.ajJ(), 0.8, false),
                new(StringTable.ajj(), 1.6, false)
            ], rows, 26, firstRow, null);
    }
    /// <summary>
    /// Builds one table row for a position. Options and new positions take the alert color;
    /// otherwise a known price ratio below 1 takes the caution color. The chosen brush colors the
    /// issuer, ratio and flag cells.
    /// </summary>
    private static ChartRenderer.TableCell[] PositionRow(FundFilings.Position position)
    {
        IBrush brush = FundFilings.IsOption(position.GetPutCall()) || position.IsNew()
            ? Charting.Theme.Alert
            : !double.IsNaN(position.GetPriceRatio()) && position.GetPriceRatio() < 1
                ? Charting.Theme.Caution
                : Charting.Theme.Foreground;
        return
        [
            new(position.GetRank().ToString(), ChartRenderer.SecondaryTextBrush(), false, null),
            new(position.GetIssuer(), brush, false, null),
            new(position.GetTitle(), Charting.Theme.Text, false, null),
            new(position.GetShares() + StringTable.le() + position.GetShareType(), Charting.Theme.Text, false, null),
            new((position.GetValue() / 1e6).ToString(StringTable.qb()) + StringTable.aBS(),
                Charting.Theme.Foreground, true, null),
            new((position.GetWeight() * 100).ToString(StringTable.cl()) + StringTable.Qa(), null, false, null),
            new(double.IsNaN(position.GetPriceRatio())
                ? StringTable.FV()
                : position.GetPriceRatio().ToString(StringTable.cl()), brush, false, null),
            new(double.IsNaN(position.GetChange())
                ? StringTable.FV()
                : (position.GetChange() * 100).ToString(StringTable.cM()) + StringTable.Qa(), null, false, null),
            new(position.GetFirstSeen() == default ? StringTable.E()
                : position.GetFirstSeen()
                .ToString(StringTable.ahA()), Charting.Theme.Text, false, null),
            new(FundFilings.PutCallLabel(position.GetPutCall())
                + (position.IsNew() ? StringTable.StringAt4542() : StringTable.E())
                + (position.IsIncreased()
                    ? StringTable.StringAt4543() : StringTable.E()), brush, false, null)
        ];
    }
    /// <summary>
    /// Appends typed text to whichever box belongs to the active tab. Fund codes are uppercased and
    /// limited to 10 characters, while the filer filter is limited to 40 and restarts its list at
    /// the top. Input beyond a limit is still marked handled.
    /// </summary>
    protected override void OnTextInput(TextInputEventArgs e)
    {
        if (!IsActive || string.IsNullOrEmpty(e.Text)) return;
        if (activeTab == StringTable.ec())
        {
            if (fundInput.Length < 10)
                fundInput += e.Text.ToUpperInvariant();
        }
        else if (activeTab == StringTable.eD() && filerFilter.Length < 40)
        {
            filerFilter += e.Text;
            filerScroll = 0;
        }
        e.Handled = true;
        InvalidateVisual();
    }
    /// <summary>
    /// While the box is active, Backspace trims one character and Escape releases the box. Enter on
    /// the fund tab commits the trimmed, uppercased text as the fund code and persists it. Other
    /// keys are passed back as unhandled.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (!IsActive) return;
        e.Handled = true;
        if (e.Key == Key.Back)
        {
            if (activeTab == StringTable.ec() && fundInput.Length > 0)
                fundInput = fundInput[..^1];
            else if (activeTab == StringTable.eD() && filerFilter.Length > 0)
            {
                filerFilter = filerFilter[..^1];
                filerScroll = 0;
            }
        }
        else if (e.Key == Key.Enter && activeTab == StringTable.ec())
        {
            fundCode = fundInput.Trim().ToUpperInvariant();
            tableScroll = 0;
            manager.GetSettings().MacroFund = fundCode;
            // A failing Save is ignored, so the new fund code still takes effect for this session.
            try
            {
                manager.GetSettings().Save();
            }
            catch
            {
            }
        }
        else if (e.Key == Key.Escape) inputActive = false;
        else e.Handled = false;
        InvalidateVisual();
    }
    /// <summary>
    /// The wheel target depends on the pointer: left of 214 scrolls the sidebar, over the filer
    /// list on that tab scrolls the list, and anywhere else scrolls the table. A delta of -1 adds 3
    /// rows.
    /// </summary>
    protected override void OnPointerWheelChanged(
        PointerWheelEventArgs e)
    {
        var position = e.GetPosition(this);
        if (position.X < 214)
        {
            sidebarScroll = Math.Max(0, sidebarScroll - e.Delta.Y * 40);
        }
        else if (activeTab == StringTable.eD() && listRect.Contains(position))
        {
            filerScroll = Math.Max(0, filerScroll - e.Delta.Y * 3);
        }
        else
        {
            tableScroll = Math.Max(0, tableScroll - e.Delta.Y * 3);
        }
        e.Handled = true;
        InvalidateVisual();
    }
    protected override void OnPointerPressed(
        PointerPressedEventArgs e)
    {
        var position = e.GetPosition(this);
        // A click outside the box deactivates it first; if the click lands on the box, its hit
        // target reactivates it right after.
        if (!inputRect.Contains(position)) inputActive = false;
        // Only the earliest registered target containing the point runs.
        foreach (var (rect, action) in hitTargets)
        {
            if (!rect.Contains(position)) continue;
            action();
            InvalidateVisual();
            return;
        }
        InvalidateVisual();
    }
    protected override void OnPointerMoved(
        PointerEventArgs e)
    {
        var position = e.GetPosition(this);
        // Repaints only when the pointer is or was over the sidebar strip or the recorded list,
        // which are the areas with hover highlights, avoiding a redraw on every move elsewhere.
        bool wasHot = (hoverPoint is { } previous && (previous.X < 214 || listRect.Contains(previous))),
            isHot = position.X < 214 || listRect.Contains(position);
        hoverPoint = position;
        if (wasHot || isHot) InvalidateVisual();
    }
    protected override void OnPointerExited(PointerEventArgs e)
    {
        hoverPoint = null;
        InvalidateVisual();
    }
    /// <summary>
    /// Focus is requested as well, because IsActive also needs keyboard focus.
    /// </summary>
    private void ActivateInput()
    {
        inputActive = true;
        Focus(NavigationMethod.Unspecified);
    }
    /// <summary>
    /// An empty filter matches every filer; otherwise it is a case-insensitive substring match on
    /// the name.
    /// </summary>
    private bool MatchesFilter(FundFilings.Filer filer)
        => filerFilter.Length == 0
        || filer.GetName().Contains(filerFilter, StringComparison.OrdinalIgnoreCase);
}
