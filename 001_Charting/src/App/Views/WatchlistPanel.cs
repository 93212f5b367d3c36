/*
 * Draws one 52 px row per watchlist symbol, starting 28 px down, reading each quote and last price
 * under the shared state lock. It records in _marketDataCache when each symbol's quote last
 * changed, which dims stale rows and draws the gaps between changes as bars. WatchlistRowAt maps
 * pointer positions back to rows with the same constants as DrawContent, so the two must match.
 * Clicking raises RaiseRefreshed with the clicked symbol, and hovering shades a row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Controls;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Charting;

namespace App.Views;

public sealed class WatchlistPanel : SafeRenderControl
{
    private readonly TradeManager _mw;
    private int? _hoverRow;
    /// <summary>
    /// Per symbol: when a bid or ask change was last seen, the values seen then, and up to 30 gaps
    /// between changes in milliseconds.
    /// </summary>
    private readonly Dictionary<string, (DateTime updatedUtc, double? bid, double? ask, double[] latencyHistory)> _marketDataCache = new();

    public WatchlistPanel(TradeManager mw)
    {
        _mw = mw;
        ClipToBounds = true;
    }

    private int WatchlistRowAt(Point p)
    {
        const double rowTop = 28;
        const double rowH = 52;
        // Floor makes points above the first row negative. Example: y 100 gives 72 / 52 ≈ 1.38, so
        // row 1; callers check the range.
        return (int)Math.Floor((p.Y - rowTop) / rowH);
    }

    /// <summary>
    /// One row per watchlist symbol, laid out as WatchlistRowAt reads it: symbol, last price, bid and
    /// ask, and the gaps between the latest quote updates; the selected and hovered rows are shaded.
    /// </summary>
    protected override void DrawContent(DrawingContext context)
    {
        const double rowTop = 28;
        const double rowH = 52;
        var bounds = Bounds;
        context.FillRectangle(Charting.Theme.Panel, new Rect(bounds.Size));
        var list = _mw.GetSettings().Watchlist;
        string? current = _mw.CurrentSymbol;
        var now = DateTime.UtcNow;
        // Rows stop once one would start below the visible height.
        for (int i = 0; i < list.Count && rowTop + i * rowH < bounds.Height; i++)
        {
            string sym = list[i];
            var row = new Rect(0, rowTop + i * rowH, bounds.Width, rowH);
            var instrument = _mw.ResolveInstrument(sym);
            double? bid = null, ask = null;
            double last = 0;
            if (instrument != null)
            {
                // Bid, ask and last are read under one lock, so they come from the same state.
                lock (_mw.GetState().SyncRoot)
                {
                    bid = instrument.GetQuote()?.Bid;
                    ask = instrument.GetQuote()?.Ask;
                    last = instrument.GetLastPrice();
                }
            }
            // A changed quote restamps the row and adds the gap since the previous one (ms), keeping
            // the last 30 gaps.
            _marketDataCache.TryGetValue(sym, out var cached);
            // A missing entry reads as a default tuple with null history, which marks a first
            // sighting. Changes are only noticed when a redraw happens.
            if (cached.latencyHistory == null || cached.bid != bid || cached.ask != ask)
            {
                // A first sighting records a gap of 0. After that, a change 250 ms after the
                // previous one appends 250, and only the latest 30 gaps are kept.
                var history = (cached.latencyHistory ?? Array.Empty<double>()).Append(cached.latencyHistory == null ? 0 : (now - cached.updatedUtc).TotalMilliseconds).TakeLast(30).ToArray();
                _marketDataCache[sym] = cached = (now, bid, ask, history);
            }

            // Selection compares the resolved instrument's symbol with the current symbol, not the
            // list entry itself.
            bool selected = instrument != null && instrument.GetInfo().Sym == current;
            if (selected) context.FillRectangle(Charting.Theme.Selected, row);
            else if (_hoverRow == i) context.FillRectangle(Charting.Theme.Hover, row);
            context.DrawLine(Charting.Theme.GridPen, new Point(0, row.Bottom - .5), new Point(bounds.Width, row.Bottom - .5));
            // A quote older than five seconds is shown dimmed.
            IBrush textBrush = (now - cached.updatedUtc).TotalSeconds > 5 ? Charting.Theme.Dim : Charting.Theme.Text;
            context.DrawText(Charting.Theme.FormatText(sym, 12.5, textBrush, true), new Point(12, row.Y + 7));
            // The last price is shown only when positive.
            if (last > 0)
            {
                var lastText = Charting.Theme.FormatText(last.ToString(App.Resources.StringTable.QV()), 12.5, textBrush, true);
                context.DrawText(lastText, new Point(row.Right - 12 - lastText.Width, row.Y + 7));
            }
            // Bid and ask are drawn only when both exist.
            if (bid is { } b && ask is { } a)
            {
                context.DrawText(Charting.Theme.FormatText(b.ToString(App.Resources.StringTable.QV()), 10.5, Charting.Theme.Buy), new Point(12, row.Y + 29));
                var askText = Charting.Theme.FormatText(a.ToString(App.Resources.StringTable.QV()), 10.5, Charting.Theme.Sell);
                context.DrawText(askText, new Point(row.Right - 12 - askText.Width, row.Y + 29));
            }
            // The update gaps as small bars between bid and ask.
            double maxGap = Math.Max(1, cached.latencyHistory.DefaultIfEmpty(0).Max());
            // The Math.Max floor of 1 keeps all-zero gaps from dividing by zero, and the largest
            // gap is 12 px tall. Thirty bars 3 px apart span 90 px, centred on the row from width
            // / 2 - 45.
            double barsLeft = row.Width / 2 - 45;
            for (int k = 0; k < cached.latencyHistory.Length; k++)
            {
                double h = 12 * cached.latencyHistory[k] / maxGap;
                context.FillRectangle(Charting.Theme.Faint, new Rect(barsLeft + k * 3, row.Y + 42 - h, 2, Math.Max(1, h)));
            }
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        var idx = WatchlistRowAt(e.GetPosition(this));
        // Only rows inside the list raise a refresh; a click still triggers a redraw.
        if (idx >= 0 && idx < _mw.GetSettings().Watchlist.Count)
            _mw.RaiseRefreshed(_mw.GetSettings().Watchlist[idx]);
        InvalidateVisual();
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        // The index may fall outside the list, and then no row is shaded.
        _hoverRow = WatchlistRowAt(e.GetPosition(this));
        InvalidateVisual();
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        _hoverRow = null;
        InvalidateVisual();
    }
}
