using Analysis;
using App.Text;
using ATAS.Indicators;
using Xunit;

namespace LorbeRio.Tests;

public class WaveClustersTests
{
    // a zigzag of closes one point apart: legs up 6, down 4, up 8 ...; every bar spans close ± 0.25
    static readonly int[] Legs = { 6, -4, 8, -5, 6, -4, 7, -6, 6, -4, 8, -5 };

    static IEnumerable<double> Closes()
    {
        double px = 100;
        foreach (var leg in Legs)
            for (int i = 0; i < Math.Abs(leg); i++)
                yield return px += Math.Sign(leg);
    }

    [Fact]
    public void Swings_and_clusters_follow_their_rules()
    {
        var bars = Closes().Select((c, i) => new Bar { Time = i * 60_000L, Open = c, High = c + 0.25, Low = c - 0.25, Close = c, Volume = 10 }).ToList();
        var f = TrendAnalysis.AnalyzeFrom(bars, 2, 0);

        // the swings alternate; each closed one is followed by the next; its extreme is the high (low) of its bars
        Assert.Equal(11, f.Swings.Count);
        Assert.Equal(10, f.SwingCount);
        Assert.False(f.Swings[^1].IsDone);
        for (int i = 1; i < f.Swings.Count; i++)
        {
            var (a, s) = (f.Swings[i - 1], f.Swings[i]);
            Assert.Equal(-a.Direction(), s.Direction());
            Assert.Equal(a.EndIndex() + 1, s.StartIndex());
            var span = bars.Skip(s.StartIndex()).Take(s.Length());
            Assert.Equal(s.Direction() > 0 ? span.Max(b => b.High) : span.Min(b => b.Low), s.Price());
        }
        Assert.Equal(117.5, f.MeanPrice); // the Donchian midline's last turn

        // up-swing sizes 5.30%, 5.45%, 6.28%, 7.01%, 7.56%: the median 6.28% allows steps of 0.75% within 1.57%,
        // so the three largest form the one zone, measured from the mean
        var zone = Assert.Single(Indicators2.FindPriceClusters(f.Swings.Where(s => s.IsDone).ToList(), f.MeanPrice, bars[^1].Close, 1.25));
        Assert.Equal((1, 3), (zone.Dir, zone.Count));
        Assert.Equal(117.5 * 114.25 / 107.5, zone.From, 9);
        Assert.Equal(117.5 * 110.25 / 102.5, zone.To, 9);

        // extremes within 0.15 of the range of each other and 0.4 in all make a range cluster of three or more
        static Swing Up(double extreme) => new(1, 0, 1, 1, extreme, 100, true);
        var range = Assert.Single(Indicators2.FindRangeClusters(new[] { Up(105), Up(105.5), Up(106), Up(108), Up(95), Up(96) }, 100, 5));
        Assert.Equal((1, 105.0, 106.0, 3, true), (range.Dir, range.From, range.To, range.Count, range.Vital));
    }

    [Fact]
    public void The_indicator_draws_the_pivot_from_the_chart_bars()
    {
        var chart = new Chart(new InstrumentInfo { Instrument = "NQZ6", TickSize = 0.25m }, TimeSpan.FromMinutes(1));
        var t = DateTime.UtcNow.AddHours(-3);
        foreach (var c in Closes().Select(c => (decimal)c))
        {
            foreach (var px in new[] { c + 0.25m, c - 0.25m, c })
                chart.NewTrade(t, px, 1, TradeDirection.Buy);
            t = t.AddMinutes(1);
        }
        var waves = new SelvolorWaveClusters { Wave = 2 };
        chart.Add(waves);
        Assert.True(SpinWait.SpinUntil(() => chart.Render().Texts.Contains(StringTable.GetText142() + "117.50"), 5000));
        chart.Remove(waves);
    }
}
