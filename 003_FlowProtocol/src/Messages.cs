/*
 * Defines the message records exchanged on the wire and a shared JSON codec that turns any Msg
 * into one camelCase JSON string and back, plus Unix-millisecond timestamp helpers. Decode returns
 * null instead of throwing, so callers must null-check its result.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Flow.Protocol;

public sealed record OrderUpdate(string OrderId, string Account, string Sym, int Side, OrdType Type,
    OrdStatus Status, double Qty, double Filled, double Price, double TriggerPrice, double AvgFill, long Ts) : Msg {
    /// <summary>
    /// JsonIgnore keeps this derived flag out of encoded messages, so it is recomputed from Status
    /// on each side.
    /// </summary>
    [JsonIgnore] public bool IsLive => Status is OrdStatus.Working or OrdStatus.PartiallyFilled or OrdStatus.Inactive;
}
public sealed record PositionUpdate(string Account, string Sym, double Qty, double AvgPx, double OpenPnl, long Ts) : Msg;
public sealed record Fill(string Account, string Sym, string OrderId, int Side, double Qty, double Px, long Ts) : Msg;

/// <summary>
/// OrderId defaults to null, and WhenWritingNull then omits it from the JSON entirely.
/// </summary>
public sealed record CommandResult(long ReqId, bool Ok, string Message, string OrderId = null) : Msg;
public sealed record BridgeLog(string Level, string Text) : Msg;
public sealed record Pong(long Ts) : Msg;

public static class Wire {
    public static readonly JsonSerializerOptions Json = new() {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals, // NaN/∞ round-trip
    };

    public static string Encode(Msg m) => JsonSerializer.Serialize(m, Json);
    public static Msg Decode(string line) {
        if (string.IsNullOrWhiteSpace(line)) return null;
        // Any deserialization exception is swallowed and reported as null, the same as blank
        // input.
        try { return JsonSerializer.Deserialize<Msg>(line, Json); } catch { return null; }
    }

    public static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    /// <summary>
    /// SpecifyKind relabels without converting, so a Local 10:00 is encoded as 10:00 UTC.
    /// </summary>
    public static long ToMs(DateTime utc) => new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
}
