/*
 * Runs a self-contained simulated market and broker behind the IBridgeBackend interface and pushes
 * every change to the clients of an attached BridgeHost. Each symbol gets a Market on first use,
 * seeded with a day of random-walk trades over older generated minute bars. Every price change
 * flows through PrintLocked, which updates the quote, extends the bars, matches working orders and
 * refreshes P&L. Execute is the single place where fills change positions, balances and bracket
 * orders. All state sits in plain dictionaries guarded by one lock, which every public entry point
 * and the timer take before touching it.
 */
using App.Resources;
using Flow.Protocol;

namespace Charting;

/// <summary>
/// The terminal's own simulated market, served through an in-process BridgeHost. It makes prices
/// for each symbol it is asked for (a random walk on the symbol's tick, with a made-up past), fills
/// market orders at the quote and working orders when a trade reaches them, places the bracket of
/// an entry once it fills (one cancels the other), and keeps positions, balances, fees and P&amp;L.
/// History requests are answered from the prices it made.
/// </summary>
public sealed class SimulatorBackend : IBridgeBackend, IDisposable
{
    public const string DefaultAccount = "SIM-1";
    /// <summary>
    /// Both values are Unix-millisecond spans, matching the timestamps from Wire.NowMs used for
    /// trades and bars.
    /// </summary>
    private const long Minute = 60_000, Day = 86_400_000;
    /// <summary>How far back the made-up past goes: the most a Subscribe may ask for (30 days).</summary>
    private const int PastMinutes = 30 * 1440;

    /// <summary>
    /// Per-symbol state: the quote, a trade list capped at 100,000, minute bars in ascending time
    /// order, and the book depth sent with each quote.
    /// </summary>
    private sealed class Market
    {
        public SymbolInfo Info;
        public double Last, Bid, Ask;
        public readonly List<TradeTick> Trades = new();
        public readonly List<Bar> Minutes = new();
        public int Depth = 10;
        /// <summary>
        /// Only subscribed markets are moved by the timer, but Print still trades unsubscribed
        /// ones.
        /// </summary>
        public bool Subscribed;
    }

    private sealed class Account
    {
        public string Id, Name;
        public double Balance, Fee, DayRealized;
        public DateTime Day;
    }

    /// <summary>
    /// Side is +1 for buy and -1 for sell. Oco holds the entry order's Id on both legs of a bracket
    /// so one fill can find the other.
    /// </summary>
    private sealed class Order
    {
        public string Id, Account, Sym, Oco;
        public int Side, StopTicks, TargetTicks;
        public OrdType Type;
        public OrdStatus Status;
        public double Qty, Filled, Price, Trigger, AvgFill;
        public bool Triggered;
        public long Ts;
        /// <summary>
        /// Finished orders stay in _orders, so every lookup filters on Live.
        /// </summary>
        public bool Live => Status is OrdStatus.Working or OrdStatus.PartiallyFilled;
        public OrderUpdate ToUpdate() => new(Id, Account, Sym, Side, Type, Status, Qty, Filled, Price, Trigger, AvgFill, Ts);
    }

    private sealed class Position
    {
        public double Qty, Avg;
    }

    /// <summary>
    /// Every public method and the timer callback lock this. Helpers with a Locked suffix, and the
    /// private helpers they call, expect it to be held already.
    /// </summary>
    private readonly object _gate = new();
    private readonly Random _rng;
    private readonly bool _run;
    private readonly Dictionary<string, Market> _markets = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Account> _accounts = new();
    /// <summary>
    /// Positions are keyed by (account, symbol) with the symbol in upper case. Flat positions stay
    /// in the map with Qty 0.
    /// </summary>
    private readonly Dictionary<(string, string), Position> _positions = new();
    private readonly Dictionary<string, Order> _orders = new();
    private long _orderSeq;
    private BridgeHost _host;
    private Timer _timer;

    /// <param name="seed">Seed of the price walk.</param>
    /// <param name="run">Whether prices move by themselves (four steps a second) once attached.</param>
    public SimulatorBackend(int seed, bool run)
    {
        _rng = new Random(seed);
        _run = run;
        AddAccount(DefaultAccount, DefaultAccount, 50_000, 0);
    }

