/*
 * Runs a Flow Terminal bridge inside the platform as a strategy, configured through the input
 * parameters. On run it rejects a blank or placeholder token, then builds the Quantower backend
 * and the bridge host, copies the order-size and position limits into the host's risk settings,
 * links the backend to the host and starts listening. Stopping, removing or a failed start all go
 * through one teardown that disposes both objects and forgets them.
 */
using System.Net.Sockets;
using TradingPlatform.BusinessLayer;

namespace Flow.Bridge;

/// <summary>
/// Quantower strategy that mounts a Flow Terminal bridge inside the running platform:
/// streams trades, order-book snapshots and order updates to the terminal and executes
/// the terminal's order commands through the platform itself. Stop the strategy to take
/// the bridge down.
/// </summary>
public sealed class FlowBridgeStrategy : Strategy
{
    [InputParameter("Port", 10, 1024, 65535, 1, 0)]
    public int Port { get; set; } = Flow.Protocol.ProtocolInfo.DefaultPort;

    [InputParameter("Token (same as terminal settings)", 20)]
    public string Token { get; set; } = "change-me";

    [InputParameter("Max qty per order", 30, 1, 100, 1, 0)]
    public int MaxOrderQty { get; set; } = 2;

    [InputParameter("Max position (contracts)", 40, 1, 100, 1, 0)]
    public int MaxPositionQty { get; set; } = 2;

    [InputParameter("Book publish interval (ms)", 50, 25, 2000, 25, 0)]
    public int BookIntervalMs { get; set; } = 100;

    [InputParameter("Preferred data connection (name contains, blank = any)", 60)]
    public string DataConnection { get; set; } = "";

    [InputParameter("Root aliases (canonical=vendor, e.g. CQG roots)", 70)]
    public string RootAliases { get; set; } = "NQ=ENQ,ES=EP,CL=CLE,GC=GCE,SI=SIE,HG=CPE,NG=NGE,ZN=TYA,ZF=FVA,ZT=TUA,ZB=USA,6E=EU6,6J=JY6,6B=BP6,6A=DA6,6C=CA6,YM=YM,RTY=RTY,MGC=MGC,MCL=MCLE";

    private Flow.Protocol.BridgeHost? _host;
    private QuantowerBackend? _backend;

    public FlowBridgeStrategy()
    {
        Name = "Flow Terminal Bridge";
        Description = "Streams trades/book/orders to the Flow Terminal and executes its order commands.";
    }

    protected override void OnRun()
    {
        // The default "change-me" counts as unset, so the bridge never listens with the shipped
        // token.
        if (string.IsNullOrWhiteSpace(Token) || Token == "change-me")
        {
            Log("Set a Token first (any long random string) and put the same one in the terminal's settings.",
                StrategyLoggingLevel.Error);
            Stop();
            return;
        }
        try
        {
            _backend = new QuantowerBackend(m => Log(m), BookIntervalMs, DataConnection, RootAliases);
            _host = new Flow.Protocol.BridgeHost(_backend, Port, Token, m => Log(m));
            // Limits go into the host before Start, so the host is already running with the
            // configured values from its first accepted command.
            _host.Risk.MaxOrderQty = MaxOrderQty;
            _host.Risk.MaxPositionQty = MaxPositionQty;
            // The backend must exist before the host, which takes it in its constructor, and is
            // only wired back to that host afterwards.
            _backend.Attach(_host);
            _host.Start();
            Log($"Flow bridge up on 127.0.0.1:{Port} (max order {MaxOrderQty}, max position {MaxPositionQty})");
        }
        catch (Exception e)
        {
            Log("Bridge failed to start: " + e.Message, StrategyLoggingLevel.Error);
            // Shutdown runs here as well as from OnStop; a second call finds null fields and does
            // nothing.
            Shutdown();
            Stop();
        }
    }

    protected override void OnStop() => Shutdown();
    protected override void OnRemove() => Shutdown();

    /// <summary>
    /// Each dispose swallows its own error so one failure cannot skip the other, and the host wait
    /// is capped at 2000 ms so stopping cannot hang on it.
    /// </summary>
    private void Shutdown()
    {
        try { _backend?.Dispose(); } catch { }
        try { _host?.DisposeAsync().AsTask().Wait(2000); } catch { }
        _backend = null;
        _host = null;
    }
}
