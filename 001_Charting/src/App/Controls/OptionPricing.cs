using System;
using System.Collections.Generic;
using System.Linq;

namespace App.Controls;

/// <summary>
/// Black-Scholes prices and greeks of European options, and the per-strike exposures the options
/// views draw. Volatilities are fractions (0.2 = 20 %), time is in years, one contract is 100 units.
/// </summary>
public static class OptionPricing
{
    public const double Multiplier = 100;

    /// <summary>Quote of one side (call or put) of a strike as the chain source gives it.</summary>
    public sealed record Side(double Bid, double Ask, double Last, double Volume, double OpenInterest, double Iv);

    /// <summary>A strike of the chain with both sides priced, their greeks and exposures.</summary>
    public sealed class OptionLeg
    {
        public double Strike { get; init; }
        public double CallBid { get; init; }
        public double CallAsk { get; init; }
        public double CallLast { get; init; }
        public double CallMark { get; init; }
        public double CallVolume { get; init; }
        public double CallOpenInterest { get; init; }
        public double CallIv { get; init; }
        public double CallDelta { get; init; }
        public double CallGamma { get; init; }
        public double CallVega { get; init; }
        public double CallTheta { get; init; }
        public double PutBid { get; init; }
        public double PutAsk { get; init; }
        public double PutLast { get; init; }
        public double PutMark { get; init; }
        public double PutVolume { get; init; }
        public double PutOpenInterest { get; init; }
        public double PutIv { get; init; }
        public double PutDelta { get; init; }
        public double PutGamma { get; init; }
        /// <summary>Dealer gamma exposure of the call open interest per 1 % move (positive).</summary>
        public double CallExposure { get; init; }
        /// <summary>Dealer gamma exposure of the put open interest per 1 % move (negative).</summary>
        public double PutExposure { get; init; }
        /// <summary>Gamma exposure of the day's traded volume, calls less puts.</summary>
        public double NetGammaExposure { get; init; }
        /// <summary>Delta exposure of the open interest in money, calls plus puts.</summary>
        public double NetDeltaExposure { get; init; }
        /// <summary>Premium traded in calls (positive) and puts (negative).</summary>
        public double CallFlow { get; init; }
        public double PutFlow { get; init; }

        public double NetExposure() => CallExposure + PutExposure;
    }

    /// <summary>Sums of the open-interest gamma exposure over a chain.</summary>
    public sealed class Totals
    {
        private readonly double call, put;
        public Totals(double call, double put) { this.call = call; this.put = put; }
        public double CallTotal() => call;
        public double PutTotal() => put;
        public double NetTotal() => call + put;
        public double GrossTotal() => Math.Abs(call) + Math.Abs(put);
    }

    public static Totals SkewStats(IEnumerable<OptionLeg> legs)
    {
        double call = 0, put = 0;
        foreach (var l in legs) { call += l.CallExposure; put += l.PutExposure; }
        return new Totals(call, put);
    }

    private static double Cdf(double x)
    {
        // Abramowitz-Stegun 7.1.26 on erf, error below 1.5e-7.
        var t = 1 / (1 + 0.3275911 * Math.Abs(x) / Math.Sqrt(2));
        var erf = 1 - (((((1.061405429 * t - 1.453152027) * t) + 1.421413741) * t - 0.284496736) * t + 0.254829592) * t * Math.Exp(-x * x / 2);
        return x >= 0 ? (1 + erf) / 2 : (1 - erf) / 2;
    }

    private static double Pdf(double x) => Math.Exp(-x * x / 2) / Math.Sqrt(2 * Math.PI);

    private static (double D1, double D2) D(double s, double k, double t, double iv, double r)
    {
        var d1 = (Math.Log(s / k) + (r + iv * iv / 2) * t) / (iv * Math.Sqrt(t));
        return (d1, d1 - iv * Math.Sqrt(t));
    }

    /// <summary>Price of one unit; at expiry or with no volatility the intrinsic value.</summary>
    public static double Price(bool call, double s, double k, double t, double iv, double r = 0)
    {
        if (!(t > 0) || !(iv > 0)) return Math.Max(0, call ? s - k : k - s);
        var (d1, d2) = D(s, k, t, iv, r);
        return call ? s * Cdf(d1) - k * Math.Exp(-r * t) * Cdf(d2) : k * Math.Exp(-r * t) * Cdf(-d2) - s * Cdf(-d1);
    }

