/*
 * Exposes live engine state as named tools: BuildToolList describes each tool and its parameters
 * as JSON, and DispatchTool maps an incoming tool name and argument object to a handler that
 * returns a JsonNode. Handlers share helpers for reading arguments (ReadString, ReadNumber,
 * ReadInt), for resolving a symbol argument to an Instrument, and for formatting times in the New
 * York zone and prices by tick size. GetTerminalState, GetBook and GetAccounts hold the engine's
 * SyncRoot lock for the whole read, so each reply is built from one consistent view.
 * GetJournalStats instead copies the journal under that list's own lock and computes outside it.
 * Bad arguments and missing data are reported by throwing ToolException.
 */
namespace Charting;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using App.Controls;
using App.Resources;
using Flow.Core;
using Flow.Protocol;
using Flow.Terminal;

/// <summary>MCP tool surface over the live engine state. Strictly read-only: there are no order tools, by design,
/// the user keeps the keyboard. Every reply is locker-consistent and self-describing (symbol, age, percentages)
/// so an agent can reason without ever asking a follow-up.</summary>
public static partial class ToolHost
{
    public const string ServerVersion = "3.0.0";

    public const string ServerDescription = "DORTETRA: the user's order-flow terminal (Quantower, ATAS X or MotiveWave bridge, AMP/CQG or MFFU dxFeed data, real and paper accounts). Read-only tools: market data, order book, candles with delta, calibrated fractal cycle state, session levels, volume profile, big trades, options levels, accounts/positions/orders, trade journal stats and the news calendar. Times are New York (ET). Symbols accept a root (NQ, GC) or a contract (NQZ6); omit to use the symbol selected in the terminal. There are no order tools: trading stays with the user.";

    private const string SymbolParamHelp = "Root (NQ, GC, ES) or contract (NQZ6). Omit = the terminal's selected symbol.";

    public static readonly JsonSerializerOptions JsonOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// Resolved once, when the type is first used; every FormatTime call converts through this
    /// zone.
    /// </summary>
    private static readonly TimeZoneInfo NewYorkZone = FindNewYorkZone();

