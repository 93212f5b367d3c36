using System.Net;
using App.Resources;
using Flow.Core;
using Flow.Protocol;

namespace Charting;

/// <summary>
/// The terminal's side of the bridge protocol (also named BridgeClient): keeps one link to a
/// BridgeHost, opens it with Hello, subscribes the symbols it was given, sends order commands and
/// applies every incoming message to the AccountState. A broken link is reopened.
/// </summary>
public sealed class OrderRouter : IAsyncDisposable, IDisposable
{
    private readonly AccountState _state;
    private readonly Action<Msg> _received;
    private readonly object _gate = new();
    private readonly List<string> _symbols = new();
    private CancellationTokenSource _cts;
    private Task _loop;
    private LineConnection _conn;
    private volatile LinkStatus _status = LinkStatus.Disconnected;
    private string _endpoint = StringTable.E();
    private long _reqId;
    private int _depth = 40, _historyMinutes, _barDays, _dailyBars, _levelHours, _htfDays;
    private string _connection;

    /// <param name="received">Called with each message after it was applied to the state.</param>
    public OrderRouter(AccountState state, Action<Msg> received = null)
    {
        _state = state;
        _received = received;
    }
    public LinkStatus GetLinkStatus() => _status;

    /// <summary>Where the link goes, host:port.</summary>
    public string GetEndpoint() => _endpoint;

