/*
 * Data-only message records deriving from Msg, carrying bars, per-minute levels, quotes, order
 * book snapshots and account balances.
 */
namespace Flow.Protocol;

/// <summary>
/// BarMs defaults to 60000 when omitted, and each bar field comes as its own array.
/// </summary>
public sealed record BarHistory(string Sym, long[] Ts, double[] O, double[] H, double[] L, double[] C, double[] V, long BarMs = 60000) : Msg;
public sealed record MinuteLevels(string Sym, long[] Ts, double[] Px, double[] Ask, double[] Bid, bool Final) : Msg;
public sealed record QuoteTick(string Sym, long Ts, double Bid, double BidQty, double Ask, double AskQty) : Msg;
public sealed record BookSnapshot(string Sym, long Ts, Level[] Bids, Level[] Asks) : Msg;
/// <summary>
/// A value-type struct, so Bids and Asks hold price and quantity pairs inline.
/// </summary>
public readonly record struct Level(double Px, double Qty);
public sealed record AccountUpdate(string Account, string Name, double Balance, string Currency, double OpenPnl, double RealizedPnl) : Msg;