    /// <summary>Attaches the host whose clients get every update.</summary>
    public void Attach(BridgeHost host)
    {
        _host = host;
        // The timer is created only once, and only for a running simulator. It fires Step every
        // 250 ms starting 250 ms after attach.
        if (_run && _timer == null) _timer = new Timer(_ => Step(), null, 250, 250);
    }

    /// <summary>
    /// With no host attached, messages are simply dropped.
    /// </summary>
    private void Send(Msg m) => _host?.Broadcast(m);

    private static long Now() => Wire.NowMs();

    // ---- accounts --------------------------------------------------------

    public void AddAccount(string id, string name, double balance, double feePerSide)
    {
        lock (_gate)
        {
            // A negative fee is clamped to zero. Fee is charged per unit on each fill, so a round
            // trip pays it twice.
            _accounts[id] = new Account { Id = id, Name = name, Balance = balance, Fee = Math.Max(0, feePerSide), Day = DateTime.UtcNow.Date };
            Send(AccountMsg(_accounts[id]));
        }
    }

    /// <summary>Cancels the account's orders, closes its positions without a trade and sets its balance.</summary>
    public void ResetAccount(string id, double balance)
    {
        lock (_gate)
        {
            if (!_accounts.TryGetValue(id, out var a)) return;
            // Cancelling first sends cancel updates for the account's live orders, which keeps
            // brackets from firing against the positions removed next.
            foreach (var o in _orders.Values.Where(o => o.Account == id && o.Live).ToList()) CancelLocked(o);
            foreach (var key in _positions.Keys.Where(k => k.Item1 == id).ToList())
            {
                _positions.Remove(key);
                Send(new PositionUpdate(id, key.Item2, 0, 0, 0, Now()));
            }
            a.Balance = balance;
            a.DayRealized = 0;
            Send(AccountMsg(a));
        }
    }

    public void RemoveAccount(string id)
    {
        lock (_gate)
        {
            // The lock is re-entrant, so the nested ResetAccount call inside the held lock is
            // fine. It broadcasts cancels, flat positions and a zero balance before the account
            // disappears.
            ResetAccount(id, 0);
            _accounts.Remove(id);
        }
    }

    private AccountUpdate AccountMsg(Account a)
    {
        // The daily realized figure rolls over on the first message of a new UTC day, so the reset
        // happens lazily here and not on a timer.
        if (a.Day != DateTime.UtcNow.Date) { a.Day = DateTime.UtcNow.Date; a.DayRealized = 0; }
        double open = _positions.Where(p => p.Key.Item1 == a.Id).Sum(p => OpenPnl(p.Key.Item2, p.Value));
        return new AccountUpdate(a.Id, a.Name, Math.Round(a.Balance, 2), "USD", Math.Round(open, 2), Math.Round(a.DayRealized, 2));
    }

    /// <summary>
    /// Converts a price move into money. For example, tick size 0.25 and tick value 12.5 give 50
    /// per point. It falls back to 1 when the market is unknown or the tick size is not positive.
    /// </summary>
    private double PointValue(string sym) =>
        _markets.TryGetValue(sym, out var m) && m.Info.TickSize > 0 ? m.Info.TickValue / m.Info.TickSize : 1;

    private double OpenPnl(string sym, Position p) =>
        p.Qty == 0 || !_markets.TryGetValue(sym, out var m) ? 0 : (m.Last - p.Avg) * p.Qty * PointValue(sym);

    // ---- IBridgeBackend ----------------------------------------------------

    public Welcome BuildWelcome()
    {
        lock (_gate)
            return new Welcome(ProtocolInfo.Version, "simulator", _accounts.Values.Select(a => new AccountRef(a.Id, a.Name, "sim")).ToArray(), 0, 0);
    }

    public void SendSnapshot(Action<Msg> send)
    {
        lock (_gate)
        {
            foreach (var a in _accounts.Values) send(AccountMsg(a));
            foreach (var (key, p) in _positions) send(new PositionUpdate(key.Item1, key.Item2, p.Qty, p.Avg, OpenPnl(key.Item2, p), Now()));
            foreach (var o in _orders.Values.Where(o => o.Live)) send(o.ToUpdate());
        }
    }

