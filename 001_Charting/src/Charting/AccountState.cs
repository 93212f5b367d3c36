using App.Controls;
using App.Resources;
using Flow.Protocol;

namespace Charting;

/// <summary>
/// What the terminal knows of the bridge: the Welcome, accounts, positions, orders, fills, the
/// session log, closed trades waiting for the journal, and one Instrument per symbol. Every reader
/// and writer holds SyncRoot (also named Sync); Changed is raised after each update, outside it.
/// </summary>
public sealed class AccountState
{
    /// <summary>Account id of "no account".</summary>
    public static readonly string Disconnected = StringTable.E();

    /// <summary>Log lines kept; the oldest go first.</summary>
    public const int MaxRecords = 2000;

    private readonly object _sync = new();
    private Welcome _welcome;
    private readonly Dictionary<string, AccountUpdate> _accounts = new();
    private readonly Dictionary<(string, string), PositionUpdate> _positions = new();
    private readonly Dictionary<string, OrderUpdate> _orders = new();
    private readonly List<Fill> _fills = new();
    private readonly List<TradeRecord> _records = new();
    private readonly Dictionary<string, Instrument> _instruments = new(StringComparer.OrdinalIgnoreCase);
    private readonly Queue<Notification> _notifications = new();
    private long _barIntervalMs = 60_000;
    private long _candleIntervalMs = 60_000;
    private Hook _hook;

    public object SyncRoot => _sync;
    public object Sync => _sync;

    /// <summary>Raised after any message was applied, outside the lock.</summary>
    public event EventHandler Changed;

    // ---- handshake -------------------------------------------------------

    public Welcome GetStatus() => _welcome;

    // ---- accounts --------------------------------------------------------

    public Dictionary<string, AccountUpdate> GetAccounts() => _accounts;

    /// <summary>Day result of an account: realized today plus open P&amp;L; 0 when unknown.</summary>
    public double GetDayPnl(string account)
    {
        lock (_sync)
            return _accounts.TryGetValue(account ?? StringTable.E(), out var a) ? a.RealizedPnl + a.OpenPnl : 0;
    }

    // ---- positions, orders, fills -----------------------------------------

    public Dictionary<(string, string), PositionUpdate> GetPositions() => _positions;
    public Dictionary<(string, string), PositionUpdate> GetPositionsSnapshot() => _positions;

    /// <summary>The positions as a list (open and flat).</summary>
    public List<PositionUpdate> GetPositionList() => _positions.Values.ToList();

    /// <summary>Net quantity of an account in a symbol, 0 when flat or unknown.</summary>
    public double GetNetQuantity(string account, string sym)
    {
        lock (_sync)
            return sym != null && _positions.TryGetValue((account, sym), out var p) ? p.Qty : 0;
    }

    public Dictionary<string, OrderUpdate> GetOrders() => _orders;
    public Dictionary<string, OrderUpdate> GetOrderUpdates() => _orders;

    /// <summary>Live orders of an account in a symbol.</summary>
    public IEnumerable<OrderUpdate> GetLiveOrders(string account, string sym)
    {
        lock (_sync)
            return _orders.Values.Where(o => o.IsLive && o.Account == account && o.Sym == sym).ToList();
    }

    public List<Fill> GetFills() => _fills;

    // ---- instruments -----------------------------------------------------

    public Dictionary<string, Instrument> GetInstruments() => _instruments;
    public Dictionary<string, Instrument> GetSymbols() => _instruments;

    /// <summary>The instrument of a symbol, created on first use.</summary>
    public Instrument GetOrAdd(string sym)
    {
        lock (_sync)
        {
            if (!_instruments.TryGetValue(sym, out var i))
                _instruments[sym] = i = new Instrument(sym, this);
            return i;
        }
    }

    public void SetBarIntervalMs(long ms) { lock (_sync) _barIntervalMs = ms > 0 ? ms : 60_000; }
    public void SetCandleIntervalMs(long ms) { lock (_sync) TradeFlowAggregator.CandleIntervalMs = _candleIntervalMs = ms > 0 ? ms : 60_000; }
    public long GetBarIntervalMs() => _barIntervalMs;
    public long GetCandleIntervalMs() => _candleIntervalMs;

    // ---- log -------------------------------------------------------------

    public List<TradeRecord> GetRecords() => _records;

    /// <summary>Adds a line to the session log.</summary>
    public void Log(string level, string text)
    {
        lock (_sync)
        {
            _records.Add(new TradeRecord(DateTime.Now, level, text));
            if (_records.Count > MaxRecords) _records.RemoveRange(0, _records.Count - MaxRecords);
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }
    public void Notify(string title, string text) => Log(title, text);
    public void PostStatus(string key, string text) => Log(key, text);

    // ---- closed trades ----------------------------------------------------

    public Queue<Notification> GetNotifications() => _notifications;

    // ---- change hook -----------------------------------------------------

    /// <summary>The hook the owner runs on each change, or null.</summary>
    public Hook GetHook() => _hook;

    public void SetHook(Action action) => _hook = action == null ? null : new Hook(action);

    public sealed class Hook
    {
        private readonly Action _action;
        private int _running;

        internal Hook(Action action) => _action = action;

        /// <summary>Runs the owner's checks; a call while one is running is skipped.</summary>
        public void Run()
        {
            if (Interlocked.Exchange(ref _running, 1) != 0) return;
            try { _action(); }
            finally { Volatile.Write(ref _running, 0); }
        }
    }

    // ---- applying the wire -----------------------------------------------

    /// <summary>Applies one message from the bridge; returns a fill so the caller can track trades.</summary>
    public void Apply(Msg m)
    {
        lock (_sync)
        {
            switch (m)
            {
                case Welcome w:
                    _welcome = w;
                    break;
                case AccountUpdate a:
                    _accounts[a.Account] = a;
                    break;
                case PositionUpdate p:
                    _positions[(p.Account, p.Sym)] = p;
                    break;
                case OrderUpdate o:
                    _orders[o.OrderId] = o;
                    break;
                case Fill f:
                    _fills.Add(f);
                    break;
                case BridgeLog l:
                    _records.Add(new TradeRecord(DateTime.Now, l.Level, l.Text));
                    if (_records.Count > MaxRecords) _records.RemoveRange(0, _records.Count - MaxRecords);
                    break;
                case SymbolInfo s:
                    GetOrAdd(s.Sym).Apply(s);
                    break;
                case TradeTick t:
                    GetOrAdd(t.Sym).Apply(t);
                    break;
                case TradeHistory h:
                    GetOrAdd(h.Sym).Apply(h);
                    break;
                case BarHistory b:
                    GetOrAdd(b.Sym).Apply(b);
                    break;
                case QuoteTick q:
                    GetOrAdd(q.Sym).Apply(q);
                    break;
                case BookSnapshot bk:
                    GetOrAdd(bk.Sym).Apply(bk);
                    break;
                case MinuteLevels ml:
                    GetOrAdd(ml.Sym).Apply(ml);
                    break;
                default:
                    return;
            }
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Forgets the bridge's data (a new link starts from its snapshot); instruments stay.</summary>
    public void Reset()
    {
        lock (_sync)
        {
            _welcome = null;
            _accounts.Clear();
            _positions.Clear();
            _orders.Clear();
        }
    }
}

/// <summary>A message as one wire line.</summary>
public static class MsgLines
{
    public static string ToWireLine(this Msg m) => Wire.Encode(m);
}
