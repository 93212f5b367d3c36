/*
 * Holds the protocol version and default port constants, plus the order type and order status
 * enums.
 */
using System.Text.Json.Serialization;

namespace Flow.Protocol;

public static class ProtocolInfo
{
    public const int Version = 1;
    public const int DefaultPort = 47011;
}

public enum OrdType { Market, Limit, Stop, StopLimit }
public enum OrdStatus { Working, PartiallyFilled, Filled, Cancelled, Rejected, Inactive, Unknown }