    public SymbolInfo Subscribe(string query, int depthLevels, int historyMinutes, int barDays, int dailyBars, int levelHours, string connection = null, int htfDays = 0)
    {
        // Symbols are trimmed and upper-cased here, so later lookups and position keys use the
        // same form. A blank query returns null before any state is touched.
        string sym = (query ?? StringTable.E()).Trim().ToUpperInvariant();
        if (sym.Length == 0) return null;
        lock (_gate)
        {
            var m = GetMarket(sym);
            m.Subscribed = true;
            // At least one book level is always sent.
            m.Depth = Math.Max(1, depthLevels);
            long now = Now();
            if (historyMinutes > 0)
            {
                var trades = m.Trades.Where(t => t.Ts >= now - historyMinutes * Minute).ToList();
                // The `i == 0` clause sends one empty final chunk when there are no trades. For
                // 25,000 trades, chunks start at 0, 10,000 and 20,000, and only the last has its
                // final flag set because 30,000 >= 25,000.
                for (int i = 0; i < trades.Count || i == 0; i += 10_000)
                {
                    var part = trades.Skip(i).Take(10_000).ToList();
                    Send(new TradeHistory(sym, part.Select(t => t.Ts).ToArray(), part.Select(t => t.Px).ToArray(), part.Select(t => t.Qty).ToArray(), part.Select(t => t.Side).ToArray(), i + 10_000 >= trades.Count));
                }
            }
            // barDays filters the made-up minute bars by time. It does not count bars.
            if (barDays > 0) SendBars(sym, m.Minutes.Where(b => b.Ts >= now - barDays * Day).ToList(), Minute);
            if (dailyBars > 0) SendBars(sym, DailyBars(m, dailyBars), Day);
            SendQuote(m, now);
            return m.Info;
        }
    }

    private void SendBars(string sym, List<Bar> bars, long barMs) =>
        Send(new BarHistory(sym, bars.Select(b => b.Ts).ToArray(), bars.Select(b => b.Open).ToArray(), bars.Select(b => b.High).ToArray(),
            bars.Select(b => b.Low).ToArray(), bars.Select(b => b.Close).ToArray(), bars.Select(b => b.Volume).ToArray(), barMs));

    /// <summary>Days of the made-up past from its minutes; older days are walked back from the first of them.</summary>
    private List<Bar> DailyBars(Market m, int count)
    {
        var days = new List<Bar>();
        foreach (var b in m.Minutes)
        {
            // Trims to the UTC midnight of the bar's day. Minutes are in order, so a changed start
            // always opens a new day.
            long start = b.Ts - b.Ts % Day;
            // The first minute of a day seeds the daily bar, and later minutes widen High and Low,
            // move Close and add to Volume.
            if (days.Count == 0 || days[^1].Ts != start) days.Add(new Bar { Ts = start, Open = b.Open, High = b.High, Low = b.Low, Close = b.Close, Volume = b.Volume });
            else { var d = days[^1]; d.High = Math.Max(d.High, b.High); d.Low = Math.Min(d.Low, b.Low); d.Close = b.Close; d.Volume += b.Volume; }
        }
        if (days.Count < count && days.Count > 0)
        {
            // Generates the missing days ending the day before the first real one. Only bars
            // strictly older than that first day are kept, so the two never overlap.
            var older = CandleBuilder.GenerateBars(m.Info.Sym, "1d", days[0].Open, DateTimeOffset.FromUnixTimeMilliseconds(days[0].Ts - Day).UtcDateTime, count - days.Count);
            days.InsertRange(0, older.Where(b => b.Ts < days[0].Ts));
        }
        // Keeps the newest count days.
        return days.TakeLast(count).ToList();
    }

    public void Unsubscribe(string sym)
    {
        lock (_gate)
            if (_markets.TryGetValue(sym, out var m)) m.Subscribed = false;
    }

    public (double Pos, double BuyWork, double SellWork) Exposure(string account, string sym)
    {
        lock (_gate)
        {
            double pos = _positions.TryGetValue((account, sym), out var p) ? p.Qty : 0;
            var live = _orders.Values.Where(o => o.Live && o.Account == account && o.Sym == sym).ToList();
            // The working totals are remaining quantity (Qty minus Filled) of live orders on each
            // side.
            return (pos, live.Where(o => o.Side > 0).Sum(o => o.Qty - o.Filled), live.Where(o => o.Side < 0).Sum(o => o.Qty - o.Filled));
        }
    }