    /// <summary>Delta, gamma, vega per volatility point and theta per calendar day.</summary>
    public static (double Delta, double Gamma, double Vega, double Theta) Greeks(bool call, double s, double k, double t, double iv, double r = 0)
    {
        if (!(t > 0) || !(iv > 0) || !(s > 0) || !(k > 0)) return (call ? (s > k ? 1 : 0) : (s < k ? -1 : 0), 0, 0, 0);
        var (d1, d2) = D(s, k, t, iv, r);
        var gamma = Pdf(d1) / (s * iv * Math.Sqrt(t));
        var vega = s * Pdf(d1) * Math.Sqrt(t) / 100;
        var theta = -s * Pdf(d1) * iv / (2 * Math.Sqrt(t)) + (call ? -r * k * Math.Exp(-r * t) * Cdf(d2) : r * k * Math.Exp(-r * t) * Cdf(-d2));
        return (call ? Cdf(d1) : Cdf(d1) - 1, gamma, vega, theta / 365);
    }

    /// <summary>The volatility whose price equals <paramref name="price"/> (bisection); NaN when no volatility fits.</summary>
    public static double ImpliedVol(bool call, double price, double s, double k, double t, double r = 0)
    {
        double lo = 1e-4, hi = 5;
        if (!(t > 0) || price < Price(call, s, k, t, lo, r) || price > Price(call, s, k, t, hi, r)) return double.NaN;
        for (var i = 0; i < 100 && hi - lo > 1e-7; i++)
        {
            var mid = (lo + hi) / 2;
            if (Price(call, s, k, t, mid, r) < price) lo = mid; else hi = mid;
        }
        return (lo + hi) / 2;
    }

    /// <summary>Mid of a two-sided quote, else the last trade.</summary>
    public static double Mark(Side q) => q.Bid > 0 && q.Ask > 0 ? (q.Bid + q.Ask) / 2 : q.Last;

    /// <summary>Prices one strike: a side without a volatility takes it from its mark.</summary>
    public static OptionLeg Leg(double strike, Side call, Side put, double spot, double years, double r = 0)
    {
        double cm = Mark(call), pm = Mark(put);
        var civ = call.Iv > 0 ? call.Iv : ImpliedVol(true, cm, spot, strike, years, r);
        var piv = put.Iv > 0 ? put.Iv : ImpliedVol(false, pm, spot, strike, years, r);
        var c = Greeks(true, spot, strike, years, double.IsNaN(civ) ? 0 : civ, r);
        var p = Greeks(false, spot, strike, years, double.IsNaN(piv) ? 0 : piv, r);
        // Gamma exposure per 1 % move: gamma * contracts * 100 * spot^2 * 0.01.
        var perPct = Multiplier * spot * spot * 0.01;
        return new OptionLeg
        {
            Strike = strike,
            CallBid = call.Bid, CallAsk = call.Ask, CallLast = call.Last, CallMark = cm, CallVolume = call.Volume,
            CallOpenInterest = call.OpenInterest, CallIv = civ, CallDelta = c.Delta, CallGamma = c.Gamma, CallVega = c.Vega, CallTheta = c.Theta,
            PutBid = put.Bid, PutAsk = put.Ask, PutLast = put.Last, PutMark = pm, PutVolume = put.Volume,
            PutOpenInterest = put.OpenInterest, PutIv = piv, PutDelta = p.Delta, PutGamma = p.Gamma,
            CallExposure = c.Gamma * call.OpenInterest * perPct,
            PutExposure = -p.Gamma * put.OpenInterest * perPct,
            NetGammaExposure = (c.Gamma * call.Volume - p.Gamma * put.Volume) * perPct,
            NetDeltaExposure = (c.Delta * call.OpenInterest + p.Delta * put.OpenInterest) * Multiplier * spot,
            CallFlow = cm * call.Volume * Multiplier,
            PutFlow = -pm * put.Volume * Multiplier
        };
    }
}

/// <summary>The option chain of one underlying at one expiry, priced at the underlying's price.</summary>
public sealed class OptionQuote
{
    public string Symbol { get; init; } = "";
    public string Expiry { get; init; } = "";
    public double Price { get; init; }
    public DateTime Time { get; init; }
    public List<OptionPricing.OptionLeg> Legs { get; init; } = new();

