/*
 * Immutable message records, each derived from Msg, for subscribing to symbols and for placing,
 * changing and cancelling orders; optional fields take defaults.
 */
namespace Flow.Protocol;

public sealed record Subscribe(
  string Query, int DepthLevels = 40, int HistoryMinutes = 0,
  int BarDays = 0, int DailyBars = 0, int LevelHours = 0,
  string Connection = null, int HtfDays = 0) : Msg;

public sealed record Unsubscribe(string Sym) : Msg;

public sealed record PlaceOrder(
  long ReqId, string Account, string Sym, int Side, OrdType Type,
  double Qty, double Price = 0, double TriggerPrice = 0,
  string Tag = null, int StopTicks = 0, int TargetTicks = 0) : Msg;

/// <summary>
/// Qty, Price and TriggerPrice are nullable and default to null, so a request can set only some of
/// them.
/// </summary>
public sealed record ModifyOrder(
  long ReqId, string OrderId, double? Qty = null, double? Price = null,
  double? TriggerPrice = null) : Msg;

public sealed record CancelOrder(long ReqId, string OrderId) : Msg;

public sealed record CancelAll(long ReqId, string Account, string Sym = null) : Msg;
