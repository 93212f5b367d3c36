/*
 * Checks the analytics math against fixed inputs whose expected values can be worked out by hand.
 * It covers option prices, implied volatility and Greeks, then strike-level exposures and their
 * totals. It then covers a volume profile's control band and value area, and the comparison and
 * summary of a fund's holdings across filings listed newest first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Controls;
using Flow.Core.MarketProfile;
using Xunit;

namespace Charting.Tests.Analytics;

public class AnalyticsRulesTests
{
    [Fact]
    public void OptionPricesFollowBlackScholesAndParity()
    {
        // With spot and strike at 100, one year, 20 % volatility and no rate, d1 is 0.1 and d2 is
        // -0.1, so the call is 100 × (N(0.1) − N(−0.1)) ≈ 7.966.
        var call = OptionPricing.Price(true, 100, 100, 1, 0.2);
        var put = OptionPricing.Price(false, 100, 100, 1, 0.2);
        Assert.Equal(7.9656, call, 3);
        Assert.Equal(call, put, 6); // at the money with no rate: C - P = S - K = 0
        Assert.Equal(0.2, OptionPricing.ImpliedVol(true, call, 100, 100, 1), 4);
        // A call struck at 50 on a spot of 100 is worth at least 50, so no volatility can produce
        // a price of 0.01.
        Assert.True(double.IsNaN(OptionPricing.ImpliedVol(true, 0.01, 100, 50, 1))); // below intrinsic
        // With no time left the put pays its intrinsic value: strike 100 less spot 95.
        Assert.Equal(5, OptionPricing.Price(false, 95, 100, 0, 0.2)); // expired: intrinsic
        var g = OptionPricing.Greeks(true, 100, 100, 1, 0.2);
        // Call delta is N(d1) = N(0.1) ≈ 0.5398, and gamma is the normal density at 0.1 over spot
        // × volatility × √T, 0.39695 / 20 ≈ 0.019847.
        Assert.Equal(0.5398, g.Delta, 3);
        Assert.Equal(0.019847, g.Gamma, 5);
        // Put delta is the call delta less one, from the same parity that makes the two prices
        // equal at the money.
        Assert.Equal(g.Delta - 1, OptionPricing.Greeks(false, 100, 100, 1, 0.2).Delta, 9);
    }

    [Fact]
    public void LegExposuresAndSkewTotals()
    {
        // The put has no volatility: it is taken from its mark (mid of bid and ask).
        var a = OptionPricing.Leg(100, new(3.9, 4.1, 4, 10, 1000, 0.2), new(3.9, 4.1, 4, 20, 3000, 0), 100, 0.25);
        Assert.Equal(4, a.CallMark);
        Assert.Equal(OptionPricing.ImpliedVol(false, 4, 100, 100, 0.25), a.PutIv, 9);
        Assert.True(a.CallExposure > 0 && a.PutExposure < 0);
        // The expected exposure is gamma × open interest 1000 × a 100 multiplier × spot squared ×
        // 1 %.
        Assert.Equal(a.CallGamma * 1000 * 100 * 100 * 100 * 0.01, a.CallExposure, 6);
        // Flow is mark 4 × volume 20 × 100, signed negative for the put side.
        Assert.Equal(-4 * 20 * 100, a.PutFlow);
        var b = OptionPricing.Leg(110, new(0, 0, 1, 0, 500, 0.25), new(0, 0, 0, 0, 0, 0), 100, 0.25);
        var totals = OptionPricing.SkewStats(new[] { a, b });
        Assert.Equal(a.CallExposure + b.CallExposure, totals.CallTotal(), 6);
        Assert.Equal(totals.CallTotal() + totals.PutTotal(), totals.NetTotal(), 6);
        // Put exposures are negative, so call minus put adds the two magnitudes while the net lets
        // them offset.
        Assert.Equal(totals.CallTotal() - totals.PutTotal(), totals.GrossTotal(), 6);
        Assert.Equal(a.CallExposure + a.PutExposure, a.NetExposure(), 9);
    }

    [Fact]
    public void ValueAreaGrowsFromThePointOfControl()
    {
        // Bands are one price unit wide, so 102.5 falls in the band that starts at 102 and 100.5
        // in the one that starts at 100; the five sizes add to 100.
        var p = new VolumeProfile(1);
        foreach (var (price, size) in new[] { (100.5, 10.0), (101.5, 20.0), (102.5, 50.0), (103.5, 15.0), (104.5, 5.0) })
            p.Add(price, size, price > 102);
        Assert.Equal(102, p.PointOfControl!.Value.Low);
        // 50 at the control; below (20) beats above (15): 70 of 100 reached.
        Assert.Equal((101d, 103d), p.ValueArea(0.7));
        // 85 needs the band above as well.
        Assert.Equal((101d, 104d), p.ValueArea(0.85));
        Assert.Equal(MatchMode.Exact, p.Match(101.2, 0.01));
        Assert.Equal(MatchMode.Fuzzy, p.Match(100.5, 0.01));
        Assert.Equal(MatchMode.None, p.Match(90, 0.01));
        var near = p.FindNearestLevel(0.01);
        Assert.Null(near); // the last price (104.5) is 1.5 above the value area, beyond 1 %
        // A profile with nothing added has no value area at all.
        Assert.Null(new VolumeProfile(1).ValueArea());
    }

    [Fact]
    public void FilerPositionsAreComparedAndSummarized()
    {
        // L builds a holding line whose issuer name is "I" plus the identifier, with an optional
        // put or call flag.
        FundFilings.Line L(string cusip, double value, double shares, string putCall = "") => new("I" + cusip, "COM", cusip, value, shares, "SH", putCall);
        // The first filing is the current one and the second is its previous; the third is only
        // seen for the first-seen period.
        var filings = new List<FundFilings.Filing>
        {
            new(new DateTime(2026, 9, 30), new DateTime(2026, 11, 14), new() { L("A", 600, 60), L("B", 300, 20), L("C", 100, 10, "Put") }),
            new(new DateTime(2026, 6, 30), new DateTime(2026, 8, 14), new() { L("A", 400, 50), L("B", 300, 30) }),
            new(new DateTime(2026, 3, 31), new DateTime(2026, 5, 14), new() { L("A", 100, 10) }),
        };
        var positions = FundFilings.Compare(filings);
        // Positions come back ordered by current value: 600, 300, 100.
        Assert.Equal(new[] { "A", "B", "C" }, positions.Select(p => p.Line.Cusip));
        var a = positions[0];
        // Weight is 600 of the 1000 total, and change is shares 60 over 50 less one; the price
        // ratio is value per share now (600 / 60 = 10) over before (400 / 50 = 8).
        Assert.Equal(0.6, a.GetWeight(), 9);
        Assert.True(a.IsIncreased());
        Assert.Equal(0.2, a.GetChange(), 9);
        Assert.Equal(10 / 8.0, a.GetPriceRatio(), 9);
        // First seen is the period of the oldest filing that holds the line.
        Assert.Equal(new DateTime(2026, 3, 31), a.GetFirstSeen());
        // C has no earlier filing, so it counts as new and its change has no value.
        Assert.True(positions[2].IsNew() && double.IsNaN(positions[2].GetChange()));
        var s = FundFilings.Summarize(positions);
        Assert.Equal(1000, s.GetValue());
        Assert.Equal(700, s.GetPreviousValue());
        Assert.Equal(1, s.GetNewCount());
        // Concentration is the sum of squared weights: 0.6², 0.3² and 0.1².
        Assert.Equal(0.36 + 0.09 + 0.01, s.GetConcentration(), 9);
        // The put line's 100 is 10 % of the 1000 held.
        Assert.Equal(10, s.GetOptionsShare(), 9);
        // Traded at today's prices: 10 of A (100), 10 of B (150), all of C (100).
        Assert.Equal(35, s.GetTurnover(), 9);
        // All three positions fall in a single bucket holding the whole 1000.
        Assert.Equal(("1-10", 1000d), s.GetByBucket().Single());
        // The label comes back in capitals whatever case it is given.
        Assert.Equal("PUT", FundFilings.PutCallLabel("put"));
    }
}
