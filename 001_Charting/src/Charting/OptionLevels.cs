using System;
using System.Collections.Generic;
using System.Linq;
using App.Controls;

namespace Charting;

/// <summary>The options levels the price chart shows as zones.</summary>
public static class OptionLevels
{
    /// <summary>
    /// The strikes of the chart symbol's options underlying with the most gamma exposure, largest
    /// first, one per kind of <see cref="LevelRenderer.LevelTable"/>; strikes are carried into the
    /// chart's prices by the ratio of the two prices, and each zone spans a quarter strike step
    /// either side. Empty until the levels service has answered.
    /// </summary>
    public static List<LevelZones.Zone> GetOptionLevels(this TradeManager manager, Instrument instrument)
    {
        var zones = new List<LevelZones.Zone>();
        var underlying = manager.LookupOption(instrument.GetInfo().Sym);
        if (string.IsNullOrEmpty(underlying)) return zones;
        var levels = MarketDataClient.Get("gex/" + Uri.EscapeDataString(underlying), GammaExposure.Levels.Parse);
        double last;
        lock (manager.GetState().SyncRoot) last = instrument.GetLastPrice();
        if (levels == null || levels.History.Count == 0 || !(levels.Price > 0)) return zones;
        var point = levels.History[^1];
        var ratio = last > 0 ? last / levels.Price : 1;
        var sorted = point.Strikes.OrderBy(k => k).ToArray();
        var step = sorted.Zip(sorted.Skip(1), (a, b) => b - a).Where(d => d > 0).DefaultIfEmpty(levels.Price * 0.005).Min();
        var top = Enumerable.Range(0, point.Strikes.Length).OrderByDescending(k => Math.Abs(point.Gex[k])).Take(LevelRenderer.LevelTable.Length).ToList();
        for (var i = 0; i < top.Count; i++)
        {
            var strike = point.Strikes[top[i]];
            zones.Add(new LevelZones.Zone(LevelRenderer.LevelTable[i].Item1, LevelRenderer.LevelTable[i].Item2, (strike - step / 4) * ratio, (strike + step / 4) * ratio));
        }
        return zones;
    }
}