    /// <summary>
    /// Builds the path from the user's roaming application-data folder plus two fixed segments; it
    /// does not create the directory.
    /// </summary>
    public static string GetDataFolder() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), StringTable.d(), StringTable.kT());

    /// <summary>
    /// Tries two system zone ids in turn, because operating systems differ in which id form they
    /// know. If neither id exists it falls back to UTC rather than throwing, since an exception in
    /// a static initializer would break the whole type.
    /// </summary>
    private static TimeZoneInfo FindNewYorkZone()
    {
        try { return TimeZoneInfo.FindSystemTimeZoneById(StringTable.DO()); }
        catch
        {
            try { return TimeZoneInfo.FindSystemTimeZoneById(StringTable.Do()); }
            catch { return TimeZoneInfo.Utc; }
        }
    }

    /// <summary>
    /// Each (Name, Type, Description) tuple becomes an entry keyed by Name in the nested properties
    /// object. No parameter is listed as required, so every handler must cope with any argument
    /// being absent. The last object always carries one flag set to true and one set to false.
    /// </summary>
    private static JsonObject DefineTool(string name, string description, params (string Name, string Type, string Description)[] props)
    {
        JsonObject properties = new();
        foreach (var (key, type, help) in props)
            properties[key] = new JsonObject { [StringTable.kt()] = type, [StringTable.kU()] = help };
        return new JsonObject
        {
            [StringTable.HU()] = name,
            [StringTable.kU()] = description,
            [StringTable.ku()] = new JsonObject { [StringTable.kt()] = StringTable.kV(), [StringTable.kv()] = properties },
            [StringTable.kW()] = new JsonObject { [StringTable.kw()] = true, [StringTable.kX()] = false },
        };
    }

    /// <summary>
    /// The order here is only the order the list is presented in. Each name added here has a
    /// matching branch in DispatchTool, so a new tool needs an entry in both places.
    /// </summary>
    public static JsonArray BuildToolList()
    {
        JsonArray t = new();
        // The first tool is declared with no parameters; its handler, GetTerminalState, ignores
        // the argument object.
        t.Add(DefineTool(StringTable.kx(), StringTable.kY()));
        t.Add(DefineTool(StringTable.ky(), StringTable.kZ(), (StringTable.kz(), StringTable.LA(), StringTable.La())));
        t.Add(DefineTool(StringTable.LB(), StringTable.Lb(), (StringTable.kz(), StringTable.LA(), StringTable.La()), (StringTable.LC(), StringTable.Lc(), StringTable.LD())));
        t.Add(DefineTool(StringTable.Ld(), StringTable.LE(), (StringTable.kz(), StringTable.LA(), StringTable.La()), (StringTable.Le(), StringTable.LA(), StringTable.LF()), (StringTable.Lf(), StringTable.Lc(), StringTable.LG())));
        t.Add(DefineTool(StringTable.Lg(), StringTable.LH(), (StringTable.kz(), StringTable.LA(), StringTable.La()), (StringTable.Lh(), StringTable.LA(), StringTable.LI()), (StringTable.Le(), StringTable.LA(), StringTable.Li()), (StringTable.LJ(), StringTable.Lc(), StringTable.Lj()), (StringTable.LK(), StringTable.Lc(), StringTable.Lk())));
        t.Add(DefineTool(StringTable.LL(), StringTable.Ll(), (StringTable.kz(), StringTable.LA(), StringTable.La()), (StringTable.LM(), StringTable.Lc(), StringTable.Lm())));
        t.Add(DefineTool(StringTable.LN(), StringTable.Ln(), (StringTable.kz(), StringTable.LA(), StringTable.La()), (StringTable.LO(), StringTable.Lo(), StringTable.LP()), (StringTable.Lp(), StringTable.Lo(), StringTable.LQ())));
        t.Add(DefineTool(StringTable.Lq(), StringTable.LR(), (StringTable.kz(), StringTable.LA(), StringTable.La()), (StringTable.Lr(), StringTable.Lc(), StringTable.LS()), (StringTable.Ls(), StringTable.Lc(), StringTable.LT())));
        t.Add(DefineTool(StringTable.Lt(), StringTable.LU(), (StringTable.kz(), StringTable.LA(), StringTable.Lu())));
        t.Add(DefineTool(StringTable.LV(), StringTable.Lv(), (StringTable.LW(), StringTable.LA(), StringTable.Lw())));
        t.Add(DefineTool(StringTable.LX(), StringTable.Lx(), (StringTable.LY(), StringTable.LA(), StringTable.Ly()), (StringTable.LZ(), StringTable.LA(), StringTable.Lz()), (StringTable.LW(), StringTable.LA(), StringTable.lA()), (StringTable.Ls(), StringTable.Lc(), StringTable.la())));
        t.Add(DefineTool(StringTable.lB(), StringTable.lb(), (StringTable.LO(), StringTable.Lc(), StringTable.lC())));
        return t;
    }

    /// <summary>
    /// Names are compared one by one with ordinal string equality; the first match wins. An unknown
    /// name throws with the name appended to the message.
    /// </summary>
    public static JsonNode DispatchTool(TradeManager host, string n, JsonObject a)
    {
        if (n == StringTable.kx()) return GetTerminalState(host);
        if (n == StringTable.ky()) return ToolHost.GetQuote(host, a);
        if (n == StringTable.LB()) return GetBook(host, a);
        if (n == StringTable.Ld()) return GetCandles(host, a);
        if (n == StringTable.Lg()) return GetFractalCycle(host, a);
        if (n == StringTable.LL()) return GetSessionLevels(host, a);
        if (n == StringTable.LN()) return GetVolumeProfile(host, a);
        if (n == StringTable.Lq()) return GetBigTrades(host, a);
        if (n == StringTable.Lt()) return GetOptionsLevels(host, a);
        if (n == StringTable.LV()) return GetAccounts(host, a);
        if (n == StringTable.LX()) return GetJournalStats(host, a);
        if (n == StringTable.lB()) return GetCalendar(host, a);
        throw new ToolException(StringTable.lc() + n);
    }

    /// <summary>
    /// Returns the trimmed text, or null when the key is missing, the value is not a JSON string,
    /// or it is empty after trimming. Callers can therefore treat "" and "   " the same as an
    /// omitted argument.
    /// </summary>
    private static string ReadString(JsonObject b, string c)
        => b.TryGetPropertyValue(c, out var v) && v is JsonValue jv && jv.TryGetValue<string>(out var s) && s.Trim().Length > 0 ? s.Trim() : null;

    /// <summary>
    /// Accepts either a JSON number or a numeric string parsed with the invariant culture, so
    /// "12.5" and 12.5 both give 12.5. Anything else, including a missing key, yields null.
    /// </summary>
    private static double? ReadNumber(JsonObject b, string c)
    {
        if (!b.TryGetPropertyValue(c, out var v) || v is not JsonValue jv) return null;
        if (jv.TryGetValue<double>(out var d)) return d;
        if (jv.TryGetValue<string>(out var s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var p)) return p;
        return null;
    }

    /// <summary>
    /// An absent or unparsable value takes the default e. The result is clamped before the cast
    /// truncates toward zero, so with (10, 1, 40) an input of 55 gives 40, 0 gives 1, and 3.7 gives
    /// 3.
    /// </summary>
    private static int ReadInt(JsonObject b, string c, int e, int min, int max) => (int)Math.Clamp(ReadNumber(b, c) ?? e, min, max);

    /// <summary>
    /// A zero or negative timestamp means "no time" and yields a fixed placeholder string.
    /// Otherwise the value is read as Unix milliseconds and shown in New York time.
    /// </summary>
    private static string FormatTime(long ms) => ms <= 0 ? StringTable.E() : TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(ms), NewYorkZone).ToString(StringTable.lD(), CultureInfo.InvariantCulture);

    /// <summary>
    /// The incoming DateTime is always treated as UTC, whatever its Kind says, so a local-kind
    /// value would be shifted by the wrong offset.
    /// </summary>
    private static string FormatTime(DateTime t) => TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(t, DateTimeKind.Utc), NewYorkZone).ToString(StringTable.lD(), CultureInfo.InvariantCulture);

    /// <summary>
    /// NaN and infinities become 0, so no non-finite number reaches the JSON output.
    /// </summary>
    private static double Round(double v, int dp = 2) => double.IsFinite(v) ? Math.Round(v, dp) : 0;

    /// <summary>
    /// Missing, non-finite or non-positive prices become JSON null. Positive ticks finer than 0.01
    /// keep 6 decimals, otherwise 2: with tick 0.25, 21000.123 becomes 21000.12; with tick 0.00005,
    /// 1.082345 stays 1.082345.
    /// </summary>
    private static JsonNode? PriceNode(double px, double tick) => !double.IsFinite(px) || px <= 0 ? null : Math.Round(px, tick > 0 && tick < 0.01 ? 6 : 2);

    /// <summary>
    /// Resolution order: no symbol means the terminal's current instrument, then an exact
    /// dictionary key, then a normalized-root match that prefers the current instrument. That way a
    /// root such as NQ picks the selected contract when it shares that root. Failing that, it takes
    /// the first root match in dictionary enumeration order, and it throws with the known keys
    /// listed if nothing matches.
    /// </summary>
    private static Instrument ResolveInstrument(TradeManager host, JsonObject b)
    {
        var raw = ReadString(b, StringTable.kz());
        var cs = host.GetState().GetInstruments();
        if (raw == null) return host.CurrentInstrument ?? throw new ToolException(StringTable.ld());
        if (cs.TryGetValue(raw, out var found)) return found;
        var root = TradeManager.NormalizeSymbol(raw);
        var current = host.CurrentInstrument;
        if (current != null && TradeManager.NormalizeSymbol(current.GetInfo().Sym) == root) return current;
        found = cs.Values.FirstOrDefault(m => TradeManager.NormalizeSymbol(m.GetInfo().Sym) == root);
        if (found != null) return found;
        throw new ToolException(raw + StringTable.lE() + string.Join(StringTable.le(), cs.Keys) + StringTable.lF());
    }

    /// <summary>
    /// Converts a text interval to milliseconds, with d used when no interval is given.
    /// </summary>
    private static long ParseInterval(string? x, long d)
    {
        if (x == null) return d;
        x = x.Trim().ToLowerInvariant();
        // Four day keywords all map to exactly 86,400,000 ms.
        if (x == StringTable.JN() || x == StringTable.lf() || x == StringTable.lG() || x == StringTable.lg()) return 86_400_000;
        char u = x[^1];
        // With a unit suffix the prefix is the count: "15m" gives 900,000 and "1.5h" gives
        // 5,400,000. A valid count with an unknown suffix throws here. A prefix that does not
        // parse falls through to the bare-number parse below, which then fails and throws with the
        // extra hint appended.
        if (!char.IsDigit(u))
            if (double.TryParse(x[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && v > 0)
                return u switch
                {
                    's' => (long)(v * 1_000),
                    'm' => (long)(v * 60_000),
                    'h' => (long)(v * 3_600_000),
                    'd' => (long)(v * 86_400_000),
                    _ => throw new ToolException(StringTable.lH() + x),
                };
        if (double.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out var m) && m > 0) return (long)(m * 60_000); // bare number = minutes
        throw new ToolException(StringTable.lH() + x + StringTable.lh());
    }

    /// <summary>
    /// Whole hours under a day get the hour suffix and spans under a minute get seconds. Everything
    /// else below a day is shown in minutes by integer division, so 5,400,000 gives 90 minutes and
    /// 90,000 truncates to 1 minute. A day or more is shown in whole days.
    /// </summary>
    private static string IntervalLabel(long ms) => ms < 86_400_000 ? (ms >= 3_600_000 && ms % 3_600_000 == 0 ? $"{ms / 3_600_000}{StringTable.lI()}" : ms < 60_000 ? $"{ms / 1000}{StringTable.DF()}" : $"{ms / 60_000}{StringTable.Dg()}") : $"{ms / 86_400_000}{StringTable.JN()}";

    private static JsonNode GetTerminalState(TradeManager host)
    {
        // The lock covers building the entire reply, so accounts, instruments and status all
        // reflect the same moment.
        lock (host.GetState().SyncRoot)
        {
            JsonArray cons = new();
            // The last field flags whether this account is the one the terminal has selected.
            foreach (AccountUpdate a in host.GetState().GetAccounts().Values)
                cons.Add(new JsonObject
                {
                    [StringTable.li()] = a.Account,
                    [StringTable.HU()] = a.Name,
                    [StringTable.am()] = Round(a.Balance),
                    [StringTable.lJ()] = Round(a.OpenPnl),
                    [StringTable.lj()] = Round(host.GetState().GetDayPnl(a.Account)),
                    [StringTable.V()] = a.Account == host.GetAccountId(),
                });

            JsonArray ins = new();
            foreach (Instrument m in host.GetState().GetInstruments().Values)
                ins.Add(new JsonObject { [StringTable.kz()] = m.GetInfo().Sym, [StringTable.HU()] = m.GetInfo().Description, [StringTable.lK()] = PriceNode(m.GetLastPrice(), m.GetInfo().TickSize), [StringTable.lk()] = m.GetInfo().Connection, [StringTable.V()] = m == host.CurrentInstrument });

            return new JsonObject
            {
                [StringTable.lL()] = StringTable.Dy(),
                [StringTable.ll()] = StringTable.lM(),
                [StringTable.lm()] = host.HasSimulator() ? StringTable.lN() : host.GetOrders().GetLinkStatus().ToString().ToLowerInvariant(),
                [StringTable.ln()] = host.GetOrders().GetEndpoint(),
                [StringTable.lO()] = host.GetState().GetStatus()?.Bridge,
                [StringTable.lo()] = host.GetSelectedSymbol(),
                [StringTable.lP()] = host.GetAccountId(),
                [StringTable.lp()] = FormatTime(DateTime.UtcNow),
                [StringTable.lQ()] = cons,
                [StringTable.lq()] = ins,
                [StringTable.lR()] = new JsonArray(host.GetSettings().Watchlist.Select(s => (JsonNode)s).ToArray()),
            };
        }
    }

    /// <summary>
    /// Depth defaults to 10 levels and is clamped to 1–40; it is read before taking the lock
    /// because it depends only on the arguments.
    /// </summary>
    private static JsonNode GetBook(TradeManager host, JsonObject b)
    {
        int n = ReadInt(b, StringTable.LC(), 10, 1, 40);
        lock (host.GetState().SyncRoot)
        {
            // Resolved inside the lock so the instrument and its book are read from the same
            // state.
            var m = ResolveInstrument(host, b);
            var term = m.GetBook() ?? throw new ToolException(StringTable.lZ() + m.GetInfo().Sym + StringTable.lz());
            double tick = m.GetInfo().TickSize;
            // Both sides use the same n, so the listed levels and the summed volumes below cover
            // exactly the same depth.
            JsonArray lv(Level[] r) => new(r.Take(n).Select(e => (JsonNode)new JsonObject { [StringTable.Fe()] = PriceNode(e.Px, tick), [StringTable.aDN()] = e.Qty }).ToArray());

            // Imbalance is (bid − ask) / (bid + ask) over those levels, ranging from −1 to 1. With
            // 300 bid and 100 ask it is 200 / 400 = 0.5. An empty book gives 0 rather than
            // dividing by zero.
            double bv = term.Bids.Take(n).Sum(l => l.Qty), av = term.Asks.Take(n).Sum(l => l.Qty);
            return new JsonObject
            {
                [StringTable.kz()] = m.GetInfo().Sym,
                [StringTable.ly()] = FormatTime(term.Ts),
                [StringTable.MA()] = lv(term.Asks),
                [StringTable.Ma()] = lv(term.Bids),
                [StringTable.MB()] = bv,
                [StringTable.Mb()] = av,
                [StringTable.MC()] = bv + av > 0 ? Round((bv - av) / (bv + av), 3) : 0,
            };
        }
    }

    /// <summary>
    /// Returns either every account or a single matched account, each with positions, live orders,
    /// recent fills and, when one applies, a prop-plan evaluation.
    /// </summary>
    private static JsonNode GetAccounts(TradeManager host, JsonObject b)
    {
        string? want = ReadString(b, StringTable.LW());
        lock (host.GetState().SyncRoot)
        {
            IEnumerable<AccountUpdate> every;
            // One reserved value, matched case-insensitively, selects all accounts; the list is
            // copied so later reads iterate a fixed set.
            if (want?.Equals(StringTable.gm(), StringComparison.OrdinalIgnoreCase) == true)
                every = host.GetState().GetAccounts().Values.ToList();
            else
            {
                // Without an argument the terminal's current account id is used. An exact id match
                // is tried before a case-insensitive substring match on name or id, so "12" picks
                // account "12" over "A123".
                string filter = want ?? host.GetAccountId();
                AccountUpdate? found = host.GetState().GetAccounts().Values.FirstOrDefault(a => a.Account == filter) ?? host.GetState().GetAccounts().Values.FirstOrDefault(a => a.Name.Contains(filter, StringComparison.OrdinalIgnoreCase) || a.Account.Contains(filter, StringComparison.OrdinalIgnoreCase));
                // The error has two forms: one when the filter equals the table's empty
                // placeholder, and one that names the filter and lists the account names known to
                // the engine.
                if (found == null)
                    throw new ToolException(filter == StringTable.E() ? StringTable.mw() : StringTable.mv() + filter + StringTable.mW() + string.Join(StringTable.le(), host.GetState().GetAccounts().Values.Select(a => a.Name)));
                every = new[] { found };
            }
            JsonArray pc = new();
            foreach (var acc in every)
            {
                // Flat positions (quantity 0) are left out.
                JsonNode[] positions = host.GetState().GetPositions().Values.Where(p => p.Account == acc.Account && p.Qty != 0)
                    .Select(p => (JsonNode)new JsonObject { [StringTable.kz()] = p.Sym, [StringTable.Ut()] = p.Qty, [StringTable.aDE()] = Round(p.AvgPx, 4), [StringTable.lJ()] = Round(p.OpenPnl, 2) }).ToArray();
                // Only live orders are listed, oldest first by timestamp.
                JsonNode[] orders = host.GetState().GetOrders().Values.Where(o => o.Account == acc.Account && o.IsLive).OrderBy(o => o.Ts)
                    .Select(o => (JsonNode)new JsonObject
                    {
                        // A positive Side takes the first label and every other value, including
                        // 0, takes the second.
                        [StringTable.li()] = o.OrderId, [StringTable.kz()] = o.Sym, [StringTable.Mm()] = o.Side > 0 ? StringTable.aE() : StringTable.ae(), [StringTable.kt()] = o.Type.ToString().ToLowerInvariant(), [StringTable.Ut()] = o.Qty, [StringTable.aK()] = o.Filled,
                        [StringTable.Fe()] = o.Price > 0 ? Round(o.Price, 4) : null, [StringTable.aDe()] = o.TriggerPrice > 0 ? Round(o.TriggerPrice, 4) : null, [StringTable.NA()] = o.Status.ToString().ToLowerInvariant(),
                    }).ToArray();
                // TakeLast(15) then Reverse gives at most the 15 most recent fills for the
                // account, newest first.
                JsonNode[] fills = host.GetState().GetFills().Where(f => f.Account == acc.Account).TakeLast(15).Reverse()
                    .Select(f => (JsonNode)new JsonObject { [StringTable.ly()] = FormatTime(f.Ts), [StringTable.kz()] = f.Sym, [StringTable.Mm()] = f.Side > 0 ? StringTable.aE() : StringTable.ae(), [StringTable.Ut()] = f.Qty, [StringTable.Fe()] = Round(f.Px, 4) }).ToArray();
                JsonObject item = new()
                {
                    [StringTable.li()] = acc.Account,
                    [StringTable.HU()] = acc.Name,
                    [StringTable.mX()] = acc.Currency,
                    [StringTable.am()] = Round(acc.Balance),
                    [StringTable.lJ()] = Round(acc.OpenPnl),
                    [StringTable.mx()] = Round(acc.RealizedPnl),
                    [StringTable.lj()] = Round(host.GetState().GetDayPnl(acc.Account)),
                    [StringTable.mY()] = new JsonArray(positions),
                    [StringTable.my()] = new JsonArray(orders),
                    [StringTable.mZ()] = new JsonArray(fills),
                };
                PropPlan? plan = host.FindPlan(acc.Account);
                if (plan != null)
                {
                    // The evaluation uses the live balance together with open P&L. Ratio fields
                    // are multiplied by 100 and rounded to one decimal, and a missing consistency
                    // ratio stays null.
                    PropEvaluation pe = host.GetPropRules().Evaluate(acc.Account, plan, acc.Balance, acc.OpenPnl);
                    item[StringTable.mz()] = new JsonObject
                    {
                        [StringTable.NA()] = pe.Status().ToString(), [StringTable.Na()] = pe.StatusText(), [StringTable.NB()] = Round(pe.Balance(), 2), [StringTable.Nb()] = Round(pe.DrawdownFloor(), 2), [StringTable.NC()] = Round(pe.PnlTowardTarget() * 100, 1),
                        [StringTable.Nc()] = Round(pe.PnlCurrentDay(), 2), [StringTable.ND()] = Round(pe.GetDrawdownRoom(), 2), [StringTable.Nd()] = pe.TradedDays(), [StringTable.NE()] = Round(pe.RemainingDaily(), 2), [StringTable.Ne()] = pe.MinTradingDays(), [StringTable.NF()] = pe.ConsistencyRatio() is double ddd ? Round(ddd * 100, 1) : null,
                    };
                }
                pc.Add(item);
            }
            return new JsonObject { [StringTable.lQ()] = pc };
        }
    }

    private static JsonNode GetJournalStats(TradeManager host, JsonObject b)
    {
        // Both bounds are whole local dates: from defaults to 30 days ago and to defaults to
        // today. One day is added to to, so the filter below is end-exclusive and still includes
        // every entry on the requested last day.
        DateTime to = (ParseDateOrNull(ReadString(b, StringTable.LZ())) ?? DateTime.Today).Date.AddDays(1.0), from = (ParseDateOrNull(ReadString(b, StringTable.LY())) ?? DateTime.Today.AddDays(-30.0)).Date;
        string? acct = ReadString(b, StringTable.LW());
        // The number of recent trades returned defaults to 20 and is clamped to 0–200; 0 returns
        // an empty list.
        int n = ReadInt(b, StringTable.Ls(), 20, 0, 200);
        List<JournalEntry> j;
        // The copy is taken under the entry list's lock, so the filtering, sorting and statistics
        // that follow run outside it and cannot block writers.
        lock (host.GetJournal().GetEntries()) j = host.GetJournal().GetEntries().ToList();
        // The account filter is a case-insensitive substring match. Entries are sorted by time so
        // the statistics and TakeLast below see chronological order.
        j = j.Where(e => e.Time >= from && e.Time < to && (acct == null || e.Account.Contains(acct, StringComparison.OrdinalIgnoreCase))).OrderBy(e => e.Time).ToList();
        JsonObject r = new()
        {
            [StringTable.LY()] = from.ToString(StringTable.Cn()),
            [StringTable.LZ()] = to.AddDays(-1.0).ToString(StringTable.Cn()),
            [StringTable.mI()] = j.Count,
        };
        // With no matching trades only the range and a zero count are returned; no statistics are
        // computed.
        if (j.Count == 0) return r;
        TradeStatistics h = new(j);
        r[StringTable.Nf()] = new JsonObject
        {
            [StringTable.NG()] = Round(h.Overall().C(), 2), [StringTable.Ng()] = Round(h.Overall().WinRate * 100, 1), [StringTable.NH()] = Round(h.Overall().AvgWin, 2), [StringTable.Nh()] = Round(h.Overall().AvgLoss, 2), [StringTable.NI()] = Round(h.Overall().AvgTrade, 2), [StringTable.Ni()] = Round(h.ProfitFactor(), 2),
            [StringTable.NJ()] = Round(h.MaxDrawdown(), 2), [StringTable.Nj()] = Round(h.LargestWin(), 2), [StringTable.NK()] = Round(h.LargestLoss(), 2), [StringTable.Nk()] = Round(h.AverageTrade() / 60.0, 1), [StringTable.NL()] = h.MaxConsecutiveWins(), [StringTable.Nl()] = h.MaxConsecutiveLosses(),
            [StringTable.NM()] = h.WinnerCaptureRatio() is double cc ? Round(cc * 100, 1) : null,
        };
        // Each grouping from TradeStatistics is rendered in the same row shape by
        // BuildFractalStates.
        r[StringTable.Nm()] = BuildFractalStates(h.BySetup());
        r[StringTable.NN()] = BuildFractalStates(h.BySymbol());
        r[StringTable.Nn()] = BuildFractalStates(h.ByHour());
        r[StringTable.NO()] = BuildFractalStates(h.ByDayOfWeek());
        r[StringTable.No()] = BuildFractalStates(h.BySide());
        r[StringTable.NP()] = BuildFractalStates(h.ByFollowedPlan());
        // Daily rows are sorted by date key; each tuple supplies the day's total, the count, and a
        // third value.
        r[StringTable.lG()] = new JsonArray(TradeStatistics.SummarizeByDay(j).OrderBy(e => e.Key).Select(e => (JsonNode)new JsonObject { [StringTable.aDf()] = e.Key.ToString(StringTable.Cn()), [StringTable.NG()] = Round(e.Value.Item1, 2), [StringTable.mI()] = e.Value.Item2, [StringTable.aDG()] = e.Value.Item3 }).ToArray());
        // The last n entries of the time-sorted list are reversed, so the most recent trade comes
        // first.
        r[StringTable.Np()] = new JsonArray(j.TakeLast(n).Reverse().Select(e => (JsonNode)new JsonObject
        {
            // Entry times are formatted as stored, without the New York conversion that FormatTime
            // applies.
            [StringTable.aDg()] = e.Time.ToString(StringTable.lD()), [StringTable.LW()] = e.Account, [StringTable.kz()] = e.Sym, [StringTable.Mm()] = e.Side, [StringTable.Ut()] = e.Qty, [StringTable.aDH()] = Round(e.Entry, 4),
            [StringTable.Uw()] = Round(e.Exit, 4), [StringTable.UV()] = Round(e.Points, 2), [StringTable.NG()] = Round(e.Pnl, 2), [StringTable.aDh()] = Round(e.DurationSec / 60.0, 1), [StringTable.aDI()] = Round(e.MaePts, 2), [StringTable.aDi()] = Round(e.MfePts, 2),
            [StringTable.aDJ()] = e.Setup, [StringTable.aDj()] = e.Grade, [StringTable.aDK()] = e.FollowedPlan, [StringTable.aDk()] = e.Emotion, [StringTable.acy()] = e.Notes,
        }).ToArray());
        return r;
    }

    /// <summary>
    /// The text must match the table's date format exactly under the invariant culture; a malformed
    /// date returns null, so the caller silently falls back to its default.
    /// </summary>
    internal static DateTime? ParseDateOrNull(string? text)
        => text == null || !DateTime.TryParseExact(text, StringTable.Cn(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) ? null : parsed;

    /// <summary>
    /// Renders one object per breakdown row. Win rate is multiplied by 100 with one decimal, and a
    /// row without an average R keeps that field as null.
    /// </summary>
    internal static JsonArray BuildFractalStates(List<BreakdownRow> states) => new(states.Select(e => (JsonNode)new JsonObject
    {
        [StringTable.kM()] = e.a(), [StringTable.mI()] = e.Count, [StringTable.Ng()] = Round(e.WinRate * 100, 1), [StringTable.NG()] = Round(e.C(), 2), [StringTable.NI()] = Round(e.AvgTrade, 2),
        [StringTable.aDF()] = e.AvgR is double mm ? Round(mm, 2) : null,
    }).ToArray());

    /// <summary>
    /// Thrown by the helpers and handlers for unknown tools, unresolvable symbols or accounts, bad
    /// intervals and missing books. Its message carries the hint text built at each throw site.
    /// </summary>
    public sealed class ToolException : Exception
    {
        public ToolException(string message) : base(message)
        {
        }
    }
}
