using Flow.Protocol;

namespace LorbeRio;

/// <summary>A detected big order: time of its first print (Unix ms), volume-weighted price, total volume, side (+1 buy, -1 sell).</summary>
internal sealed record BigTrade(long Ts, double Price, double Volume, int Direction);

/// <summary>
/// Joins same-side prints into orders: a print belongs to the open order when it is on the same side, comes less
/// than WindowMillis after the order's last print and keeps the order within MaxSpanTicks. An order is big when
/// its total reaches MinOrderVolume or one of its prints reaches SinglePrintVolume. Prints without a side are
/// ignored.
/// </summary>
internal sealed class SelvolorTradeDetector
{
    public double MinOrderVolume { get; set; }
    public double SinglePrintVolume { get; set; }
    public int WindowMillis { get; set; }
    public int MaxSpanTicks { get; set; }
    public double TickSize { get; set; }

    private int _side;
    private long _first, _last;
    private double _volume, _notional, _largest, _low, _high;

    /// <summary>Takes the next print; returns the order it closed when that one was big.</summary>
    public BigTrade? Offer(TradeTick t)
    {
        if (t.Side == 0 || !(t.Qty > 0))
            return null;
        if (_side == t.Side && t.Ts - _last < WindowMillis
            && Math.Max(_high, t.Px) - Math.Min(_low, t.Px) <= MaxSpanTicks * TickSize + TickSize * 1e-6)
        {
            _last = t.Ts;
            _volume += t.Qty;
            _notional += t.Px * t.Qty;
            _largest = Math.Max(_largest, t.Qty);
            _low = Math.Min(_low, t.Px);
            _high = Math.Max(_high, t.Px);
            return null;
        }
        var done = Sweep();
        _side = t.Side;
        _first = _last = t.Ts;
        _volume = _largest = t.Qty;
        _notional = t.Px * t.Qty;
        _low = _high = t.Px;
        return done;
    }

    /// <summary>Closes the open order; returns it when it was big.</summary>
    public BigTrade? Sweep()
    {
        if (_side == 0)
            return null;
        var big = _volume >= MinOrderVolume || _largest >= SinglePrintVolume
            ? new BigTrade(_first, _notional / _volume, _volume, _side)
            : null;
        _side = 0;
        return big;
    }
}
