/*
 * Derives swing and level statistics from a list of price bars. A midpoint of the rolling highest
 * and lowest close is reduced to a stepwise level that moves only when that midpoint turns. Closes
 * crossing the level split the bars into alternating up and down swings. Swing sizes or swing
 * extremes that bunch closely together become price zones, which can then be thinned to a few
 * well-spaced ones per side. AverageTrueRange gives a volatility figure that can feed that
 * spacing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Analysis
{
    public static class Indicators2
    {
        /// <summary>
        /// MinClusterSize is the smallest group FindPriceClusters keeps.
        /// </summary>
        public const int PairCount = 2, MinClusterSize = 3, DefaultPeriod = 14;
        /// <summary>
        /// The gap and span ratios limit how far apart grouped values may be: against the median
        /// swing size for FindPriceClusters, and against the given range for FindRangeClusters.
        /// </summary>
        public const double MedianGapRatio = 0.12, MedianSpanRatio = 0.25, RangeGapRatio = 0.15, RangeSpanRatio = 0.4, HalfFactor = 0.5;

        public static double[] DonchianMidpoint(IReadOnlyList<Bar> bars, int period)
        {
            var result = new double[bars.Count];
            Array.Fill(result, double.NaN);
            if (period < 1) return result;
            // Each list works as a monotonic queue of indices, falling closes in maxQueue and
            // rising closes in minQueue, so its front is the window's extreme. Each index is added
            // and removed at most once, which keeps the pass linear.
            var maxQueue = new LinkedList<int>();
            var minQueue = new LinkedList<int>();
            for (var index = 0; index < bars.Count; index++)
            {
                double close = bars[index].Close;
                while (maxQueue.Count > 0 && bars[maxQueue.Last!.Value].Close <= close) maxQueue.RemoveLast();
                maxQueue.AddLast(index);
                while (minQueue.Count > 0 && bars[minQueue.Last!.Value].Close >= close) minQueue.RemoveLast();
                minQueue.AddLast(index);
                var windowStart = index - period + 1;
                // The window moves one bar per step, so at most one stale index can sit at the
                // front.
                if (maxQueue.First!.Value < windowStart) maxQueue.RemoveFirst();
                if (minQueue.First!.Value < windowStart) minQueue.RemoveFirst();
                // For period 3 and closes 5, 7, 6, index 2 has 7 at the front of maxQueue and 5 at
                // the front of minQueue, giving 6. Earlier slots stay NaN.
                if (index >= period - 1) result[index] = (bars[maxQueue.First.Value].Close + bars[minQueue.First.Value].Close) / 2;
            }
            return result;
        }

        /// <summary>
        /// The output holds, at each index, the input value where the most recent change of
        /// direction happened. For input 1, 2, 3, 2 it gives NaN, NaN, NaN, 3. NaN inputs and flat
        /// steps leave both direction and level unchanged. The output stays NaN until the first
        /// turn and never returns to NaN afterward.
        /// </summary>
        public static double[] LastReversalLevels(double[] values)
        {
            var result = new double[values.Length];
            var direction = 0;
            var level = double.NaN;
            var previous = double.NaN;
            for (var index = 0; index < values.Length; index++)
            {
                if (!double.IsNaN(values[index]))
                {
                    if (!double.IsNaN(previous))
                    {
                        var change = values[index] - previous;
                        // The turning value is the previous one, the peak or trough just passed.
                        if (change > 0) { if (direction < 0) level = previous; direction = 1; }
                        else if (change < 0) { if (direction > 0) level = previous; direction = -1; }
                    }
                    previous = values[index];
                }
                result[index] = level;
            }
            return result;
        }

        public static AnalysisResult AnalyzeSwings(IReadOnlyList<Bar> bars, int period)
        {
            var midline = DonchianMidpoint(bars, period);
            var trendLevels = LastReversalLevels(midline);
            var swings = new List<Swing>();
            var direction = 0;
            var start = -1;
            for (var index = 0; index < bars.Count; index++)
            {
                // Only leading bars can be NaN here, because once a level is set it persists.
                var level = trendLevels[index];
                if (double.IsNaN(level)) continue;
                // A close equal to the level counts as up.
                var side = bars[index].Close >= level ? 1 : -1;
                if (direction == 0) { direction = side; start = index; }
                else if (side != direction) { swings.Add(BuildSwing(direction, start, index - 1, true, bars, trendLevels)); direction = side; start = index; }
            }
            // The swing still running at the last bar is recorded as not closed.
            if (direction != 0) swings.Add(BuildSwing(direction, start, bars.Count - 1, false, bars, trendLevels));
            return new AnalysisResult(swings, midline, trendLevels);
        }

        private static Swing BuildSwing(int direction, int start, int end, bool closed, IReadOnlyList<Bar> bars, double[] trendLevels)
        {
            // An up swing takes the highest High and a down swing the lowest Low. The strict
            // comparison keeps the first bar of a tie as extremeIndex.
            var extreme = direction > 0 ? double.MinValue : double.MaxValue;
            var extremeIndex = start;
            for (var index = start; index <= end; index++)
            {
                var price = direction > 0 ? bars[index].High : bars[index].Low;
                if (direction > 0 ? price > extreme : price < extreme) { extreme = price; extremeIndex = index; }
            }
            // The reference is the trend level at the swing's first bar. A value that is not
            // positive becomes NaN.
            var reference = trendLevels[start];
            return new Swing(direction, start, end, extremeIndex, extreme, reference > 0 ? reference : double.NaN, closed);
        }

        public static int FindBreakoutIndex(IReadOnlyList<Bar> bars, Swing swing)
        {
            // Scans the bars after the swing's EndIndex for the first bar whose range reaches the
            // swing's extreme. Returns -1 if no bar does.
            for (var index = swing.EndIndex() + 1; index < bars.Count; index++)
                if (swing.Direction() > 0 ? bars[index].High >= swing.ExtremePrice : bars[index].Low <= swing.ExtremePrice) return index;
            return -1;
        }

        public static double[] AverageTrueRange(IReadOnlyList<Bar> bars, int period = DefaultPeriod)
        {
            var result = new double[bars.Count];
            Array.Fill(result, double.NaN);
            var trueRanges = new double[bars.Count];
            for (var index = 0; index < bars.Count; index++)
            {
                var range = bars[index].High - bars[index].Low;
                // The first bar has no previous close, so only its High minus Low is used.
                trueRanges[index] = index == 0 ? range : Math.Max(range, Math.Max(Math.Abs(bars[index].High - bars[index - 1].Close), Math.Abs(bars[index].Low - bars[index - 1].Close)));
            }
            var sum = 0.0;
            for (var index = 0; index < bars.Count; index++)
            {
                sum += trueRanges[index];
                // This is a plain running sum over the last period true ranges, so the result is a
                // simple average rather than a smoothed one. The first value appears at index
                // period-1.
                if (index >= period) sum -= trueRanges[index - period];
                if (index >= period - 1) result[index] = sum / period;
            }
            return result;
        }

        /// <summary>
        /// Bundles the swings with the per-bar Midline and TrendLevels arrays, which line up index
        /// for index with the bars.
        /// </summary>
        public sealed record AnalysisResult(List<Swing> Swings, double[] Midline, double[] TrendLevels);

        public static double Percentile(IReadOnlyList<double> sorted, double fraction)
        {
            if (sorted.Count == 0) return double.NaN;
            // Linear interpolation over an ascending list. For [1, 3, 5] and fraction 0.25,
            // position 0.5 gives 1 + 0.5 × 2 = 2.
            var position = fraction * (sorted.Count - 1);
            var lower = (int)Math.Floor(position);
            var upper = Math.Min(lower + 1, sorted.Count - 1);
            return sorted[lower] + (position - lower) * (sorted[upper] - sorted[lower]);
        }

        public static List<double> SortedSwingSizes(IEnumerable<Swing> swings, int direction)
            => swings.Where(swing => swing.IsClosed && swing.Direction() == direction && !double.IsNaN(swing.Size)).Select(swing => swing.Size).OrderBy(size => size).ToList();

        public static double ShareOfSwingsAtLeast(IReadOnlyList<Swing> swings, int direction, int minBars)
        {
            var total = 0;
            var matching = 0;
            foreach (var swing in swings)
            {
                if (!swing.IsClosed || swing.Direction() != direction) continue;
                total++;
                if (swing.Duration >= minBars) matching++;
            }
            // Gives the share of closed swings in that direction whose Duration is at least
            // minBars. Returns NaN when there are no such swings.
            return total == 0 ? double.NaN : (double)matching / total;
        }

        public static List<ClusterLevel> FindPriceClusters(IReadOnlyList<Swing> swings, double basePrice, double currentPrice, double minDistance)
        {
            var clusters = new List<ClusterLevel>();
            // A negated test so that NaN, like zero or a negative value, yields an empty list.
            if (!(basePrice > 0)) return clusters;
            var threshold = minDistance > 0 ? HalfFactor * minDistance : 0;
            foreach (var direction in new[] { 1, -1 })
            {
                var sizes = SortedSwingSizes(swings, direction);
                if (sizes.Count < 3) continue;
                // For an even count this picks the upper of the two middle sizes.
                var median = sizes[sizes.Count / 2];
                if (median <= 0) continue;
                // At least 3, or 5% of the sizes rounded up. For example, 100 sizes need groups of
                // 5.
                var minSize = Math.Max(MinClusterSize, (int)Math.Ceiling(sizes.Count * 0.05));
                var maxGap = median * MedianGapRatio;
                var maxSpan = median * MedianSpanRatio;
                var groupStart = 0;
                // The extra pass at index == Count closes the final group. A size joins the group
                // only while it is within maxGap of the previous size and within maxSpan of the
                // group's first size.
                for (var index = 1; index <= sizes.Count; index++)
                {
                    if (index != sizes.Count && sizes[index] - sizes[index - 1] <= maxGap && sizes[index] - sizes[groupStart] <= maxSpan) continue;
                    var count = index - groupStart;
                    if (count >= minSize)
                    {
                        // Sizes are applied as fractions of basePrice on the swing's side. With
                        // basePrice 100, direction -1 and sizes 0.05 to 0.07, near is 95 and far
                        // is 93.
                        var near = basePrice * (1 + direction * sizes[groupStart]);
                        var far = basePrice * (1 + direction * sizes[index - 1]);
                        // A group is kept only if its near edge lies beyond currentPrice, in the
                        // swing's direction, by at least half of minDistance.
                        if ((direction > 0 ? near - currentPrice : currentPrice - near) >= threshold) clusters.Add(new ClusterLevel(direction, near, far, count, (double)count / sizes.Count, false));
                    }
                    groupStart = index;
                }
            }
            return clusters.OrderByDescending(cluster => cluster.Count).ToList();
        }

        public static List<ClusterLevel> FindRangeClusters(IReadOnlyList<Swing> swings, double price, double range)
        {
            var clusters = new List<ClusterLevel>();
            if (!(range > 0) || !(price > 0)) return clusters;
            var maxGap = RangeGapRatio * range;
            var maxSpan = RangeSpanRatio * range;
            foreach (var direction in new[] { 1, -1 })
            {
                // Uses the extremes of every swing, open or closed. Values at or above price form
                // the upper side and values below it form the lower side.
                var extremes = swings.Select(swing => swing.ExtremePrice).Where(value => direction > 0 ? value >= price : value < price).OrderBy(value => value).ToList();
                if (extremes.Count < 3) continue;
                var groupStart = 0;
                for (var index = 1; index <= extremes.Count; index++)
                {
                    if (index != extremes.Count && extremes[index] - extremes[index - 1] <= maxGap && extremes[index] - extremes[groupStart] <= maxSpan) continue;
                    var count = index - groupStart;
                    // The first bound is the edge nearest price: the lowest value above price, or
                    // the highest value below it.
                    if (count >= 3) clusters.Add(new ClusterLevel(direction, direction > 0 ? extremes[groupStart] : extremes[index - 1], direction > 0 ? extremes[index - 1] : extremes[groupStart], count, (double)count / extremes.Count, true));
                    groupStart = index;
                }
            }
            return clusters.OrderByDescending(cluster => cluster.Count).ToList();
        }

        public static List<ClusterLevel> SelectSeparatedZones(IEnumerable<ClusterLevel> zones, double price, double atr, int maxPerSide = 3, double atrFactor = 1.0, double tolerance = 0.02)
        {
            var selected = new List<ClusterLevel>();
            // Without a positive ATR, the spacing comes from the tolerance band. For price 100,
            // tolerance 0.02 and 3 per side, this is 4/9, about 0.44.
            var spacing = atr > 0 ? atrFactor * atr : 2 * tolerance * price / (3 * maxPerSide);
            foreach (var direction in new[] { 1, -1 })
            {
                var midpoints = new List<double>();
                // Zones are taken greedily from the highest Count down. Only zones whose Price
                // lies within tolerance of price, as a fraction, are considered.
                foreach (var zone in zones.Where(candidate => candidate.Direction == direction && Math.Abs(candidate.Price / price - 1) <= tolerance).OrderByDescending(candidate => candidate.Count))
                {
                    if (midpoints.Count >= maxPerSide) break;
                    var midpoint = (zone.Upper + zone.Lower) / 2;
                    // A zone is skipped when its midpoint is closer than spacing to a midpoint
                    // already chosen on the same side.
                    if (midpoints.Any(existing => Math.Abs(existing - midpoint) < spacing)) continue;
                    midpoints.Add(midpoint);
                    selected.Add(zone);
                }
            }
            return selected;
        }
    }

    public readonly record struct Band(double Share, double Price, bool IsBullish);

    public readonly record struct Snapshot(double Price, long Timestamp, bool IsLong, bool IsOpen, int Bars);
}
