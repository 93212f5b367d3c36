/*
 * Connects the Quantower platform to Flow clients. It turns text queries into platform symbols and
 * streams their trades, quotes and throttled book snapshots. It back-fills tick, volume-at-price
 * and bar history, and it places, modifies and cancels orders for the platform's accounts. The
 * constructor parses a root alias list into _aliases and _canon, which Norm, CanonRoot, KeyFor,
 * SearchTerms and IsContractOf use so that vendor-spelled contracts map to one compact key. Attach
 * must run before anything is broadcast: it stores the host, hooks the platform's order, position
 * and trade events and starts two timers. Held subscriptions live in _subs by key, shared by the
 * tick handlers, the book timer and KeyOf, and Dispose reverses Attach and drops every
 * subscription.
 */
using System.Collections.Concurrent;
using Flow.Protocol;
using TradingPlatform.BusinessLayer;

namespace Flow.Bridge;

/// <summary>
/// Flow Terminal bridge backend that runs as a plugin inside Quantower's process.
/// Symbols are resolved through Core.SearchSymbols and the futures chains of the connected
/// data connections. Ticks arrive through the symbol's NewLast/NewQuote/NewLevel2 events and
/// depth through Symbol.DepthOfMarket. Orders, positions, accounts and fills are read from
/// and sent to Core, with the platform's order IDs passed through unchanged.
/// </summary>
internal sealed class QuantowerBackend : IBridgeBackend, IDisposable
{
    /// <summary>
    /// Cancel source and default order comment; Place appends a request tag after a colon, so tag
    /// "scalp" gives "FlowTerminal:scalp".
    /// </summary>
    private const string Source = "FlowTerminal";

    /// <summary>Each root's liquid months. A resolved contract outside them is only used when no liquid month is found.</summary>
    private static readonly Dictionary<string, string> ActiveMonths = new(StringComparer.OrdinalIgnoreCase)
    {
        // Index futures, quarterly.
        ["ES"] = "HMUZ", ["NQ"] = "HMUZ", ["YM"] = "HMUZ", ["RTY"] = "HMUZ",
        ["MES"] = "HMUZ", ["MNQ"] = "HMUZ", ["MYM"] = "HMUZ", ["M2K"] = "HMUZ",
        // Metals.
        ["GC"] = "GJMQZ", ["MGC"] = "GJMQZ",
        ["SI"] = "HKNUZ", ["SIL"] = "HKNUZ", ["HG"] = "HKNUZ",
        // Rates and currencies, quarterly.
        ["ZN"] = "HMUZ", ["ZB"] = "HMUZ", ["ZF"] = "HMUZ", ["ZT"] = "HMUZ",
        ["6E"] = "HMUZ", ["6J"] = "HMUZ", ["6B"] = "HMUZ", ["6A"] = "HMUZ", ["6C"] = "HMUZ",
    };

    /// <summary>Roots that roll ahead of delivery: a contract is passed over from five days
    /// before the first day of its expiry month.</summary>
    private static readonly HashSet<string> DeliveryRolls =
        new(StringComparer.OrdinalIgnoreCase) { "GC", "MGC", "SI", "SIL", "HG", "PL", "PA" };

    /// <summary>One held contract.</summary>
    private sealed class Sub
    {
        /// <summary>
        /// The platform symbol whose events are hooked; Unsubscribe detaches the stored handlers
        /// from this same object.
        /// </summary>
        public Symbol Symbol = null!;
        public string Key = null!;
        /// <summary>
        /// Raised to the largest depth any subscribe asks for on this key, and never lowered.
        /// </summary>
        public int Depth;            // levels each side the client wants
        /// <summary>
        /// Makes PublishBooks report the first non-empty book's level counts once per subscription.
        /// </summary>
        public bool DepthLogged;
        /// <summary>
        /// The delegates are kept so the exact instances added to the symbol's events can be
        /// removed again; a freshly written lambda would not match them.
        /// </summary>
        public LastHandler OnLast = null!;
        public QuoteHandler OnQuote = null!;
        public Level2Handler OnLevel2 = null!;
        /// <summary>
        /// Set by quote and level-2 events and cleared by PublishBooks before it reads the book, so
        /// a change during the read marks the key for the next tick. Starting true makes the first
        /// timer tick send a snapshot. The field is volatile because the timer callback runs on a
        /// thread-pool thread while the events fire elsewhere.
        /// </summary>
        public volatile bool BookDirty = true;
    }

    /// <summary>
    /// Sink for diagnostic lines, called from the timers and back-fill tasks as well as from the
    /// caller's thread.
    /// </summary>
    private readonly Action<string> _log;

    /// <summary>
    /// Counts held keys, not requests: subscribing to a key that is already held adds nothing.
    /// </summary>
    public int SubscriptionCount => _subs.Count;

    /// <summary>
    /// Book timer period in milliseconds, floored at 25 by the constructor.
    /// </summary>
    private readonly int _bookIntervalMs;

    /// <summary>Preferred data connection when a subscription names none.</summary>
    private readonly string _dataConnection;

    /// <summary>
    /// Canonical root to its vendor spellings, built from the ROOT=VENDOR list; "NQ=ENQ" gives NQ →
    /// {ENQ}. A pair like "YM=YM" still creates an entry here.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _aliases = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Reverse map from vendor spelling to canonical root. Pairs whose two sides are equal are left
    /// out, so CanonRoot returns such roots unchanged.
    /// </summary>
    private readonly Dictionary<string, string> _canon = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Default ROOT=VENDOR alias list.</summary>
    public const string DefaultAliases =
        "NQ=ENQ,ES=EP,CL=CLE,GC=GCE,SI=SIE,HG=CPE,NG=NGE,ZN=TYA,ZF=FVA,ZT=TUA,ZB=USA," +
        "6E=EU6,6J=JY6,6B=BP6,6A=DA6,6C=CA6,YM=YM,RTY=RTY,MGC=MGC,MCL=MCLE";

    /// <summary>
    /// Held subscriptions by compact key, ignoring case. The dictionary is concurrent because
    /// Subscribe, Unsubscribe, the book timer and order translation reach it from different
    /// threads.
    /// </summary>
    private readonly ConcurrentDictionary<string, Sub> _subs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set by Attach. Until then every broadcast is skipped through the null-conditional calls.
    /// </summary>
    private BridgeHost? _host;
    /// <summary>
    /// Created by Attach and disposed by Dispose.
    /// </summary>
    private Timer? _bookTimer, _acctTimer;
    /// <summary>
    /// Orders whose Updated event is hooked, keyed by order ID. TryAdd in Hook stops a second hook
    /// when both Attach's loop and OrderAdded see the same order.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, Order> _hookedOrders = new();