    public CommandResult Place(PlaceOrder p)
    {
        lock (_gate)
        {
            if (!_accounts.ContainsKey(p.Account ?? StringTable.E())) return new CommandResult(p.ReqId, false, "unknown account " + p.Account);
            if (string.IsNullOrWhiteSpace(p.Sym)) return new CommandResult(p.ReqId, false, "symbol required");
            // GetMarket creates the symbol with its made-up past if it is new, so placing on an
            // unseen symbol starts a market.
            var m = GetMarket(p.Sym.Trim().ToUpperInvariant());
            var o = new Order
            {
                Id = "S" + ++_orderSeq, Account = p.Account, Sym = m.Info.Sym, Side = p.Side, Type = p.Type, Qty = p.Qty,
                Price = PriceMath.RoundToTick(p.Price, m.Info.TickSize), Trigger = PriceMath.RoundToTick(p.TriggerPrice, m.Info.TickSize),
                StopTicks = Math.Max(0, p.StopTicks), TargetTicks = Math.Max(0, p.TargetTicks), Status = OrdStatus.Working, Ts = Now(),
            };
            _orders[o.Id] = o;
            Send(o.ToUpdate());
            // The order is registered and announced before matching, so a client sees Working and
            // then Filled for an order that fills at once.
            Match(m, o, placing: true);
            return new CommandResult(p.ReqId, true, "ok", o.Id);
        }
    }

    public CommandResult Modify(ModifyOrder mo)
    {
        lock (_gate)
        {
            if (!_orders.TryGetValue(mo.OrderId ?? StringTable.E(), out var o) || !o.Live) return new CommandResult(mo.ReqId, false, "no working order " + mo.OrderId);
            var m = _markets[o.Sym];
            // The `!(q > Filled)` form also rejects NaN. The quantity must stay above what has
            // already filled.
            if (mo.Qty is double q) { if (!(q > o.Filled)) return new CommandResult(mo.ReqId, false, "qty below filled"); o.Qty = q; }
            if (mo.Price is double px) o.Price = PriceMath.RoundToTick(px, m.Info.TickSize);
            if (mo.TriggerPrice is double tp) o.Trigger = PriceMath.RoundToTick(tp, m.Info.TickSize);
            Send(o.ToUpdate());
            // The changed order is matched as if newly placed, so moving a limit through the quote
            // fills it at once.
            Match(m, o, placing: true);
            return new CommandResult(mo.ReqId, true, "ok", o.Id);
        }
    }

    public CommandResult Cancel(CancelOrder c)
    {
        lock (_gate)
        {
            if (!_orders.TryGetValue(c.OrderId ?? StringTable.E(), out var o) || !o.Live) return new CommandResult(c.ReqId, false, "no working order " + c.OrderId);
            CancelLocked(o);
            return new CommandResult(c.ReqId, true, "ok", o.Id);
        }
    }

    public CommandResult CancelAll(CancelAll c)
    {
        lock (_gate)
        {
            int n = CancelWhere(c.Account, c.Sym);
            return new CommandResult(c.ReqId, true, $"cancelled {n}");
        }
    }

    public CommandResult Flatten(Flatten f)
    {
        lock (_gate)
        {
            // Working orders, including brackets, are cancelled before flattening, so no stop or
            // target acts on the closing fill.
            CancelWhere(f.Account, f.Sym);
            foreach (var (key, p) in _positions.Where(x => x.Key.Item1 == f.Account && (f.Sym == null || x.Key.Item2 == f.Sym) && x.Value.Qty != 0).ToList())
            {
                var m = _markets[key.Item2];
                int side = -Math.Sign(p.Qty);
                var o = new Order { Id = "S" + ++_orderSeq, Account = f.Account, Sym = key.Item2, Side = side, Type = OrdType.Market, Qty = Math.Abs(p.Qty), Status = OrdStatus.Working, Ts = Now() };
                _orders[o.Id] = o;
                Send(o.ToUpdate());
                // Execute is called directly and not through Match: a closing buy pays the ask and
                // a closing sell takes the bid.
                Execute(m, o, side > 0 ? m.Ask : m.Bid);
            }
            return new CommandResult(f.ReqId, true, "ok");
        }
    }

