using System.Net;
using System.Net.Sockets;

namespace Flow.Protocol;

/// <summary>
/// Validates order commands before they reach the backend: side, whole positive quantity, per-order cap,
/// required prices, and the resulting position against <see cref="MaxPositionQty"/>.
/// </summary>
public sealed class RiskGuard
{
    public double MaxOrderQty { get; set; } = 2;
    public double MaxPositionQty { get; set; } = 2;

    /// <summary>Returns null when the order may go, otherwise the reason it is refused.</summary>
    public string? Check(PlaceOrder p, double position, double workingBuy, double workingSell)
    {
        if (p.Side != 1 && p.Side != -1) return "side must be +1 or -1";
        // NaN fails "Qty > 0", so a non-numeric quantity is refused here rather than slipping past
        // the later comparisons.
        if (!(p.Qty > 0) || p.Qty != Math.Floor(p.Qty)) return "qty must be a positive whole number";
        if (p.Qty > MaxOrderQty) return $"qty {p.Qty} > max order qty {MaxOrderQty}";
        bool needsPrice = p.Type is OrdType.Limit or OrdType.StopLimit;
        if (needsPrice && !(p.Price > 0)) return "limit price required";
        bool needsTrigger = p.Type is OrdType.Stop or OrdType.StopLimit;
        if (needsTrigger && !(p.TriggerPrice > 0)) return "trigger price required";

        // Working orders on the same side count as already filled.
        double working = p.Side > 0 ? workingBuy : workingSell;
        // Example: long 1 with 1 buy working, a new buy of 1 gives 1 + (1 + 1) = 3, which the
        // default max of 2 refuses.
        double after = position + p.Side * (p.Qty + working);
        // An order on the opposite side may pass even when the limit is already exceeded, as long
        // as it and its working orders cannot flip the position. Short 3, buy 2 with 1 working: 3
        // <= 3, so it is allowed.
        bool reducing = position != 0 && Math.Sign(p.Side) != Math.Sign(position) && p.Qty + working <= Math.Abs(position);
        if (!reducing && Math.Abs(after) > MaxPositionQty)
            return $"would allow position {after:+0;-0} > max {MaxPositionQty}";
        return null;
    }

    /// <summary>
    /// Only the per-order cap is applied to a modify; position and working exposure are not
    /// rechecked here.
    /// </summary>
    public string? CheckModify(double newQty) =>
        newQty > MaxOrderQty ? $"qty {newQty} > max order qty {MaxOrderQty}" : null;
}

/// <summary>
/// Loopback TCP server for the bridge. It binds to 127.0.0.1 and additionally refuses non-loopback peers;
/// every connection must open with an authenticated Hello before any other message is honored.
/// </summary>
public sealed class BridgeHost : IAsyncDisposable
{
    private readonly IBridgeBackend _backend;
    private readonly string _token;
    private readonly Action<string> _log;
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Holds only connections that completed Hello, so Broadcast never reaches an unauthenticated
    /// peer. Guarded by _gate.
    /// </summary>
    private readonly List<LineConnection> _clients = new();
    private readonly object _gate = new();
    private Task? _accept;

    // Serializes Subscribe: one at a time.
    private readonly SemaphoreSlim _subGate = new(1, 1);

    public int Port { get; }
    /// <summary>
    /// Counts authenticated clients only; connections still awaiting Hello are not included.
    /// </summary>
    public int ClientCount { get { lock (_gate) return _clients.Count; } }

    /// <summary>Order and position limits enforced before any order reaches the backend.</summary>
    public RiskGuard Risk { get; } = new();

    public BridgeHost(IBridgeBackend backend, int port, string token, Action<string> log)
    {
        if (string.IsNullOrWhiteSpace(token)) throw new ArgumentException("token required", nameof(token));
        _backend = backend; _token = token; _log = log;
        _listener = new TcpListener(IPAddress.Loopback, port);
        Port = port;
    }

    public void Start()
    {
        _listener.Start();
        _accept = Task.Run(AcceptLoop);
        _log($"listening on 127.0.0.1:{Port}");
    }

    /// <summary>Fan a participant's broadcast out to every connected local client.</summary>
    public void Broadcast(Msg m)
    {
        LineConnection[] snap;
        // The snapshot is taken so that Send runs outside the lock, and a Closed handler that
        // removes a client cannot deadlock or change the list mid-loop.
        lock (_gate) snap = _clients.ToArray();
        foreach (var c in snap) c.Send(m);
    }

