using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Flow.Protocol;
using Flow.Terminal;

namespace Charting
{
    /// <summary>
    /// History bars of the fractal (cluster) view from the LSE history service, read through the market
    /// data client (MarketDataClient) as "history/&lt;SYMBOL&gt;/&lt;interval&gt;?days=N": a JSON array of bars
    /// [ { "ts": unix ms, "open", "high", "low", "close", "volume" } ], oldest first. Each answer is kept
    /// in memory and in a file per symbol and interval; a file written today is used instead of a fetch.
    /// </summary>
    public static partial class FractalCache
    {
        private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

        static FractalCache()
        {
            loadGate = new SemaphoreSlim(1);
            sync = new object();
            pendingKeys = new();
            cache = new();
            loadedKeys = new();
            failedKeys = new();
            intervals = new (long, string)[]
            {
                (300_000, "5min"), (900_000, "15min"), (1_800_000, "30min"), (3_600_000, "1h"), (14_400_000, "4h"), (86_400_000, "1d")
            };
        }

        /// <summary>Whether the history of a symbol and interval is neither loading, loaded nor failed.</summary>
        public static bool ShouldFetch(string symbol, long tfMs = 86_400_000L)
        {
            var key = (symbol.ToUpperInvariant(), tfMs);
            lock (sync) return !pendingKeys.Contains(key) && !loadedKeys.Contains(key) && !failedKeys.Contains(key);
        }

        /// <summary>Loads the history in the background; the refreshed handlers run when it has arrived.</summary>
        public static Task FetchHistory(AppSettings settings, string symbol, long tfMs, int days)
        {
            var key = (symbol.ToUpperInvariant(), tfMs);
            lock (sync)
                if (!pendingKeys.Add(key)) return Task.CompletedTask;
            return Task.Run(async () =>
            {
                await loadGate.WaitAsync();
                string text = null;
                try
                {
                    var file = GetCachePath(key.Item1, tfMs);
                    if (File.Exists(file) && File.GetLastWriteTimeUtc(file).Date == DateTime.UtcNow.Date)
                        text = File.ReadAllText(file);
                    else if (intervals.FirstOrDefault(i => i.tfMs == tfMs).iv is { } iv)
                    {
                        var path = $"history/{Uri.EscapeDataString(key.Item1)}/{iv}?days={days}";
                        MarketDataClient.Clear(path);
                        MarketDataClient.GetText(path, t => t);
                        await MarketDataClient.WhenLoaded(path);
                        text = MarketDataClient.GetText(path, t => t);
                        MarketDataClient.Clear(path);
                        if (text != null && ToBars(text).Count > 0)
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(file));
                            File.WriteAllText(file, text);
                        }
                    }
                }
                catch (Exception) { text = null; }
                finally { loadGate.Release(); }
                lock (sync)
                {
                    pendingKeys.Remove(key);
                    if (text != null && ToBars(text).Count > 0) { cache[key] = text; loadedKeys.Add(key); }
                    else failedKeys.Add(key);
                }
                refreshed?.Invoke();
            });
        }

        /// <summary>
        /// Bars for the analysis views (RiskPlan's provider outside the simulator): the kept history of the
        /// symbol at the interval (seconds), or none while it loads, which starts a fetch when the history is
        /// enabled and keyed.
        /// </summary>
        public static List<Bar> GetBars(AppSettings settings, string symbol, string interval, double days)
        {
            long tfMs = CandleBuilder.ParseInterval(interval);
            var text = GetCachedOrDefault(symbol, tfMs);
            if (text.Length == 0 && IsFractalReady(settings) && ShouldFetch(symbol, tfMs))
                FetchHistory(settings, symbol, tfMs, (int)Math.Ceiling(days));
            var bars = text.Length == 0 ? new List<Bar>() : ToBars(text);
            long from = Wire.NowMs() - (long)(days * 86_400_000);
            return bars.Where(b => b.Ts >= from).ToList();
        }

        private static List<Bar> ToBars(string text)
        {
            try { return JsonSerializer.Deserialize<List<Bar>>(text, Json)?.Where(b => b != null).OrderBy(b => b.Ts).ToList() ?? new(); }
            catch (JsonException) { return new(); }
        }
    }
}
