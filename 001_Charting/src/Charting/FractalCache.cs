/*
 * Keeps cached history text per upper-cased symbol and timeframe in memory under a lock, and lets
 * listeners subscribe to a refresh notification without locking. RefreshWatchlist runs only when
 * history is enabled and an API key is set. It then requests daily history for each distinct
 * upper-cased watchlist symbol that ShouldFetch approves. Cache file paths sit under the user's
 * application data folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using App.Resources;
using Flow.Terminal;

namespace Charting
{
    public static partial class FractalCache
    {
        private static readonly SemaphoreSlim loadGate;
        private static readonly object sync;
        private static Action refreshed;

        public static void AddRefreshed(Action handler)
        {
            // Lock-free subscribe: combine into a snapshot and publish with CompareExchange,
            // retrying with the returned value if another thread changed the field, so no
            // concurrent add or remove is lost.
            Action action = refreshed;
            Action action2;
            do
            {
                action2 = action;
                Action value2 = (Action)Delegate.Combine(action2, handler);
                action = System.Threading.Interlocked.CompareExchange<Action>(ref refreshed, value2, action2);
            }
            while (action != action2);
        }

        public static void RemoveRefreshed(Action handler)
        {
            Action action = refreshed;
            Action action2;
            do
            {
                action2 = action;
                // Removing a handler that is not subscribed leaves the delegate unchanged.
                Action value2 = (Action)Delegate.Remove(action2, handler);
                action = System.Threading.Interlocked.CompareExchange<Action>(ref refreshed, value2, action2);
            }
            while (action != action2);
        }

        private static readonly System.Collections.Generic.HashSet<(string symbol, long tfMs)> pendingKeys;
        private static readonly System.Collections.Generic.Dictionary<(string symbol, long tfMs), string> cache;
        private static readonly (long tfMs, string iv)[] intervals;
        private static readonly HashSet<(string symbol, long tfMs)> loadedKeys;
        private static readonly HashSet<(string symbol, long tfMs)> failedKeys;

        public static bool IsFractalReady(AppSettings settings)
            => settings.LseFractalHistory && !string.IsNullOrWhiteSpace(settings.LseApiKey);

        public static string GetCachedOrDefault(string symbol, long tfMs)
        {
            // Upper-casing makes "aapl" and "AAPL" the same entry; a miss returns StringTable.E()
            // rather than null.
            lock (sync) return cache.TryGetValue((symbol.ToUpperInvariant(), tfMs), out var value) ? value : StringTable.E();
        }

        private static string GetCachePath(string symbol, long tfMs)
        {
            // The timeframe goes into the name in seconds, e.g. 86_400_000 ms becomes 86400.
            var fileName = $"{StringTable.db()}{symbol}{StringTable.Dh()}{tfMs / 1000}{StringTable.dC()}";
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                StringTable.d(), StringTable.dB(), fileName);
        }

        public static void RefreshWatchlist(AppSettings settings)
        {
            if (!IsFractalReady(settings)) return;
            // Distinct runs after upper-casing, so "msft" and "MSFT" cause one fetch.
            foreach (var symbol in settings.Watchlist.Select(s => s.ToUpperInvariant()).Distinct())
            {
                // 86_400_000 ms is one day; the count passed is ClusterDays but never below 3000.
                if (ShouldFetch(symbol)) FetchHistory(settings, symbol, 86_400_000L, Math.Max(3000, settings.ClusterDays));
            }
        }

        private sealed class SampleStats
        {
            public long Total;
            public double Mean;
        }

        private sealed class WindowMetrics
        {
            public long Count;
            public double Average;
            public long Sum;
        }

        private sealed class WindowSummary
        {
            public long timestamp;
            public WindowMetrics metrics;
        }
    }
}
