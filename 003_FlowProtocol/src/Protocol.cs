/*
 * Defines the JSON wire model used in both directions: every message derives from the abstract
 * record Msg, and System.Text.Json writes and reads a "t" property whose short tag, such as
 * "place" or "fill", selects the concrete record type. Adding a message means adding its record
 * plus a JsonDerivedType attribute with a unique tag.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Flow.Protocol;

/// <summary>
/// Wire messages: one polymorphic <see cref="Msg"/> model, discriminated by the "t" property. It carries
/// both commands (subscribe/orders) and market/account updates.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "t")]
[JsonDerivedType(typeof(Hello), "hello")]
[JsonDerivedType(typeof(Subscribe), "sub")]
[JsonDerivedType(typeof(Unsubscribe), "unsub")]
[JsonDerivedType(typeof(PlaceOrder), "place")]
[JsonDerivedType(typeof(ModifyOrder), "modify")]
[JsonDerivedType(typeof(CancelOrder), "cancel")]
[JsonDerivedType(typeof(CancelAll), "cancelAll")]
[JsonDerivedType(typeof(Flatten), "flatten")]
[JsonDerivedType(typeof(Ping), "ping")]
[JsonDerivedType(typeof(Welcome), "welcome")]
[JsonDerivedType(typeof(SymbolInfo), "symbol")]
[JsonDerivedType(typeof(TradeTick), "trade")]
[JsonDerivedType(typeof(TradeHistory), "history")]
[JsonDerivedType(typeof(BarHistory), "bars")]
[JsonDerivedType(typeof(MinuteLevels), "levels")]
[JsonDerivedType(typeof(QuoteTick), "quote")]
[JsonDerivedType(typeof(BookSnapshot), "book")]
[JsonDerivedType(typeof(AccountUpdate), "account")]
[JsonDerivedType(typeof(OrderUpdate), "order")]
[JsonDerivedType(typeof(PositionUpdate), "position")]
[JsonDerivedType(typeof(Fill), "fill")]
[JsonDerivedType(typeof(CommandResult), "result")]
[JsonDerivedType(typeof(BridgeLog), "log")]
[JsonDerivedType(typeof(Pong), "pong")]
public abstract record Msg;
/// <summary>
/// Handshake that must open every connection; BridgeHost compares Token in constant time against
/// its secret and accepts only Protocol 1, otherwise closing the connection.
/// </summary>
public sealed record Hello(string Token, string Client, int Protocol = 1) : Msg;