    private async Task AcceptLoop()
    {
        while (!_cts.IsCancellationRequested)
        {
            TcpClient tcp;
            try { tcp = await _listener.AcceptTcpClientAsync(_cts.Token).ConfigureAwait(false); }
            catch (Exception) { if (_cts.IsCancellationRequested) break; continue; }
            // Loopback-only: a non-local peer must never be able to drive the port, whatever the bind address.
            if (tcp.Client.RemoteEndPoint is IPEndPoint rep && !IPAddress.IsLoopback(rep.Address))
            {
                tcp.Close(); continue;
            }
            var conn = new LineConnection(tcp);
            // Per-connection flag captured by the Received closure; each connection authenticates
            // on its own.
            bool authed = false;
            conn.Received += m =>
            {
                if (!authed)
                {
                    // First message on a fresh connection MUST be the Hello handshake. Authenticate
                    // the shared secret and the protocol version; nothing else is honored until this succeeds.
                    // The Welcome carries the CURRENT risk limits, which are mutable.
                    if (m is Hello h && FixedTimeEquals(h.Token, _token) && h.Protocol == 1)
                    {
                        authed = true;
                        // The Welcome must come before the snapshot, and the client is added to
                        // _clients only after both are sent. Adding it earlier could let
                        // broadcasts reach it before its handshake data.
                        conn.Send(_backend.BuildWelcome() with { MaxOrderQty = Risk.MaxOrderQty, MaxPositionQty = Risk.MaxPositionQty });
                        _backend.SendSnapshot(conn.Send);
                        lock (_gate) _clients.Add(conn);
                        _log($"client connected: {h.Client}");
                    }
                    else
                    {
                        // A Hello with the right token but a wrong protocol is logged as a
                        // protocol mismatch. Every other failure, including a non-Hello first
                        // message, is logged as a bad token.
                        _log(m is Hello bh && bh.Protocol != 1
                            ? $"rejected client: protocol {bh.Protocol} != 1"
                            : "rejected client: bad token");
                        conn.Close("unauthorised");
                    }
                    // The handshake message itself is never passed to Handle.
                    return;
                }
                Handle(conn, m);
            };
            conn.Closed += reason =>
            {
                lock (_gate) _clients.Remove(conn);
                _log($"client disconnected ({reason})");
            };
            // Not awaited, so the accept loop can go on to the next client at once.
            conn.RunReaderAsync();
        }
    }

    private void Handle(LineConnection conn, Msg m)
    {
        try
        {
            switch (m)
            {
                case Ping pg:
                    conn.Send(new Pong(pg.Ts));
                    break;
                case Subscribe s:
                    // Runs off the reader so a slow backend subscribe does not block Ping or order
                    // handling on this connection.
                    _ = Task.Run(async () =>
                    {
                        await _subGate.WaitAsync().ConfigureAwait(false);
                        try
                        {
                            // Every client-supplied size is clamped so one request cannot ask the
                            // backend for unbounded depth or history. For example, DepthLevels 0
                            // becomes 1.
                            var info = _backend.Subscribe(s.Query, Math.Clamp(s.DepthLevels, 1, 200), Math.Clamp(s.HistoryMinutes, 0, 1440), Math.Clamp(s.BarDays, 0, 30), Math.Clamp(s.DailyBars, 0, 5000), Math.Clamp(s.LevelHours, 0, 168), s.Connection, Math.Clamp(s.HtfDays, 0, 400));
                            if (info != null)
                                Broadcast(info);
                            else
                                conn.Send(new BridgeLog("error", "symbol not found: " + s.Query));
                        }
                        catch (Exception ex)
                        {
                            conn.Send(new BridgeLog("error", $"subscribe {s.Query}: {ex.Message}"));
                        }
                        finally { _subGate.Release(); }
                    });
                    break;
                case Unsubscribe u:
                    _backend.Unsubscribe(u.Sym);
                    break;
                case PlaceOrder po:
                    // The risk guard checks the order against the account's CURRENT net position + working
                    // orders before it is placed.
                    var (pos, bQty, sQty) = _backend.Exposure(po.Account, po.Sym);
                    var guard = Risk.Check(po, pos, bQty, sQty);
                    conn.Send(guard == null ? _backend.Place(po) : new CommandResult(po.ReqId, false, "risk: " + guard, null));
                    break;
                case ModifyOrder mo:
                    var riskM = mo.Qty is double nq ? Risk.CheckModify(nq) : null;
                    conn.Send(riskM == null ? _backend.Modify(mo) : new CommandResult(mo.ReqId, false, "risk: " + riskM, null));
                    break;
                case CancelOrder co:
                    conn.Send(_backend.Cancel(co));
                    break;
                case CancelAll ca:
                    conn.Send(_backend.CancelAll(ca));
                    break;
                case Flatten fl:
                    conn.Send(_backend.Flatten(fl));
                    break;
            }
        }
        catch (Exception ex)
        {
            // A handler fault must not kill the reader loop: report it.
            long reqId = m switch
            { PlaceOrder p => p.ReqId, ModifyOrder mo => mo.ReqId, CancelOrder c => c.ReqId, CancelAll c => c.ReqId, Flatten f => f.ReqId, _ => 0 };
            conn.Send(reqId != 0
                ? new CommandResult(reqId, false, "bridge error: " + ex.Message, null)
                : new BridgeLog("error", ex.Message));
            _log("handler error: " + ex);
        }
    }

    // The token is a shared SECRET: never compare it with a short-circuiting operator (a timing side channel
    // could leak it byte-by-byte). Constant-time, and length-independent.
    private static bool FixedTimeEquals(string a, string b)
    {
        // A null token becomes empty bytes, so a Hello with no token is compared rather than
        // throwing.
        var ba = System.Text.Encoding.UTF8.GetBytes(a ?? "");
        var bb = System.Text.Encoding.UTF8.GetBytes(b ?? "");
        // This length check can return early and reveal only whether the lengths match; the byte
        // comparison itself runs in constant time.
        return ba.Length == bb.Length && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(ba, bb);
    }

    public async ValueTask DisposeAsync()
    {
        // Cancel first so that the accept loop's exception path breaks instead of continuing once
        // the listener stops.
        _cts.Cancel();
        try { _listener.Stop(); } catch { }
        LineConnection[] snap;
        // Clearing under the lock means later Closed handlers remove nothing and Broadcast sends
        // to nobody.
        lock (_gate) { snap = _clients.ToArray(); _clients.Clear(); }
        foreach (var c in snap) await c.DisposeAsync().ConfigureAwait(false);
        // The accept task is awaited last, after the listener stop has unblocked it. Its faults
        // are ignored during shutdown.
        if (_accept != null) { try { await _accept.ConfigureAwait(false); } catch { } }
        _cts.Dispose();
    }
}
