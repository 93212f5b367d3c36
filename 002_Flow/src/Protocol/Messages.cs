// Flow Bridge wire protocol: order states, order types and connection defaults shared by
// both ends of the connection.
using System;
using System.Text.Json.Serialization;

namespace Flow.Protocol
{
    /// <summary>
    /// Members are serialized by declared order unless configured otherwise, so append new states
    /// at the end.
    /// </summary>
    public enum OrdStatus { Working, PartiallyFilled, Filled, Cancelled, Rejected, Inactive, Unknown }
    public enum OrdType { Market, Limit, Stop, StopLimit }

    public static class ProtocolInfo
    {
        /// <summary>
        /// Version of this wire protocol, shared by both ends of the connection.
        /// </summary>
        public const int Version = 1;
        public const int DefaultPort = 47011;
    }
}
