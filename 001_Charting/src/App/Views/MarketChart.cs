/*
 * Renders one symbol's options data into a control in one of several modes picked by comparing
 * Timeframe with string-table values. The modes are a strike-by-strike chain table, a horizontal
 * per-strike bar chart of legs near the quoted price, a multi-band time-series plot of the trade
 * manager's event-log samples, or the bar chart above that plot. DrawContent clears the hit list,
 * fills the background and dispatches. DrawVol registers clickable pill rectangles that
 * OnPointerPressed matches against the click point. A matched pill updates _selectedIvTenor and
 * forces a redraw, so the bar chart reads the new selection on the next pass.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.Controls;
using App.Resources;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Charting;
using OptionLeg = App.Controls.OptionPricing.OptionLeg;
using VolSample = App.Controls.VolHistory.Sample;

namespace App.Views;

public sealed class MarketChart : SafeRenderControl
{
    /// <summary>
    /// Labels for the selector pills in DrawVol. The first entry is also the initial
    /// _selectedIvTenor and matches no named arm of the switch in DrawVol, so it selects the
    /// default net-exposure view.
    /// </summary>
    private static readonly string[] IvTenors = { StringTable.RW(), StringTable.rJ(), StringTable.ajU(), StringTable.aGl(), StringTable.aju() };

    /// <summary>
    /// Picks the chain and the history samples. Setting it does not redraw by itself.
    /// </summary>
    public string Symbol
    {
        get => _symbol;
        set => _symbol = value;
    }

    /// <summary>
    /// Compared against string-table values in DrawContent to choose the drawing mode. Setting it
    /// does not redraw by itself.
    /// </summary>
    public string Timeframe
    {
        get => _timeframe;
        set => _timeframe = value;
    }

    private readonly TradeManager _trades;
    private double _chainScrollOffset;
    private string _symbol = StringTable.av();
    private string _timeframe = StringTable.dT();
    private string _selectedIvTenor = StringTable.RW();
    private string _selectedViewMode = StringTable.ajM();
    private double _viewOffset = double.NaN;
    private double _zoom = 5d;
    /// <summary>
    /// Each entry pairs a screen rectangle with the action to run when a press lands inside it.
    /// </summary>
    private readonly List<(Rect Hit, Action Action)> _hits = new();

    public MarketChart(TradeManager trades)
    {
        _trades = trades;
        ClipToBounds = true;
    }

    /// <summary>
    /// Returns the chain window to centring on the strike nearest the price and redraws.
    /// </summary>
    public void Reset()
    {
        _viewOffset = double.NaN;
        _chainScrollOffset = 0;
        InvalidateVisual();
    }

    /// <summary>
    /// NaN or infinite input gives the placeholder string. The invariant culture keeps the decimal
    /// separator the same in every locale.
    /// </summary>
    private static string Fmt(double v, string format = "0.00")
        => double.IsNaN(v) || double.IsInfinity(v) ? StringTable.FV() : v.ToString(format, CultureInfo.InvariantCulture);

    /// <summary>
    /// Scales by magnitude with a suffix per range. For -2,500,000, a = 2.5e6 falls in the million
    /// branch, 2.5 is formatted and suffixed, and the sign branch picks the prefix.
    /// </summary>
    private static string FmtCompact(double v)
    {
        var a = Math.Abs(v);
        var body = a >= 1_000_000_000 ? (a / 1_000_000_000).ToString(StringTable.cl()) + StringTable.cx() : a >= 1_000_000 ? (a / 1_000_000).ToString(StringTable.qb()) + StringTable.aBS() : a >= 1_000 ? (a / 1_000).ToString(StringTable.qb()) + StringTable.aBr() : a.ToString(StringTable.cM());
        return (v < 0 ? StringTable.FV() : StringTable.E()) + body;
    }

    private void DrawChain(DrawingContext c, Rect rect, OptionQuote selected, List<OptionLeg> legs)
    {
        var headers = new[] { StringTable.rk(), StringTable.ahp(), StringTable.aho(), StringTable.ahP(), StringTable.ajO(), StringTable.ajo(), StringTable.ajP(), StringTable.ajp(), StringTable.ajQ(), StringTable.aGA(), StringTable.ajq(), StringTable.ajo(), StringTable.aho(), StringTable.ahP(), StringTable.ajO(), StringTable.rk(), StringTable.ahp() };
        // There are 17 columns, matching the 17 values built per row, so each column gets an equal
        // share of the width.
        var cellW = rect.Width / headers.Length;
        var rowH = 18.0;
        var top = rect.Y + 22;
        CurrencyFormat.Text(c, StringTable.aGX(), rect.X + 8, rect.Y + 4, Charting.Theme.Up, 10);
        var head = Charting.Theme.Format(StringTable.aGY(), 10, Charting.Theme.Down, false);
        c.DrawText(head, new Point(rect.Right - head.Width - 8, rect.Y + 4));
        for (var i = 0; i < headers.Length; i++)
        {
            var ft = Charting.Theme.Format(headers[i], 9.5, Charting.Theme.Text, true);
            c.DrawText(ft, new Point(rect.X + i * cellW + cellW - ft.Width - 6, rect.Y + 6));
        }
        if (legs.Count == 0) return;
        // Index of the leg whose strike is closest to the price. Tuples compare distance first, so
        // ties go to the lower index.
        var atm = legs.Select((x, idx) => (distance: Math.Abs(x.Strike - selected.Price), idx)).Min().idx;
        var maxRows = (int)((rect.Bottom - top) / rowH);
        // Centres the visible window on that leg and shifts it by the scroll offset, clamped so it
        // never runs past either end. For example, 40 legs, atm 25 and 20 rows give 25 - 10 = 15,
        // within [0, 20]. With fewer legs than rows the upper bound is 0.
        var scroll = Math.Clamp(atm - maxRows / 2 + (int)_chainScrollOffset, 0, Math.Max(0, legs.Count - maxRows));
        for (var row = 0; row < maxRows && scroll + row < legs.Count; row++)
        {
            var leg = legs[scroll + row];
            var y = top + row * rowH;
            // Strikes below the price tint the nine call columns (0–8). Strikes above the price
            // tint the seven put columns (10–16). A strike equal to the price gets neither tint.
            var itm = leg.Strike < selected.Price;
            var itmPut = leg.Strike > selected.Price;
            if (itm)
                c.FillRectangle(Charting.Theme.WithOpacity(Charting.Theme.CallTint, 0.06), new Rect(rect.X, y, cellW * 9, rowH));
            if (itmPut)
                c.FillRectangle(Charting.Theme.WithOpacity(Charting.Theme.PutTint, 0.06), new Rect(rect.X + cellW * 10, y, cellW * 7, rowH));
            if (scroll + row == atm)
                c.DrawRectangle(null, Charting.Theme.Pen(Charting.Theme.Accent, 1, null), new Rect(rect.X + 1, y, rect.Width - 2, rowH));
            var vals = new[]
            {
                CurrencyFormat.Fmt(leg.CallLast), CurrencyFormat.Fmt(leg.CallMark), FormatSignedPair(leg.CallBid, leg.CallAsk, true), FormatSignedPair(leg.CallBid, leg.CallAsk, false), Fmt(leg.CallVolume, StringTable.cl()), Fmt(leg.CallDelta, StringTable.cl()), Fmt(leg.CallGamma, StringTable.aAV()), Fmt(leg.CallVega, StringTable.cl()), Fmt(leg.CallTheta, StringTable.cl()), Fmt(leg.Strike, StringTable.cL()), Fmt(leg.PutIv * 100, StringTable.qb()), Fmt(leg.PutDelta, StringTable.cl()), FormatSignedPair(leg.PutBid, leg.PutAsk, true), FormatSignedPair(leg.PutBid, leg.PutAsk, false), Fmt(leg.PutVolume, StringTable.cl()), CurrencyFormat.Fmt(leg.PutLast), CurrencyFormat.Fmt(leg.PutMark)
            };
            for (var col = 0; col < vals.Length; col++)
            {
                // Column 9 is the strike, drawn bold and bright. Columns 2/12 and 3/13 are the bid
                // and ask picks for each side.
                var brush = col == 9 ? Charting.Theme.TextBright : col == 2 || col == 12 ? Charting.Theme.Up : col == 3 || col == 13 ? Charting.Theme.Down : Charting.Theme.Text;
                var ft = Charting.Theme.Format(vals[col], 10, brush, col == 9);
                c.DrawText(ft, new Point(rect.X + col * cellW + cellW - ft.Width - 6, y + 2));
            }
        }

        CurrencyFormat.Text(c, StringTable.ajR(), rect.X + 8, rect.Bottom - 14, Charting.Theme.Muted, 9);
    }

    private void DrawVol(DrawingContext c, Rect rect, OptionQuote selected, List<OptionLeg> legs)
    {
        var tenorX = rect.X + 8;
        foreach (var tenor in IvTenors)
        {
            var label = Charting.Theme.Format(tenor, 10, tenor == _selectedIvTenor ? Charting.Theme.OnAccent : Charting.Theme.TextBright, true);
            var pill = new Rect(tenorX, rect.Y + 4, label.Width + 12, label.Height + 4);
            c.FillRectangle(tenor == _selectedIvTenor ? Charting.Theme.Accent : Charting.Theme.PillBackground, pill);
            c.DrawRectangle(null, Charting.Theme.GridPen, pill);
            c.DrawText(label, new Point(pill.X + 6, pill.Y + 2));
            var captured = tenor;
            // Hit rectangles are appended on every draw and cleared when a draw starts.
            // OnPointerPressed acts on the first match it finds.
            _hits.Add((pill, () => _selectedIvTenor = captured));
            tenorX = pill.Right + 4;
        }

        // Draws the skew totals to the right of the last pill, so this must follow the pill loop
        // that advances tenorX.
        var skew = OptionPricing.SkewStats(legs);
        CurrencyFormat.Text(c, $"{StringTable.ajr()}{FmtCompact(skew.CallTotal())}{StringTable.ajS()}{FmtCompact(skew.PutTotal())}{StringTable.ajs()}{FmtCompact(skew.NetTotal())}{StringTable.ajT()}{FmtCompact(skew.GrossTotal())}{StringTable.ajt()}", tenorX + 10, rect.Y + 7, Charting.Theme.Text, 9.5);
        // Keeps legs within 12% of the price. At a price of 100, strikes strictly between 88 and
        // 112 qualify.
        var snap = legs.Where(x => Math.Abs(x.Strike / selected.Price - 1) < 0.12).ToList();
        if (snap.Count == 0) return;
        var axis = new Rect(rect.X + 70, rect.Y + 30, rect.Width - 140, rect.Height - 40);
        var midX = axis.X + axis.Width / 2;
        // Rows share the axis height but are never under 3 pixels, so many legs can overflow the
        // axis.
        var rowH = Math.Max(3, axis.Height / snap.Count);
        Func<OptionLeg, (double Call, double Put)> sel = _selectedIvTenor switch
        {
            var t when t == StringTable.rJ() => x => (x.CallExposure, x.PutExposure),
            var t when t == StringTable.ajU() => x => (0d, x.NetGammaExposure),
            var t when t == StringTable.aGl() => x => (0d, x.NetDeltaExposure),
            var t when t == StringTable.aju() => x => (x.CallFlow, x.PutFlow),
            _ => x => (0d, x.NetExposure())
        };
        // Largest absolute call or put value across the kept legs. It sets the bar scale so the
        // longest bar reaches the axis half-width minus 4.
        var max = snap.Max(x =>
        {
            var (call, put) = sel(x);
            return Math.Max(Math.Abs(call), Math.Abs(put));
        });
        // Negated comparison also stops on NaN, not just zero, which would otherwise make every
        // bar length invalid.
        if (!(max > 0)) return;
        c.DrawLine(Charting.Theme.GridPen, new Point(midX, axis.Top), new Point(midX, axis.Bottom));

        void DrawBar(double raw, bool split, bool neg, double rowY)
        {
            if (raw == 0) return;
            var len = Math.Abs(raw) / max * (axis.Width / 2 - 4);
            // In split mode, the call bar is drawn leftward from the centre and the put bar
            // rightward. In single mode, the bar's sign picks its side. Colour always follows the
            // sign.
            var left = split ? (neg ? midX - len : midX) : raw >= 0 ? midX : midX - len;
            c.FillRectangle(raw >= 0 ? Charting.Theme.Up : Charting.Theme.Down, new Rect(left, rowY + 1, len, Math.Max(1, rowH - 2)));
        }

        for (var i = 0; i < snap.Count; i++)
        {
            // Rows are drawn in reverse list order, so the last kept leg sits in the top row.
            var row = snap[snap.Count - 1 - i];
            var y = axis.Top + i * rowH;
            var (call, put) = sel(row);
            var dual = _selectedIvTenor == StringTable.rJ() || _selectedIvTenor == StringTable.aju();
            if (dual)
            {
                DrawBar(Math.Abs(call) * Math.Sign(call), true, true, y);
                DrawBar(put, true, false, y);
            }
            else
                DrawBar(put, false, false, y);

            // Labels every nth row so labels stay at least about 12 pixels apart. With rowH = 4, n
            // = ceil(3) = 3.
            if (i % Math.Max(1, (int)Math.Ceiling(12d / rowH)) != 0) continue;
            // The strike label is highlighted when it is within half the typical strike step of
            // the price.
            var ft = Charting.Theme.Format(Fmt(row.Strike, StringTable.cL()), 9.5, Math.Abs(row.Strike - selected.Price) < SnapWidth(snap) / 2 ? Charting.Theme.Accent : Charting.Theme.Text, false);
            c.DrawText(ft, new Point(axis.X - ft.Width - 8, y + rowH / 2 - ft.Height / 2));
            var barMax = dual ? call + put : put;
            // Value text is only drawn when rows are tall enough, 9 pixels or more, to fit it.
            if (!(rowH >= 9)) continue;
            var barText = Charting.Theme.Format(FmtCompact(barMax), 9, Charting.Theme.Text, false);
            c.DrawText(barText, new Point(axis.Right + 6, y + rowH / 2 - barText.Height / 2));
        }

        // Defaults to the centre of the top row when no adjacent pair of rows brackets the price.
        var atmY = axis.Top + rowH / 2;
        for (var i = 0; i + 1 < snap.Count; i++)
        {
            var a = snap[snap.Count - 1 - i].Strike;
            var b = snap[snap.Count - 2 - i].Strike;
            if (!(selected.Price <= a) || !(selected.Price >= b)) continue;
            // Interpolates between the two bracketing rows. With a = 105, b = 100, price 102, i =
            // 3 and rowH = 10, the line sits at Top + (3 + 0.6)·10 + 5 = Top + 41. The 1e-9 floor
            // avoids dividing by zero for equal strikes.
            atmY = axis.Top + (i + (a - selected.Price) / Math.Max(1e-9, a - b)) * rowH + rowH / 2;
            break;
        }

        c.DrawLine(Charting.Theme.Pen(Charting.Theme.Accent, 1, new DashStyle(new[] { 4d, 3d }, 0)), new Point(axis.X, atmY), new Point(axis.Right, atmY));
        CurrencyFormat.Text(c, StringTable.ajV() + selected.Price.ToString(StringTable.cl()), axis.Right - 70, atmY - 14, Charting.Theme.Accent, 9.5);
        var dualLabels = _selectedIvTenor == StringTable.rJ() || _selectedIvTenor == StringTable.aju();
        if (dualLabels)
            CurrencyFormat.Text(c, StringTable.ajv(), midX - 60, axis.Bottom + 2, Charting.Theme.Muted, 9);
    }

    /// <summary>
    /// Median positive gap between consecutive strikes. Strikes 95, 100, 105 and 110 give gaps 5,
    /// 5, 5 and a result of 5. With no positive gap it returns 1.
    /// </summary>
    private static double SnapWidth(List<OptionLeg> legs)
    {
        List<double> diffs = legs.Zip(legs.Skip(1), (a, b) => b.Strike - a.Strike).Where(x => x > 0).OrderBy(x => x).ToList();
        return diffs.Count > 0 ? diffs[diffs.Count / 2] : 1;
    }

    private void DrawHistory(DrawingContext c, Rect rect)
    {
        List<VolSample> samples = _trades.GetEventLog().ForSymbol(Symbol);
        // A line needs at least two points, so fewer samples show only a count message.
        if (samples.Count < 2)
        {
            CurrencyFormat.Text(c, $"{StringTable.ajW()}{samples.Count}{StringTable.ajw()}{Symbol}{StringTable.ajX()}", rect.X + 12, rect.Y + 12, Charting.Theme.Text, 11);
            return;
        }

        (string Title, Func<VolSample, double> Value, IBrush Color)[] rows =
        {
            (StringTable.aHD(), s => s.CallIv(), Charting.Theme.TextBright),
            (StringTable.ajx(), s => s.PutIv(), Charting.Theme.Up),
            (StringTable.ajY(), s => s.CallIvPercentile(), Charting.Theme.Accent),
            (StringTable.ajy(), s => s.PutIvPercentile(), Charting.Theme.Down),
            (StringTable.ajZ(), s => s.Skew(), Charting.Theme.Secondary)
        };
        var rowH = rect.Height / rows.Length;
        var minTs = samples[0].Timestamp();
        // Time runs from the first to the last sample. The +1 floor keeps TimeX from dividing by
        // zero when both timestamps match.
        var maxTs = Math.Max(samples[samples.Count - 1].Timestamp(), minTs + 1);
        for (var r = 0; r < rows.Length; r++)
        {
            var (title, value, color) = rows[r];
            var band = new Rect(rect.X, rect.Y + r * rowH, rect.Width, rowH);
            c.DrawLine(Charting.Theme.GridPen, new Point(0, band.Bottom - .5), new Point(rect.Width, band.Bottom - .5));
            var min = samples.Min(value);
            var max = samples.Max(value);
            // A flat series is widened by ±1 so ValueY does not divide by zero and the line sits
            // mid-band.
            if (max - min < 1e-9)
            {
                max += 1;
                min -= 1;
            }

            // A dashed zero line is drawn when a band's range crosses zero, skipping the top band.
            if (r > 0 && min < 0 && max > 0)
                c.DrawLine(Charting.Theme.Pen(Charting.Theme.Muted, 1, new DashStyle(new[] { 2d, 3d }, 0)), new Point(TimeX(minTs), ValueY(0)), new Point(TimeX(maxTs), ValueY(0)));
            var data = new StreamGeometry();
            using (StreamGeometryContext ctx = data.Open())
            {
                ctx.BeginFigure(new Point(TimeX(samples[0].Timestamp()), ValueY(value(samples[0]))), false);
                foreach (VolSample sample in samples.Skip(1))
                    ctx.LineTo(new Point(TimeX(sample.Timestamp()), ValueY(value(sample))));
                ctx.EndFigure(false);
            }

            c.DrawGeometry(null, Charting.Theme.Pen(color, 1.4, null), data);
            var cur = value(samples[samples.Count - 1]);
            var change = cur - value(samples[0]);
            // A positive or zero change gets a prefix string. The top band uses fixed decimals and
            // the others use compact magnitudes.
            CurrencyFormat.Text(c, $"{title}{StringTable.Jv()}{(r == 0 ? Fmt(cur, StringTable.cl()) : FmtCompact(cur))}{StringTable.XP()}{(change >= 0 ? StringTable.Ha() : StringTable.E())}{(r == 0 ? Fmt(change, StringTable.cl()) : FmtCompact(change))}{StringTable.ajz()}", rect.X + 8, band.Y + 3, color, 9.5);
            // Time labels for the start, midpoint and end are drawn only once, under the bottom
            // band. Timestamps are read as Unix milliseconds and shown in local time.
            if (r == rows.Length - 1)
            {
                foreach (var ts in new[] { minTs, (minTs + maxTs) / 2, maxTs })
                {
                    var local = DateTimeOffset.FromUnixTimeMilliseconds(ts).ToLocalTime();
                    CurrencyFormat.Text(c, local.ToString(StringTable.jF()), TimeX(ts) - 14, band.Bottom - 14, Charting.Theme.Muted, 9);
                }
            }

            // Maps a value into the band with a 6-pixel bottom margin and room left at the top for
            // the title.
            double ValueY(double v) => band.Bottom - 6 - (v - min) / (max - min) * (band.Height - 22);
        }

        double TimeX(long ts) => rect.X + 60 + (ts - minTs) / (double)(maxTs - minTs) * (rect.Width - 140);
    }

    /// <summary>
    /// The first market mode shows the chain, the second the exposure by strike and the third the
    /// volatility history; the other two show the exposure above the history.
    /// </summary>
    protected override void DrawContent(DrawingContext c)
    {
        // Cleared before drawing because DrawVol appends pills on each pass, and stale rectangles
        // would keep receiving clicks.
        _hits.Clear();
        var area = new Rect(Bounds.Size).Deflate(8);
        c.FillRectangle(Charting.Theme.Bg, new Rect(Bounds.Size));
        // This mode needs only the event log, so it is drawn before the chain lookup and works
        // without a chain.
        if (_timeframe == StringTable.dW())
        {
            DrawHistory(c, area);
            return;
        }
        var chain = _trades.GetPnl().GetChain(Symbol);
        if (chain == null)
        {
            // With no chain, shows a loading marker while the options request for the symbol is in
            // flight, otherwise the stored error or the placeholder.
            CurrencyFormat.Text(c, Symbol + StringTable.Ct() + (MarketDataClient.IsLoading("options/" + Uri.EscapeDataString(Symbol)) ? StringTable.aFN() : _trades.GetPnl().a(Symbol).Error ?? StringTable.FV()), area.X + 12, area.Y + 12, Charting.Theme.Text, 11);
            return;
        }
        if (_timeframe == StringTable.dT())
            DrawChain(c, area, chain, chain.Legs);
        else if (_timeframe == StringTable.du())
            DrawVol(c, area, chain, chain.Legs);
        else
        {
            // Fallback mode: the bar chart takes the top 55% and the history the remaining 45%.
            DrawVol(c, new Rect(area.X, area.Y, area.Width, area.Height * 0.55), chain, chain.Legs);
            DrawHistory(c, new Rect(area.X, area.Y + area.Height * 0.55, area.Width, area.Height * 0.45));
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        var p = e.GetPosition(this);
        // Only the first rectangle containing the point runs. Nothing happens when no rectangle
        // matches.
        foreach (var hit in _hits)
            if (hit.Hit.Contains(p))
            {
                hit.Action();
                InvalidateVisual();
                return;
            }
    }

    /// <summary>
    /// Shows the placeholder unless at least one of the pair is positive (NaN counts as not
    /// positive). Otherwise it formats the chosen value, even if that value itself is zero.
    /// </summary>
    internal static string FormatSignedPair(double first, double second, bool useFirst)
        => !(first > 0) && !(second > 0) ? StringTable.FV() : Fmt(useFirst ? first : second, StringTable.cl());
}
