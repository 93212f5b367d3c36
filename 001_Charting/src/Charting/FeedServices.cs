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

        public string LastError { get; protected set; }

        public void A(bool simulator) => Simulator = simulator;

        /// <summary>Seconds between automatic reloads; 0 reloads only on request.</summary>
        public int RefreshSeconds { get; private set; }

        public void A(int refreshSeconds) => RefreshSeconds = Math.Max(0, refreshSeconds);

        /// <summary>Drops what was loaded, so the next read loads again.</summary>
        public virtual void B() => LastError = null;

        public virtual void Dispose() { }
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
        public new string LastError => MarketDataClient.LastError;
    }

    /// <summary>
    /// Bars for the analysis views. In simulator mode they come from the provider TradeManager gives
    /// (bars made around the simulated price); results are cached per symbol and interval until C().
    /// </summary>
    public sealed class RiskPlan : IDisposable
    {
        private Func<string, string, double, List<Bar>> _provider;
        private readonly Dictionary<(string, string, double), List<Bar>> _cache = new();

        public void A(Func<string, string, double, List<Bar>> provider) { lock (_cache) _provider = provider; }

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
        public void C() { lock (_cache) _cache.Clear(); }

        public void Dispose() => C();
    }

    /// <summary>
    /// Options chain of the selected underlying. The chain needs an outside licensed source; none
    /// is configured, so a load reports its error.
    /// </summary>
    public sealed class PnlTracker : ModeFeed
    {
        private string _symbol = StringTable.E();
        private string _window = StringTable.E();
        private DateTime _loadedAt;

        public void A(string symbol) => SetSymbol(symbol);
        public void A(string symbol, string window) { SetSymbol(symbol); _window = window ?? StringTable.E(); }
        public void SetSymbol(string symbol) => _symbol = symbol ?? StringTable.E();

        /// <summary>Whether a load runs, the expiry windows known for the symbol, the error and the load time.</summary>
        public (bool Loading, List<string> Windows, string Error, DateTime LoadedAt) a(string symbol) => (false, new List<string>(), LastError, _loadedAt);

        public void a() => ReloadNow();

        public void ReloadNow()
        {
            _loadedAt = default;
            LastError = Simulator ? null : $"{_symbol}: no options source";
        }

        public (object Snapshot, string Window, string Error, DateTime LicensedAt) GetBasket(string symbol)
        {
            ReloadNow();
            return (null, _window, LastError ?? $"{symbol}: no options source", _loadedAt);
        }

        public override void B() { _loadedAt = default; LastError = null; }
    }

    /// <summary>Options levels service: the price and option-chain lookups it uses, and its licence key.</summary>
    public sealed class GexLevelsService : IDisposable
    {
        public Func<string, double> ReferencePrice { get; private set; }
        public Func<string, string> OptionLookup { get; private set; }
        public string LicenseKey { get; private set; } = StringTable.E();

        public void A(Func<string, double> referencePrice) => ReferencePrice = referencePrice;
        public void A(Func<string, string> optionLookup) => OptionLookup = optionLookup;
        public void A(string licenseKey) => SetLicenseKey(licenseKey);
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