    private int CancelWhere(string account, string sym)
    {
        var list = _orders.Values.Where(o => o.Live && o.Account == account && (sym == null || o.Sym == sym)).ToList();
        foreach (var o in list) CancelLocked(o);
        return list.Count;
    }

    private void CancelLocked(Order o)
    {
        o.Status = OrdStatus.Cancelled;
        o.Ts = Now();
        Send(o.ToUpdate());
    }

    // ---- prices ------------------------------------------------------------

    private Market GetMarket(string sym)
    {
        if (_markets.TryGetValue(sym, out var m)) return m;
        // A new symbol gets sanitized contract specs. Its starting price comes from CandleBuilder.
        var info = ContractSpecs.Sanitize(new SymbolInfo(sym, ContractSpecs.Root(sym), "simulated", 0, 0, "sim"));
        m = new Market { Info = info };
        MakePast(m, CandleBuilder.GetStartingPrice(sym));
        _markets[sym] = m;
        return m;
    }

    /// <summary>
    /// Makes the symbol's past: a trade every few seconds over the last day, walked back from the
    /// start price, and minute bars from those trades; before that, minute bars walked back further.
    /// </summary>
    private void MakePast(Market m, double start)
    {
        double tick = m.Info.TickSize;
        long now = Now();
        var trades = new List<TradeTick>();
        double px = start;
        // Walks backward from now for one day with gaps of 1,000 to 8,999 ms. Each step back moves
        // the price by at most one tick and never lets it go below one tick.
        for (long ts = now; ts > now - Day; ts -= 1000 + _rng.Next(8000))
        {
            int move = _rng.Next(3) - 1;
            trades.Add(new TradeTick(m.Info.Sym, ts, px, 1 + _rng.Next(5), move == 0 ? (_rng.Next(2) * 2 - 1) : -move));
            px = Math.Max(tick, PriceMath.RoundToTick(px - move * tick, tick));
        }
        // Trades were built newest first. After reversal the bars and the trade list run oldest to
        // newest, as AddToBars and the history filters need.
        trades.Reverse();
        // The older minute bars begin at the minute before the first trade's minute, and the last
        // argument works out to (43,200-1,440)/1,440 = 29.0.
        var older = CandleBuilder.GenerateBars(m.Info.Sym, "1m", trades[0].Px, DateTimeOffset.FromUnixTimeMilliseconds(trades[0].Ts - trades[0].Ts % Minute - Minute).UtcDateTime, (PastMinutes - 1440) / 1440.0);
        m.Minutes.AddRange(older);
        foreach (var t in trades) { AddToBars(m, t); m.Trades.Add(t); }
        // The walk ends at the start price, so the live quote joins the history: bid at start and
        // ask one tick above.
        m.Last = start;
        m.Bid = start;
        m.Ask = PriceMath.RoundToTick(start + tick, tick);
    }

    private static void AddToBars(Market m, TradeTick t)
    {
        long start = t.Ts - t.Ts % Minute;
        var last = m.Minutes.Count > 0 ? m.Minutes[^1] : null;
        // A trade in the current minute extends that bar, and a later minute opens a new one. A
        // trade older than the last bar is left out of the bars.
        if (last != null && last.Ts == start)
        {
            last.High = Math.Max(last.High, t.Px);
            last.Low = Math.Min(last.Low, t.Px);
            last.Close = t.Px;
            last.Volume += t.Qty;
        }
        else if (last == null || start > last.Ts)
            m.Minutes.Add(new Bar { Ts = start, Open = t.Px, High = t.Px, Low = t.Px, Close = t.Px, Volume = t.Qty });
    }

    /// <summary>One step of every subscribed symbol: up a tick, down a tick or unchanged.</summary>
    private void Step()
    {
        lock (_gate)
        {
            foreach (var m in _markets.Values.Where(x => x.Subscribed).ToList())
            {
                int move = _rng.Next(3) - 1;
                // The price is floored at one tick so the walk never reaches zero or below.
                double px = Math.Max(m.Info.TickSize, PriceMath.RoundToTick(m.Last + move * m.Info.TickSize, m.Info.TickSize));
                // A move of one tick counts as an aggressive trade on that side, and an unchanged
                // price gets a random side.
                PrintLocked(m, px, 1 + _rng.Next(5), move == 0 ? (_rng.Next(2) * 2 - 1) : move);
            }
        }
    }

