using System;
using System.Collections.Generic;
using App.Controls;
using Avalonia;
using Avalonia.Input;
using Charting;

namespace App.Views;

public sealed class WatchlistPanel : SafeRenderControl
{
    private readonly TradeManager _mw;
    private int? _hoverRow;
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
        // Floor makes points above the first row come out negative, so callers must bounds-check;
        // with rows starting at 28 and 52 high, y = 100 gives row 1.
        return (int)Math.Floor((p.Y - rowTop) / rowH);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        var idx = WatchlistRowAt(e.GetPosition(this));
        // Clicks outside the list rows select nothing but still repaint.
        if (idx >= 0 && idx < _mw.GetSettings().Watchlist.Count)
            _mw.RaiseRefreshed(_mw.GetSettings().Watchlist[idx]);
        InvalidateVisual();
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        // The hover row is stored unchecked and can point past the list or be negative.
        _hoverRow = WatchlistRowAt(e.GetPosition(this));
        InvalidateVisual();
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        _hoverRow = null;
        InvalidateVisual();
    }
}
