global using ChartInstrument = Charting.Instrument;
global using SelvolorInstrument = Charting.Instrument;
global using PropEvaluation = Charting.RiskMonitor;
global using BridgeClient = Charting.OrderRouter;
using App.Resources;
using Flow.Protocol;

namespace Charting;

/// <summary>One OHLCV bar; Ts is the bar's start in Unix milliseconds.</summary>
public sealed class Bar
{
    public long Ts { get; set; }
    public double Open { get; set; }
    public double High { get; set; }
    public double Low { get; set; }
    public double Close { get; set; }
    public double Volume { get; set; }
}

/// <summary>
/// Everything the terminal holds for one subscribed symbol: contract data, last trade, quote, book,
/// the trade tape and bar history. Guarded by the AccountState lock.
/// </summary>
public sealed class Instrument
{
    /// <summary>Trades kept on the tape; the oldest go first.</summary>
    public const int MaxTicks = 200_000;

    private SymbolInfo _info;
    private BookSnapshot _book;
    private QuoteTick _quote;
    private double _last;
    private readonly List<TradeTick> _ticks = new();
    private readonly SortedDictionary<long, List<Bar>> _bars = new();
    private MinuteLevels _levels;
    private long _liveFrom = long.MaxValue;
    /// <summary>Time of the newest live trade, and its value when each interval's bar history came.</summary>
    private long _lastLive = long.MinValue;
    private readonly Dictionary<long, long> _liveAtBars = new();
    private readonly AccountState _owner;
    private readonly Series _series;

    public Instrument(string sym, AccountState owner)
    {
        _info = ContractSpecs.Sanitize(new SymbolInfo(sym, sym, StringTable.E(), 0, 0, StringTable.E()));
        _owner = owner;
        _series = new Series(this);
    }

    /// <summary>Contract data (the same record under each name the callers use).</summary>
    public SymbolInfo GetInfo() => _info;
    public SymbolInfo GetSpec() => _info;
    public SymbolInfo GetConfig() => _info;
    public SymbolInfo Spec => _info;

    public BookSnapshot GetBook() => _book;
    public QuoteTick GetQuote() => _quote;
    /// <summary>Last traded price, 0 before the first trade.</summary>
    public double GetLastPrice() => _last;
    /// <summary>The back-filled and live trades.</summary>
    public List<TradeTick> GetTicks() => _ticks;
    public List<TradeTick> GetRecentTicks() => _ticks;
    public MinuteLevels GetLevels() => _levels;
    /// <summary>The daily bars of the history, empty until they arrive.</summary>
    public List<Bar> GetDailyBars() => _bars.TryGetValue(86_400_000, out var daily) ? daily : new List<Bar>();

    /// <summary>Bar interval the charts use, in milliseconds.</summary>
    public long GetBarIntervalMs() => _owner?.GetBarIntervalMs() ?? 60_000;

    /// <summary>Bars built from the history and the live tape.</summary>
    public Series GetSeries() => _series;

    internal void Apply(Msg m)
    {
        switch (m)
        {
            case SymbolInfo si:
                _info = ContractSpecs.Sanitize(si);
                break;
            case TradeTick t:
                if (_liveFrom == long.MaxValue) _liveFrom = t.Ts;
                _lastLive = Math.Max(_lastLive, t.Ts);
                _last = t.Px;
                if (_ticks.Count == 0 || _ticks[^1].Ts <= t.Ts) _ticks.Add(t);
                else _ticks.Insert(UpperBound(t.Ts), t);
                if (_ticks.Count > MaxTicks) _ticks.RemoveRange(0, _ticks.Count - MaxTicks);
                break;
            case TradeHistory h:
                var older = new List<TradeTick>(h.Ts.Length);
                for (int i = 0; i < h.Ts.Length; i++) older.Add(new TradeTick(h.Sym, h.Ts[i], h.Px[i], h.Qty[i], h.Side[i]));
                // History fills in before the first live trade; what the tape holds from then on stays.
                var held = _ticks.Where(x => x.Ts < _liveFrom).ToHashSet();
                var merged = _ticks.Concat(older.Where(x => x.Ts < _liveFrom && !held.Contains(x))).OrderBy(x => x.Ts).ToList();
                _ticks.Clear();
                _ticks.AddRange(merged);
                if (_last <= 0 && _ticks.Count > 0) _last = _ticks[^1].Px;
                break;
            case BarHistory bh:
                var list = new List<Bar>(bh.Ts.Length);
                for (int i = 0; i < bh.Ts.Length; i++)
                    list.Add(new Bar { Ts = bh.Ts[i], Open = bh.O[i], High = bh.H[i], Low = bh.L[i], Close = bh.C[i], Volume = bh.V[i] });
                _bars[bh.BarMs] = list;
                _liveAtBars[bh.BarMs] = _lastLive;
                if (_last <= 0 && list.Count > 0) _last = list[^1].Close;
                break;
            case QuoteTick q:
                _quote = q;
                break;
            case BookSnapshot b:
                _book = b;
                break;
            case MinuteLevels l:
                // The back-fill comes in slices; the one after a final slice starts a new back-fill.
                _levels = _levels is { Final: false } ? new MinuteLevels(l.Sym, _levels.Ts.Concat(l.Ts).ToArray(), _levels.Px.Concat(l.Px).ToArray(), _levels.Ask.Concat(l.Ask).ToArray(), _levels.Bid.Concat(l.Bid).ToArray(), l.Final) : l;
                break;
        }
    }

    private int UpperBound(long ts)
    {
        int lo = 0, hi = _ticks.Count;
        while (lo < hi) { int mid = (lo + hi) / 2; if (_ticks[mid].Ts <= ts) lo = mid + 1; else hi = mid; }
        return lo;
    }