    /// <summary>
    /// Reads the chain service's answer, one quote per expiry (nearest first):
    /// { "symbol", "price", "time", "expiries": [ { "expiry": "yyyy-MM-dd", "strikes": [ { "strike",
    /// "call": { "bid", "ask", "last", "volume", "openInterest", "iv" }, "put": { … } } ] } ] }.
    /// Volatilities are fractions; a side without one takes it from its price. Expiries end at 16:00 UTC-5.
    /// </summary>
    public static List<OptionQuote> Parse(System.Text.Json.JsonElement e)
    {
        static double N(System.Text.Json.JsonElement o, string n) => o.TryGetProperty(n, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.Number ? v.GetDouble() : 0;
        static OptionPricing.Side Side(System.Text.Json.JsonElement o, string n) => o.TryGetProperty(n, out var s)
            ? new(N(s, "bid"), N(s, "ask"), N(s, "last"), N(s, "volume"), N(s, "openInterest"), N(s, "iv")) : new(0, 0, 0, 0, 0, 0);
        var symbol = e.GetProperty("symbol").GetString() ?? "";
        var price = N(e, "price");
        var time = e.TryGetProperty("time", out var t) && t.TryGetDateTime(out var tt) ? tt.ToUniversalTime() : DateTime.UtcNow;
        var list = new List<OptionQuote>();
        foreach (var x in e.GetProperty("expiries").EnumerateArray())
        {
            var expiry = x.GetProperty("expiry").GetString() ?? "";
            var end = DateTime.Parse(expiry, System.Globalization.CultureInfo.InvariantCulture).Date.AddHours(21);
            var years = Math.Max(1 / (365.0 * 24), (end - time).TotalDays / 365);
            list.Add(new OptionQuote
            {
                Symbol = symbol, Expiry = expiry, Price = price, Time = time,
                Legs = x.GetProperty("strikes").EnumerateArray()
                    .Select(k => OptionPricing.Leg(N(k, "strike"), Side(k, "call"), Side(k, "put"), price, years))
                    .OrderBy(l => l.Strike).ToList()
            });
        }
        return list.OrderBy(q => q.Expiry, StringComparer.Ordinal).ToList();
    }
}

/// <summary>Implied volatilities of one strike as the levels service gives them, in percent.</summary>
public sealed record StrikeVolatility(double Strike, double CallIv, double PutIv);

/// <summary>Gamma and charm exposure by strike over time, as the levels service gives it.</summary>
public static class GammaExposure
{
    public sealed record HistoryPoint(long Ts, double[] Strikes, double[] Gex, double[] Charm);

    /// <summary>The levels service's answer for one underlying: its price, the exposure history (oldest first) and the volatilities by strike.</summary>
    public sealed record Levels(double Price, List<HistoryPoint> History, List<StrikeVolatility> Quotes)
    {
        /// <summary>
        /// { "price", "history": [ { "ts": unix ms, "strikes": [..], "gex": [..], "charm": [..] } ],
        ///   "iv": [ { "strike", "callIv", "putIv" } ] } with volatilities in percent.
        /// </summary>
        public static Levels Parse(System.Text.Json.JsonElement e)
        {
            static double[] Nums(System.Text.Json.JsonElement o, string n) => o.TryGetProperty(n, out var a) ? a.EnumerateArray().Select(x => x.GetDouble()).ToArray() : Array.Empty<double>();
            var history = e.GetProperty("history").EnumerateArray()
                .Select(h => new HistoryPoint(h.GetProperty("ts").GetInt64(), Nums(h, "strikes"), Nums(h, "gex"), Nums(h, "charm")))
                .Where(h => h.Gex.Length == h.Strikes.Length && h.Charm.Length == h.Strikes.Length).OrderBy(h => h.Ts).ToList();
            var quotes = e.TryGetProperty("iv", out var iv)
                ? iv.EnumerateArray().Select(q => new StrikeVolatility(q.GetProperty("strike").GetDouble(), q.GetProperty("callIv").GetDouble(), q.GetProperty("putIv").GetDouble())).OrderBy(q => q.Strike).ToList()
                : new List<StrikeVolatility>();
            return new Levels(e.GetProperty("price").GetDouble(), history, quotes);
        }
    }
}

/// <summary>Rotation and zoom of a 3-D surface and its projection to the plane.</summary>
public sealed class SurfacePlot
{
    public double yaw = -0.6, pitch = 0.5, zoom = 1;

    public void Reset() { yaw = -0.6; pitch = 0.5; zoom = 1; }

    /// <summary>A drag of dx, dy pixels turns the surface; the tilt stays between flat and top-down.</summary>
    public void Rotate(double dx, double dy)
    {
        yaw += dx * 0.01;
        pitch = Math.Clamp(pitch + dy * 0.01, 0.05, 1.5);
    }

    /// <summary>Projects unit-cube coordinates (-1..1 each, z up) onto a rectangle.</summary>
    public Avalonia.Point Project(double x, double y, double z, Avalonia.Rect area)
    {
        double cx = x * Math.Cos(yaw) - y * Math.Sin(yaw), cy = x * Math.Sin(yaw) + y * Math.Cos(yaw);
        double sx = cx, sy = cy * Math.Sin(pitch) - z * Math.Cos(pitch);
        var scale = Math.Min(area.Width, area.Height) * 0.32 * zoom;
        return new(area.Center.X + sx * scale, area.Center.Y + sy * scale);
    }
}
