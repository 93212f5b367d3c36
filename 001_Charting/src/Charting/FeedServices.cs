using App.Controls;
using App.Resources;
using Flow.Protocol;

namespace Charting
{
    /// <summary>
    /// Mode switch shared by the terminal's data feeds: in simulator mode a feed serves what the
    /// terminal makes itself; otherwise its outside source (none is configured in this build, so a
    /// feed then reports <see cref="LastError"/>).
    /// </summary>
    public abstract class ModeFeed : IDisposable
    {
        protected volatile bool Simulator;
        private Timer _reload;

        public string LastError { get; protected set; }

        public void SetSimulatorMode(bool simulator) => Simulator = simulator;

        /// <summary>Seconds between automatic reloads (through Reload()); 0 reloads only on request.</summary>
        public int RefreshSeconds { get; private set; }

        public void SetRefreshSeconds(int refreshSeconds)
        {
            RefreshSeconds = Math.Max(0, refreshSeconds);
            _reload?.Dispose();
            _reload = RefreshSeconds > 0 ? new Timer(_ => Reload(), null, RefreshSeconds * 1000, RefreshSeconds * 1000) : null;
        }

        /// <summary>Drops what was loaded, so the next read loads again.</summary>
        public virtual void Reload() => LastError = null;

        public virtual void Dispose() => _reload?.Dispose();
    }

    /// <summary>Positioning reports feed.</summary>
    public sealed class FixedBuffer : ModeFeed
    {
    }

    /// <summary>
    /// Fund filings feed. Its reads (GetFund, GetFilers, GetPositions…) go through the market data
    /// client (MarketDataFeeds); it is available when that client has an address.
    /// </summary>
    public sealed class TradeFeed : ModeFeed
    {
        public bool IsAvailable() => MarketDataClient.IsConfigured;
    }

    /// <summary>
    /// Bars for the analysis views. In simulator mode they come from the provider TradeManager gives
    /// (bars made around the simulated price); results are cached per symbol and interval until ClearCache().
    /// </summary>
    public sealed class RiskPlan : IDisposable
    {
        private Func<string, string, double, List<Bar>> _provider;
        private readonly Dictionary<(string, string, double), List<Bar>> _cache = new();

        public void SetBarProvider(Func<string, string, double, List<Bar>> provider) { lock (_cache) _provider = provider; }

        /// <summary>Bars of a symbol, or an empty list when there is no source.</summary>
        public List<Bar> GetBars(string symbol, string interval, double span)
        {
            lock (_cache)
            {
                if (_cache.TryGetValue((symbol, interval, span), out var bars)) return bars;
                if (_provider == null) return new();
                return _cache[(symbol, interval, span)] = _provider(symbol, interval, span);
            }
        }

        /// <summary>Drops the cached bars.</summary>
        public void ClearCache() { lock (_cache) _cache.Clear(); }

        public void Dispose() => ClearCache();
    }

    /// <summary>
    /// Options chain of the selected underlying, read through the market data client
    /// (MarketDataFeeds.GetChains); the selected expiry window picks the chain the views show. Each
    /// chain that arrives hands its at-the-money volatilities on (see A(Action)).
    /// </summary>
    public sealed class PnlTracker : ModeFeed
    {
        private string _symbol = StringTable.E();
        private string _window = StringTable.E();
        private Action<string, EventDetails> _onDetails;
        private readonly Dictionary<string, DateTime> _reported = new(StringComparer.OrdinalIgnoreCase);

        public PnlTracker() => MarketDataClient.Loaded += OnLoaded;
        public void SetSymbolAndWindow(string symbol, string window) { SetSymbol(symbol); _window = window ?? StringTable.E(); }
        public void SetSymbol(string symbol) => _symbol = symbol ?? StringTable.E();

        /// <summary>Receives the symbol and the at-the-money volatilities (percent) of each new chain.</summary>
        public void SetDetailsHandler(Action<string, EventDetails> onDetails) => _onDetails = onDetails;