    /// <summary>
    /// Opens the link to a bridge and keeps it open. A bridge accepts loopback peers only, so a host
    /// that is not an IP address (a name, or an unset setting) is taken as this machine. The task
    /// ends once the link is up or its first attempt has failed.
    /// </summary>
    public Task ConnectAsync(string host, int port, string token)
    {
        var address = IPAddress.TryParse(host, out var ip) ? ip : IPAddress.Loopback;
        _endpoint = $"{address}:{port}";
        var cts = new CancellationTokenSource();
        var ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_gate)
        {
            _cts?.Cancel();
            _cts = cts;
            _loop = Task.Run(() => RunAsync(address.ToString(), port, token, ready, cts.Token));
        }
        return ready.Task;
    }

    /// <summary>Closes the link and waits for it to end.</summary>
    public async Task DisconnectAsync()
    {
        Task loop;
        lock (_gate)
        {
            _cts?.Cancel();
            _conn?.Close("closed");
            loop = _loop;
            _loop = null;
        }
        if (loop != null) { try { await loop.ConfigureAwait(false); } catch { } }
        _status = LinkStatus.Disconnected;
    }

    private async Task RunAsync(string host, int port, string token, TaskCompletionSource ready, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            _status = LinkStatus.Connecting;
            LineConnection conn;
            try { conn = await LineConnection.ConnectAsync(host, port, ct).ConfigureAwait(false); }
            catch (Exception ex)
            {
                if (ct.IsCancellationRequested) break;
                _status = LinkStatus.Disconnected;
                ready.TrySetResult();
                _state.Log(StringTable.Nq(), $"{_endpoint}: {ex.Message}");
                await Delay(2000, ct);
                continue;
            }
            var closed = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            bool welcomed = false;
            conn.Received += m =>
            {
                if (m is Welcome)
                {
                    welcomed = true;
                    _state.Reset();
                }
                _state.Apply(m);
                if (m is Welcome)
                {
                    _status = LinkStatus.Connected;
                    foreach (var sym in Symbols()) Send(SubscribeFor(sym));
                    ready.TrySetResult();
                }
                else if (m is CommandResult r && !r.Ok)
                    _state.Log(StringTable.Nq(), r.Message);
                _received?.Invoke(m);
            };
            conn.Closed += reason => closed.TrySetResult(reason);
            lock (_gate) _conn = conn;
            _ = conn.RunReaderAsync();
            conn.Send(new Hello(token, nameof(Charting), ProtocolInfo.Version));
            string why;
            using (ct.Register(() => conn.Close("closed")))
                why = await closed.Task.ConfigureAwait(false);
            lock (_gate) if (_conn == conn) _conn = null;
            await conn.DisposeAsync().ConfigureAwait(false);
            if (ct.IsCancellationRequested) break;
            // A link that ends before its Welcome was refused (token or protocol).
            _status = welcomed ? LinkStatus.Disconnected : LinkStatus.Crashed;
            ready.TrySetResult();
            _state.Log(StringTable.Nq(), $"{_endpoint}: {why}");
            await Delay(welcomed ? 1000 : 3000, ct);
        }
        ready.TrySetResult();
    }

    private static async Task Delay(int ms, CancellationToken ct)
    {
        try { await Task.Delay(ms, ct).ConfigureAwait(false); } catch (OperationCanceledException) { }
    }

    private bool Send(Msg m)
    {
        LineConnection conn;
        lock (_gate) conn = _conn;
        if (conn == null || !conn.IsOpen || _status != LinkStatus.Connected) return false;
        conn.Send(m);
        return true;
    }

    private long NextId() => Interlocked.Increment(ref _reqId);

    // ---- subscriptions ---------------------------------------------------

    private string[] Symbols() { lock (_gate) return _symbols.ToArray(); }

    private Subscribe SubscribeFor(string sym) =>
        new(sym, _depth, _historyMinutes, _barDays, _dailyBars, _levelHours, string.IsNullOrEmpty(_connection) ? null : _connection, _htfDays);

    /// <summary>Subscribes a symbol now and on every later link.</summary>
    public void SubscribeSymbol(string sym)
    {
        if (string.IsNullOrWhiteSpace(sym)) return;
        sym = sym.Trim();
        _state.GetOrAdd(sym);
        lock (_gate)
        {
            if (_symbols.Contains(sym, StringComparer.OrdinalIgnoreCase)) return;
            _symbols.Add(sym);
        }
        Send(SubscribeFor(sym));
    }

    /// <summary>Drops every subscription (they were made for the other mode).</summary>
    public void UnsubscribeAll()
    {
        string[] old;
        lock (_gate) { old = _symbols.ToArray(); _symbols.Clear(); }
        foreach (var sym in old) Send(new Unsubscribe(sym));
    }

    public void SetDepthLevels(int depthLevels) => _depth = depthLevels;
    public void SetHistoryMinutes(int historyMinutes) => _historyMinutes = historyMinutes;
    public void SetBarDays(int barDays) => _barDays = barDays;
    public void SetDailyBars(int dailyBars) => _dailyBars = dailyBars;
    public void SetLevelHours(int levelHours) => _levelHours = levelHours;
    public void SetConnection(string connection) => _connection = connection;
    public void SetHtfDays(int htfDays) => _htfDays = htfDays;

    // ---- orders ----------------------------------------------------------

    /// <summary>Places an order; false when there is no account, symbol or link.</summary>
    public bool PlaceOrder(string account, string sym, int side, OrdType type, double qty, double price, double triggerPrice, int stopTicks, int targetTicks)
    {
        if (string.IsNullOrEmpty(account) || string.IsNullOrEmpty(sym)) return false;
        if (Send(new PlaceOrder(NextId(), account, sym, side, type, qty, price, triggerPrice, null, stopTicks, targetTicks))) return true;
        _state.Log(StringTable.Nq(), $"{_endpoint}: {_status}");
        return false;
    }

    /// <summary>Changes an order's quantity, limit or trigger; a null leaves it as it is.</summary>
    public void Modify(string orderId, double? qty, double? price, double? triggerPrice) =>
        Send(new ModifyOrder(NextId(), orderId, qty, price, triggerPrice));

    public void CancelOrder(string orderId) => Send(new CancelOrder(NextId(), orderId));

    /// <summary>Cancels every working order of the account, in one symbol or (null) in all.</summary>
    public void CancelAll(string account, string sym) => Send(new CancelAll(NextId(), account, sym));

    /// <summary>Closes the account's positions and cancels its orders, in one symbol or (null) in all.</summary>
    public void Flatten(string account, string sym) => Send(new Flatten(NextId(), account, sym));

    public async ValueTask DisposeAsync() => await DisconnectAsync().ConfigureAwait(false);

    public void Dispose()
    {
        lock (_gate)
        {
            _cts?.Cancel();
            _conn?.Close("disposed");
        }
    }
}
