namespace Flow.Protocol;

/// <summary>An account as advertised in Welcome.</summary>
public sealed record AccountRef(string Id, string Name, string Connection);

/// <summary>Sent on connect.</summary>
public sealed record Welcome(int Protocol, string Bridge, AccountRef[] Accounts,
                             double MaxOrderQty, double MaxPositionQty) : Msg;

/// <summary>Contract metadata for a single symbol.</summary>
public sealed record SymbolInfo(string Sym, string Name, string Description,
                                double TickSize, double TickValue, string Connection) : Msg;

/// <summary>
/// Side is an integer code; the shown code defines no meaning for its values.
/// </summary>
public sealed record TradeTick(string Sym, long Ts, double Px, double Qty, int Side) : Msg;

/// <summary>
/// Ts, Px, Qty and Side are parallel arrays indexed per trade; Final marks the last batch for Sym.
/// </summary>
public sealed record TradeHistory(string Sym, long[] Ts, double[] Px, double[] Qty, int[] Side, bool Final) : Msg;
