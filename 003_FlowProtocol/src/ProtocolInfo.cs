/*
 * Shared protocol constants, the version and default TCP port, plus the order status and type
 * enumerations.
 */
namespace Flow.Protocol;

public static class ProtocolInfo
{
    public const int Version = 1;
    public const int DefaultPort = 47011;
}

public enum OrdStatus
{
    Working = 0,
    PartiallyFilled,
    Filled,
    Cancelled,
    Rejected,
    Inactive,
    Unknown
}

public enum OrdType
{
    Market = 0,
    Limit,
    Stop,
    StopLimit
}
