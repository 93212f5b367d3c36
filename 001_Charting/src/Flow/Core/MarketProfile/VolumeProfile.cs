using System;
using System.Collections.Generic;
using System.Linq;

namespace Flow.Core.MarketProfile;

/// <summary>How a price was matched to a profile level: inside its band, or only near it.</summary>
public enum MatchMode
{
    None,
    Exact,
    Fuzzy
}

/// <summary>One price band of a volume profile with the volume traded at the bid and at the ask.</summary>
public readonly record struct ProfileLevel(double Low, double High, double BidVolume, double AskVolume)
{
    public double Volume => BidVolume + AskVolume;
    public double Price => (Low + High) / 2;
}

/// <summary>
/// Volume by price of a run of trades, in bands of one bin size. The point of control is the band
/// with the most volume; the value area grows from it toward the larger neighbour until it holds
/// the requested share of all volume.
/// </summary>
public sealed class VolumeProfile
{
    private readonly SortedDictionary<long, (double Bid, double Ask)> bins = new();

    public VolumeProfile(double binSize) => BinSize = binSize > 0 ? binSize : 1;

    public double BinSize { get; }

    /// <summary>The last traded price.</summary>
    public double ReferencePrice { get; private set; } = double.NaN;

    public double TotalVolume { get; private set; }

    public int Count { get; private set; }

    public void Add(double price, double size, bool atAsk)
    {
        if (!(size > 0) || double.IsNaN(price)) return;
        var key = (long)Math.Floor(price / BinSize + 1e-9);
        bins.TryGetValue(key, out var v);
        bins[key] = atAsk ? (v.Bid, v.Ask + size) : (v.Bid + size, v.Ask);
        ReferencePrice = price;
        TotalVolume += size;
        Count++;
    }

    public IReadOnlyList<ProfileLevel> Levels =>
        bins.Select(b => new ProfileLevel(b.Key * BinSize, (b.Key + 1) * BinSize, b.Value.Bid, b.Value.Ask)).ToList();

    /// <summary>The band with the most volume; on a tie the lower price wins. Null when empty.</summary>
    public ProfileLevel? PointOfControl
    {
        get
        {
            var levels = Levels;
            return levels.Count == 0 ? null : levels.Aggregate((best, l) => l.Volume > best.Volume ? l : best);
        }
    }

    /// <summary>Low and high of the value area holding <paramref name="share"/> of the volume (0.7 is usual).</summary>
    public (double Low, double High)? ValueArea(double share = 0.7)
    {
        var levels = Levels;
        if (levels.Count == 0) return null;
        var poc = PointOfControl!.Value;
        int lo = levels.ToList().IndexOf(poc), hi = lo;
        var sum = poc.Volume;
        while (sum < share * TotalVolume && (lo > 0 || hi < levels.Count - 1))
        {
            var below = lo > 0 ? levels[lo - 1].Volume : -1;
            var above = hi < levels.Count - 1 ? levels[hi + 1].Volume : -1;
            if (above >= below) sum += levels[++hi].Volume;
            else sum += levels[--lo].Volume;
        }
        return (levels[lo].Low, levels[hi].High);
    }

    /// <summary>
    /// The value area around the reference price when the price lies in it or within
    /// <paramref name="tolerance"/> (a share of the price) of its edges; otherwise null.
    /// </summary>
    public ProfileLevel? FindNearestLevel(double tolerance)
    {
        if (ValueArea() is not { } va || double.IsNaN(ReferencePrice)) return null;
        return Match(ReferencePrice, tolerance) == MatchMode.None ? null
            : Levels.Where(l => l.Low >= va.Low && l.High <= va.High)
                .Aggregate(new ProfileLevel(va.Low, va.High, 0, 0), (a, l) => a with { BidVolume = a.BidVolume + l.BidVolume, AskVolume = a.AskVolume + l.AskVolume });
    }

    /// <summary>Exact when the price lies inside the value area, fuzzy when within the tolerance of it.</summary>
    public MatchMode Match(double price, double tolerance)
    {
        if (ValueArea() is not { } va) return MatchMode.None;
        if (price >= va.Low && price <= va.High) return MatchMode.Exact;
        var gap = price < va.Low ? va.Low - price : price - va.High;
        return gap <= Math.Abs(price) * tolerance ? MatchMode.Fuzzy : MatchMode.None;
    }
}

/// <summary>Where the profile's bands fall on screen: price to y over a visible range, volume to bar width.</summary>
public sealed class ProfileLayout
{
    public ProfileLayout(VolumeProfile profile, double top, double height, double low, double high, double maxWidth)
    {
        Top = top;
        Height = height;
        Low = low;
        High = high > low ? high : low + 1;
        MaxWidth = maxWidth;
        Levels = profile.Levels.Where(l => l.High >= Low && l.Low <= High).ToList();
        MaxVolume = Levels.Count == 0 ? 0 : Levels.Max(l => l.Volume);
    }

    public double Top { get; }
    public double Height { get; }
    public double Low { get; }
    public double High { get; }
    public double MaxWidth { get; }
    public double MaxVolume { get; }
    public IReadOnlyList<ProfileLevel> Levels { get; }

    public double PriceToY(double price) => Top + (High - price) / (High - Low) * Height;

    public double Width(double volume) => MaxVolume > 0 ? volume / MaxVolume * MaxWidth : 0;
}