    /// <summary>
    /// A trade in the market: it moves the last price and the quote, is sent to the clients, and
    /// fills every working order it reaches.
    /// </summary>
    public void Print(string sym, double price, double qty, int side)
    {
        lock (_gate)
        {
            var m = GetMarket(sym.Trim().ToUpperInvariant());
            PrintLocked(m, PriceMath.RoundToTick(price, m.Info.TickSize), qty, side);
        }
    }

    private void PrintLocked(Market m, double px, double qty, int side)
    {
        double tick = m.Info.TickSize;
        long now = Now();
        m.Last = px;
        // A buyer lifted the ask, so the ask is the trade price; a seller hit the bid.
        if (side > 0) { m.Ask = px; m.Bid = PriceMath.RoundToTick(px - tick, tick); }
        else { m.Bid = px; m.Ask = PriceMath.RoundToTick(px + tick, tick); }
        var t = new TradeTick(m.Info.Sym, now, px, qty, side);
        m.Trades.Add(t);
        // Trims the oldest trades so the list never holds more than 100,000.
        if (m.Trades.Count > 100_000) m.Trades.RemoveRange(0, m.Trades.Count - 100_000);
        AddToBars(m, t);
        Send(t);
        SendQuote(m, now);
        // Orders are matched oldest first by timestamp. The list is copied because fills add
        // bracket orders to _orders.
        foreach (var o in _orders.Values.Where(o => o.Live && o.Sym == m.Info.Sym).OrderBy(o => o.Ts).ToList())
            Match(m, o, placing: false);
        // Every open position in the symbol is re-sent with its new open P&L, along with its
        // account.
        foreach (var (key, p) in _positions.Where(x => x.Key.Item2 == m.Info.Sym && x.Value.Qty != 0).ToList())
        {
            Send(new PositionUpdate(key.Item1, key.Item2, p.Qty, p.Avg, Math.Round(OpenPnl(key.Item2, p), 2), now));
            if (_accounts.TryGetValue(key.Item1, out var a)) Send(AccountMsg(a));
        }
    }

    private void SendQuote(Market m, long now)
    {
        double tick = m.Info.TickSize;
        // Top-of-book sizes are random, from 5 to 24.
        Send(new QuoteTick(m.Info.Sym, now, m.Bid, 5 + _rng.Next(20), m.Ask, 5 + _rng.Next(20)));
        var bids = new Level[m.Depth];
        var asks = new Level[m.Depth];
        for (int i = 0; i < m.Depth; i++)
        {
            // Level i sits i ticks away from the best bid or ask, and its size is random from 5 to
            // 44.
            bids[i] = new Level(PriceMath.RoundToTick(m.Bid - i * tick, tick), 5 + _rng.Next(40));
            asks[i] = new Level(PriceMath.RoundToTick(m.Ask + i * tick, tick), 5 + _rng.Next(40));
        }
        Send(new BookSnapshot(m.Info.Sym, now, bids, asks));
    }

    // ---- matching ------------------------------------------------------------

    /// <summary>
    /// Fills the order if the market reaches it. On placing, a buy is measured against the ask and a
    /// sell against the bid (an order that crosses fills at once at the quote); later, against the
    /// trade price: a buy limit fills at its price when a trade prints at or below it, a buy stop
    /// triggers when a trade prints at or above it and fills at the ask; sells mirror this.
    /// </summary>
    private void Match(Market m, Order o, bool placing)
    {
        if (!o.Live) return;
        // A buy is priced against the ask and a sell against the bid.
        double quote = o.Side > 0 ? m.Ask : m.Bid;
        // On placing, the quote stands in for the trade price, so an order that crosses the market
        // fills at once.
        double trade = placing ? quote : m.Last;
        // A market order always fills, at the quote.
        if (o.Type == OrdType.Market) { Execute(m, o, quote); return; }
        if ((o.Type is OrdType.Stop or OrdType.StopLimit) && !o.Triggered)
        {
            // The trigger is checked only once. After Triggered is set, a stop-limit falls through
            // to the limit test on later trades.
            if (!(o.Side > 0 ? trade >= o.Trigger : trade <= o.Trigger)) return;
            o.Triggered = true;
            if (o.Type == OrdType.Stop) { Execute(m, o, quote); return; }
        }
        if (o.Side > 0 ? trade <= o.Price : trade >= o.Price)
            Execute(m, o, placing ? quote : o.Price);
    }

