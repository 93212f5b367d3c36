/*
 * Connects bridge objects held in BridgeRegistry to a BridgeHost. It looks up bridges by symbol
 * key, streams trades, quotes and periodic book snapshots for subscribed keys, and publishes bar,
 * daily, trade and per-minute price-level history on background tasks. It also turns order
 * commands into platform order calls. Start must run before anything broadcasts, because every
 * publish path goes through Srv, which is null until then and again after Dispose. Ss gates the
 * live streams, IdOf gives each Order a stable string id that later commands look up, and Brackets
 * carries stop and target offsets from Place until the parent order finishes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using App.Text;
using ATAS.DataFeedsCore;
using ATAS.Indicators;
using Flow.Protocol;
using LorbeRio;

namespace Analysis;

internal sealed class BridgeBackend : IBridgeBackend, IDisposable
{
    private const string Pool = "SELVOLOR";
    /// <summary>
    /// Period in milliseconds of the book-snapshot timer, clamped to at least 25 by the
    /// constructor.
    /// </summary>
    private readonly int DepthMs;
    /// <summary>
    /// Counter for ids handed to orders that arrive without an Id of their own; bumped with
    /// Interlocked because timers and command threads can call IdOf concurrently.
    /// </summary>
    private long NId;
    private BridgeHost? Srv;
    private Timer? Dt, Bars;
    /// <summary>
    /// Maps a short prefix to the full root that replaces it in ResolveSymbol. Lookups ignore case.
    /// </summary>
    private readonly Dictionary<string, string> Roots = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Subscribed bridge keys mapped to the largest book depth any Subscribe call has asked for.
    /// Presence here gates trade, quote and book publishing.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> Ss = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Weak per-instance id cache, so an Order keeps the same id for as long as the object lives,
    /// even if its own Id changes later.
    /// </summary>
    private readonly ConditionalWeakTable<Order, string> OrdIds = new();
    /// <summary>
    /// Reverse lookup from id to Order, used by Modify and Cancel. Every id produced by IdOf is
    /// written here.
    /// </summary>
    private readonly ConcurrentDictionary<string, Order> OrdsById = new();
    /// <summary>
    /// Keys of fills already broadcast, so OnMyTrade sends each fill once even when it is reported
    /// again.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> SeenFills = new();
    /// <summary>
    /// Pending stop and target tick offsets keyed by parent order id. An entry is removed when the
    /// parent reaches Done or Failed, or when submission throws.
    /// </summary>
    private readonly ConcurrentDictionary<string, (int Stop, int Target)> Brackets = new();
    private static readonly TimeZoneInfo SessionTz = FindSessionTz();

    public BridgeBackend(int ms, string? roots)
    {
        DepthMs = Math.Max(25, ms);
        // Parses a comma-separated list of "full=prefix" pairs, trimming each entry and skipping
        // empty ones. Null roots fall back to a string-table default.
        foreach (var kv in (roots ?? StringTable.GetText038()).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var p = kv.Split('=', 2, StringSplitOptions.TrimEntries);
            // Skips malformed pairs, pairs with an empty side, and pairs whose two sides are equal
            // ignoring case. The right side becomes the key, so a later pair with the same prefix
            // overwrites an earlier one.
            if (p.Length == 2 && p[0].Length > 0 && p[1].Length > 0 && !p[0].Equals(p[1], StringComparison.OrdinalIgnoreCase))
                Roots[p[1]] = p[0];
        }
    }

    public void Start(BridgeHost srv)
    {
        Srv = srv;
        // Both timers start only after Srv is set. Their callbacks check Srv again, because
        // Dispose clears it while a callback may still be running.
        Dt = new Timer(OnDepthTimer, null, DepthMs, DepthMs);
        // The 500 ms timer drives RefreshAccounts, not bar history. Bar history is only sent from
        // Subscribe.
        Bars = new Timer(OnBarTimer, null, 500, 500);
    }

    public void Dispose()
    {
        Dt?.Dispose();
        Bars?.Dispose();
        Srv = null;
    }

    private void Log(string s, bool mirror = false)
    {
        // Always writes to the registry log. The mirror flag also sends the line to connected
        // clients, and only when a host is attached.
        BridgeRegistry.Log(s);
        if (mirror)
            Srv?.Broadcast(new BridgeLog(StringTable.GetText188(), s));
    }

    public void PublishBridge(SelvolorBridge B)
    {
        // Called when a bridge registers or re-registers. It logs what the bridge carries, replays
        // its existing orders through OnOrderChanged so they get ids and reach clients, and
        // re-sends symbol info if the key is already subscribed.
        Log($"{StringTable.GetText189()}{B.Key}{StringTable.GetText133()}{B.Security?.Code ?? B.InstrumentName}{StringTable.GetText031()}{B.BarLabel}{StringTable.GetText190()}{B.Portfolio?.AccountID ?? StringTable.GetText191()}{StringTable.GetText037()}");
        foreach (var o in B.Trading?.Orders ?? Enumerable.Empty<Order>())
            OnOrderChanged(o);
        if (Ss.ContainsKey(B.Key))
            Srv?.Broadcast(Info(B));
    }

    public void LogBridgeEvent(SelvolorBridge B)
    {
        Log(StringTable.GetText192() + B.Key);
    }

    /// <summary>
    /// Returns the first registered bridge whose key matches, ignoring case. Several bridges can
    /// share a key, one per bar size, so "first" is the registry's own order.
    /// </summary>
    private SelvolorBridge? Find(string key) => BridgeRegistry.All().FirstOrDefault(b => b.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Returns every bridge for the key, usually one per chart timeframe. History publishers pick
    /// their source among these peers.
    /// </summary>
    private SelvolorBridge[] OfRoot(string root) => BridgeRegistry.All().Where(b => b.Key.Equals(root, StringComparison.OrdinalIgnoreCase)).ToArray();

    /// <summary>
    /// True only for the bridge instance that Find would return, so duplicate bridges for one key
    /// do not send duplicate live ticks.
    /// </summary>
    public bool IsCurrentBridge(SelvolorBridge B) => ReferenceEquals(Find(B.Key), B);

    public bool IsSubscribed(string key) => Ss.ContainsKey(key);

    internal static string NormalizeSymbol(string u)
    {
        // Strings starting with the string-table prefix are returned only trimmed. Everything else
        // loses its leading slashes, any dotted qualifier, and any suffix after ':', '@' or a
        // space.
        string s = (u ?? StringTable.GetText038()).Trim();
        if (s.StartsWith(StringTable.GetText193()))
            return s;
        s = s.TrimStart('/');
        // For a dotted symbol, keeps the first part of length three or more whose last two or
        // three characters pass Mc. If no part qualifies, it falls back to the first part.
        if (s.Contains('.'))
            s = s.Split('.').FirstOrDefault(p => p.Length > 2 && (Mc(p[^2..]) || Mc(p[^3..]))) ?? s.Split('.')[0];
        foreach (var sep in new[] { ':', '@', ' ' })
        {
            int q = s.IndexOf(sep);
            // Cuts only when the separator is past index 0, so a symbol that starts with a
            // separator is kept whole rather than emptied.
            if (q > 0)
                s = s[..q];
        }
        return s;
    }

    /// <summary>
    /// Accepts exactly two or three characters: a first letter (case-insensitive) from the
    /// string-table set, followed only by digits. For example, a letter plus "25" passes if that
    /// letter is in the set, while "25" alone or a four-character string always fails.
    /// </summary>
    private static bool Mc(string s) => s.Length is 2 or 3 && StringTable.GetText194().Contains(char.ToUpperInvariant(s[0])) && s[1..].All(char.IsDigit);

    public string ResolveSymbol(string root)
    {
        // Upper-cases the normalized symbol and, for the first configured prefix it starts with,
        // swaps in the full root. The swap happens only when the rest of the symbol passes Mc, so
        // the contract suffix is kept. A prefix followed by other text is left alone.
        string u = NormalizeSymbol(root).ToUpperInvariant();
        foreach (var (pre, full) in Roots)
            if (u.StartsWith(pre, StringComparison.OrdinalIgnoreCase) && Mc(u[pre.Length..]))
                return full + u[pre.Length..];
        return u;
    }

    /// <summary>Outright's root: "NQZ6" → "NQ"; root-only instruments map to themselves.</summary>
    internal static string StripContractCode(string u)
    {
        // Mc accepts only two or three characters, so only the first two passes (the last two,
        // then the last three characters) can match. Starting at Length-2 and stopping at 1 means
        // at least one leading character always remains.
        for (int i = u.Length - 2; i >= 1; i--)
            if (Mc(u[i..]))
                return u[..i];
        return u;
    }

    public Welcome BuildWelcome() =>
        new(1, StringTable.GetText195(), Pf().Select(p => new AccountRef(p.AccountID, p.AccountID, PfTag(p))).ToArray(), 0, 0);

    /// <summary>
    /// Appends the portfolio's FcmId to the tag when present. A null or empty FcmId yields the bare
    /// tag.
    /// </summary>
    private static string PfTag(Portfolio? pf) => StringTable.GetText196() + (string.IsNullOrEmpty(pf?.FcmId) ? StringTable.GetText038() : StringTable.GetText057() + pf.FcmId);

    /// <summary>
    /// Collects bridge portfolios that have a non-empty AccountID and keeps the first portfolio
    /// seen for each id, so accounts shared by several charts appear once.
    /// </summary>
    private static List<Portfolio> Pf() => BridgeRegistry.All().Select(b => b.Portfolio).Where(p => p != null && !string.IsNullOrEmpty(p.AccountID)).GroupBy(p => p.AccountID).Select(g => g.First()).ToList();

    /// <summary>
    /// Sends a new client the current state in a fixed order: symbol info for subscribed keys that
    /// still have a bridge, then accounts, orders and positions. Keys whose bridge has gone are
    /// skipped.
    /// </summary>
    public void SendSnapshot(Action<Msg> Tx)
    {
        foreach (var k in Ss.Keys)
            if (Find(k) is { } B)
                Tx(Info(B));
        foreach (var p in Pf())
            Tx(Acct(p));
        foreach (var o in Ords())
            Tx(Upd(o));
        foreach (var pos in Pos())
            Tx(Upd(pos));
    }

    public SymbolInfo? Subscribe(string sym, int depth, int tradeMinutes, int minuteDays, int dailyBars, int levelHours,
        string? ClaimRoot = null, int higherDays = 0)
    {
        // Prefers a bridge whose key equals the resolved symbol. Otherwise it accepts a root-only
        // request and chooses, among bridges whose stripped key equals it, the one that traded
        // most recently.
        var key = ResolveSymbol(sym);
        var all = BridgeRegistry.All();
        var B = all.FirstOrDefault(b => b.Key.Equals(key, StringComparison.OrdinalIgnoreCase))
          ?? all.Where(b => StripContractCode(b.Key).Equals(key, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(b => b.LastTradeUtc).FirstOrDefault();
        if (B == null)
        {
            // The failure message lists the distinct keys currently available, or a different text
            // when no bridges exist. It is broadcast as well as logged so the client sees why
            // subscription failed.
            string why = all.Length == 0
                ? StringTable.GetText199()
                : StringTable.GetText197() + string.Join(StringTable.GetText198(), all.Select(b => b.Key).Distinct());
            string msg = sym + StringTable.GetText200() + why + StringTable.GetText037();
            Log(msg);
            Srv?.Broadcast(new BridgeLog(StringTable.GetText089(), msg));
            return null;
        }
        // Switches to the bridge's own key, so a root-only request is registered and published
        // under the concrete contract key.
        key = B.Key;
        // A second subscription keeps the larger depth. For example, depth 10 followed by depth 5
        // stays at 10.
        Ss.AddOrUpdate(key, depth, (_, old) => Math.Max(old, depth));
        var peers = OfRoot(key);
        // Each history kind runs as a fire-and-forget task, so Subscribe returns symbol info
        // immediately and history arrives later, in no guaranteed order. Each task catches and
        // logs its own errors.
        if (tradeMinutes > 0)
            Task.Run(() => PublishTradeHistoryAsync(B, key, tradeMinutes));
        if (minuteDays > 0)
            Task.Run(() => PublishBars(peers, key, 60000L, minuteDays));
        if (higherDays > 0)
            Task.Run(() =>
            {
                // Hourly, 15-minute and 5-minute history for the same span are sent one after
                // another on a single task.
                PublishBars(peers, key, 3600000L, higherDays);
                PublishBars(peers, key, 900000L, higherDays);
                PublishBars(peers, key, 300000L, higherDays);
            });
        if (dailyBars > 0)
            Task.Run(() => PublishDailyBars(peers, key, dailyBars));
        if (levelHours > 0)
            Task.Run(() => PublishMinuteLevelsAsync(peers, B, key, levelHours));
        Log($"{StringTable.GetText201()}{key}{StringTable.GetText202()}{depth}{StringTable.GetText133()}{peers.Length}{StringTable.GetText203()}{(peers.Length == 1 ? StringTable.GetText038() : StringTable.GetText097())}{StringTable.GetText122()}{string.Join(StringTable.GetText198(), peers.Select(b => b.BarLabel))}{StringTable.GetText037()}");
        return Info(B);
    }

    public void Unsubscribe(string sym)
    {
        if (Ss.TryRemove(sym, out _))
            Log(StringTable.GetText204() + sym);
    }

    private SymbolInfo Info(SelvolorBridge B)
    {
        var s = B.Security;
        double tick = (double)(s != null && s.TickSize > 0 ? s.TickSize : B.Tick);
        double tickCost = s != null && s.TickCost > 0 ? (double)s.TickCost : double.NaN;
        return ContractSpecs.Sanitize(new SymbolInfo(B.Key, s?.Code ?? B.InstrumentName, s?.Instrument ?? B.InstrumentName,
            tick, tickCost, StringTable.GetText205() + (s?.Exchange ?? B.Exchange ?? StringTable.GetText038())));
    }

    public void PublishTrade(SelvolorBridge B, MarketDataArg V)
    {
        // Drops the tick when no host is attached, the key is not subscribed, or this bridge is a
        // duplicate of the registered one for its key.
        if (Srv == null || !IsSubscribed(B.Key) || !IsCurrentBridge(B))
            return;
        Srv.Broadcast(new TradeTick(B.Key, Wire.ToMs(V.Time), (double)V.Price, (double)V.Volume, Side(V.Direction)));
    }

    public void PublishQuote(SelvolorBridge B, double bid, double ask, double bidQty, double askQty)
    {
        if (Srv == null || !IsSubscribed(B.Key) || !IsCurrentBridge(B))
            return;
        Srv.Broadcast(new QuoteTick(B.Key, Wire.NowMs(), bid, ask, bidQty, askQty));
    }

    /// <summary>
    /// Maps the platform trade direction to the wire sign: sell -1, buy 1, anything else 0.
    /// </summary>
    private static int Side(TradeDirection V) =>
        V switch { TradeDirection.Sell => -1, TradeDirection.Buy => 1, _ => 0 };

    private void PublishBooks()
    {
        // Runs on the depth timer. It does nothing while no client is connected; the dirty flags
        // stay set, so the first tick after a client connects sends full books.
        if (Srv == null || Srv.ClientCount == 0)
            return;
        foreach (var (key, depth) in Ss)
        {
            var B = Find(key);
            if (B == null || !B.BookDirty)
                continue;
            // The flag is cleared before the snapshot is read, so an update arriving mid-read
            // marks the book dirty again and it is resent on the next tick.
            B.BookDirty = false;
            try
            {
                var snap = B.DepthSnapshot().ToList();
                // Bids are sorted high to low and asks low to high, each trimmed to the subscribed
                // depth. Zero-volume levels are dropped.
                var bids = snap.Where(d => d.DataType == MarketDataType.Bid && d.Volume > 0).OrderByDescending(d => d.Price).Take(depth)
                    .Select(d => new Level((double)d.Price, (double)d.Volume)).ToArray();
                var asks = snap.Where(d => d.DataType == MarketDataType.Ask && d.Volume > 0).OrderBy(d => d.Price).Take(depth)
                    .Select(d => new Level((double)d.Price, (double)d.Volume)).ToArray();
                // When the depth feed is empty but a top-of-book price exists, a single level
                // built from the last quote is sent instead.
                if (bids.Length == 0 && B.Bid > 0)
                    bids = new[] { new Level(B.Bid, B.BidQty) };
                if (asks.Length == 0 && B.Ask > 0)
                    asks = new[] { new Level(B.Ask, B.AskQty) };
                // Logs the first non-empty book per bridge once, mirrored to clients, with an
                // extra note when at most one bid level is present.
                if (!B.DepthLogged && bids.Length + asks.Length > 0)
                {
                    B.DepthLogged = true;
                    Log($"{key}{StringTable.GetText206()}{bids.Length}{StringTable.GetText207()}{asks.Length}{StringTable.GetText208()}"
                        + (bids.Length <= 1 ? StringTable.GetText209() : StringTable.GetText038()), true);
                }
                Srv.Broadcast(new BookSnapshot(key, Wire.NowMs(), bids, asks));
            }
            catch (Exception X)
            {
                Log(StringTable.GetText210() + key + StringTable.GetText122() + X.Message);
            }
        }
    }

    /// <summary>
    /// Publishes history at barMs for the last `days` days, aggregated from one peer bridge whose
    /// bar size divides barMs evenly.
    /// </summary>
    private void PublishBars(SelvolorBridge[] bridges, string key, long barMs, int days)
    {
        try
        {
            long fromMs = Wire.NowMs() - days * 86400000L;
            // Picks the candidate whose data starts earliest, breaking ties by the larger bar size
            // so fewer bars are merged. For a 900000 ms request, peers at 60000 and 300000 qualify
            // but a 3600000 peer does not.
            var src = bridges.Where(b => b.BarMs > 0 && b.BarMs <= barMs && barMs % b.BarMs == 0)
                .Select(b => (B: b, Bars: b.Bars(fromMs)))
                .Where(x => x.Bars.Count > 0)
                .OrderBy(x => x.Bars[0].Time)
                .ThenByDescending(x => x.B.BarMs)
                .FirstOrDefault();
            if (src.B == null)
            {
                // A missing source is mirrored to clients only for 1-minute history. Missing
                // higher timeframes are just logged.
                Log($"{key}{StringTable.GetText211()}{barMs / 60000L}{StringTable.GetText212()}", barMs == 60000L);
                return;
            }
            var bars = AggregateBars(src.Bars, barMs);
            Srv?.Broadcast(new BarHistory(key, bars.Select(b => b.Time).ToArray(), bars.Select(b => b.Open).ToArray(),
                bars.Select(b => b.High).ToArray(), bars.Select(b => b.Low).ToArray(), bars.Select(b => b.Close).ToArray(),
                bars.Select(b => b.Volume).ToArray(), barMs));
            Log($"{key}{StringTable.GetText213()}{bars.Count}{StringTable.GetText057()}{barMs / 60000L}{StringTable.GetText214()}{src.B.BarLabel}{StringTable.GetText215()}{days}{StringTable.GetText216()}{DateTimeOffset.FromUnixTimeMilliseconds(src.Bars[0].Time).ToString(StringTable.GetText217())}{StringTable.GetText037()}");
        }
        catch (Exception X)
        {
            Log($"{barMs / 60000L}{StringTable.GetText218()}{key}{StringTable.GetText122()}{X.Message}", true);
        }
    }

    private void PublishDailyBars(SelvolorBridge[] bridges, string key, int count)
    {
        try
        {
            // A native daily chart is used as-is with its full history. Otherwise daily bars are
            // built from the intraday peer whose history starts earliest.
            var daily = bridges.FirstOrDefault(b => b.BarMs == 86400000L);
            List<Bar> bars;
            string how;
            if (daily != null)
            {
                bars = daily.Bars(0L);
                how = StringTable.GetText219();
            }
            else
            {
                var src = bridges.Where(b => b.BarMs > 0 && b.BarMs < 86400000L)
                    .Select(b => (B: b, Bars: b.Bars(0L)))
                    .Where(x => x.Bars.Count > 0)
                    .OrderBy(x => x.Bars[0].Time)
                    .FirstOrDefault();
                if (src.B == null)
                {
                    Log(key + StringTable.GetText220());
                    return;
                }
                bars = AggregateDailyBars(src.Bars);
                how = StringTable.GetText221() + src.B.BarLabel + StringTable.GetText203();
            }
            // Keeps only the newest `count` bars. For example, 300 bars with count 250 skips the
            // first 50.
            if (bars.Count > count)
                bars = bars.Skip(bars.Count - count).ToList();
            Srv?.Broadcast(new BarHistory(key, bars.Select(b => b.Time).ToArray(), bars.Select(b => b.Open).ToArray(),
                bars.Select(b => b.High).ToArray(), bars.Select(b => b.Low).ToArray(), bars.Select(b => b.Close).ToArray(),
                bars.Select(b => b.Volume).ToArray(), 86400000L));
            Log($"{key}{StringTable.GetText213()}{bars.Count}{StringTable.GetText222()}{how}");
        }
        catch (Exception X)
        {
            Log(StringTable.GetText223() + key + StringTable.GetText122() + X.Message, true);
        }
    }

    private async Task PublishMinuteLevelsAsync(SelvolorBridge[] bridges, SelvolorBridge B, string key, int hours)
    {
        try
        {
            long fromMs = Wire.NowMs() - hours * 3600000L;
            // Price levels are keyed by whole tick counts. When neither the security nor the
            // bridge gives a positive tick, 0.25 is used.
            double tick = (double)(B.Security != null && B.Security.TickSize > 0 ? B.Security.TickSize : B.Tick);
            if (!(tick > 0))
                tick = 0.25;
            var levels = new Dictionary<(long Minute, long Level), (double Buy, double Sell)>();
            string how;
            // Prefers the largest-bar peer whose bar size divides one minute evenly, since its
            // per-bar price levels can be summed into minutes. Only when no such peer exists are
            // raw trades fetched.
            var src = bridges.Where(b => b.BarMs > 0 && 60000L % b.BarMs == 0).OrderByDescending(b => b.BarMs).FirstOrDefault();
            if (src != null)
            {
                foreach (var (t, price, buy, sell) in src.PriceLevels(fromMs))
                {
                    // Floors the timestamp to its minute and rounds the price to a tick index. For
                    // example, 4500.30 with tick 0.25 gives index 18001.
                    var k = (t - t % 60000L, (long)Math.Round(price / tick));
                    levels.TryGetValue(k, out var v);
                    levels[k] = (v.Buy + buy, v.Sell + sell);
                }
                how = StringTable.GetText221() + src.BarLabel + StringTable.GetText280();
            }
            else
            {
                foreach (var tr in await B.Trades(fromMs))
                {
                    var k = (tr.Time - tr.Time % 60000L, (long)Math.Round(tr.Price / tick));
                    levels.TryGetValue(k, out var v);
                    if (tr.Side > 0)
                        v.Buy += tr.Volume;
                    else if (tr.Side < 0)
                        v.Sell += tr.Volume;
                    else
                    {
                        // Trades with no known side add half their volume to each side, so the
                        // total volume at the level is kept.
                        v.Buy += tr.Volume / 2d;
                        v.Sell += tr.Volume / 2d;
                    }
                    levels[k] = v;
                }
                how = StringTable.GetText281();
            }
            var rows = levels.OrderBy(kv => kv.Key.Minute).ThenBy(kv => kv.Key.Level).ToList();
            // Sends rows in chunks of 50000, marking the last chunk. The `i == 0` clause makes an
            // empty result still send one empty message flagged final. For example, 120000 rows go
            // out as 50000, 50000 and 20000, and only the third is final.
            for (int i = 0; i == 0 || i < rows.Count; i += 50000)
            {
                var chunk = rows.Skip(i).Take(50000).ToList();
                Srv?.Broadcast(new MinuteLevels(key, chunk.Select(r => r.Key.Minute).ToArray(),
                    chunk.Select(r => Math.Round(r.Key.Level * tick, 10)).ToArray(),
                    chunk.Select(r => r.Value.Buy).ToArray(), chunk.Select(r => r.Value.Sell).ToArray(),
                    i + 50000 >= rows.Count));
                if (rows.Count == 0)
                    break;
            }
            Log($"{key}{StringTable.GetText282()}{hours}{StringTable.GetText283()}{how}{StringTable.GetText284()}{rows.Count}{StringTable.GetText285()}");
        }
        catch (Exception X)
        {
            Log(string.Concat(StringTable.GetText286(), key, StringTable.GetText122(), X.Message), true);
        }
    }

    private async Task PublishTradeHistoryAsync(SelvolorBridge B, string key, int minutes)
    {
        try
        {
            var trades = await B.Trades(Wire.NowMs() - minutes * 60000L);
            // Same chunking as the minute levels, in 20000-trade pieces, so at least one final
            // message reaches the client even when no trades were found.
            for (int i = 0; i == 0 || i < trades.Count; i += 20000)
            {
                var chunk = trades.Skip(i).Take(20000).ToList();
                Srv?.Broadcast(new TradeHistory(key, chunk.Select(t => t.Time).ToArray(), chunk.Select(t => t.Price).ToArray(),
                    chunk.Select(t => t.Volume).ToArray(), chunk.Select(t => t.Side).ToArray(), i + 20000 >= trades.Count));
                if (trades.Count == 0)
                    break;
            }
            Log($"{key}{StringTable.GetText213()}{trades.Count}{StringTable.GetText287()}{minutes}{StringTable.GetText288()}");
        }
        catch (Exception X)
        {
            Log(string.Concat(StringTable.GetText289(), key, StringTable.GetText122(), X.Message), true);
        }
    }

    /// <summary>
    /// Assumes src is in ascending time order. Each bar is floored to its barMs bucket and merged
    /// only with the last output bar. The first bar in a bucket supplies the open, and later ones
    /// update high, low, close and volume. For example, 5-minute bars at 10:00, 10:05 and 10:10
    /// become one 15-minute bar at 10:00.
    /// </summary>
    internal static List<Bar> AggregateBars(List<Bar> src, long barMs)
    {
        var res = new List<Bar>();
        foreach (var b in src)
        {
            long t = b.Time - b.Time % barMs;
            if (res.Count > 0 && res[^1].Time == t)
            {
                var last = res[^1];
                res[^1] = last with { High = Math.Max(last.High, b.High), Low = Math.Min(last.Low, b.Low), Close = b.Close, Volume = last.Volume + b.Volume };
                continue;
            }
            res.Add(b with { Time = t });
        }
        return res;
    }

    /// <summary>
    /// Tries two system time-zone ids in turn. If the second also fails, the exception escapes the
    /// static initializer and the type cannot be used.
    /// </summary>
    private static TimeZoneInfo FindSessionTz()
    {
        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById(StringTable.GetText224());
        }
        catch
        {
            return TimeZoneInfo.FindSystemTimeZoneById(StringTable.GetText225());
        }
    }

    internal static List<Bar> AggregateDailyBars(List<Bar> src)
    {
        var res = new List<Bar>();
        foreach (var b in src)
        {
            var local = TimeZoneInfo.ConvertTimeFromUtc(DateTimeOffset.FromUnixTimeMilliseconds(b.Time).UtcDateTime, SessionTz);
            // Shifts session-local time forward six hours before taking the date, so a bar at
            // 18:00 local or later counts toward the next calendar day.
            var day = local.AddHours(6d).Date;
            // Stamps each trading day as midnight UTC of that date, regardless of the session
            // zone, so daily times line up by date on the client.
            long t = new DateTimeOffset(day.Year, day.Month, day.Day, 0, 0, 0, TimeSpan.Zero).ToUnixTimeMilliseconds();
            if (res.Count > 0 && res[^1].Time == t)
            {
                var last = res[^1];
                res[^1] = last with { High = Math.Max(last.High, b.High), Low = Math.Min(last.Low, b.Low), Close = b.Close, Volume = last.Volume + b.Volume };
                continue;
            }
            res.Add(b with { Time = t });
        }
        return res;
    }

    private string IdOf(Order o)
    {
        // The factory runs only on the first call for an instance. Orders without an Id get a
        // string-table prefix plus the next counter value.
        string id = OrdIds.GetValue(o, _ => string.IsNullOrEmpty(o.Id) ? StringTable.GetText279() + Interlocked.Increment(ref NId).ToString() : o.Id);
        // Rewritten on every call, so the reverse map also covers orders first seen through
        // snapshots or callbacks, not only ones placed here.
        OrdsById[id] = o;
        return id;
    }

    /// <summary>
    /// Bridges sharing a trading object would list the same orders, so duplicates are removed.
    /// </summary>
    private IEnumerable<Order> Ords() => BridgeRegistry.All().SelectMany(b => b.Trading?.Orders ?? Enumerable.Empty<Order>()).Distinct();

    private IEnumerable<Position> Pos() => BridgeRegistry.All().Select(b => b.Trading?.Position).Where(p => p != null).Distinct();

    /// <summary>
    /// Orders still in state None or Active count as working for exposure, cancel-all and modify
    /// checks.
    /// </summary>
    private static bool IsWorking(Order o) => o.State is OrderStates.None or OrderStates.Active;

    /// <summary>
    /// A security without a code falls back to its instrument name. No security yields the
    /// string-table default.
    /// </summary>
    private string SymOf(Security? s) => s != null ? ResolveSymbol(s.Code ?? s.Instrument) : StringTable.GetText038();

    /// <summary>
    /// Chooses the peer bridge whose own portfolio matches the account, otherwise any peer that can
    /// trade. The portfolio comes from that bridge when its account matches, else from the
    /// deduplicated account list, and may be null.
    /// </summary>
    private (SelvolorBridge? B, Portfolio? Pf) Route(string account, string sym)
    {
        var peers = OfRoot(sym);
        var pf = Pf().FirstOrDefault(p => p.AccountID == account);
        var B = peers.FirstOrDefault(b => b.Portfolio?.AccountID == account) ?? peers.FirstOrDefault(b => b.Trading != null);
        return (B, B?.Portfolio?.AccountID == account ? B.Portfolio : pf);
    }

    public (double, double, double) Exposure(string account, string sym)
    {
        // Position is the summed signed volume for the account and symbol. Working orders add
        // their unfilled quantity to the buy or sell total by direction.
        double pos = Pos().Where(p => p.Portfolio?.AccountID == account && SymOf(p.Security) == sym).Sum(p => (double)p.Volume);
        double buy = 0d, sell = 0d;
        foreach (var o in Ords().Where(o => o.Portfolio?.AccountID == account && SymOf(o.Security) == sym && IsWorking(o)))
        {
            if (o.Direction == OrderDirections.Buy)
                buy += (double)o.Unfilled;
            else
                sell += (double)o.Unfilled;
        }
        return (pos, buy, sell);
    }

    public CommandResult Place(PlaceOrder req)
    {
        var (B, pf) = Route(req.Account, req.Sym);
        if (B?.Trading == null)
            return new CommandResult(req.ReqId, false, StringTable.GetText226() + req.Sym, null);
        if (pf == null)
            return new CommandResult(req.ReqId, false, StringTable.GetText227() + req.Account + StringTable.GetText228(), null);
        var o = new Order
        {
            Portfolio = pf,
            Security = B.Security,
            Direction = req.Side > 0 ? OrderDirections.Buy : OrderDirections.Sell,
            Type = req.Type switch
            {
                OrdType.Limit => OrderTypes.Limit,
                OrdType.Stop => OrderTypes.Stop,
                OrdType.StopLimit => OrderTypes.StopLimit,
                _ => OrderTypes.Market,
            },
            QuantityToFill = (decimal)req.Qty,
            Comment = string.IsNullOrEmpty(req.Tag) ? StringTable.GetText230() : StringTable.GetText229() + req.Tag,
        };
        // Only limit-type orders get a price and only stop-type orders get a trigger, each rounded
        // to the bridge's tick. Market orders carry neither.
        if (req.Type is OrdType.Limit or OrdType.StopLimit)
            o.Price = B.RoundTick(req.Price);
        if (req.Type is OrdType.Stop or OrdType.StopLimit)
            o.TriggerPrice = B.RoundTick(req.TriggerPrice);
        // The id is assigned and the bracket stored before submission, so an order-change callback
        // raised during submission finds the same id and its bracket.
        string id = IdOf(o);
        if (req.StopTicks > 0 || req.TargetTicks > 0)
            Brackets[id] = (req.StopTicks, req.TargetTicks);
        string desc = $"{(req.Side > 0 ? StringTable.GetText232() : StringTable.GetText231())}{StringTable.GetText057()}{req.Qty}{StringTable.GetText057()}{B.Security?.Code}{StringTable.GetText057()}{req.Type}";
        try
        {
            // Await waits at most three seconds. A submission still pending after that returns
            // normally and is reported as placed.
            Await(B.Trading.OpenOrderAsync(o, false, false, true));
        }
        catch (Exception X)
        {
            // A failed submission drops the bracket so no exit legs are attached later.
            Brackets.TryRemove(id, out _);
            Log(desc + StringTable.GetText233() + X.Message);
            return new CommandResult(req.ReqId, false, desc + StringTable.GetText233() + X.Message, null);
        }
        Log(desc);
        return new CommandResult(req.ReqId, true, desc, id);
    }

    public CommandResult Modify(ModifyOrder req)
    {
        // Only ids issued by IdOf in this process can be modified or cancelled.
        if (!OrdsById.TryGetValue(req.OrderId, out var o))
            return new CommandResult(req.ReqId, false, StringTable.GetText234() + req.OrderId + StringTable.GetText235(), null);
        if (!IsWorking(o))
            return new CommandResult(req.ReqId, false, $"{StringTable.GetText234()}{req.OrderId}{StringTable.GetText236()}{o.State}", null);
        var B = OfRoot(SymOf(o.Security)).FirstOrDefault(b => b.Trading != null);
        if (B == null)
            return new CommandResult(req.ReqId, false, StringTable.GetText237() + o.Security?.Code, null);
        // The change is expressed as a copy of the order with only the supplied fields replaced.
        // Omitted fields keep their current values.
        var n = o.Clone();
        if (req.Qty is { } qty)
            n.QuantityToFill = (decimal)qty;
        if (req.Price is { } price)
            n.Price = B.RoundTick(price);
        if (req.TriggerPrice is { } trigger)
            n.TriggerPrice = B.RoundTick(trigger);
        try
        {
            Await(B.Trading.ModifyOrderAsync(o, n, false, true));
        }
        catch (Exception X)
        {
            return new CommandResult(req.ReqId, false, StringTable.GetText238() + req.OrderId + StringTable.GetText233() + X.Message, null);
        }
        return new CommandResult(req.ReqId, true, StringTable.GetText238() + req.OrderId, null);
    }

    public CommandResult Cancel(CancelOrder req)
    {
        if (!OrdsById.TryGetValue(req.OrderId, out var o))
            return new CommandResult(req.ReqId, false, StringTable.GetText234() + req.OrderId + StringTable.GetText235(), null);
        string? err = CancelOne(o);
        if (err == null)
            return new CommandResult(req.ReqId, true, StringTable.GetText239() + req.OrderId, null);
        return new CommandResult(req.ReqId, false, StringTable.GetText239() + req.OrderId + StringTable.GetText240() + err, null);
    }

    private string? CancelOne(Order o)
    {
        // Uses any peer for the order's symbol that has a trading object. Returns null on success
        // or the error text otherwise.
        var B = OfRoot(SymOf(o.Security)).FirstOrDefault(b => b.Trading != null);
        if (B == null)
            return StringTable.GetText237() + o.Security?.Code;
        try
        {
            Await(B.Trading.CancelOrderAsync(o, false, true));
            return null;
        }
        catch (Exception X)
        {
            return X.Message;
        }
    }

    public CommandResult CancelAll(Flow.Protocol.CancelAll req)
    {
        var (ok, failed) = CancelWhere(req.Account, req.Sym);
        string tail = failed <= 0 ? StringTable.GetText038() : $"{StringTable.GetText198()}{failed}{StringTable.GetText242()}";
        // The command succeeds only when no cancel failed. The text reports how many succeeded
        // and, if any did, how many failed.
        return new CommandResult(req.ReqId, failed == 0, $"{StringTable.GetText241()}{ok}" + tail, null);
    }

    public CommandResult Flatten(Flow.Protocol.Flatten req)
    {
        // Working orders are cancelled first, then every non-flat position for the account,
        // limited to one symbol when Sym is set.
        var (ok, failed) = CancelWhere(req.Account, req.Sym);
        int closed = 0, errs = 0;
        foreach (var p in Pos().Where(p => p.Portfolio?.AccountID == req.Account && p.Volume != 0 && (req.Sym == null || SymOf(p.Security) == req.Sym)).ToArray())
        {
            var B = OfRoot(SymOf(p.Security)).FirstOrDefault(b => b.Trading != null);
            try
            {
                if (B == null)
                    throw new InvalidOperationException(StringTable.GetText243());
                Await(B.Trading.ClosePositionAsync(p, false, true));
                closed++;
            }
            catch (Exception X)
            {
                errs++;
                Log(StringTable.GetText244() + p.Security?.Code + StringTable.GetText240() + X.Message);
            }
        }
        bool clean = failed == 0 && errs == 0;
        string tail = clean ? StringTable.GetText038() : $"{StringTable.GetText133()}{failed + errs}{StringTable.GetText247()}";
        return new CommandResult(req.ReqId, clean, $"{StringTable.GetText245()}{ok}{StringTable.GetText246()}{closed}" + tail, null);
    }

    private (int Ok, int Failed) CancelWhere(string account, string? sym)
    {
        int ok = 0, failed = 0;
        foreach (var o in Ords().Where(o => o.Portfolio?.AccountID == account && IsWorking(o) && (sym == null || SymOf(o.Security) == sym)).ToArray())
        {
            string? err = CancelOne(o);
            if (err != null)
            {
                failed++;
                Log(StringTable.GetText239() + IdOf(o) + StringTable.GetText240() + err);
            }
            else
                ok++;
        }
        return (ok, failed);
    }

    private static void Await(Task t)
    {
        try
        {
            // A task that has not finished within 3000 ms returns without error. A faulted task
            // rethrows its innermost exception instead of the AggregateException wrapper.
            if (!t.Wait(3000))
                return;
        }
        catch (AggregateException X)
        {
            throw X.GetBaseException();
        }
        if (t.IsFaulted)
            throw t.Exception!.GetBaseException();
    }

    public void OnOrderChanged(Order o)
    {
        if (o == null || Srv == null)
            return;
        string id = IdOf(o);
        Srv.Broadcast(Upd(o));
        // Exit legs are placed once, when the parent reaches Done with a positive filled quantity,
        // and are sized to that filled amount. A parent that ends Done with nothing filled only
        // loses its bracket entry.
        if (o.State == OrderStates.Done && Brackets.TryRemove(id, out var br))
        {
            double filled = (double)(o.QuantityToFill - o.Unfilled);
            if (filled > 0)
            {
                PlaceBrackets(o, filled, br.Stop, br.Target);
                return;
            }
        }
        else if (o.State == OrderStates.Failed)
            Brackets.TryRemove(id, out _);
    }

    public void ReportOrderError(Order o, string msg)
    {
        // Errors are mirrored to clients, and the order, if any, is re-broadcast so its new state
        // reaches them.
        Log(StringTable.GetText234() + (o != null ? IdOf(o) : StringTable.GetText248()) + StringTable.GetText240() + msg, true);
        if (o != null)
            OnOrderChanged(o);
    }

    private void PlaceBrackets(Order parent, double qty, int stopTicks, int targetTicks)
    {
        var B = OfRoot(SymOf(parent.Security)).FirstOrDefault(b => b.Trading != null);
        if (B == null)
            return;
        var fills = B.Trading.MyTrades?.Where(t => ReferenceEquals(t.Order, parent)).ToList();
        // Entry is the volume-weighted price of this order's own fills, falling back to its limit
        // price and then its trigger. For example, fills of 2 at 100 and 1 at 103 give 101.
        double entry = fills != null && fills.Count > 0
            ? (double)(fills.Sum(t => t.Price * t.Volume) / fills.Sum(t => t.Volume))
            : (double)(parent.Price > 0 ? parent.Price : parent.TriggerPrice);
        if (!(entry > 0))
        {
            Log(StringTable.GetText249(), true);
            return;
        }
        double tick = (double)B.Tick;
        // With entry 101, tick 0.25, a buy parent, 8 stop ticks and 12 target ticks, the stop
        // triggers at 99 and the target sits at 104, both sell orders.
        int dir = parent.Direction == OrderDirections.Buy ? 1 : -1;
        // A fresh OCO group links the two legs only when both exist. A single leg is sent without
        // a group.
        string oco = Guid.NewGuid().ToString(StringTable.GetText137());
        var exitSide = dir > 0 ? OrderDirections.Sell : OrderDirections.Buy;
        var legs = new List<Order>();
        if (stopTicks > 0)
            legs.Add(new Order
            {
                Portfolio = parent.Portfolio,
                Security = parent.Security,
                Direction = exitSide,
                Type = OrderTypes.Stop,
                QuantityToFill = (decimal)qty,
                TriggerPrice = B.RoundTick(entry - dir * stopTicks * tick),
                OCOGroup = targetTicks > 0 ? oco : null,
                Comment = StringTable.GetText250(),
            });
        if (targetTicks > 0)
            legs.Add(new Order
            {
                Portfolio = parent.Portfolio,
                Security = parent.Security,
                Direction = exitSide,
                Type = OrderTypes.Limit,
                QuantityToFill = (decimal)qty,
                Price = B.RoundTick(entry + dir * targetTicks * tick),
                OCOGroup = stopTicks > 0 ? oco : null,
                Comment = StringTable.GetText251(),
            });
        foreach (var leg in legs)
        {
            try
            {
                // Registers each leg's id before submission so its order-change callbacks map to a
                // known id. A failure on one leg is logged without stopping the other.
                IdOf(leg);
                Await(B.Trading.OpenOrderAsync(leg, false, false, true));
                Log($"{StringTable.GetText252()}{leg.Comment}{StringTable.GetText057()}{leg.Direction}{StringTable.GetText057()}{qty}{StringTable.GetText253()}{(leg.Type == OrderTypes.Stop ? leg.TriggerPrice : leg.Price)}", true);
            }
            catch (Exception X)
            {
                Log(StringTable.GetText252() + leg.Comment + StringTable.GetText233() + X.Message, true);
            }
        }
    }

    public void OnMyTrade(MyTrade t)
    {
        if (t == null || Srv == null)
            return;
        // Without a platform id, the dedup key joins order id, time ticks, price and volume. Two
        // identical fills in the same tick would then share one key.
        string key = string.IsNullOrEmpty(t.Id)
            ? $"{t.OrderId}{StringTable.GetText087()}{t.Time.Ticks}{StringTable.GetText087()}{t.Price}{StringTable.GetText087()}{t.Volume}"
            : t.Id;
        if (!SeenFills.TryAdd(key, 0))
            return;
        // Prefers the id this backend gave the order object, so a fill matches the order id
        // clients already hold.
        string oid = t.Order == null ? t.OrderId ?? StringTable.GetText038() : IdOf(t.Order);
        Srv.Broadcast(new Fill(t.AccountID ?? t.Portfolio?.AccountID ?? StringTable.GetText038(), SymOf(t.Security), oid,
            t.OrderDirection == OrderDirections.Buy ? 1 : -1, (double)t.Volume, (double)t.Price, Wire.ToMs(t.Time)));
    }

    public void OnPositionChanged(Position p)
    {
        if (p != null)
            Srv?.Broadcast(Upd(p));
    }

    private void RefreshAccounts()
    {
        // Runs on the 500 ms timer and re-sends all positions and accounts while at least one
        // client is connected.
        if (Srv == null || Srv.ClientCount == 0)
            return;
        try
        {
            foreach (var p in Pos())
                Srv.Broadcast(Upd(p));
            foreach (var pf in Pf())
                Srv.Broadcast(Acct(pf));
        }
        catch (Exception X)
        {
            Log(StringTable.GetText254() + X.Message);
        }
    }

    private OrderUpdate Upd(Order o)
    {
        double qty = (double)o.QuantityToFill;
        double filled = (double)(o.QuantityToFill - o.Unfilled);
        // Done means fully filled only when the filled amount covers a positive quantity and the
        // order was not cancelled. For example, quantity 3 with 1 unfilled reports Cancelled.
        OrdStatus status = o.State switch
        {
            OrderStates.Active => filled > 0 ? OrdStatus.PartiallyFilled : OrdStatus.Working,
            OrderStates.None => OrdStatus.Inactive,
            OrderStates.Failed => OrdStatus.Rejected,
            OrderStates.Done => filled >= qty && qty > 0 && !o.Canceled ? OrdStatus.Filled : OrdStatus.Cancelled,
            _ => OrdStatus.Unknown,
        };
        OrdType type = o.Type switch
        {
            OrderTypes.Limit => OrdType.Limit,
            OrderTypes.Stop => OrdType.Stop,
            OrderTypes.StopLimit => OrdType.StopLimit,
            _ => OrdType.Market,
        };
        string id = IdOf(o);
        string acct = o.Portfolio?.AccountID ?? o.AccountID ?? StringTable.GetText038();
        return new OrderUpdate(id, acct, SymOf(o.Security), o.Direction == OrderDirections.Buy ? 1 : -1, type, status, qty, filled,
            (double)o.Price, (double)o.TriggerPrice, double.NaN, o.Time == default ? Wire.NowMs() : Wire.ToMs(o.Time));
    }

    private PositionUpdate Upd(Position p)
    {
        string acct = p.Portfolio?.AccountID ?? p.AccountID ?? StringTable.GetText038();
        return new PositionUpdate(acct, SymOf(p.Security), (double)p.Volume, (double)p.AveragePrice, (double)p.UnrealizedPnL, Wire.NowMs());
    }

    /// <summary>
    /// A portfolio without a currency uses the string-table default text.
    /// </summary>
    private static AccountUpdate Acct(Portfolio pf) =>
        new(pf.AccountID, pf.AccountID, (double)pf.Balance, pf.Currency?.ToString() ?? StringTable.GetText255(), (double)pf.OpenPnL, (double)pf.ClosedPnL);

    private void OnDepthTimer(object? _) => PublishBooks();

    private void OnBarTimer(object? _) => RefreshAccounts();

    /// <summary>
    /// One OHLCV bar with its open time in Unix milliseconds. The aggregators rewrite Time to the
    /// bucket start.
    /// </summary>
    internal readonly record struct Bar(long Time, double Open, double High, double Low, double Close, double Volume);

    /// <summary>
    /// One trade with time in Unix milliseconds. Side is positive for buys, negative for sells and
    /// zero when unknown.
    /// </summary>
    internal readonly record struct Trade(long Time, double Price, double Volume, int Side);
}