    /// <summary>
    /// Parses the alias list, ignoring empty items and any item without a non-empty name on both
    /// sides of its first '='. Later pairs for the same root add to its set, and a spelling listed
    /// under two roots maps to the last one given.
    /// </summary>
    public QuantowerBackend(Action<string> log, int bookIntervalMs, string dataConnection,
        string aliases = DefaultAliases)
    {
        foreach (var raw in (aliases ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // The split limit of two means only the first '=' separates, so "A=B=C" gives root A
            // and spelling "B=C".
            var p = raw.Split('=', 2, StringSplitOptions.TrimEntries);
            if (p.Length != 2 || p[0].Length == 0 || p[1].Length == 0) continue;
            if (!_aliases.TryGetValue(p[0], out var set)) _aliases[p[0]] = set = new(StringComparer.OrdinalIgnoreCase);
            set.Add(p[1]);
            if (!p[0].Equals(p[1], StringComparison.OrdinalIgnoreCase)) _canon[p[1]] = p[0];
        }
        _log = log;
        // A period below 25 ms, including zero or negative, is raised to 25 so the book timer
        // cannot spin; 10 becomes 25.
        _bookIntervalMs = Math.Max(25, bookIntervalMs);
        // Null becomes empty, which Resolve treats as having no preferred connection.
        _dataConnection = dataConnection?.Trim() ?? "";
    }

    /// <summary>
    /// The event handlers are attached before the existing orders are hooked. An order added in
    /// between is hooked by OnOrderAdded, and Hook's TryAdd keeps the loop from hooking it again.
    /// </summary>
    public void Attach(BridgeHost host)
    {
        _host = host;
        var c = Core.Instance;
        c.OrderAdded += OnOrderAdded;
        c.OrderRemoved += OnOrderRemoved;
        c.PositionAdded += OnPositionChanged;
        c.PositionRemoved += OnPositionRemoved;
        c.TradeAdded += OnTradeAdded;
        foreach (var o in c.Orders) Hook(o);
        // The book timer first fires after one period and then every period; accounts and
        // positions are polled every 500 ms.
        _bookTimer = new Timer(_ => PublishBooks(), null, _bookIntervalMs, _bookIntervalMs);
        _acctTimer = new Timer(_ => PublishAccountsAndPositions(), null, 500, 500);
    }

    /// <summary>
    /// Stops both timers, unhooks the platform events and then each tracked order, and finally
    /// drops every subscription through Unsubscribe, which removes the symbol handlers.
    /// </summary>
    public void Dispose()
    {
        _bookTimer?.Dispose();
        _acctTimer?.Dispose();
        var c = Core.Instance;
        c.OrderAdded -= OnOrderAdded;
        c.OrderRemoved -= OnOrderRemoved;
        c.PositionAdded -= OnPositionChanged;
        c.PositionRemoved -= OnPositionRemoved;
        c.TradeAdded -= OnTradeAdded;
        foreach (var o in _hookedOrders.Values) o.Updated -= OnOrderUpdated;
        _hookedOrders.Clear();
        // Detach every symbol handler so a removed plugin leaves nothing subscribed.
        foreach (var key in _subs.Keys.ToArray()) Unsubscribe(key);
    }

    /// <summary>
    /// Sends protocol version 1 and a backend name built from the platform version. Each account is
    /// listed with its connection name, or with its connection ID when no connection object is
    /// attached.
    /// </summary>
    public Welcome BuildWelcome() => new(
        1,
        "quantower-" + Core.Instance.CurrentVersion?.ToString(),
        Core.Instance.Accounts.Select(a => new AccountRef(a.Id, a.Name,
            a.Connection?.Name ?? a.ConnectionId)).ToArray(), 0, 0);

    /// <summary>New client attaching: tell it what is already being held.</summary>
    public void SendSnapshot(Action<Msg> send)
    {
        // Symbol infos go first, then accounts, orders and positions. All of them go only to the
        // new client through the given callback; nothing here is broadcast.
        foreach (var s in _subs.Values)
            send(Info(s));
        foreach (var a in Core.Instance.Accounts)
            send(ToAccount(a));
        foreach (var o in Core.Instance.Orders)
            send(ToOrder(o, false));
        foreach (var p in Core.Instance.Positions)
            send(ToPosition(p));
    }

    // ----------------------------------------------------------- data

    public SymbolInfo? Subscribe(string query, int depthLevels, int historyMinutes, int barDays, int dailyBars,
        int levelHours, string? connection = null, int htfDays = 0)
    {
        // A connection named in the call wins over the configured default; a blank or whitespace
        // name falls back to the default.
        var prefer = string.IsNullOrWhiteSpace(connection) ? _dataConnection : connection!.Trim();
        var sym = Resolve(query, prefer);
        if (sym is null) return null;

        // A key already held on a different symbol object is rebound to the newly resolved one.
        var key = KeyFor(sym);
        // Reference comparison: when the same key now resolves to another Symbol object, such as
        // the same contract on a different connection, the old handlers are removed first. Ticks
        // then do not arrive from both symbols, and the code below builds a fresh subscription.
        if (_subs.TryGetValue(key, out var have) && !ReferenceEquals(have.Symbol, sym))
        {
            _log(key + ": switching data to " + sym.Connection?.Name);
            Unsubscribe(key);
        }

        // Each back-fill runs on its own task.
        if (historyMinutes > 0)
            Task.Run(() => SendHistory(sym, key, historyMinutes));
        // Back-fills run even for a key that is already held, so a repeated subscribe fetches its
        // history again.
        if (barDays > 0)
            Task.Run(() => SendBars(sym, key, barDays));
        if (dailyBars > 0)
            Task.Run(() => SendDaily(sym, key, dailyBars));
        if (htfDays > 0)
            Task.Run(() =>
            {
                // Hour, 15-minute and 5-minute bars are fetched one after another on one task,
                // each with its bar length in milliseconds for the client.
                SendPeriod(sym, key, Period.HOUR1, 3_600_000, htfDays);
                SendPeriod(sym, key, Period.MIN15, 900_000, htfDays);
                SendPeriod(sym, key, Period.MIN5, 300_000, htfDays);
            });
        if (levelHours > 0)
            Task.Run(() => SendLevels(sym, key, levelHours));

        // A repeated subscribe only grows the depth: 5 levels, then 10, then 5 leaves 10. No
        // second set of handlers is attached.
        if (_subs.TryGetValue(key, out var already))
        {
            already.Depth = Math.Max(already.Depth, depthLevels);
            return Info(already);
        }

        var s = new Sub { Symbol = sym, Key = key, Depth = depthLevels };
        // The trade aggressor maps to +1 for buy, -1 for sell and 0 otherwise; times go out as
        // milliseconds through Wire.ToMs.
        s.OnLast = (_, last) => _host?.Broadcast(new TradeTick(key, Wire.ToMs(last.Time), last.Price, last.Size,
            last.AggressorFlag == AggressorFlag.Buy ? 1 : last.AggressorFlag == AggressorFlag.Sell ? -1 : 0));
        s.OnQuote = (_, q) =>
        {
            // A quote change marks the book dirty because PublishBooks falls back to the inside
            // market on connections that serve no depth.
            s.BookDirty = true;
            _host?.Broadcast(new QuoteTick(key, Wire.ToMs(q.Time), q.Bid, q.BidSize, q.Ask, q.AskSize));
        };
        // Level-2 changes are not sent one by one. They only mark the book, so depth goes out at
        // most once per key per timer period.
        s.OnLevel2 = (_, _, _) => s.BookDirty = true;
        sym.NewLast += s.OnLast;
        sym.NewQuote += s.OnQuote;
        sym.NewLevel2 += s.OnLevel2;
        // The lambdas capture key and s, not the dictionary, so an event firing before this store
        // still broadcasts under the right key.
        _subs[key] = s;
        _log($"subscribed {key} ({sym.Connection?.Name}) depth {depthLevels}");
        return Info(s);
    }

    /// <summary>
    /// Unknown keys are ignored, which lets Dispose call this for every key without checks.
    /// </summary>
    public void Unsubscribe(string key)
    {
        if (!_subs.TryRemove(key, out var s)) return;
        s.Symbol.NewLast -= s.OnLast;
        s.Symbol.NewQuote -= s.OnQuote;
        s.Symbol.NewLevel2 -= s.OnLevel2;
        _log($"unsubscribed {key}");
    }

    /// <summary>Contract specs Quantower does not report are filled in from Flow's own tables.</summary>
    private static SymbolInfo Info(Sub s)
    {
        // Reference price for tick lookups: the last trade, else the bid, else the ask. When all
        // three are zero, px stays 0, the tick-size fallback is skipped and GetTickCost is called
        // with 0.
        var px = s.Symbol.Last > 0 ? s.Symbol.Last : (s.Symbol.Bid > 0 ? s.Symbol.Bid : s.Symbol.Ask);
        double tick = s.Symbol.TickSize, value = double.NaN;
        // Platform tick lookups may throw. A failure leaves tick as the symbol reported it and
        // value as NaN, and both pass to ContractSpecs.Sanitize.
        if (tick <= 0 && px > 0) { try { tick = s.Symbol.GetTickSize(px); } catch { } }
        try { value = s.Symbol.GetTickCost(px); } catch { }
        return Flow.Protocol.ContractSpecs.Sanitize(new SymbolInfo(s.Key, s.Symbol.Name,
            s.Symbol.Description ?? "", tick, value, s.Symbol.Connection?.Name ?? ""));
    }

    /// <summary>Sends a snapshot of every book that changed since the last tick of the book timer.</summary>
    private void PublishBooks()
    {
        // Runs on the book timer. Only keys marked dirty since the previous tick are read and
        // sent.
        foreach (var s in _subs.Values)
        {
            if (!s.BookDirty) continue;
            // Cleared before the read, so an update that lands during the read sets the flag again
            // and is picked up on the next tick.
            s.BookDirty = false;
            try
            {
                // The book is aggregated by price level, limited to the client's requested depth,
                // with plain sizes rather than running totals.
                var r = s.Symbol.DepthOfMarket.GetDepthOfMarketAggregatedCollections(new GetLevel2ItemsParameters
                {
                    AggregateMethod = AggregateMethod.ByPriceLVL,
                    LevelsCount = s.Depth,
                    CalculateCumulative = false,
                });
                // Levels of zero size are dropped, and a null result yields empty arrays.
                var bids = (r?.Bids ?? []).Where(l => l.Size > 0)
                                          .Select(l => new Level(l.Price, l.Size)).ToArray();
                var asks = (r?.Asks ?? []).Where(l => l.Size > 0)
                                          .Select(l => new Level(l.Price, l.Size)).ToArray();
                // Some connections serve no market depth at all; fall back to the inside market.
                var sym = s.Symbol;
                // The fallback level uses the symbol's current bid or ask with its size. It
                // applies only when the price is positive.
                if (bids.Length == 0 && sym.Bid > 0) bids = [new Level(sym.Bid, sym.BidSize)];
                if (asks.Length == 0 && sym.Ask > 0) asks = [new Level(sym.Ask, sym.AskSize)];
                // Logged and broadcast once per subscription. One bid level or none after the
                // fallback suggests the connection serves only the top of book.
                if (!s.DepthLogged && bids.Length + asks.Length > 0)
                {
                    s.DepthLogged = true;
                    var note = $"{s.Key} book: {bids.Length} bid / {asks.Length} ask levels" +
                        (bids.Length <= 1 ? " (top of book only: no market depth on this connection?)" : "");
                    _log(note);
                    _host?.Broadcast(new BridgeLog("info", note));
                }
                _host?.Broadcast(new BookSnapshot(s.Key, Wire.NowMs(), bids, asks));
            }
            catch (Exception ex)
            {
                // An error affects only this key. BookDirty is already false, so the key is read
                // again only after its next quote or level-2 event.
                _log($"book {s.Key}: {ex.Message}");
            }
        }
    }

    /// <summary>Completed one-minute bars for the last <paramref name="days"/> days, oldest first.</summary>
    private void SendBars(Symbol sym, string key, int days)
    {
        // Runs on a pool task started by Subscribe. Errors are logged and broadcast to clients and
        // are never thrown back to the caller.
        try
        {
            var until = DateTime.UtcNow;
            var hist = sym.GetHistory(Period.MIN1, HistoryType.Last, until.AddDays(-days), until);
            var bars = new List<HistoryItemBar>();
            // Non-bar items and bars with a close of zero or below are skipped.
            if (hist != null) foreach (var raw in hist)
                if (raw is HistoryItemBar { Close: > 0 } b) bars.Add(b);
            // Sorted by each bar's start ticks, so the arrays go oldest first whatever order the
            // history returns.
            bars.Sort((a, b) => a.TicksLeft.CompareTo(b.TicksLeft));

            // Six column arrays of equal length, one entry per bar, with 60,000 ms as the bar
            // length.
            _host?.Broadcast(new BarHistory(key,
                bars.Select(b => Wire.ToMs(b.TimeLeft)).ToArray(),
                bars.Select(b => b.Open).ToArray(),
                bars.Select(b => b.High).ToArray(),
                bars.Select(b => b.Low).ToArray(),
                bars.Select(b => b.Close).ToArray(),
                bars.Select(b => b.Volume).ToArray(),
                60_000));
            _log($"{key}: back-filled {bars.Count} 1m bars ({days}d)");
            // Disposal errors are ignored because the bars have already been copied out.
            try { hist?.Dispose(); } catch { }
        }
        catch (Exception ex)
        {
            _log("bars " + key + ": " + ex.Message);
            _host?.Broadcast(new BridgeLog("error", "bars " + key + ": " + ex.Message));
        }
    }

    /// <summary>
    /// Volume at price per minute from tick history, split into buyer- and seller-initiated
    /// volume; ticks without an aggressor count half to each side. Sent in slices of 50,000 rows.
    /// </summary>
    private void SendLevels(Symbol sym, string key, int hours)
    {
        try
        {
            var until = DateTime.UtcNow;
            var hist = sym.GetTickHistory(HistoryType.Last, until.AddHours(-hours), until);
            // Tick size comes from the symbol, else from Flow's contract table under the client's
            // key, else 0.25.
            double tick = sym.TickSize > 0 ? sym.TickSize : (Flow.Protocol.ContractSpecs.TryGet(KeyOf(sym), out var t, out _) ? t : 0.25);
            var map = new Dictionary<(long Minute, long TickIdx), (double Buy, double Sell)>();
            long ticks = 0;
            if (hist != null)
                foreach (var raw in hist)
                {
                    // Non-trade items and trades with no volume are skipped.
                    if (raw is not HistoryItemLast it || it.Volume <= 0) continue;
                    long ms = Wire.ToMs(it.TimeLeft);
                    // Floors the trade time to its minute: 90,500 ms gives 60,000.
                    long minute = ms - ms % 60_000;
                    // Price bucket as a whole number of ticks, so float noise cannot split one
                    // level. With tick 0.25, 5000.10 / 0.25 = 20000.4 rounds to 20000, which is
                    // sent later as 5000.00.
                    long idx = (long)Math.Round(it.Price / tick);
                    // A missing cell starts as (0, 0). The tuple is a copy, so it is written back
                    // after the update.
                    var cell = map.GetValueOrDefault((minute, idx));
                    if (it.AggressorFlag == AggressorFlag.Buy) cell.Buy += it.Volume;
                    else if (it.AggressorFlag == AggressorFlag.Sell) cell.Sell += it.Volume;
                    else { cell.Buy += it.Volume / 2; cell.Sell += it.Volume / 2; }
                    map[(minute, idx)] = cell;
                    ticks++;
                }

            // Rows are ordered by minute and then by price, so each slice covers one continuous
            // stretch of time.
            var rows = map.OrderBy(kv => kv.Key.Minute).ThenBy(kv => kv.Key.TickIdx).ToList();
            // The loop always runs once, so an empty result still sends one final message. 120,000
            // rows go out as slices at 0, 50,000 and 100,000, and the last is flagged final
            // because 150,000 ≥ 120,000.
            for (int off = 0; off == 0 || off < rows.Count; off += 50_000)
            {
                var slice = rows.Skip(off).Take(50_000).ToList();
                _host?.Broadcast(new MinuteLevels(key,
                    slice.Select(r => r.Key.Minute).ToArray(),
                    slice.Select(r => Math.Round(r.Key.TickIdx * tick, 10)).ToArray(),
                    slice.Select(r => r.Value.Buy).ToArray(),
                    slice.Select(r => r.Value.Sell).ToArray(),
                    off + 50_000 >= rows.Count));
                if (rows.Count == 0) break;
            }
            _log($"{key}: volume-at-price back-fill {hours}h · {ticks} ticks → {rows.Count} minute×price rows");
            try { hist?.Dispose(); } catch { }
        }
        catch (Exception ex)
        {
            _log($"levels {key}: {ex.Message}");
            _host?.Broadcast(new BridgeLog("error", $"levels {key}: {ex.Message}"));
        }
    }

    /// <summary>
    /// Sends bars of one period for the last days, oldest first. For futures whose history starts
    /// more than five days after the requested start, StitchOlder first extends the bars backwards.
    /// Errors are only logged, not broadcast.
    /// </summary>
    private void SendPeriod(Symbol sym, string key, Period period, long barMs, int days)
    {
        try
        {
            var until = DateTime.UtcNow;
            var from = until.AddDays(-days);
            var hist = sym.GetHistory(period, HistoryType.Last, from, until);
            var all = new List<HistoryItemBar>();
            if (hist != null) foreach (var raw in hist)
                if (raw is HistoryItemBar { Close: > 0 } b) all.Add(b);
            all.Sort((a, b) => a.TicksLeft.CompareTo(b.TicksLeft));
            try { hist?.Dispose(); } catch { }

            var rows = all.Select(b => (T: Wire.ToMs(b.TimeLeft), b.Open, b.High, b.Low, b.Close, b.Volume)).ToList();
            // Kept so the log line can report how many rows stitching added.
            int original = rows.Count;
            // With days 30, a first bar ten days after 'from' starts stitching, while a first bar
            // three days in does not.
            if (sym.SymbolType == SymbolType.Futures && rows.Count > 0 && rows[0].Item1 > Wire.ToMs(from.AddDays(5)))
            {
                try { StitchOlder(sym, key, period, from, rows); }
                catch (Exception ex) { _log($"{key}: stitch {barMs / 60000}m failed: {ex.Message}"); }
            }
            _host?.Broadcast(new BarHistory(key,
                rows.Select(r => r.Item1).ToArray(),
                rows.Select(r => r.Open).ToArray(),
                rows.Select(r => r.High).ToArray(),
                rows.Select(r => r.Low).ToArray(),
                rows.Select(r => r.Close).ToArray(),
                rows.Select(r => r.Volume).ToArray(),
                barMs));
            _log($"{key}: back-filled {rows.Count} {barMs / 60000}m bars ({days}d{(rows.Count > original ? $", {rows.Count - original} stitched from older contracts" : "")})");
        }
        catch (Exception ex)
        {
            _log($"{barMs / 60000}m bars {key}: {ex.Message}");
        }
    }

    /// <summary>
    /// First index of five consecutive bars that each trade at least 15% of the median volume
    /// of the last 60 bars and are not flat; 0 when there is no such run or fewer than 20 bars.
    /// </summary>
    private static int LiquidStart<T>(IReadOnlyList<T> bars, Func<T, double> vol, Func<T, bool> flat)
    {
        // With fewer than 20 bars nothing is cut.
        if (bars.Count < 20) return 0;
        // Volumes of up to the last 60 bars, sorted. For an even count the middle index picks the
        // upper of the two middle values.
        var recent = bars.Skip(Math.Max(0, bars.Count - 60)).Select(vol).OrderBy(v => v).ToList();
        double line = recent[recent.Count / 2] * 0.15;   // 15% of the recent median
        // A zero median, as with mostly zero-volume bars, turns the cut off.
        if (line <= 0) return 0;
        // Worked case: a median of 1,000 gives a line of 150. If bars 0–7 trade under 150 and bars
        // 8–12 each trade at least 150 with high above low, the result is 8. A result of 0 means
        // keep every bar.
        for (int i = 0; i + 5 <= bars.Count; i++)
        {
            bool block = true;
            for (int k = i; k < i + 5 && block; k++) block = vol(bars[k]) >= line && !flat(bars[k]);
            if (block) return i;
        }
        return 0;
    }

    /// <summary>
    /// Prepends bars of older contracts, ratio-adjusted at the join, when the contract in hand
    /// does not reach back to <paramref name="from"/>. Candidates are the same key on other
    /// connections, continuous contracts, then earlier expiries, newest first.
    /// </summary>
    private void StitchOlder(Symbol sym, string key, Period period, DateTime from, List<(long T, double O, double H, double L, double C, double V)> rows)
    {
        // Searches under the symbol's root and also under its canonical root when the root is a
        // vendor spelling.
        var root = Norm(sym.Root);
        var roots = new List<string> { root };
        var cr = CanonRoot(root);
        if (!cr.Equals(root, StringComparison.OrdinalIgnoreCase)) roots.Add(cr);

        var cand = new List<Symbol>();
        foreach (var q in roots.Distinct())
        {
            // Lookups that throw are ignored, and the other sources still feed the list.
            try { var found = Core.Instance.SearchSymbols(new SearchSymbolsRequestParameters { ConnectionId = sym.ConnectionId, FilterName = q }); if (found != null) cand.AddRange(found.Where(x => x != null)); } catch { }
            try { var chain = Core.Instance.GetFutureContracts(q, null, sym.ConnectionId); if (chain != null) cand.AddRange(chain.Where(x => x != null)); } catch { }

            // Expired months are not in the chain, so each earlier quarter is searched by name.
            var exp = sym.ExpirationDate;
            // Number of quarters to search back: roughly one per 91 days between expiry and
            // 'from', plus one, kept within 4 to 48. A gap of 400 days gives 400 / 91 = 4, plus
            // one = 5.
            int back = Math.Clamp((int)((exp - from).TotalDays / 91) + 1, 4, 48);
            for (int i = 1; i <= back; i++)
            {
                // Steps back three months at a time from the expiry. The month picks its letter
                // from the code string, so a September date gives 'U', the ninth letter, and
                // spellings such as "NQU25" and "NQU5".
                var d = exp.AddMonths(-3 * i);
                char code = "FGHJKMNQUVXZ"[d.Month - 1];
                foreach (var form in new[] { $"{q}{code}{d.Year % 100:00}", $"{q}{code}{d.Year % 10}" })
                {
                    try { var found = Core.Instance.SearchSymbols(new SearchSymbolsRequestParameters { ConnectionId = sym.ConnectionId, FilterName = form }); if (found != null) cand.AddRange(found.Where(x => x != null)); } catch { }
                }
            }
        }
        // One per contract: each one is a GetHistory request.
        cand = cand.Where(c => c.SymbolType == SymbolType.Futures && c.Id != sym.Id && IsContractOf(c, CanonRoot(root)))
                   .GroupBy(c => c.Id).Select(g => g.First()).ToList();

        // The same contract on every other connected connection.
        var keyName = KeyFor(sym);
        // Contracts on other connected connections whose compact key equals this one's. These head
        // the candidate list below.
        var plain = new List<Symbol>();
        foreach (var conn in Core.Instance.Connections.Connected.Where(c => c.Id != sym.ConnectionId))
            foreach (var key0 in SearchTerms(keyName))
            {
                try
                {
                    var found = Core.Instance.SearchSymbols(new SearchSymbolsRequestParameters
                    { ConnectionId = conn.Id, FilterName = key0 });
                    if (found != null) plain.AddRange(found.Where(x =>
                        x != null && x.SymbolType == SymbolType.Futures && string.Equals(KeyFor(x), keyName, StringComparison.OrdinalIgnoreCase)));
                }
                catch { }
            }
        // One entry per symbol ID, because several spellings can return the same contract.
        plain = plain.GroupBy(c => c.Id).Select(g => g.First()).ToList();

        // Final order: the same contract elsewhere, then continuous contracts, then expiries
        // earlier than this one, newest first. Continuous contracts are not filtered by expiry.
        cand = plain.Concat(cand.Where(c => c.FutureContractType == FutureContractType.Continuous))
                   .Concat(cand.Where(c => c.FutureContractType != FutureContractType.Continuous
                        && c.ExpirationDate < sym.ExpirationDate)
                        .OrderByDescending(c => c.ExpirationDate)).ToList();
        _log(key + ": stitch candidates " + string.Join(", ", cand.Select(c =>
            $"{c.Name}@{c.Connection?.Name}({(c.FutureContractType == FutureContractType.Continuous ? "cont" : c.ExpirationDate.ToString("yyyy-MM-dd"))})")));

        // Requested start in epoch milliseconds, used as the target that ends the loop.
        long stitchFrom = Wire.ToMs(from);
        foreach (var old in cand)
        {
            // Stops once the data reaches within three days (259,200,000 ms) of the requested
            // start. Each candidate that joins moves rows[0] earlier, so later candidates only
            // fill what is still missing.
            if (rows[0].Item1 <= stitchFrom + 259_200_000) return;
            long joinMs = rows[0].Item1;
            // Ask for three days past the join so the ratio has a real old close to pair with.
            var h = old.GetHistory(period, HistoryType.Last, from, DateTimeOffset.FromUnixTimeMilliseconds(joinMs).UtcDateTime.AddDays(3));
            var bars = new List<HistoryItemBar>();
            if (h != null) foreach (var raw in h)
                if (raw is HistoryItemBar { Close: > 0 } b) bars.Add(b);
            try { h?.Dispose(); } catch { }
            bars.Sort((a, b) => a.TicksLeft.CompareTo(b.TicksLeft));

            // pair is the last old bar starting at or before the join. older holds only the bars
            // strictly before the join, and these are the ones prepended.
            var pair = bars.LastOrDefault(b => Wire.ToMs(b.TimeLeft) <= joinMs);
            var older = bars.Where(b => Wire.ToMs(b.TimeLeft) < joinMs).ToList();
            if (pair is null || older.Count == 0) { _log($"{key}: {old.Name} gave no bars before {DateTimeOffset.FromUnixTimeMilliseconds(joinMs):yyyy-MM-dd}"); continue; }
            // Close-only history (high == low on most bars) is skipped.
            int flat = older.Count(x => x.High <= x.Low);
            // More than half of the bars with high at or below low counts as close-only: 60 flat
            // bars out of 100 skips the candidate, 50 out of 100 does not.
            if (flat > older.Count / 2) { _log($"{key}: {old.Name} history is close-only ({flat} of {older.Count} bars flat), skipped"); continue; }
            if (old.FutureContractType != FutureContractType.Continuous)
            {
                // Drop the thin head of an expiring contract, before it became the traded month.
                int liquid = LiquidStart(older, b => b.Volume, b => b.High <= b.Low);
                // Continuous contracts keep all their bars. Outright contracts lose the leading
                // bars that LiquidStart finds too thin.
                if (liquid > 0)
                    older = older.Skip(liquid).ToList();
            }
            // When the old contract has a bar at exactly the join time, the two closes are
            // compared; otherwise the new first bar's open is compared with the old close before
            // it. A new close of 5,000 over an old close of 4,950 gives 1.0101. Every older price
            // is multiplied by that ratio, while volume is left unscaled.
            double ratio = Wire.ToMs(pair.TimeLeft) == joinMs ? rows[0].Item5 / pair.Close : rows[0].Item2 / pair.Close;
            // A ratio outside 0.8 to 1.25, or NaN, rejects the candidate.
            if (!(ratio > 0.8 && ratio < 1.25)) { _log($"{key}: {old.Name} join ratio {ratio:0.0000} looks wrong, skipped"); continue; }

            // Inserted at the front, so the next candidate joins at this candidate's first bar.
            rows.InsertRange(0, older.Select(b => (Wire.ToMs(b.TimeLeft), b.Open * ratio, b.High * ratio, b.Low * ratio, b.Close * ratio, b.Volume)));
            _log($"{key}: stitched {older.Count} bars from {old.Name} (ratio {ratio:0.0000}), now from {DateTimeOffset.FromUnixTimeMilliseconds(rows[0].Item1):yyyy-MM-dd}");
        }
    }

    /// <summary>Completed daily bars from Quantower's own history store, oldest first.</summary>
    private void SendDaily(Symbol sym, string key, int count)
    {
        try
        {
            // Calendar days: ask for half as many again plus ten to cover weekends and holidays.
            var until = DateTime.UtcNow;
            // count 200 asks from 310 days back: 200 × 1.5 = 300, plus 10.
            var from = until.AddDays(-(int)(count * 1.5) - 10);
            var hist = sym.GetHistory(Period.DAY1, HistoryType.Last, from, until);
            var all = new List<HistoryItemBar>();
            if (hist != null) foreach (var raw in hist)
                if (raw is HistoryItemBar { Close: > 0 } b) all.Add(b);
            all.Sort((a, b) => a.TicksLeft.CompareTo(b.TicksLeft));
            try { hist?.Dispose(); } catch { }

            var rows = all.Select(b => (T: Wire.ToMs(b.TimeLeft), b.Open, b.High, b.Low, b.Close, b.Volume)).ToList();

            // Drop the thin days before this contract was the traded month; older contracts fill in below.
            var liquid = LiquidStart(rows, r => r.Volume, r => r.High <= r.Low);
            // The cut happens before stitching, so older contracts can fill the gap it leaves.
            if (liquid > 0) { rows = rows.Skip(liquid).ToList(); _log($"{key}: dropped {liquid} thin daily bars from before {sym.Name} was the traded month"); }
            int original = rows.Count;
            // Stitches only when fewer than count bars remain and the first bar starts more than
            // five days after the requested start.
            if (sym.SymbolType == SymbolType.Futures && rows.Count > 0 && rows.Count < count && rows[0].Item1 > Wire.ToMs(from.AddDays(5)))
            {
                try { StitchOlder(sym, key, Period.DAY1, from, rows); }
                catch (Exception ex) { _log(key + ": stitch daily failed: " + ex.Message); }
            }
            // Keeps the newest count bars, which can drop stitched ones as well.
            if (rows.Count > count) rows = rows.Skip(rows.Count - count).ToList();
            _host?.Broadcast(new BarHistory(key,
                rows.Select(r => r.Item1).ToArray(), rows.Select(r => r.Open).ToArray(),
                rows.Select(r => r.High).ToArray(), rows.Select(r => r.Low).ToArray(),
                rows.Select(r => r.Close).ToArray(), rows.Select(r => r.Volume).ToArray(), 86_400_000));
            _log($"{key}: back-filled {rows.Count} daily bars{(rows.Count > original ? $" ({rows.Count - original} stitched from older contracts)" : "")}");
        }
        catch (Exception ex)
        {
            _log("daily " + key + ": " + ex.Message);
            _host?.Broadcast(new BridgeLog("error", "daily " + key + ": " + ex.Message));
        }
    }

    /// <summary>
    /// Sends the trades of the last minutes from tick history, oldest first, in slices whose last
    /// one is flagged final. Runs on a pool task, and errors are logged and broadcast.
    /// </summary>
    private void SendHistory(Symbol sym, string key, int minutes)
    {
        try
        {
            var until = DateTime.UtcNow;
            var hist = sym.GetTickHistory(HistoryType.Last, until.AddMinutes(-minutes), until);
            var trades = new List<HistoryItemLast>();
            if (hist != null)
                foreach (var raw in hist)
                    if (raw is HistoryItemLast { Volume: > 0 } it) trades.Add(it);
            trades.Sort((a, b) => a.TicksLeft.CompareTo(b.TicksLeft));

            // Sent in slices of 20,000 trades; an empty fetch still sends one final, empty slice.
            for (int off = 0; off == 0 || off < trades.Count; off += 20_000)
            {
                // 45,000 trades go out as 20,000, 20,000 and 5,000; the third is final because
                // 40,000 + 20,000 ≥ 45,000.
                var slice = trades.Skip(off).Take(20_000).ToList();
                _host?.Broadcast(new TradeHistory(key,
                    slice.Select(l => Wire.ToMs(l.TimeLeft)).ToArray(),
                    slice.Select(l => l.Price).ToArray(),
                    slice.Select(l => l.Volume).ToArray(),
                    slice.Select(l => l.AggressorFlag == AggressorFlag.Buy ? 1
                                     : l.AggressorFlag == AggressorFlag.Sell ? -1 : 0).ToArray(),
                    off + 20_000 >= trades.Count));
                if (trades.Count == 0) break;
            }
            _log($"{key}: back-filled {trades.Count} trades ({minutes} min)");
            try { hist?.Dispose(); } catch { }
        }
        catch (Exception ex)
        {
            _log("history " + key + ": " + ex.Message);
            _host?.Broadcast(new BridgeLog("error", "history " + key + ": " + ex.Message));
        }
    }

    /// <summary>
    /// Resolves a query to one symbol. An exact name or key match on the preferred connection
    /// wins; otherwise every connected connection is searched, contracts of the root are
    /// narrowed to the best connection, the liquid months and (for delivery roots) contracts
    /// not yet near delivery, and the nearest three are ranked by open interest and volume.
    /// </summary>
    private Symbol? Resolve(string query, string prefer)
    {
        // A null or blank query resolves to nothing without any search.
        query = (query ?? "").Trim();
        if (query.Length == 0) return null;
        prefer ??= "";

        // Every symbol passes when no preference is set. Otherwise the connection name must
        // contain the preference, ignoring case.
        bool Preferred(Symbol s) =>
            prefer.Length == 0 || (s.Connection?.Name ?? "").Contains(prefer, StringComparison.OrdinalIgnoreCase);
        // Preferred connections first, then connected before not connected; ties keep their input
        // order.
        IOrderedEnumerable<Symbol> Rank(IEnumerable<Symbol> c) => c.Where(s => s != null)
            .OrderByDescending(Preferred)
            .ThenBy(s => s.Connection?.State == ConnectionState.Connected ? 0 : 1);
        // Matches by trimmed name or by compact key, so a symbol named "ENQZ5" with root "ENQ"
        // matches the query "NQZ5" through the alias map.
        bool Matches(Symbol s) =>
            string.Equals(Norm(s.Name), Norm(query), StringComparison.OrdinalIgnoreCase)
            || string.Equals(KeyFor(s), Norm(query), StringComparison.OrdinalIgnoreCase);

        // The first pass uses only symbols the platform already holds. A match is returned here
        // only when it sits on the preferred connection.
        var hit = Rank(Core.Instance.Symbols.Where(s => s != null && Matches(s))).FirstOrDefault();
        if (hit != null && Preferred(hit)) return hit;

        // The second pass collects contracts of the root the platform already holds, plus search
        // and futures-chain results for each spelling on each connected connection. Errors and
        // per-connection counts are kept for the failure message.
        var cands = new List<Symbol>(Core.Instance.Symbols.Where(s => s != null && IsContractOf(s, query)));
        var fails = new List<string>();
        foreach (var conn in Core.Instance.Connections.Connected)
        {
            int before = cands.Count;
            foreach (var term in SearchTerms(query))
            {
                try
                {
                    var found = Core.Instance.SearchSymbols(new SearchSymbolsRequestParameters { ConnectionId = conn.Id, FilterName = term });
                    if (found != null) cands.AddRange(found.Where(s => s != null));
                }
                catch (Exception ex) { fails.Add($"search {term} on {conn.Name} threw: {ex.Message}"); }
                try
                {
                    var chain = Core.Instance.GetFutureContracts(term, null, conn.Id);
                    if (chain != null) cands.AddRange(chain.Where(s => s != null));
                }
                catch (Exception ex) { fails.Add($"futures chain {term} on {conn.Name} threw: {ex.Message}"); }
            }
            // The count covers everything this connection added, across all spellings.
            fails.Add($"{conn.Name} [{conn.VendorName}]: {cands.Count - before} results");
        }

        // An exact match from the wider search wins, even on a connection that is not preferred.
        hit = Rank(cands.Where(Matches)).FirstOrDefault();
        if (hit != null) return hit;

        // On a connection that lists an alias root, only the alias contracts are kept.
        var qCanon = CanonRoot(Norm(query));
        bool IsAlias(Symbol s) =>
            _aliases.TryGetValue(qCanon, out var set) && set.Contains(Norm(s.Root))
            && !Norm(s.Root).Equals(qCanon, StringComparison.OrdinalIgnoreCase);
        // A connection that returned any alias-root contract counts as an alias connection. Its
        // other candidates are dropped, while connections without alias hits keep everything.
        var aliasConns = cands.Where(IsAlias).Select(s => s.ConnectionId).ToHashSet();
        cands = cands.Where(s => !aliasConns.Contains(s.ConnectionId) || IsAlias(s)).ToList();

        var today = DateTime.UtcNow.Date;
        // Only live outright contracts stay: futures, not continuous, not expired as of today's
        // UTC date, one per symbol ID.
        var live = cands.Where(s => IsContractOf(s, query) && s.SymbolType == SymbolType.Futures
                && s.FutureContractType != FutureContractType.Continuous && s.ExpirationDate >= today)
            .GroupBy(s => s.Id).Select(g => g.First()).ToList();
        if (live.Count > 0)
        {
            // Only the best-ranked connection's contracts are considered, nearest expiry first.
            var bestConn = Rank(live).First().ConnectionId;
            var pool = live.Where(s => s.ConnectionId == bestConn).OrderBy(s => s.ExpirationDate).ToList();
            if (DeliveryRolls.Contains(qCanon))
            {
                // For delivery roots, a contract is kept only while today is earlier than five
                // days before the first of its expiry month. If that removes every contract, the
                // unfiltered pool stays.
                var clear = pool.Where(s => today < new DateTime(s.ExpirationDate.Year, s.ExpirationDate.Month, 1).AddDays(-5)).ToList();
                if (clear.Count > 0) pool = clear;
            }
            if (ActiveMonths.TryGetValue(qCanon, out var months))
            {
                // With months "HMUZ", the key "ESZ25" for root ES gives 'Z' and is kept, while
                // "ESF26" is dropped. An empty result leaves the pool as it was.
                var liquid = pool.Where(s => MonthCode(KeyFor(s), qCanon) is char c && months.Contains(c)).ToList();
                if (liquid.Count > 0) pool = liquid;
            }
            // Among the nearest three, the highest open interest wins, then the highest volume.
            // Safe turns readings that throw or are NaN into 0.
            var front = pool.Take(3).ToList();
            var active = front.OrderByDescending(s => Safe(() => s.OpenInterest))
                              .ThenByDescending(s => Safe(() => s.Volume)).First();
            // With no open interest and no volume yet, the nearest contract is taken.
            if (!(Safe(() => active.OpenInterest) > 0) && !(Safe(() => active.Volume) > 0)) return front[0];
            return active;
        }

        // Fallback: any candidate of the root, including continuous or expired ones, ranked the
        // same way.
        var any = Rank(cands.Where(s => IsContractOf(s, query))).FirstOrDefault();
        if (any != null) return any;
        if (!Core.Instance.Connections.Connected.Any())
            fails.Add("no connected data connections yet (the terminal retries automatically)");
        else if (cands.Count == 0)
            fails.Add("no symbols found for " + string.Join("/", SearchTerms(query)) + "; if your feed names it differently add ROOT=VENDOR to the strategy's RootAliases");
        foreach (var s in cands.Take(8))
            fails.Add($"  cand {s.Name} root={s.Root} type={s.SymbolType} fct={s.FutureContractType} exp={s.ExpirationDate:yyyy-MM-dd} conn={s.Connection?.Name}");
        // Every collected detail is joined into one line, logged and broadcast as an error.
        var msg = "resolve '" + query + "' failed: " + string.Join(" | ", fails);
        _log(msg);
        _host?.Broadcast(new BridgeLog("error", msg));
        return null;
    }

    /// <summary>Trims a symbol name: leading slashes and a ':' suffix go, unless the name starts with '='.</summary>
    internal static string Norm(string name)
    {
        // Examples: "/ESZ5:CME" gives "ESZ5", "=X:Y" is returned as it stands, and ":A" keeps its
        // colon because the colon must come after position 0.
        var s = (name ?? "").Trim();
        if (s.StartsWith("=")) return s;
        s = s.TrimStart('/');
        int colon = s.IndexOf(':');
        return colon > 0 ? s[..colon] : s;
    }

    /// <summary>The month letter right after the root in a contract key, if the key starts with the root.</summary>
    private static char? MonthCode(string key, string root)
    {
        // MonthCode("ESZ25", "ES") gives 'Z'; a key no longer than the root, or one that starts
        // with another root, gives null.
        if (key.Length <= root.Length || !key.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return null;
        return char.ToUpperInvariant(key[root.Length]);
    }

    private static double Safe(Func<double> f)
    {
        // Any exception or NaN becomes 0, so the comparisons in Resolve never see NaN.
        try { double v = f(); return double.IsNaN(v) ? 0 : v; } catch { return 0; }
    }

    /// <summary>The canonical root an alias root maps to, or the root itself.</summary>
    private string CanonRoot(string root)
    {
        // With NQ=ENQ, "/ENQ" gives "NQ", while "ES" comes back unchanged.
        var r = Norm(root);
        return _canon.TryGetValue(r, out var canon) ? canon : r;
    }

    /// <summary>The query itself, then the same contract spelled with each alias of its root.</summary>
    private IEnumerable<string> SearchTerms(string query)
    {
        // With NQ=ENQ, "NQZ5" yields "NQZ5" and then "ENQZ5", and "NQ" yields "NQ" and "ENQ".
        // "NQX" yields only itself because "X" is not a month and year. Every root that prefixes
        // the query is tried, and aliases equal to their root are skipped.
        var q = Norm(query);
        yield return q;
        foreach (var (canon, aliases) in _aliases)
        {
            if (!q.StartsWith(canon, StringComparison.OrdinalIgnoreCase)) continue;
            if (q.Length != canon.Length && !IsMonthYear(q[canon.Length..])) continue;
            foreach (var alias in aliases)
                if (!alias.Equals(canon, StringComparison.OrdinalIgnoreCase))
                    yield return alias + q[canon.Length..];
        }
    }

    /// <summary>A month letter followed by one or two year digits.</summary>
    private static bool IsMonthYear(string s)
    {
        // "Z5" and "Z25" pass; "Z", "Z2025" and "A25" fail.
        if (s.Length < 2 || s.Length > 3 || !"FGHJKMNQUVXZ".Contains(char.ToUpperInvariant(s[0]))) return false;
        return s[1..].All(char.IsDigit);
    }

    /// <summary>The compact key strategies use: canonical root plus month and year.</summary>
    private string KeyFor(Symbol s)
    {
        // A symbol named "ENQZ5" with root "ENQ" gives "NQZ5". With an empty root, the loop still
        // maps "ENQZ25" to "NQZ25" through _canon. A name fitting neither shape is returned
        // trimmed.
        var name = Norm(s.Name);
        var root = Norm(s.Root);
        if (root.Length > 0 && name.StartsWith(root, StringComparison.OrdinalIgnoreCase) && IsMonthYear(name[root.Length..]))
            return CanonRoot(root) + name[root.Length..];
        foreach (var (alias, canon) in _canon)
            if (name.StartsWith(alias, StringComparison.OrdinalIgnoreCase) && IsMonthYear(name[alias.Length..]))
                return canon + name[alias.Length..];
        return name;
    }

    private bool IsContractOf(Symbol s, string root)
    {
        // True when the symbol's canonical root equals the canonical query, or when its key is
        // that root plus a month letter and one or two digits. For root "NQ", the key "NQZ25"
        // (length 5, within 4 to 5) passes and "NQZ2025" fails.
        root = CanonRoot(Norm(root));
        if (string.Equals(CanonRoot(s.Root), root, StringComparison.OrdinalIgnoreCase)) return true;
        var key = KeyFor(s);
        if (!key.StartsWith(root, StringComparison.OrdinalIgnoreCase) || key.Length < root.Length + 2 || key.Length > root.Length + 3)
            return false;
        return "FGHJKMNQUVXZ".Contains(char.ToUpperInvariant(key[root.Length])) && key[(root.Length + 1)..].All(char.IsDigit);
    }

    /// <summary>The key of a held subscription for the same contract, else the symbol's own key.</summary>
    private string KeyOf(Symbol? s)
    {
        // Maps a symbol to the key a client knows. A held key is used when the symbol's own key is
        // held; otherwise the key of a held subscription with the same root and expiry; otherwise
        // the symbol's own key. Null gives an empty string.
        if (s is null) return "";
        var key = KeyFor(s);
        if (_subs.ContainsKey(key)) return key;
        foreach (var sub in _subs.Values)
            if (SameContract(sub.Symbol, s)) return sub.Key;
        return key;
    }

    /// <summary>
    /// Same canonical root and same expiry date, ignoring the time of day. A symbol with an empty
    /// root never matches.
    /// </summary>
    private bool SameContract(Symbol? a, Symbol? b)
        => a is not null && b is not null && !string.IsNullOrEmpty(a.Root)
           && string.Equals(CanonRoot(a.Root), CanonRoot(b.Root), StringComparison.OrdinalIgnoreCase)
           && a.ExpirationDate.Date == b.ExpirationDate.Date;

    /// <summary>
    /// Orders must go to a symbol on the account's connection. That is the held symbol when it
    /// already sits there; else a platform symbol there with the key or the same contract; else the
    /// first search hit under any spelling of the key.
    /// </summary>
    private Symbol? TradingSymbol(string key, TradingPlatform.BusinessLayer.Account account)
    {
        _subs.TryGetValue(key, out var held);
        if (held is not null && held.Symbol.ConnectionId == account.ConnectionId)
            return held.Symbol;
        var candidates = Core.Instance.Symbols.Where(s => s.ConnectionId == account.ConnectionId);
        var found = candidates.FirstOrDefault(s => string.Equals(KeyFor(s), key, StringComparison.OrdinalIgnoreCase))
                 ?? (held is null ? null : candidates.FirstOrDefault(s => SameContract(held.Symbol, s)));
        if (found is not null) return found;
        foreach (var q in SearchTerms(key))
        {
            var hits = Core.Instance.SearchSymbols(new SearchSymbolsRequestParameters
            {
                ConnectionId = account.ConnectionId,
                FilterName = q,
            });
            var match = hits?.FirstOrDefault(s => string.Equals(KeyFor(s), key, StringComparison.OrdinalIgnoreCase))
                     ?? (held is null ? null : hits?.FirstOrDefault(s => SameContract(held.Symbol, s)));
            if (match is not null) return match;
        }
        return null;
    }

    /// <summary>
    /// Exact, case-sensitive ID match; null when the account is not listed.
    /// </summary>
    private static TradingPlatform.BusinessLayer.Account? FindAccount(string id)
        => Core.Instance.Accounts.FirstOrDefault(a => a.Id == id);

    /// <summary>
    /// Exact, case-sensitive ID match over the platform's current orders.
    /// </summary>
    private static Order? FindOrder(string id)
        => Core.Instance.Orders.FirstOrDefault(o => o.Id == id);

    /// <summary>
    /// Current exposure per account and symbol key: signed position quantity plus the
    /// remaining quantities of live working buy and sell orders.
    /// </summary>
    public (double Pos, double BuyWork, double SellWork) Exposure(string account, string sym)
    {
        // Long 3 and short 1 on the same key sum to 2.
        double net = Core.Instance.Positions
            .Where(p => p.Account?.Id == account && KeyOf(p.Symbol) == sym)
            .Sum(p => p.Side == Side.Buy ? p.Quantity : -p.Quantity);
        double buyWork = 0, sellWork = 0;
        foreach (var o in Core.Instance.Orders)
        {
            // Only opened, partially filled or inactive orders count, each with its remaining
            // quantity.
            if (o.Account?.Id != account || KeyOf(o.Symbol) != sym || !IsLive(o.Status)) continue;
            if (o.Side == Side.Buy) buyWork += o.RemainingQuantity; else sellWork += o.RemainingQuantity;
        }
        return (net, buyWork, sellWork);
    }

    public CommandResult Place(PlaceOrder p)
    {
        // Rejected before any platform call when the account or a tradable symbol is missing.
        var acct = FindAccount(p.Account);
        if (acct is null) return new CommandResult(p.ReqId, false, "unknown account " + p.Account);
        var sym = TradingSymbol(p.Sym, acct);
        if (sym is null) return new CommandResult(p.ReqId, false, p.Sym + " not available on " + acct.Connection?.Name);

        // Unknown order types fall back to market, and time in force is always Day.
        var rp = new PlaceOrderRequestParameters
        {
            Account = acct,
            Symbol = sym,
            Side = p.Side > 0 ? Side.Buy : Side.Sell,
            Quantity = p.Qty,
            OrderTypeId = p.Type switch
            {
                OrdType.Limit => "Limit",
                OrdType.Stop => "Stop",
                OrdType.StopLimit => "StopLimit",
                _ => "Market",
            },
            TimeInForce = TimeInForce.Day,
            Comment = string.IsNullOrEmpty(p.Tag) ? Source : $"FlowTerminal:{p.Tag}",
        };
        // Only the order types that use a price or a trigger get one, rounded to the tick.
        if (p.Type is OrdType.Limit or OrdType.StopLimit)
            rp.Price = RoundTick(sym, p.Price);
        if (p.Type is OrdType.Stop or OrdType.StopLimit)
            rp.TriggerPrice = RoundTick(sym, p.TriggerPrice);
        // Stop-loss and take-profit are given in ticks as offsets and attached only when positive.
        if (p.StopTicks > 0)
            rp.StopLoss = SlTpHolder.CreateSL(p.StopTicks, PriceMeasurement.Offset);
        if (p.TargetTicks > 0)
            rp.TakeProfit = SlTpHolder.CreateTP(p.TargetTicks, PriceMeasurement.Offset);

        // The platform result, order ID included, goes back to the client through Result.
        var r = Core.Instance.PlaceOrder(rp);
        return Result(p.ReqId, r, $"{(p.Side > 0 ? "BUY" : "SELL")} {p.Qty} {sym.Name} {p.Type}");
    }

    public CommandResult Modify(ModifyOrder m)
    {
        // Only live orders may be modified, and fields left null are not set here.
        var o = FindOrder(m.OrderId);
        if (o is null) return new CommandResult(m.ReqId, false, "order " + m.OrderId + " not found");
        if (!IsLive(o.Status)) return new CommandResult(m.ReqId, false, $"order {m.OrderId} is {o.Status}");
        var rp = new ModifyOrderRequestParameters(o);
        if (m.Qty is { } q) rp.Quantity = q;
        if (m.Price is { } px) rp.Price = RoundTick(o.Symbol, px);
        if (m.TriggerPrice is { } tp) rp.TriggerPrice = RoundTick(o.Symbol, tp);
        return Result(m.ReqId, Core.Instance.ModifyOrder(rp), "modify " + m.OrderId);
    }

    public CommandResult Cancel(CancelOrder c)
    {
        // No status check is made; the platform's result decides success.
        var o = FindOrder(c.OrderId);
        if (o is null) return new CommandResult(c.ReqId, false, "order " + c.OrderId + " not found");
        return Result(c.ReqId, Core.Instance.CancelOrder(o, Source), "cancel " + c.OrderId);
    }

    public CommandResult CancelAll(CancelAll c)
    {
        var (n, failed) = CancelWorking(c.Account, c.Sym);
        // Success means nothing failed, so cancelling zero orders still counts as success.
        return new CommandResult(c.ReqId, failed == 0, $"cancelled {n}" + (failed > 0 ? $", {failed} failed" : ""));
    }

    public CommandResult Flatten(Flatten f)
    {
        // Working orders are cancelled first, then each matching position is closed for its full
        // quantity. A null symbol covers every symbol of the account.
        var (cancelled, cancelFail) = CancelWorking(f.Account, f.Sym);
        int closed = 0, failed = 0;
        foreach (var p in Core.Instance.Positions.Where(p => p.Account?.Id == f.Account
            && (f.Sym is null || KeyOf(p.Symbol) == f.Sym)).ToArray())
        {
            var r = Core.Instance.ClosePosition(p, p.Quantity);
            if (r.Status == TradingOperationResultStatus.Success) closed++;
            else { failed++; _log("close " + p.Symbol?.Name + " failed: " + r.Message); }
        }
        // Failures in both steps are added into one count in the message.
        bool ok = cancelFail == 0 && failed == 0;
        return new CommandResult(f.ReqId, ok,
            $"flatten: cancelled {cancelled}, closed {closed}" + (ok ? "" : $" ({cancelFail + failed} FAILED, check Quantower)"));
    }

    /// <summary>Cancels live working orders for one account, optionally restricted to one symbol key.
    /// Returns how many were cancelled and how many failed.</summary>
    private (int Cancelled, int Failed) CancelWorking(string account, string? sym)
    {
        // The matches are copied with ToArray before cancelling, so the loop does not enumerate
        // Orders while cancels are made.
        int n = 0, failed = 0;
        foreach (var o in Core.Instance.Orders.Where(o => o.Account?.Id == account && IsLive(o.Status)
            && (sym is null || KeyOf(o.Symbol) == sym)).ToArray())
        {
            var r = Core.Instance.CancelOrder(o, Source);
            if (r.Status == TradingOperationResultStatus.Success) n++;
            else { failed++; _log("cancel " + o.Id + " failed: " + r.Message); }
        }
        return (n, failed);
    }

    /// <summary>Round to the instrument's tick so the venue does not reject the price.</summary>
    private static double RoundTick(Symbol s, double px)
    {
        // Example: px 5000.13 with tick 0.25 gives 20000.52, which rounds to 20001 and then
        // 5000.25. When no tick size is found anywhere, the price goes through unrounded.
        double tick = s.GetTickSize(px);
        if (tick <= 0) tick = s.TickSize;
        // Fall back to Flow's own contract table when Quantower reports no tick size.
        if (tick <= 0 && Flow.Protocol.ContractSpecs.TryGet(s.Root ?? s.Name, out double specTick, out _))
            tick = specTick;
        if (tick <= 0) return px;
        // The outer rounding to 10 decimals trims float noise from the multiplication.
        return Math.Round(Math.Round(px / tick) * tick, 10);
    }

    private CommandResult Result(long reqId, TradingOperationResult? r, string what)
    {
        // A null result counts as rejected, with an empty reason.
        bool ok = r is not null && r.Status == TradingOperationResultStatus.Success;
        var msg = ok ? what : what + " REJECTED: " + r?.Message;
        _log(msg);
        return new CommandResult(reqId, ok, msg, r?.OrderId);
    }

    private void Hook(Order? o)
    {
        // Null orders are ignored, and an ID that is already hooked is not hooked again.
        if (o is null) return;
        if (_hookedOrders.TryAdd(o.Id, o)) o.Updated += OnOrderUpdated;
    }

    /// <summary>
    /// New orders are hooked for later updates and sent right away.
    /// </summary>
    private void OnOrderAdded(Order o) { Hook(o); _host?.Broadcast(ToOrder(o, false)); }

    /// <summary>
    /// Only concrete Order instances are translated; other IOrder implementations are ignored.
    /// </summary>
    private void OnOrderUpdated(IOrder io)
    {
        if (io is Order o) _host?.Broadcast(ToOrder(o, false));
    }

    private void OnOrderRemoved(Order o)
    {
        if (o is null) return;
        // Unhooks the instance stored at hook time, then sends the final state.
        if (_hookedOrders.TryRemove(o.Id, out var held)) held.Updated -= OnOrderUpdated;
        _host?.Broadcast(ToOrder(o, removed: true));
    }

    /// <summary>
    /// Sent as soon as the platform adds a position; the account timer resends all positions every
    /// 500 ms.
    /// </summary>
    private void OnPositionChanged(Position p) => _host?.Broadcast(ToPosition(p));
    private void OnPositionRemoved(Position p) => _host?.Broadcast(ToPosition(p, removed: true));

    private void OnTradeAdded(Trade t)
    {
        // Any side other than buy is sent as -1.
        if (t is null) return;
        _host?.Broadcast(new Fill(t.Account?.Id ?? "", KeyOf(t.Symbol),
            t.OrderId ?? "", t.Side == Side.Buy ? 1 : -1,
            t.Quantity, t.Price, Wire.ToMs(t.DateTime)));
    }

    /// <summary>Quantower reports no generic account-values feed, so poll the cheap fields.</summary>
    private void PublishAccountsAndPositions()
    {
        // Polling is skipped while no client is connected.
        if (_host is null || _host.ClientCount == 0) return;
        try
        {
            foreach (var p in Core.Instance.Positions)
                _host.Broadcast(ToPosition(p));
            foreach (var a in Core.Instance.Accounts)
                _host.Broadcast(ToAccount(a));
        }
        catch (Exception ex)
        {
            _log("account publish: " + ex.Message);
        }
    }

    // ------------------------------------------------- translation

    private static bool IsLive(OrderStatus s)
        => s is OrderStatus.Opened or OrderStatus.PartiallyFilled or OrderStatus.Inactive;

    /// <summary>Translates a Quantower order into the wire's order update.</summary>
    private OrderUpdate ToOrder(Order o, bool removed)
    {
        // Platform statuses map one to one, and anything else becomes Unknown.
        var s = o.Status switch
        {
            OrderStatus.Opened => OrdStatus.Working,
            OrderStatus.PartiallyFilled => OrdStatus.PartiallyFilled,
            OrderStatus.Filled => OrdStatus.Filled,
            OrderStatus.Cancelled => OrdStatus.Cancelled,
            OrderStatus.Refused => OrdStatus.Rejected,
            OrderStatus.Inactive => OrdStatus.Inactive,
            _ => OrdStatus.Unknown,
        };
        // A removed order still in a non-final state is settled from its quantities:
        // filled when its full size traded, cancelled otherwise.
        if (removed && s is OrdStatus.Working or OrdStatus.PartiallyFilled or OrdStatus.Inactive or OrdStatus.Unknown)
            s = o.FilledQuantity >= o.TotalQuantity && o.TotalQuantity > 0 ? OrdStatus.Filled : OrdStatus.Cancelled;
        // Exact platform names are tried first, then any name containing "Limit", then any
        // containing "Stop", else Market.
        var typeId = o.OrderTypeId ?? "";
        var type = typeId == "Limit" ? OrdType.Limit :
                   typeId == "Stop" ? OrdType.Stop :
                   typeId == "StopLimit" ? OrdType.StopLimit :
                   typeId == "Market" ? OrdType.Market :
                   typeId.Contains("Limit", StringComparison.OrdinalIgnoreCase) ? OrdType.Limit :
                   typeId.Contains("Stop", StringComparison.OrdinalIgnoreCase) ? OrdType.Stop : OrdType.Market;
        // Buy maps to +1 and every other side to -1. A default update time is replaced by the
        // current time.
        return new OrderUpdate(o.Id, o.Account?.Id ?? "", KeyOf(o.Symbol),
            o.Side == Side.Buy ? 1 : -1, type, s, o.TotalQuantity, o.FilledQuantity,
            o.Price, o.TriggerPrice, o.AverageFillPrice,
            o.LastUpdateTime == default ? Wire.NowMs() : Wire.ToMs(o.LastUpdateTime));
    }

    /// <summary>P&amp;L prefers net, falls back to gross, else 0.</summary>
    private PositionUpdate ToPosition(Position p, bool removed = false)
    {
        // Removed positions go out with quantity and P&L zero so clients clear them; a short
        // position goes out as a negative quantity.
        var qty = removed ? 0 : p.Side == Side.Buy ? p.Quantity : -p.Quantity;
        double pnl = removed ? 0 : p.NetPnL?.Value ?? p.GrossPnL?.Value ?? 0;
        return new PositionUpdate(p.Account?.Id ?? "", KeyOf(p.Symbol), qty, p.OpenPrice, pnl,
            Wire.NowMs());
    }

    /// <summary>Unrealized P&amp;L is summed over the account's open positions.</summary>
    private static AccountUpdate ToAccount(TradingPlatform.BusinessLayer.Account a)
    {
        // Each position adds its net P&L, else its gross, else 0. The currency defaults to USD,
        // and the last field is sent as NaN.
        double unreal = Core.Instance.Positions.Where(p => p.Account?.Id == a.Id)
            .Sum(p => p.NetPnL?.Value ?? p.GrossPnL?.Value ?? 0);
        return new AccountUpdate(a.Id, a.Name, a.Balance, a.AccountCurrency?.Name ?? "USD",
            unreal, double.NaN);
    }
}
