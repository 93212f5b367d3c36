/*
 * Runs a trading session for one selected account and contract. It resolves contracts from the
 * shared account state and checks prop-plan and daily loss limits. It routes market, limit and
 * stop orders through the order router and keeps protective stops and targets in line with open
 * positions. Reads of shared account data are done under a lock on the state's SyncRoot, and
 * orders, modifies and cancels are mostly sent after that lock is released. StartAsync tears down
 * any previous connection, switches the dependent services between simulator and live mode, then
 * connects either to an in-process bridge host on a free loopback port or to the configured remote
 * bridge. Each UpdateTrailingStops call first reconciles protective orders, then works out stop
 * moves under the lock and sends them afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using App.Controls;
using App.Resources;
using Flow.Core;
using Flow.Protocol;
using Flow.Terminal;

namespace Charting;

/// Holds the trading session: selected account and contract, order routing, prop rules and protective stops.
public sealed partial class TradeManager : IAsyncDisposable
{
    private readonly AppSettings _settings;

    // ---- services --------------------------------------------------------
    private readonly AccountState _state;
    private readonly OrderRouter _orders;
    private readonly PnlTracker _pnl;
    private readonly EventLog _eventLog;
    private readonly FixedBuffer _quotes;
    private readonly TradeFeed _trades;
    private readonly global::B.AccountFees _fees;
    private readonly BridgeClient _bridge;
    private readonly JournalStore _journal;
    private RiskPlan _activePlan;
    private (double, double, long, int) _lastSnapshot;
    private readonly PropRules _propRules;
    /// <summary>
    /// Index of the next entry in the state's fill list that SyncPlan has not yet passed to the
    /// prop rules; it only moves forward, except when clamped after the list shrinks.
    /// </summary>
    private int _fillCursor;
    /// <summary>
    /// Time of the last prop rule save, used by SyncPlan to save at most about once every 30
    /// seconds.
    /// </summary>
    private DateTime _lastStateSave;

    // ---- simulator backend -----------------------------------------------
    private SimulatorBackend? _simulator;
    private readonly TradeJournal _tradeJournal;
    /// <summary>
    /// When true, DisposeAsync skips the trade journal's shutdown save.
    /// </summary>
    private bool _stopping;
    private readonly Timer _saveTimer;

    // ---- in-process bridge host (only while using the Simulator) ---------
    private BridgeHost? _bridgeHost;

    // ---- selection -------------------------------------------------------
    private string _selectedSymbol;
    private string _accountId;
    private int _quantityLots;
    /// <summary>
    /// Null until ApplyMode first runs, so the first call always applies a mode, even when that
    /// mode is live.
    /// </summary>
    private bool? _simulatorMode;

    /// <summary>
    /// Keyed by account id, a separator and contract symbol; each result carries the time it was
    /// computed so ComputeSizing can reuse it for one second. ApplyMode clears it.
    /// </summary>
    private readonly Dictionary<string, (SizingResult Result, DateTime At)> _sizingCache = new();
    private readonly Dictionary<string, (double, int)> _lotCache = new();
    /// <summary>
    /// Latch that makes EnforceLossLimit flatten only once per breach; it is reset as soon as no
    /// breach is seen.
    /// </summary>
    private bool _lossLimitFlattened;
    public int sessionCounter;

    // ---- attached-stop-loss management ---------
    private readonly HashSet<string> _protectOrders = new();
    /// <summary>
    /// Protective orders sent by ProtectPosition but not yet seen live; guarded by locking the list
    /// itself, and entries older than 20 seconds are dropped during reconciliation.
    /// </summary>
    private readonly List<(string Sym, int Side, OrdType Type, double Price, DateTime Created)> _pendingProtects = new();
    /// <summary>
    /// Per account and symbol: the position quantity last seen, the best price reached since then,
    /// and whether the break-even move has been applied.
    /// </summary>
    private readonly Dictionary<(string, string), (double Qty, double Extreme, bool BreakEvenDone)> _trailState = new();
    /// <summary>
    /// Per stop order id, the time of its last trailing move; this limits each stop to one move per
    /// second.
    /// </summary>
    private readonly Dictionary<string, DateTime> _lastStopMove = new();

    /// <summary>
    /// Raised by RaiseRefreshed after the selected symbol has been updated.
    /// </summary>
    public event Action? Refreshed;

    public AppSettings GetSettings() => _settings;

    public AccountState GetState() => _state;

    public OrderRouter GetOrders() => _orders;

    public PnlTracker GetPnl() => _pnl;

    public EventLog GetEventLog() => _eventLog;

    public FixedBuffer GetQuotes() => _quotes;

    public TradeFeed GetTrades() => _trades;

    public global::B.AccountFees GetFees() => _fees;

    public BridgeClient GetBridge() => _bridge;

    public JournalStore GetJournal() => _journal;

    public RiskPlan GetActivePlan() => _activePlan;

    private void SetActivePlan(RiskPlan plan) => _activePlan = plan;

    /// <summary>
    /// Location under the user's application data folder where the prop rule state is written by
    /// SaveState.
    /// </summary>
    public static string GetStatePath()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), StringTable.d(), StringTable.PR());
    }

    public PropRules GetPropRules() => _propRules;

    // ---- prop rules -----------------------------------------------------

    /// The prop plan whose account match is contained in the account's name or id, or null.
    public PropPlan? FindPlan(string accountId)
    {
        // An account id equal to StringTable.E() means no account is selected, so no plan applies.
        if (accountId == StringTable.E()) return null;
        string accountName;
        lock (GetState().SyncRoot)
        {
            // Falls back to the id when the account is unknown, so a plan can still match on the
            // id alone.
            accountName = GetState().GetAccounts().TryGetValue(accountId, out var account) ? account.Name : accountId;
        }
        // The first plan in settings order wins; plans with an empty match are skipped because an
        // empty string is contained in every name. Example: a match of "abc" matches an account
        // named "XABCX", since the comparison ignores case.
        return GetSettings().PropPlans.FirstOrDefault(plan =>
            plan.AccountMatch.Length > 0
            && (accountName.Contains(plan.AccountMatch, StringComparison.OrdinalIgnoreCase)
                || accountId.Contains(plan.AccountMatch, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Feeds the prop rules with the active account's balance, open P&amp;L and every fill not seen
    /// before; nothing is done in simulator mode.
    /// </summary>
    public void SyncPlan()
    {
        if (HasSimulator()) return;
        var plan = FindPlan(GetAccountId());
        lock (GetState().SyncRoot)
        {
            if (plan != null && GetState().GetAccounts().TryGetValue(GetAccountId(), out var md))
            {
                GetPropRules().Observe(GetAccountId(), plan, md.Balance, md.OpenPnl, Wire.NowMs());
            }
            // Starting from the cursor means each fill is passed to OnFill once, as long as the
            // fill list only grows.
            for (; _fillCursor < GetState().GetFills().Count; _fillCursor++)
                GetPropRules().OnFill(GetState().GetFills()[_fillCursor].Account, GetState().GetFills()[_fillCursor].Ts);
            // After the fill list shrinks, the cursor is pulled back to its end. Example: cursor
            // 10 and a list of 3 gives cursor 3, so only fills appended later are passed on.
            if (_fillCursor > GetState().GetFills().Count) _fillCursor = GetState().GetFills().Count;
        }
        // Saving happens outside the lock and only when the last save is more than 30 seconds old.
        if ((DateTime.UtcNow - _lastStateSave) > TimeSpan.FromSeconds(30))
            SaveState();
    }

    /// Persists the prop rule state now.
    public void SaveState()
    {
        // The timestamp is set before saving, so a failed save is not retried by SyncPlan for
        // another 30 seconds; save errors are swallowed.
        _lastStateSave = DateTime.UtcNow;
        try { GetPropRules().Save(GetStatePath()); }
        catch { }
    }

    /// Rule state of the active account, or null when the account has no plan or no balance has arrived.
    public RiskMonitor? EvaluateRisk()
    {
        var plan = FindPlan(GetAccountId());
        if (plan == null) return null;
        lock (GetState().SyncRoot)
        {
            // Also null when no account update has arrived for the active account.
            return GetState().GetAccounts().TryGetValue(GetAccountId(), out var md)
                ? GetPropRules().Evaluate(GetAccountId(), plan, md.Balance, md.OpenPnl)
                : null;
        }
    }

    public TradeJournal GetTradeJournal() => _tradeJournal;

    public bool IsStopping() => _stopping;

    public void SetStopping(bool stopping) => _stopping = stopping;

    public string GetSelectedSymbol() => _selectedSymbol;

    private void SetSelectedSymbol(string symbol) => _selectedSymbol = symbol;

    // ---- account --------------------------------------------------------

    public string GetAccountId() => _accountId;

    public void SetAccountId(string accountId) => _accountId = accountId;

    public int GetQuantityLots() => _quantityLots;

    public void SetQuantityLots(int lots) => _quantityLots = lots;

    public bool HasSimulator() => _simulator != null;

    /// <summary>
    /// Creates the journal account, selects it and records it as the last account, which
    /// EnsureAccount prefers when the selection becomes invalid.
    /// </summary>
    internal PaperAccount OpenPaperAccount(string name, double balance, double threshold, int period, bool enabled)
    {
        var account = GetTradeJournal().CreateAccount(name, balance, threshold, period, enabled);
        SetAccountId(account.Id);
        GetSettings().LastAccount = account.Id;
        return account;
    }

    // ---- bridges --------------------------------------------------------

    public async Task StartAsync()
    {
        // Disconnects before the host and simulator are replaced, so no order reaches the old
        // backend during the switch.
        await GetOrders().DisconnectAsync();
        if (_bridgeHost != null)
        {
            await _bridgeHost.DisposeAsync();
            _bridgeHost = null;
        }
        _simulator?.Dispose();
        _simulator = null;
        // The mode is switched before the watchlist symbols are subscribed again.
        ApplyMode(GetSettings().UseSimulator);
        foreach (var symbol in GetSettings().Watchlist)
            GetOrders().SubscribeSymbol(symbol);
        GetTradeJournal().Save();
        GetTradeJournal().Load();
        if (GetSettings().UseSimulator)
        {
            // Binding to port 0 makes the system pick a free loopback port; the listener is
            // stopped at once so the bridge host can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            _simulator = new SimulatorBackend(Environment.TickCount, true);
            _bridgeHost = new BridgeHost(_simulator, port, StringTable.adB(), LogBridge);
            // The in-process host caps a single order and a net position at 10 lots each.
            _bridgeHost.Risk.MaxOrderQty = 10;
            _bridgeHost.Risk.MaxPositionQty = 10;
            _simulator.Attach(_bridgeHost);
            GetTradeJournal().Attach(_simulator);
            _bridgeHost.Start();
            // The client connects to the in-process host with the same port and token the host was
            // given.
            await GetOrders().ConnectAsync(StringTable.an(), port, StringTable.adB());
        }
        else
        {
            // In live mode the remote bridge address, port and token come from settings, and the
            // watchlist cache is refreshed.
            await GetOrders().ConnectAsync(GetSettings().BridgeHost, GetSettings().BridgePort, GetSettings().Token);
            FractalCache.RefreshWatchlist(GetSettings());
        }
    }

    /// <summary>
    /// Nothing changes when the mode is already applied. In simulator mode, reference prices,
    /// option lookups and bars come from local generators; in live mode, bars come from
    /// FractalCache. Sizing, lot and ratio caches are cleared, and the bridge's subscriptions are
    /// dropped, because values from the other mode no longer apply.
    /// </summary>
    private void ApplyMode(bool simulator)
    {
        if (_simulatorMode == simulator) return;
        _simulatorMode = simulator;
        b().SetReferencePrice(simulator ? new Func<string, double>(GetReferencePrice) : null);
        b().SetOptionLookup(simulator ? new Func<string, string?>(LookupOption) : null);
        GetActivePlan().SetBarProvider(simulator ? new Func<string, string, double, List<Bar>>(BuildBars) : (sym, interval, span) => FractalCache.GetBars(GetSettings(), sym, interval, span));
        GetQuotes().SetSimulatorMode(simulator);
        GetTrades().SetSimulatorMode(simulator);
        GetFees().SetSimulator(simulator);
        GetFractalSettings().SetSimulatorMode(simulator);
        GetEventLog().SetSimulatorMode(simulator);
        _sizingCache.Clear();
        _lotCache.Clear();
        ratioCache.Clear();
        GetPnl().Reload();
        GetBridge().UnsubscribeAll();
        GetActivePlan().ClearCache();
    }

    /// <summary>
    /// Returns the contract's last price divided by the symbol's price scale. When there is no
    /// contract, or the last price is not positive (NaN included), it returns the candle builder's
    /// starting price instead.
    /// </summary>
    private double GetReferencePrice(string symbol)
    {
        var instrument = FindInstrument(symbol);
        double last = 0;
        if (instrument != null)
        {
            lock (GetState().SyncRoot)
                last = instrument.GetLastPrice();
        }
        if (!(last > 0)) return CandleBuilder.GetStartingPrice(symbol);
        return last / CandleBuilder.GetPriceScale(symbol);
    }

    // ---- market data ---------------------------------------------------

    /// Strips the expiry from a contract: trailing digits, then the month letter. USM6 -> US.
    public static string NormalizeSymbol(string sym)
    {
        // Example: " usm6 " becomes "USM6"; the digit loop stops at index 3 ("USM"), and if 'M' is
        // in StringTable.Pu() one more character is dropped, giving "US".
        var s = sym.Trim().ToUpperInvariant();
        int i = s.Length;
        while (i > 0 && char.IsDigit(s[i - 1])) i--;
        // A letter is only dropped after at least one digit was removed and when at least one
        // character stays before it.
        if (i < s.Length && i > 1 && StringTable.Pu().Contains(s[i - 1])) i--;
        // A symbol made only of digits leaves i at 0 and is returned unchanged.
        return i > 0 ? s.Substring(0, i) : s;
    }

    /// The options chain for a contract's underlying, or null when none is configured.
    public string? LookupOption(string sym)
    {
        return GetSettings().OptionsMap.TryGetValue(NormalizeSymbol(sym), out var path) ? path : null;
    }

    /// <summary>
    /// The search compares sym with the value LookupOption returns for each contract's symbol, not
    /// with the symbol itself. It prefers the selected contract, then a contract whose normalized
    /// symbol does not start with StringTable.aBS(), then any match. CurrentInstrument takes the
    /// same lock again, which C# monitors allow on the same thread.
    /// </summary>
    public Instrument? FindInstrument(string sym)
    {
        lock (GetState().SyncRoot)
        {
            var current = CurrentInstrument;
            if (current != null && string.Equals(LookupOption(current.GetInfo().Sym), sym, StringComparison.OrdinalIgnoreCase))
                return current;
            return GetState().GetInstruments().Values.FirstOrDefault(i =>
                       string.Equals(LookupOption(i.GetInfo().Sym), sym, StringComparison.OrdinalIgnoreCase)
                       && !NormalizeSymbol(i.GetInfo().Sym).StartsWith(StringTable.aBS()))
                   ?? GetState().GetInstruments().Values.FirstOrDefault(i => string.Equals(LookupOption(i.GetInfo().Sym), sym, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// Sizing for an account and contract, reused for one second.
    public SizingResult ComputeSizing(string accountId, Instrument instrument, double price = 0)
    {
        string key = string.Concat(accountId, StringTable.ji(), instrument.GetInfo().Sym);
        // A cached result is reused only when it is younger than one second.
        if (_sizingCache.TryGetValue(key, out var cached) && DateTime.UtcNow - cached.At < TimeSpan.FromSeconds(1))
        {
            // An invalid cached result is recomputed when the caller supplies a price. Example: an
            // invalid result cached 0.4 seconds ago is returned for price 0 but recomputed for
            // price 101.5.
            if (cached.Result.IsValid || price <= 0)
                return cached.Result;
        }
        var result = ComputeSizingUncached(accountId, instrument, price);
        _sizingCache[key] = (result, DateTime.UtcNow);
        return result;
    }

    public double ComputeRoundedPrice(double price, SizingResult sizing, Instrument instrument)
    {
        // Multiplies the price by the sizing ratio and rounds to the contract's tick only when
        // RatioTickRound is set; otherwise a tick of 0 is passed.
        return PriceMath.RoundToTick(price * sizing.Ratio, GetSettings().RatioTickRound ? instrument.GetInfo().TickSize : 0);
    }

    public void RaiseRefreshed(string symbol)
    {
        // The selection is stored before the event is raised, so handlers read the new symbol.
        SetSelectedSymbol(symbol);
        Refreshed?.Invoke();
    }

    public Instrument? CurrentInstrument => ResolveInstrument(GetSelectedSymbol());

    public Instrument? ResolveInstrument(string sym)
    {
        // An exact key match wins. Otherwise the first contract whose symbol starts with sym and
        // is at most three characters longer is used: "ES" matches "ESM25" (5 ≤ 2 + 3) but not
        // "ESM2025".
        if (string.IsNullOrEmpty(sym)) return null;
        lock (GetState().SyncRoot)
        {
            if (GetState().GetInstruments().TryGetValue(sym, out var exact)) return exact;
            return GetState().GetInstruments().Values.FirstOrDefault(i => i.GetInfo().Sym.StartsWith(sym, StringComparison.OrdinalIgnoreCase) && i.GetInfo().Sym.Length <= sym.Length + 3);
        }
    }

    public string? CurrentSymbol => CurrentInstrument?.GetInfo().Sym;

    /// Keeps the selected account valid, falling back to the last used one, then the first known one.
    public void EnsureAccount()
    {
        lock (GetState().SyncRoot)
        {
            // Merges the accounts from the status message with accounts that have only been seen
            // in account updates.
            var accounts = (GetState().GetStatus()?.Accounts ?? Array.Empty<AccountRef>()).ToList();
            foreach (var update in GetState().GetAccounts().Values)
            {
                if (accounts.All(r => r.Id != update.Account))
                    accounts.Add(new AccountRef(update.Account, update.Name, StringTable.E()));
            }
            // A selection that is still known is kept.
            if (accounts.Any(r => r.Id == GetAccountId())) return;
            string? id = accounts.FirstOrDefault(r => r.Id == GetSettings().LastAccount)?.Id;
            if (id == null)
                id = accounts.FirstOrDefault()?.Id ?? StringTable.E();
            SetAccountId(id);
        }
    }

    // ---- prop lockout ---------------------------------------------------

    /// True once the prop buffer or the daily loss limit of the active account is used up.
    public bool IsLossLimitBreached()
    {
        if (GetAccountId() == StringTable.E()) return false;
        var risk = EvaluateRisk();
        bool confirmed;
        lock (GetState().SyncRoot)
        {
            // Prop plan limits only count once the account's prop state is confirmed.
            confirmed = GetPropRules().Accounts.TryGetValue(GetAccountId(), out var propState) && propState.Confirmed;
        }
        if (risk != null && confirmed)
        {
            // A negative buffer is treated as 0. Example: with a buffer of 50 and drawdown room of
            // 40, the account counts as breached.
            double buffer = Math.Max(0, GetSettings().PropLockBuffer);
            if (risk.GetDrawdownRoom() <= buffer) return true;
            // The daily check applies only when the plan defines a daily loss limit.
            if (risk.Plan().DailyLossLimit > 0 && risk.RemainingDaily() <= buffer) return true;
        }
        // A separate limit from settings: with a limit of 500, day P&L of exactly -500 already
        // counts as a breach.
        if (GetSettings().DailyLossLimit <= 0) return false;
        lock (GetState().SyncRoot)
        {
            return GetState().GetDayPnl(GetAccountId()) <= -GetSettings().DailyLossLimit;
        }
    }

    /// Flattens once per breach when auto-flatten is on.
    public void EnforceLossLimit()
    {
        if (!IsLossLimitBreached())
        {
            // Clearing the latch lets the next breach trigger a new flatten.
            _lossLimitFlattened = false;
            return;
        }
        // Flattens and logs only on the first call during a breach; later calls during the same
        // breach do nothing.
        if (GetSettings().AutoFlattenOnLossLimit && !_lossLimitFlattened)
        {
            _lossLimitFlattened = true;
            GetState().Log(StringTable.Nq(), StringTable.pD());
            GetOrders().Flatten(GetAccountId(), null);
        }
    }

    // ---- orders ----------------------------------------------------------

    /// Bracket stop/target ticks for an order that opens or adds to a position; none for one that reduces it.
    private (int Stop, int Target) GetBracketTicks(int side)
    {
        // Returns no bracket when brackets are disabled or no contract is selected.
        if (!GetSettings().BracketEnabled || CurrentSymbol == null) return (0, 0);
        double position;
        lock (GetState().SyncRoot)
        {
            position = GetState().GetNetQuantity(GetAccountId(), CurrentSymbol);
        }
        // A flat position, or a position on the same side as the order, gets brackets; negative
        // settings are clamped to 0. Example: long 2 lots and a sell order (side -1) gives (0, 0).
        if (position == 0 || Math.Sign(position) == side)
            return (Math.Max(0, GetSettings().BracketStopTicks), Math.Max(0, GetSettings().BracketTargetTicks));
        return (0, 0);
    }

    public void SubmitMarketOrder(int side)
    {
        if (!CanPlaceOrder(side, GetQuantityLots())) return;
        var (stopTicks, targetTicks) = GetBracketTicks(side);
        GetOrders().PlaceOrder(GetAccountId(), CurrentSymbol, side, OrdType.Market, GetQuantityLots(), 0, 0, stopTicks, targetTicks);
    }

    /// A limit at the given price, or a stop when the price is already at or through the quote.
    public void SubmitMarketableOrder(int side, double price)
    {
        if (!CanPlaceOrder(side, GetQuantityLots())) return;
        var instrument = CurrentInstrument;
        double bid, ask;
        lock (GetState().SyncRoot)
        {
            bid = instrument.GetBook()?.Bids.FirstOrDefault().Px
                  ?? instrument.GetQuote()?.Bid
                  ?? instrument.GetLastPrice();
            ask = instrument.GetBook()?.Asks.FirstOrDefault().Px
                  ?? instrument.GetQuote()?.Ask
                  ?? instrument.GetLastPrice();
        }
        // A buy at or above the ask, or a sell at or below the bid, would fill at once as a limit,
        // so it is sent as a stop triggered at that price instead. Example: ask 100.25, buy at
        // 100.50 becomes a stop and buy at 100.00 a limit. A zero quote never counts as crossed.
        bool crossed = side > 0 ? (price >= ask && ask > 0) : (price <= bid && bid > 0);
        var (stopTicks, targetTicks) = GetBracketTicks(side);
        if (crossed)
        {
            GetOrders().PlaceOrder(GetAccountId(), instrument.GetInfo().Sym, side, OrdType.Stop, GetQuantityLots(), 0, price, stopTicks, targetTicks);
            return;
        }
        GetOrders().PlaceOrder(GetAccountId(), instrument.GetInfo().Sym, side, OrdType.Limit, GetQuantityLots(), price, 0, stopTicks, targetTicks);
    }

    /// <summary>
    /// Same limit-or-stop choice as SubmitMarketableOrder, but with explicit bracket ticks and
    /// lots. Returns false when there is no contract or the order is refused, otherwise the
    /// router's result.
    /// </summary>
    public bool TrySubmitOrder(int side, double price, int stopTicks, int targetTicks, int lots)
    {
        if (CurrentInstrument == null || !CanPlaceOrder(side, lots)) return false;
        var instrument = CurrentInstrument;
        double bid, ask;
        lock (GetState().SyncRoot)
        {
            bid = instrument.GetBook()?.Bids.FirstOrDefault().Px
                  ?? instrument.GetQuote()?.Bid
                  ?? instrument.GetLastPrice();
            ask = instrument.GetBook()?.Asks.FirstOrDefault().Px
                  ?? instrument.GetQuote()?.Ask
                  ?? instrument.GetLastPrice();
        }
        if (!(side > 0 ? (price >= ask && ask > 0) : (price <= bid && bid > 0)))
            return GetOrders().PlaceOrder(GetAccountId(), instrument.GetInfo().Sym, side, OrdType.Limit, lots, price, 0, stopTicks, targetTicks);
        return GetOrders().PlaceOrder(GetAccountId(), instrument.GetInfo().Sym, side, OrdType.Stop, lots, 0, price, stopTicks, targetTicks);
    }

    public void CancelEntries()
    {
        // Cancels every order of the active account on the selected contract.
        if (GetAccountId() != StringTable.E() && CurrentSymbol != null)
            GetOrders().CancelAll(GetAccountId(), CurrentSymbol);
    }

    public void CancelSymbolOrders()
    {
        if (GetAccountId() != StringTable.E() && CurrentSymbol != null)
            GetOrders().CancelAll(GetAccountId(), CurrentSymbol);
    }

    public void FlattenPosition()
    {
        // Does nothing when no account is selected; otherwise logs the request and flattens the
        // active account.
        if (GetAccountId() == StringTable.E()) return;
        GetState().Log(StringTable.Nq(), StringTable.pG());
        GetOrders().Flatten(GetAccountId(), null);
    }

    public McpServer? ReportSink { get; set; }

    public IndicatorCache? Reports { get; set; }

    public async ValueTask DisposeAsync()
    {
        ReportSink?.Dispose();
        ReportSink = null;
        Reports?.Dispose();
        Reports = null;
        // Awaiting the timer's disposal waits for any running save callback, so the shutdown save
        // cannot overlap a timer save.
        await _saveTimer.DisposeAsync();
        if (!IsStopping())
            GetTradeJournal().SaveAtShutdown();
        await GetOrders().DisposeAsync();
        GetPnl().Dispose();
        GetBridge().Dispose();
        b().Dispose();
        GetFractalSettings().Dispose();
        GetTelegram().Dispose();
        // Unhooks the plan's cache reset from FractalCache before the plan is disposed.
        FractalCache.RemoveRefreshed(GetActivePlan().ClearCache);
        GetActivePlan().Dispose();
        // The bridge host and simulator are released only after the order router that connects to
        // them.
        if (_bridgeHost != null)
            await _bridgeHost.DisposeAsync();
        _simulator?.Dispose();
    }

    // ---- per-position target / stop -------------------------------------

    /// Moves the existing target or stop of the position to the price, or places a new one.
    public void ProtectPosition(string symbol, double price)
    {
        // Does nothing without an account or with a non-positive or NaN price.
        if (GetAccountId() == StringTable.E() || !(price > 0)) return;
        PositionUpdate position;
        OrderUpdate? existing;
        bool isTarget;
        double tickSize;
        int side;
        OrdType orderType;
        lock (GetState().SyncRoot)
        {
            GetState().GetPositions().TryGetValue((GetAccountId(), symbol), out position);
            if (position == null || position.Qty == 0)
            {
                GetState().Log(StringTable.Nq(), StringTable.pg());
                return;
            }
            // The protective order always trades against the position: sell for a long, buy for a
            // short.
            side = -Math.Sign(position.Qty);
            // A price beyond the average in the profit direction makes a limit target, otherwise a
            // stop. Example: long at 100, price 102 gives a sell limit and 98 a sell stop; a price
            // equal to the average gives a stop.
            isTarget = position.Qty > 0 ? price > position.AvgPx : price < position.AvgPx;
            orderType = isTarget ? OrdType.Limit : OrdType.Stop;
            // Reuses the oldest live order with the same side and type, so repeated calls move one
            // order rather than stacking new ones.
            existing = GetState().GetLiveOrders(GetAccountId(), symbol)
                .Where(o => o.Side == side && o.Type == orderType)
                .OrderBy(o => o.Ts)
                .FirstOrDefault();
            // Falls back to a 0.25 tick when the contract is unknown or reports no tick size.
            tickSize = GetState().GetInstruments().TryGetValue(symbol, out var instrument) && instrument.GetInfo().TickSize > 0 ? instrument.GetInfo().TickSize : 0.25;
        }
        price = PriceMath.RoundToTick(price, tickSize);
        if (existing != null)
        {
            if (isTarget)
            {
                // Targets move the limit price argument and stops the trigger argument.
                GetOrders().Modify(existing.OrderId, null, price, null);
                return;
            }
            GetOrders().Modify(existing.OrderId, null, null, price);
            return;
        }
        double qty = Math.Abs(position.Qty);
        // The request is recorded before the order is placed, so ReconcileProtectOrders can match
        // the live order by symbol, side, type and price.
        lock (_pendingProtects)
        {
            _pendingProtects.Add((symbol, side, isTarget ? OrdType.Limit : OrdType.Stop, price, DateTime.UtcNow));
        }
        if (isTarget)
        {
            GetOrders().PlaceOrder(GetAccountId(), symbol, side, OrdType.Limit, qty, price, 0, 0, 0);
            return;
        }
        GetOrders().PlaceOrder(GetAccountId(), symbol, side, OrdType.Stop, qty, 0, price, 0, 0);
    }

    /// Tracks protective orders once they are live and cancels those whose position has gone flat.
    private void ReconcileProtectOrders()
    {
        // Takes SyncRoot first and then the pending list; ProtectPosition locks the pending list
        // alone, so these locks are always taken in the same order.
        var orphaned = new List<string>();
        lock (GetState().SyncRoot)
        {
            lock (_pendingProtects)
            {
                _pendingProtects.RemoveAll(p => DateTime.UtcNow - p.Created > TimeSpan.FromSeconds(20));
                foreach (var order in GetState().GetOrders().Values)
                {
                    if (order.IsLive && !_protectOrders.Contains(order.OrderId))
                    {
                        int index = _pendingProtects.FindIndex(p =>
                            p.Sym == order.Sym && p.Side == order.Side && p.Type == order.Type
                            && Math.Abs((order.Type == OrdType.Stop ? order.TriggerPrice : order.Price) - p.Price) < 1e-9);
                        if (index >= 0)
                        {
                            _protectOrders.Add(order.OrderId);
                            _pendingProtects.RemoveAt(index);
                        }
                    }
                }
            }
            foreach (var orderId in _protectOrders.ToList())
            {
                // Ids of orders that are gone or no longer live are simply forgotten.
                if (!GetState().GetOrders().TryGetValue(orderId, out var tracked) || !tracked.IsLive)
                {
                    _protectOrders.Remove(orderId);
                }
                else if (GetState().GetNetQuantity(tracked.Account, tracked.Sym) == 0)
                {
                    // Protective orders left on a flat position are cancelled after the lock is
                    // released.
                    orphaned.Add(orderId);
                    _protectOrders.Remove(orderId);
                }
            }
        }
        foreach (var orderId in orphaned)
        {
            GetOrders().CancelOrder(orderId);
            GetState().Log(StringTable.Ji(), string.Concat(StringTable.pH(), orderId));
        }
    }

    /// Moves stops to break-even and trails them behind the best price reached.
    public void UpdateTrailingStops()
    {
        ReconcileProtectOrders();
        var settings = GetSettings();
        // With both features off, the state is cleared so that enabling them later starts fresh.
        if (!settings.BeEnabled && !settings.TrailEnabled)
        {
            _trailState.Clear();
            return;
        }
        var moves = new List<(string OrderId, double Price, string Reason)>();
        lock (GetState().SyncRoot)
        {
            // Only positions of the active account are handled; the list is copied before state is
            // modified in the loop.
            foreach (var position in GetState().GetPositions().Values.Where(p => p.Account == GetAccountId() && p.Qty != 0).ToList())
            {
                if (GetState().GetInstruments().TryGetValue(position.Sym, out var instrument) && instrument.GetLastPrice() > 0 && instrument.GetInfo().TickSize > 0)
                {
                    double tick = instrument.GetInfo().TickSize;
                    int direction = Math.Sign(position.Qty);
                    var key = (position.Account, position.Sym);
                    // The state restarts when the quantity changes, so adding to or reducing a
                    // position resets the best price to the last price and re-arms break-even.
                    if (!_trailState.TryGetValue(key, out var state) || state.Qty != position.Qty || Math.Sign(state.Qty) != direction)
                        state = (position.Qty, instrument.GetLastPrice(), false);
                    state.Extreme = direction > 0 ? Math.Max(state.Extreme, instrument.GetLastPrice()) : Math.Min(state.Extreme, instrument.GetLastPrice());
                    // Example: long at 100 with a best price of 101 and tick 0.25 gives 4 ticks of
                    // profit.
                    double profitTicks = (state.Extreme - position.AvgPx) * direction / tick;
                    // Picks the exit-side stop closest to the market: the highest trigger for a
                    // long, the lowest for a short.
                    var stop = GetState().GetLiveOrders(position.Account, position.Sym)
                        .Where(o => o.Type == OrdType.Stop && o.Side == -direction && o.TriggerPrice > 0)
                        .OrderBy(o => direction <= 0 ? o.TriggerPrice : -o.TriggerPrice)
                        .FirstOrDefault();
                    if (stop != null)
                    {
                        if (!_lastStopMove.TryGetValue(stop.OrderId, out var lastMove) || !(DateTime.UtcNow - lastMove < TimeSpan.FromSeconds(1)))
                        {
                            double current = stop.TriggerPrice;
                            double target = current;
                            string reason = StringTable.E();
                            // Break-even fires once per state. The flag is set even when the stop
                            // already sits beyond break-even, so the check is not repeated.
                            // Example: long at 100, offset 1 tick of 0.25 gives 100.25, used only
                            // if more than half a tick above the current stop.
                            if (settings.BeEnabled && !state.BreakEvenDone && profitTicks >= settings.BeTriggerTicks)
                            {
                                double breakEven = position.AvgPx + direction * settings.BeOffsetTicks * tick;
                                if ((breakEven - current) * direction > tick / 2)
                                {
                                    target = breakEven;
                                    reason = StringTable.ph();
                                }
                                state.BreakEvenDone = true;
                            }
                            if (settings.TrailEnabled && profitTicks >= settings.TrailTriggerTicks)
                            {
                                double trail = state.Extreme - direction * settings.TrailDistanceTicks * tick;
                                // The trail must beat the break-even or current level by at least
                                // the step (minimum one tick). Example: long, best 102, distance 8
                                // ticks of 0.25 gives 100; against a 99.50 stop, 0.50 ≥ 0.25, so
                                // it moves.
                                if ((trail - target) * direction >= Math.Max(1, settings.TrailStepTicks) * tick - 1e-9)
                                {
                                    target = trail;
                                    reason = StringTable.pI();
                                }
                            }
                            // Keeps the stop at least one tick inside the last price, so it is not
                            // placed at or through the market. Example: long with last 101 caps
                            // the stop at 100.75.
                            double limit = instrument.GetLastPrice() - direction * tick;
                            if (direction > 0)
                                target = Math.Min(target, limit);
                            else
                                target = Math.Max(target, limit);
                            target = PriceMath.RoundToTick(target, tick);
                            // Only moves that tighten the stop by more than half a tick are sent,
                            // so a stop is never loosened.
                            if ((target - current) * direction > tick / 2)
                                moves.Add((stop.OrderId, target, reason));
                        }
                    }
                    // The state is stored even without a stop, so the best price keeps being
                    // tracked.
                    _trailState[key] = state;
                }
            }
            // Drops state for positions that are now flat.
            foreach (var flat in _trailState.Keys.Where(k => GetState().GetNetQuantity(k.Item1, k.Item2) == 0).ToList())
                _trailState.Remove(flat);
        }
        // Modifies are sent outside the lock, and each move is timestamped for the one-second
        // limit.
        foreach (var (orderId, price, reason) in moves)
        {
            _lastStopMove[orderId] = DateTime.UtcNow;
            GetOrders().Modify(orderId, null, null, price);
            GetState().Log(StringTable.Ji(), $"{reason}{StringTable.pi()}{orderId}{StringTable.cq()}{price.ToString(StringTable.jh())}");
        }
    }

    /// Largest lot count whose loss at the stop stays within the risk amount, or null when it cannot be computed.
    public int? ComputeMaxLots(double riskAmount, int stopTicks)
    {
        var instrument = CurrentInstrument;
        // Returns null without a contract, with a non-positive tick value or stop, or with a
        // non-positive risk amount.
        if (instrument == null || !(instrument.GetInfo().TickValue > 0) || stopTicks <= 0 || !(riskAmount > 0))
            return null;
        // Rounds down. Example: risk 500, 10 ticks, tick value 12.5 gives 500 / 125 = 4 lots.
        return Math.Max(0, (int)Math.Floor(riskAmount / (stopTicks * instrument.GetInfo().TickValue)));
    }

    private void OnStateChanged(object sender, EventArgs e)
    {
        // Runs the state's hook when one is set.
        GetState().GetHook()?.Run();
    }

    private void OnEventDetails(string symbol, EventDetails details)
    {
        GetEventLog().AddSample(symbol, details, LogEntry.ToSample(LogEntry.A(details, DateTime.UtcNow)));
    }

    /// <summary>
    /// Exact key lookup only, unlike ResolveInstrument's prefix match.
    /// </summary>
    private Instrument? LookupInstrument(string symbol)
    {
        lock (GetState().SyncRoot)
            return GetState().GetInstruments().TryGetValue(symbol, out var instrument) ? instrument : null;
    }

    /// <summary>
    /// Save errors are swallowed so they do not escape the timer callback.
    /// </summary>
    private void OnSaveTimer(object state)
    {
        try
        {
            GetTradeJournal().Save();
        }
        catch { }
    }

    /// <summary>
    /// Passed to the in-process bridge host in StartAsync, so its messages go into the state log.
    /// </summary>
    private void LogBridge(string message)
    {
        GetState().Log(StringTable.pJ(), message);
    }

    /// <summary>
    /// Bar provider for simulator mode: generated bars around the current reference price, ending
    /// now.
    /// </summary>
    private List<Bar> BuildBars(string symbol, string interval, double span)
    {
        return CandleBuilder.GenerateBars(symbol, interval, GetReferencePrice(symbol), DateTime.UtcNow, span);
    }

    /// <summary>
    /// Ratio scales prices in ComputeRoundedPrice; IsValid decides whether ComputeSizing reuses a
    /// cached result when a price is supplied.
    /// </summary>
    public sealed record SizingResult(double Ratio, int Lots, bool IsValid, string Reason);
}
