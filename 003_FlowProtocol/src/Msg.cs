/*
 * Two immutable message records, both deriving from Msg.
 */
namespace Flow.Protocol;

/// <summary>
/// Sym is optional and defaults to null when omitted.
/// </summary>
public sealed record Flatten(long ReqId, string Account, string? Sym = null) : Msg;

public sealed record Ping(long Ts) : Msg;
