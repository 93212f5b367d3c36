using System.Runtime.CompilerServices;
using App.Controls;
using App.Resources;
using Flow.Core;
using Flow.Protocol;
using Flow.Terminal;

[assembly: InternalsVisibleTo("Charting.Tests")]

namespace Charting;

/// The session's construction and the members its callers reach under their own names.
public sealed partial class TradeManager
{
    private readonly GexLevelsService _gex = new();
    private readonly FractalFeed _fractal = new();
    private readonly TelegramNotifier _telegram = new();
    private readonly System.Text.StringBuilder _alertLog = new();
    private long _lastChecks;

    /// <summary>Smoothed price ratios per account and contract (see a(string, Instrument, double)).</summary>
    public readonly Dictionary<string, double> ratioCache = new();

    /// <summary>Journal dialogs waiting to be answered.</summary>
    public int crh { get; set; }

    /// <param name="settings">The settings to use; null loads the saved ones.</param>
    public TradeManager(AppSettings settings = null)
    {
        _settings = settings ?? AppSettings.Load();
        _state = new AccountState();
        _fees = new global::B.AccountFees();
        _tradeJournal = new TradeJournal(_state, _fees, () => _simulator);
        _orders = new OrderRouter(_state, OnMessage);
        _bridge = _orders;
        _pnl = new PnlTracker();
        _pnl.SetDetailsHandler(OnEventDetails);
        _eventLog = new EventLog();
        _quotes = new FixedBuffer();
        _trades = new TradeFeed();
        _activePlan = new RiskPlan();
        FractalCache.AddRefreshed(_activePlan.ClearCache);
        _journal = new JournalStore();
        _propRules = new PropRules();
        _propRules.Load(GetStatePath());
        _selectedSymbol = _settings.LastSymbol;
        _accountId = _settings.LastAccount;
        _quantityLots = Math.Max(1, _settings.DefaultQty);
        // Subscriptions ask for what the settings say (the settings page sets these again on apply).
        _orders.SetDepthLevels(_settings.DepthLevels);
        _orders.SetHistoryMinutes(_settings.HistoryMinutes);
        _orders.SetBarDays(_settings.BarDays);
        _orders.SetDailyBars(_settings.DailyBars);
        _orders.SetLevelHours(_settings.LevelHours);
        _orders.SetConnection(_settings.DataConnection);
        _orders.SetHtfDays(_settings.FractalHistoryDays);
        _state.Changed += OnStateChanged;
        _state.SetHook(RunChecks);
        _saveTimer = new Timer(OnSaveTimer, null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
    }

    private void OnMessage(Msg m)
    {
        if (m is Fill f) GetTradeJournal().OnFill(f);
        else if (m is TradeTick t && _settings.RecordTicks) Document.Record(t);
    }

    /// <summary>The rules that follow the account: run on state changes, at most ten times a second.</summary>
    private void RunChecks()
    {
        long now = Environment.TickCount64;
        if (now - Interlocked.Read(ref _lastChecks) < 100) return;
        Interlocked.Exchange(ref _lastChecks, now);
        EnsureAccount();
        SyncPlan();
        EnforceLossLimit();
        UpdateTrailingStops();
    }

    internal SimulatorBackend GetSimulator() => _simulator;
    public GexLevelsService b() => _gex;
    public GexLevelsService GetGexLicense() => _gex;
    public int OrderQuantity() => GetQuantityLots();
    public string Symbol => GetSelectedSymbol();
    public FractalFeed GetFractalSettings() => _fractal;
    public TelegramNotifier GetTelegram() => _telegram;
    public System.Text.StringBuilder GetAlertLog() => _alertLog;
    public bool IsConnected() => GetOrders().GetLinkStatus() == LinkStatus.Connected;
    public void AddRefreshedHandler(Action handler) => Refreshed += handler;

    public Task LoadAsync() => StartAsync();
    public void StartInBackground() => _ = StartAsync();

    /// <summary>Selects the account.</summary>
    public void SelectAccount(string accountId)
    {
        SetAccountId(accountId ?? AccountState.Disconnected);
        GetSettings().LastAccount = GetAccountId();
    }

    /// <summary>Deletes a paper account.</summary>
    public void DeletePaperAccount(string accountId)
    {
        GetTradeJournal().Remove(accountId);
        lock (GetState().SyncRoot) GetState().GetAccounts().Remove(accountId);
        if (GetAccountId() == accountId) SetAccountId(AccountState.Disconnected);
        EnsureAccount();
    }

    /// <summary>Selects and subscribes a symbol.</summary>
    public void SetSymbol(string symbol)
    {
        if (string.IsNullOrWhiteSpace(symbol)) return;
        symbol = symbol.Trim();
        GetSettings().LastSymbol = symbol;
        SetSelectedSymbol(symbol);
        GetOrders().SubscribeSymbol(symbol);
    }

    /// <summary>
    /// Applies order settings: size, bracket ticks, risk amount. With risk sizing on, the size is
    /// the most lots whose loss at the bracket stop stays within the risk amount. Saves the settings.
    /// </summary>
    public void ApplyOrderSettings(int? qty = null, int? stopTicks = null, int? targetTicks = null, decimal? riskUsd = null)
    {
        var settings = GetSettings();
        if (qty is int q && q > 0) SetQuantityLots(q);
        if (stopTicks is int st) settings.BracketStopTicks = Math.Max(0, st);
        if (targetTicks is int tt) settings.BracketTargetTicks = Math.Max(0, tt);
        if (riskUsd is decimal r) settings.RiskUsd = (double)Math.Max(0, r);
        if (settings.RiskSizing && ComputeMaxLots(settings.RiskUsd, settings.BracketStopTicks) is int lots && lots > 0)
            SetQuantityLots(lots);
        _sizingCache.Clear();
        try { settings.Save(); } catch { }
    }

    /// <summary>
    /// Whether an order of this side and size may go: refused while the loss limit is breached,
    /// without an account or symbol, or for no lots.
    /// </summary>
    public bool CanPlaceOrder(int side, int lots)
    {
        if (GetAccountId() == AccountState.Disconnected || CurrentSymbol == null || lots <= 0 || (side != 1 && side != -1))
            return false;
        if (IsLossLimitBreached())
        {
            GetState().Log(StringTable.Nq(), StringTable.pD());
            return false;
        }
        return true;
    }

    /// <summary>
    /// Sizing of a contract against a quoted price (e.g. a futures contract against its index):
    /// Ratio is the contract's last price over the quoted one, moved toward its new value by
    /// RatioSmoothing percent per call; Lots is the order size (by risk when risk sizing is on).
    /// </summary>
    public SizingResult ComputeSizingUncached(string accountId, Instrument instrument, double price)
    {
        double last;
        lock (GetState().SyncRoot) last = instrument.GetLastPrice();
        var info = instrument.GetInfo();
        var settings = GetSettings();
        int lots = GetQuantityLots();
        if (settings.RiskSizing && info.TickValue > 0 && settings.BracketStopTicks > 0)
            lots = Math.Max(0, (int)Math.Floor(settings.RiskUsd / (settings.BracketStopTicks * info.TickValue)));
        if (!(price > 0) || !(last > 0))
            return new SizingResult(1, lots, false, !(last > 0) ? $"{info.Sym}: no price" : "no reference price");
        string key = string.Concat(accountId, StringTable.ji(), info.Sym);
        double target = last / price;
        double ratio;
        lock (ratioCache)
        {
            double share = Math.Clamp(settings.RatioSmoothing, 0, 100) / 100.0;
            ratio = ratioCache.TryGetValue(key, out var previous) && share < 1 ? previous + (target - previous) * share : target;
            ratioCache[key] = ratio;
        }
        return new SizingResult(ratio, lots, true, StringTable.E());
    }
}