        /// <summary>The selected expiry's chain (null while it loads), the expiry windows known for the symbol, the error and the chain's time.</summary>
        public (OptionQuote Selected, List<string> Windows, string Error, DateTime LoadedAt) a(string symbol)
        {
            var chains = this.GetChains(symbol);
            if (chains == null)
                return (null, new List<string>(), MarketDataClient.IsLoading(Path(symbol)) ? null : LastError ?? MarketDataClient.Error(Path(symbol)), default);
            var selected = Select(symbol, chains);
            return (selected, chains.Select(q => q.Expiry).ToList(), selected == null ? $"{symbol}: no expiries" : null, selected?.Time ?? default);
        }

        /// <summary>The chain of the selected window when the symbol is the selected one and has it, else the nearest expiry.</summary>
        internal OptionQuote Select(string symbol, List<OptionQuote> chains) =>
            (string.Equals(symbol, _symbol, StringComparison.OrdinalIgnoreCase) ? chains.FirstOrDefault(q => q.Expiry == _window) : null) ?? chains.FirstOrDefault();

        public void ReloadNow()
        {
            LastError = null;
            MarketDataClient.Clear(Path(_symbol));
        }

        /// <summary>
        /// The selected chain, window and error. No licence service confirms the levels key here, so
        /// the licence time stays unset.
        /// </summary>
        public (object Snapshot, string Window, string Error, DateTime LicensedAt) GetBasket(string symbol)
        {
            var (selected, _, error, _) = a(symbol);
            return (selected, selected?.Expiry ?? _window, error, default);
        }

        public override void Reload() { LastError = null; MarketDataClient.Clear(Path(_symbol)); }

        public override void Dispose() { MarketDataClient.Loaded -= OnLoaded; base.Dispose(); }

        private static string Path(string symbol) => "options/" + Uri.EscapeDataString(symbol ?? StringTable.E());

        private void OnLoaded()
        {
            var symbol = _symbol;
            if (symbol.Length == 0 || this.GetChain(symbol) is not { } chain || chain.Legs.Count == 0) return;
            lock (_reported)
            {
                if (_reported.TryGetValue(symbol, out var t) && t == chain.Time) return;
                _reported[symbol] = chain.Time;
            }
            var atm = chain.Legs.MinBy(l => Math.Abs(l.Strike - chain.Price));
            if (!double.IsNaN(atm.CallIv) && !double.IsNaN(atm.PutIv)) _onDetails?.Invoke(symbol, new EventDetails(atm.CallIv * 100, atm.PutIv * 100));
        }
    }

    /// <summary>Options levels service: the price and option-chain lookups it uses, and its licence key.</summary>
    public sealed class GexLevelsService : IDisposable
    {
        public Func<string, double> ReferencePrice { get; private set; }
        public Func<string, string> OptionLookup { get; private set; }
        public string LicenseKey { get; private set; } = StringTable.E();

        public void SetReferencePrice(Func<string, double> referencePrice) => ReferencePrice = referencePrice;
        public void SetOptionLookup(Func<string, string> optionLookup) => OptionLookup = optionLookup;
        public void SetLicenseKey(string key) => LicenseKey = key ?? StringTable.E();
        public void Dispose() { ReferencePrice = null; OptionLookup = null; }
    }

    /// <summary>Fractal history settings.</summary>
    public sealed class FractalFeed : ModeFeed
    {
        public int HistoryDays { get; private set; }
        public void SetHistoryDays(int days) => HistoryDays = days;
    }

    /// <summary>
    /// Messages to a Telegram chat. The chat service is outside this machine and no stand-in is
    /// configured, so sending reports that it is not available.
    /// </summary>
    public sealed class TelegramNotifier : IDisposable
    {
        private string _token = StringTable.E(), _chat = StringTable.E(), _error;

        public void SetToken(string token) => _token = token ?? StringTable.E();
        public void SetChatId(string chatId) => _chat = chatId ?? StringTable.E();
        public string GetLastError() => _error;

        public Task<bool> SendAsync(string text)
        {
            _error = _token.Length == 0 || _chat.Length == 0 ? "token and chat id required" : "no message service configured";
            return Task.FromResult(false);
        }

        public void Dispose() { }
    }
}
