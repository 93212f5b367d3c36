using System;
using System.Collections.Generic;
using System.Linq;
using Charting;

namespace B.Charts;

/// <summary>
/// The bars of the cluster chart with what it draws over them: the wave channel (highest high and
/// lowest low of the last wave bars), the swing points (a bar whose high or low is the extreme of
/// wave bars on each side), the zones between consecutive swings and the price levels that
/// traded the most volume.
/// </summary>
public sealed class Candle
{
    public long[] Times = Array.Empty<long>();
    public double[] Opens = Array.Empty<double>(), Highs = Array.Empty<double>(), Lows = Array.Empty<double>(), Closes = Array.Empty<double>(), Volumes = Array.Empty<double>();
    public double[] Upper = Array.Empty<double>(), Lower = Array.Empty<double>(), Mid = Array.Empty<double>();
    public List<(int Index, double Price, bool High)> Swings = new();
    public List<(double Price, double Volume)> Levels = new();

    public int Count => Times.Length;

    public static Candle Build(IReadOnlyList<Bar> bars, int wave)
    {
        wave = Math.Max(1, wave);
        int n = bars.Count;
        var c = new Candle
        {
            Times = bars.Select(b => b.Ts).ToArray(), Opens = bars.Select(b => b.Open).ToArray(), Highs = bars.Select(b => b.High).ToArray(),
            Lows = bars.Select(b => b.Low).ToArray(), Closes = bars.Select(b => b.Close).ToArray(), Volumes = bars.Select(b => b.Volume).ToArray(),
            Upper = new double[n], Lower = new double[n], Mid = new double[n]
        };
        for (int i = 0; i < n; i++)
        {
            // The channel needs a full wave of bars behind it.
            if (i + 1 < wave) { c.Upper[i] = c.Lower[i] = c.Mid[i] = double.NaN; continue; }
            double hi = double.MinValue, lo = double.MaxValue;
            for (int k = i + 1 - wave; k <= i; k++) { hi = Math.Max(hi, c.Highs[k]); lo = Math.Min(lo, c.Lows[k]); }
            c.Upper[i] = hi; c.Lower[i] = lo; c.Mid[i] = (hi + lo) / 2;
        }
        for (int i = wave; i + wave < n; i++)
        {
            bool high = true, low = true;
            for (int k = i - wave; k <= i + wave; k++)
            {
                if (k == i) continue;
                high &= c.Highs[k] < c.Highs[i];
                low &= c.Lows[k] > c.Lows[i];
            }
            if (high) c.Swings.Add((i, c.Highs[i], true));
            if (low) c.Swings.Add((i, c.Lows[i], false));
        }
        if (n > 0)
        {
            double min = c.Lows.Min(), max = c.Highs.Max(), bin = Math.Max(1e-9, (max - min) / 50);
            c.Levels = Enumerable.Range(0, n).GroupBy(i => Math.Floor((c.Closes[i] - min) / bin))
                .Select(g => (min + (g.Key + 0.5) * bin, g.Sum(i => c.Volumes[i]))).OrderByDescending(x => x.Item2).Take(5).ToList();
        }
        return c;
    }
}
