using System.Diagnostics;
using Flow.Protocol;
using LorbeRio;

namespace Analysis;

/// <summary>
/// The bridges on the platform's charts and the one BridgeHost they share. The first bridge to register starts the
/// host with its inputs (port, token, risk limits, book interval, root aliases); the host stops when the last
/// bridge leaves. The newest bridge for a key comes first, so it is the one that publishes.
/// </summary>
internal static class BridgeRegistry
{
    private static readonly object Gate = new();
    private static readonly List<SelvolorBridge> Bridges = new();
    private static BridgeBackend? _backend;
    private static BridgeHost? _host;
    private static string _lastError = "";

    public static void Log(string s) => Trace.WriteLine(s);

    public static BridgeBackend? Current() { lock (Gate) return _backend; }

    public static SelvolorBridge[] All() { lock (Gate) return Bridges.ToArray(); }

    public static string LastError() => _lastError;

    /// <summary>The number of terminals connected to the host.</summary>
    public static int ConnectionState() => _host?.ClientCount ?? 0;

    public static bool Register(SelvolorBridge bridge)
    {
        BridgeBackend backend;
        lock (Gate)
        {
            if (_backend == null)
            {
                var be = new BridgeBackend(bridge.BookIntervalMs, bridge.RootAliases);
                BridgeHost? host = null;
                try
                {
                    host = new BridgeHost(be, bridge.Port, bridge.Token, Log);
                    host.Risk.MaxOrderQty = bridge.MaxOrderQty;
                    host.Risk.MaxPositionQty = bridge.MaxPositionQty;
                    be.Start(host);
                    host.Start();
                }
                catch (Exception ex)
                {
                    be.Dispose();
                    _ = host?.DisposeAsync();
                    // retried on later bars: a lasting failure is logged once
                    if (_lastError != ex.Message)
                        Log(ex.Message);
                    _lastError = ex.Message;
                    return false;
                }
                _backend = be;
                _host = host;
                _lastError = "";
            }
            backend = _backend;
            bridge.Key = backend.ResolveSymbol(bridge.Code);
            Bridges.Remove(bridge);
            Bridges.Insert(0, bridge);
        }
        backend.PublishBridge(bridge);
        return true;
    }

    public static void Unregister(SelvolorBridge bridge)
    {
        BridgeBackend? backend;
        BridgeHost? host = null;
        lock (Gate)
        {
            if (!Bridges.Remove(bridge))
                return;
            backend = _backend;
            if (Bridges.Count == 0)
            {
                host = _host;
                _host = null;
                _backend = null;
            }
        }
        backend?.LogBridgeEvent(bridge);
        if (host != null)
        {
            backend?.Dispose();
            host.DisposeAsync().AsTask().Wait(5000);
        }
    }
}