    /// <summary>
    /// Bars of any interval: the finest history that divides it, then the tape after it; live trades that came after
    /// the history also go into its last bar, which may still have been forming.
    /// </summary>
    public sealed class Series
    {
        private readonly Instrument _owner;

        internal Series(Instrument owner) => _owner = owner;

        public List<Bar> GetBars(long intervalMs)
        {
            if (intervalMs <= 0) intervalMs = 60_000;
            var result = new List<Bar>();
            Bar current = null;
            void Add(long ts, double o, double h, double l, double c, double v)
            {
                long start = ts - (ts % intervalMs + intervalMs) % intervalMs;
                if (current == null || current.Ts != start)
                {
                    if (current != null && start < current.Ts) return;
                    current = new Bar { Ts = start, Open = o, High = h, Low = l, Close = c, Volume = v };
                    result.Add(current);
                    return;
                }
                current.High = Math.Max(current.High, h);
                current.Low = Math.Min(current.Low, l);
                current.Close = c;
                current.Volume += v;
            }
            long end = long.MinValue, from = long.MaxValue;
            var history = _owner._bars.Where(p => p.Key <= intervalMs && intervalMs % p.Key == 0).LastOrDefault();
            if (history.Value is { Count: > 0 } source)
            {
                foreach (var b in source) Add(b.Ts, b.Open, b.High, b.Low, b.Close, b.Volume);
                end = source[^1].Ts + history.Key;
                from = Math.Max(source[^1].Ts, Math.Max(_owner._liveFrom, _owner._liveAtBars[history.Key] + 1));
            }
            foreach (var t in _owner._ticks)
                if (t.Ts >= end || t.Ts >= from) Add(t.Ts, t.Px, t.Px, t.Px, t.Px, t.Qty);
            return result;
        }
    }
}

/// <summary>Rounding of prices to a tick.</summary>
public static class PriceMath
{
    /// <summary>Nearest multiple of tick; a tick of zero or less leaves the price as it is.</summary>
    public static double RoundToTick(double price, double tick)
    {
        if (!(tick > 0) || double.IsNaN(price)) return price;
        return Math.Round(Math.Round(price / tick) * tick, 10);
    }
}

/// <summary>
/// Generated prices: the starting price of a symbol the simulator has not priced yet, and bars
/// walked back from a known price.
/// </summary>
public static class CandleBuilder
{
    /// <summary>Starting price for a symbol: fixed per symbol, between 50 and 5000, on its tick.</summary>
    public static double GetStartingPrice(string symbol)
    {
        string root = ContractSpecs.Root(symbol ?? StringTable.E());
        uint h = 2166136261;
        foreach (char ch in root) h = (h ^ ch) * 16777619;
        double px = 50 + h % 495_000 / 100.0;
        ContractSpecs.TryGet(root, out var tick, out _);
        return PriceMath.RoundToTick(px, tick > 0 ? tick : 0.01);
    }

    /// <summary>Price scale between a symbol and the prices it is quoted against; 1 for every symbol here.</summary>
    public static double GetPriceScale(string symbol) => 1.0;

    /// <summary>Interval text ("30s", "5m", "1h", "1d", or bare seconds) in milliseconds.</summary>
    public static long ParseInterval(string interval)
    {
        var s = (interval ?? StringTable.E()).Trim().ToLowerInvariant();
        int i = 0;
        while (i < s.Length && char.IsDigit(s[i])) i++;
        long n = i > 0 && long.TryParse(s[..i], out var v) ? Math.Max(1, v) : 1;
        long unit = s[i..] switch { "m" or "min" => 60_000, "h" => 3_600_000, "d" => 86_400_000, "w" => 604_800_000, _ => 1000 };
        return n * unit;
    }

    /// <summary>
    /// Bars of the interval covering span days up to now, walked backwards from refPrice so the
    /// last close is refPrice. The walk is seeded by the symbol, so the same request gives the same
    /// bars.
    /// </summary>
    public static List<Bar> GenerateBars(string symbol, string interval, double refPrice, DateTime nowUtc, double span)
    {
        long ms = ParseInterval(interval);
        long end = Wire.ToMs(nowUtc);
        end -= end % ms;
        int count = (int)Math.Clamp(span * 86_400_000 / ms, 1, 20_000);
        ContractSpecs.TryGet(symbol ?? StringTable.E(), out var tick, out _);
        if (!(tick > 0)) tick = 0.01;
        double px = refPrice > 0 ? refPrice : GetStartingPrice(symbol);
        var rng = new Random(StringComparer.Ordinal.GetHashCode(symbol ?? StringTable.E()) ^ (int)ms);
        // Moves scale with the square root of the interval: about 0.05% of the price per minute.
        double step = Math.Max(tick, px * 0.0005 * Math.Sqrt(ms / 60_000.0));
        var bars = new Bar[count];
        double close = px;
        for (int k = count - 1; k >= 0; k--)
        {
            double open = PriceMath.RoundToTick(Math.Max(tick, close + (rng.NextDouble() - 0.5) * 2 * step), tick);
            double high = PriceMath.RoundToTick(Math.Max(open, close) + rng.NextDouble() * step / 2, tick);
            double low = PriceMath.RoundToTick(Math.Max(tick, Math.Min(open, close) - rng.NextDouble() * step / 2), tick);
            bars[k] = new Bar { Ts = end - (count - 1 - k) * ms, Open = open, High = high, Low = low, Close = close, Volume = 1 + rng.Next(500) };
            close = open;
        }
        return bars.ToList();
    }
}