    private void Execute(Market m, Order o, double px)
    {
        // The whole remainder fills in one go, so an order goes straight to Filled.
        double qty = o.Qty - o.Filled;
        if (qty <= 0) return;
        var a = _accounts[o.Account];
        var key = (o.Account, o.Sym);
        if (!_positions.TryGetValue(key, out var p)) _positions[key] = p = new Position();
        double before = p.Qty;
        double realized = 0;
        // Only a fill against the position's sign realizes P&L, and only on the part that closes
        // it.
        if (p.Qty != 0 && Math.Sign(p.Qty) != o.Side)
        {
            double closing = Math.Min(Math.Abs(p.Qty), qty);
            realized = (px - p.Avg) * closing * Math.Sign(p.Qty) * PointValue(o.Sym);
        }
        double after = p.Qty + o.Side * qty;
        // Long 2 at 100 plus buy 1 at 103 gives Avg (200+103)/3 = 101. Long 2 at 100 sold 3 at 105
        // realizes 5*2 points and flips to short 1 with Avg 105. A pure reduction keeps Avg.
        if (after == 0) p.Avg = 0;
        else if (Math.Sign(after) != Math.Sign(p.Qty)) p.Avg = px;
        else if (Math.Abs(after) > Math.Abs(p.Qty)) p.Avg = (p.Avg * Math.Abs(p.Qty) + px * qty) / Math.Abs(after);
        p.Qty = after;
        double fee = a.Fee * qty;
        // Called for its day rollover, so DayRealized is reset before this fill is added and not
        // after.
        AccountMsg(a);
        a.Balance += realized - fee;
        a.DayRealized += realized - fee;
        // Weighted by filled quantity. With Filled at 0, this is just px.
        o.AvgFill = (o.AvgFill * o.Filled + px * qty) / (o.Filled + qty);
        o.Filled += qty;
        o.Status = OrdStatus.Filled;
        long now = Now();
        o.Ts = now;
        Send(o.ToUpdate());
        Send(new Fill(o.Account, o.Sym, o.Id, o.Side, qty, px, now));
        Send(new PositionUpdate(o.Account, o.Sym, p.Qty, p.Avg, Math.Round(OpenPnl(o.Sym, p), 2), now));
        Send(AccountMsg(a));
        // The other leg of a filled bracket is cancelled.
        if (o.Oco != null)
            foreach (var other in _orders.Values.Where(x => x.Oco == o.Oco && x.Id != o.Id && x.Live).ToList()) CancelLocked(other);
        // An entry that opened or added to a position places its bracket around the fill.
        bool opening = before == 0 || Math.Sign(before) == o.Side;
        if (opening && (o.StopTicks > 0 || o.TargetTicks > 0))
        {
            double tick = m.Info.TickSize;
            string oco = o.Id;
            // A buy filled at 100 with tick 0.25, stop 8 and target 12 gets a sell stop triggering
            // at 98 and a sell limit at 103, both tagged with the entry's Id.
            if (o.StopTicks > 0) Bracket(m, o, OrdType.Stop, 0, PriceMath.RoundToTick(px - o.Side * o.StopTicks * tick, tick), qty, oco);
            if (o.TargetTicks > 0) Bracket(m, o, OrdType.Limit, PriceMath.RoundToTick(px + o.Side * o.TargetTicks * tick, tick), 0, qty, oco);
        }
    }

    private void Bracket(Market m, Order entry, OrdType type, double price, double trigger, double qty, string oco)
    {
        // The leg is only registered here. It is not matched until the next trade in the symbol.
        var o = new Order { Id = "S" + ++_orderSeq, Account = entry.Account, Sym = entry.Sym, Side = -entry.Side, Type = type, Qty = qty, Price = price, Trigger = trigger, Status = OrdStatus.Working, Ts = Now(), Oco = oco };
        _orders[o.Id] = o;
        Send(o.ToUpdate());
    }

    public void Dispose()
    {
        // Stops the timer and detaches from the host, so later calls change state but send
        // nothing.
        _timer?.Dispose();
        _timer = null;
        _host = null;
    }
}
