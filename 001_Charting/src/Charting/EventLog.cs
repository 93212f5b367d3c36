using App.Controls;
using App.Resources;

namespace Charting
{
    /// <summary>Implied-volatility readings of one symbol at one time.</summary>
    public sealed record EventDetails(double CallIv, double PutIv);

    /// <summary>A reading stamped with its time.</summary>
    public sealed record LogEntry(EventDetails Details, DateTime Time)
    {
        public static LogEntry A(EventDetails details, DateTime time) => new(details, time);

        /// <summary>The reading as a history sample (percentiles are set when it is logged).</summary>
        public static VolHistory.Sample ToSample(LogEntry e) =>
            new(e.Time, e.Details.CallIv, e.Details.PutIv, e.Details.PutIv - e.Details.CallIv, 0, 0);
    }

    /// <summary>Implied-volatility history per symbol; each sample carries its percentile within the history.</summary>
    public sealed class EventLog : ModeFeed
    {
        private readonly Dictionary<string, List<VolHistory.Sample>> _bySymbol = new(StringComparer.OrdinalIgnoreCase);

        public void AddSample(string symbol, EventDetails details, VolHistory.Sample sample)
        {
            lock (_bySymbol)
            {
                if (!_bySymbol.TryGetValue(symbol, out var list)) _bySymbol[symbol] = list = new();
                double Pct(Func<VolHistory.Sample, double> f, double v) => list.Count == 0 ? 50 : 100.0 * list.Count(s => f(s) <= v) / list.Count;
                list.Add(sample with { CallPercentile = Pct(s => s.Call, sample.Call), PutPercentile = Pct(s => s.Put, sample.Put) });
            }
        }

        public List<VolHistory.Sample> ForSymbol(string symbol)
        {
            lock (_bySymbol) return _bySymbol.TryGetValue(symbol ?? StringTable.E(), out var list) ? list.ToList() : new();
        }
    }
}
