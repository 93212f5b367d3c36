/*
 * Builds a price-analysis result from a list of bars. AnalyzeWaves works on a trailing window and
 * computes a volume-weighted mean price, bands for how far highs and lows reach past that mean, a
 * regression-smoothed series, strict local pivots, runs of bars staying on one side of the mean,
 * and a normalized price profile. AnalyzeFrom first runs AnalyzeWaves on the bars from a start
 * time. It then throws away those signals and levels and refills the result from swing data that
 * Indicators2 supplies. Resample merges bars into fixed time buckets. All results are kept in
 * public mutable fields.
 */
namespace Analysis
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using App.Text;

    public sealed class TrendAnalysis
    {
        /// <summary>
        /// Returns the element at a 1-based rank counted from the largest end of an ascending list,
        /// rounding a fractional rank up. For example, with {1,2,3,4,5} and rank 1.2 the position
        /// is 2, which gives sorted[3] = 4. A rank at or below 0 gives the largest element, and a
        /// rank beyond Count gives 0. Callers check Count &gt; 0 first, because an empty list would
        /// throw here.
        /// </summary>
        private static double ValueFromTop(List<double> sorted, double rank)
        {
            var position = (int)Math.Ceiling(rank);
            if (position <= 0)
                return sorted[sorted.Count - 1];
            if (position > sorted.Count)
                return 0;
            return sorted[sorted.Count - position];
        }

        public static TrendAnalysis AnalyzeFrom(IReadOnlyList<Bar> bars, int period, long startTime)
        {
            // Finds the first bar at or after startTime, which assumes the bars are in time order.
            // When no bar qualifies, startIndex equals bars.Count and recent is empty.
            int startIndex = 0;
            while (startIndex < bars.Count && bars[startIndex].Time < startTime)
                startIndex++;

            var recent = bars.Skip(startIndex).ToList();
            // Passing recent.Count as lookback makes the whole slice the window. Because period >
            // 0, the pivot strength of 2 passed here is replaced inside AnalyzeWaves.
            var result = AnalyzeWaves(recent, recent.Count, null, 2, period);
            result.IsIncomplete = true;
            result.WindowLength = period;
            // The wave-based signals and levels are cleared so the swing-based ones can take their
            // place. PriceProfile, BarCount, FirstTime and LastTime from the wave pass are kept.
            result.Signals.Clear();
            result.Levels.Clear();

            if (recent.Count < 5)
                return result;

            // Swings are computed over all the bars, not just the recent slice, so their indices
            // point into bars. Math.Max keeps the period at 1 or more.
            var analysis = Indicators2.AnalyzeSwings(bars, Math.Max(1, period));
            int last = bars.Count - 1;
            if (analysis.Swings.Count == 0 || double.IsNaN(analysis.TrendLevels[last]))
                return result;
            // lastSwing comes from every swing, so it can lie before startIndex, while filtered
            // keeps only the swings that end at or after startIndex.
            var lastSwing = analysis.Swings.Last();
            var filtered = analysis.Swings.Where(s => s.EndIndex() >= startIndex).ToList();
            var confirmed = filtered.Where(s => s.IsConfirmed()).ToList();

            result.Swings = filtered;
            result.MeanPrice = analysis.TrendLevels[last];
            result.LastSwingDirection = lastSwing.Direction();
            result.BarsSinceSwing = lastSwing.Length();
            result.LastSwingTime = bars[lastSwing.StartIndex()].Time;
            result.SwingCount = confirmed.Count;
            result.Headline = $"{(lastSwing.Direction() > 0 ? StringTable.GetText030() : StringTable.GetText029())}{lastSwing.Length()}";
            result.SmoothedSeries = new List<(long, double)>();

            // Only non-NaN midline points from startIndex onward are kept, replacing the
            // wave-based smoothed series.
            for (int x = startIndex; x < bars.Count; x++)
            {
                if (!double.IsNaN(analysis.Midline[x]))
                    result.SmoothedSeries.Add((bars[x].Time, analysis.Midline[x]));
            }

            // Averages the lengths of the filtered swings in one direction, ignoring those shorter
            // than 2 bars. It returns 0 when none qualify.
            double AverageLengthFor(int direction)
            {
                var lengths = filtered.Where(s => s.Direction() == direction && s.Length() >= 2).Select(s => (double)s.Length()).ToList();
                return lengths.Count > 0 ? lengths.Average() : 0;
            }

            // The 14-bar average true range at the last bar becomes SmoothedValue, with NaN turned
            // into 0. It feeds the zone selection at the end of the method.
            var atr = Indicators2.AverageTrueRange(bars, 14);
            result.SmoothedValue = double.IsNaN(atr[last]) ? 0 : atr[last];
            result.UpTarget = result.AverageUpRun = AverageLengthFor(1);
            result.DownTarget = result.AverageDownRun = AverageLengthFor(-1);
            // Signed length of the last swing. A down swing of 7 bars gives -7.
            result.TrendScore = lastSwing.Direction() * lastSwing.Length();

            var gaps = new List<int>();
            // Both lists are sorted ascending before their 40th percentiles are taken. Those
            // percentiles are the thresholds a swing must meet to become a signal.
            var strengths = confirmed.Select(s => s.Strength()).Where(v => !double.IsNaN(v)).OrderBy(v => v).ToList();
            var lengthsSorted = confirmed.Select(s => (double)s.Length()).OrderBy(v => v).ToList();
            double minStrength = strengths.Count > 0 ? Indicators2.Percentile(strengths, 0.4) : 0;
            double minLength = lengthsSorted.Count > 0 ? Indicators2.Percentile(lengthsSorted, 0.4) : 0;

            // A breakout gap is recorded only when a breakout index exists. A signal counts as
            // open when no breakout was found, and its age is the number of bars from the swing
            // end to the last bar.
            foreach (var swing in confirmed)
            {
                int breakout = Indicators2.FindBreakoutIndex(bars, swing);
                if (breakout >= 0)
                    gaps.Add(breakout - swing.EndIndex());
                if (swing.Strength() >= minStrength && swing.Length() >= minLength)
                    result.Signals.Add(new Snapshot(swing.Price(), bars[swing.PeakIndex()].Time, swing.Direction() > 0, breakout < 0, last - swing.EndIndex()));
            }

            // Here AverageFlatRun and MaxFlatRun hold breakout gaps, not the mean-crossing runs
            // that AnalyzeWaves stores in the same fields.
            result.AverageFlatRun = gaps.Count > 0 ? gaps.Average() : 0;
            result.MaxFlatRun = gaps.Count > 0 ? gaps.Max() : 0;

            foreach (int direction in new int[] { 1, -1 })
            {
                var directionSizes = Indicators2.SortedSwingSizes(confirmed, direction);
                if (directionSizes.Count == 0) continue;
                foreach (var share in ExtendedReturnLevels)
                {
                    // The size is taken at the (1 − share) percentile and applied as a fraction of
                    // the mean. With mean 100 and size 0.05 the up band sits at 105 and the down
                    // band at 95. Sizes of 0 or less add no band.
                    var size = Indicators2.Percentile(directionSizes, 1 - share);
                    if (size > 0)
                        result.Levels.Add(new Band(share, result.MeanPrice * (1 + direction * size), direction > 0));
                }
            }

            if (lastSwing.Extent() > 0)
            {
                // The last swing's strength is clamped at 0. The share is the fraction of
                // same-direction sizes at least that large: 3 of 10 gives 0.3, formatted as 30.
                result.MinimumStrength = Math.Max(0, lastSwing.Strength());
                var sizes = Indicators2.SortedSwingSizes(confirmed, lastSwing.Direction());
                if (sizes.Count > 0)
                {
                    double share = sizes.Count(v => v >= result.MinimumStrength) / (double)sizes.Count;
                    result.Summary = $"{result.Headline}{StringTable.GetText031()}{(result.MinimumStrength * 100).ToString(StringTable.GetText032())}{StringTable.GetText033()}{(share * 100).ToString(StringTable.GetText034())}{StringTable.GetText035()}{(lastSwing.Direction() > 0 ? StringTable.GetText030() : StringTable.GetText029())}{StringTable.GetText036()}{sizes.Count}{StringTable.GetText037()}";
                }
            }

            // These statistics compare the last swing with confirmed swings in its own direction.
            var sameDirection = confirmed.Where(s => s.Direction() == lastSwing.Direction()).ToList();
            if (sameDirection.Count > 0)
            {
                var current = Indicators2.ShareOfSwingsAtLeast(confirmed, lastSwing.Direction(), lastSwing.Length());
                var next = Indicators2.ShareOfSwingsAtLeast(confirmed, lastSwing.Direction(), lastSwing.Length() + 1);
                result.StrongerSwingCount = sameDirection.Count(s => s.Length() >= lastSwing.Length());
                // RatioBetween compares the share of swings at least one bar longer with the share
                // at the current length. For example, 0.3 / 0.4 = 0.75. It is NaN when the current
                // share is 0.
                result.RatioBetween = current > 0 ? next / current : double.NaN;
                // Counts same-direction swings no longer than the last one. 8 of 10 gives 80,
                // which satisfies HasHighWinRate.
                result.WinRatePercent = 100.0 * sameDirection.Count(s => s.Length() <= lastSwing.Length()) / sameDirection.Count;
                var durations = sameDirection.Select(s => (double)s.Length()).OrderBy(v => v).ToList();
                result.MedianDuration = (int)Math.Round(Indicators2.Percentile(durations, 0.5));
                result.EightyPercentDuration = (int)Math.Round(Indicators2.Percentile(durations, 0.8));
                result.NinetyPercentDuration = (int)Math.Round(Indicators2.Percentile(durations, 0.9));
            }

            // Up projections come from price clusters and down projections from range clusters.
            // Both are narrowed by SelectSeparatedZones using the last close, the ATR and fixed
            // arguments.
            result.UpProjections = Indicators2.SelectSeparatedZones(
                Indicators2.FindPriceClusters(confirmed, result.MeanPrice, bars[last].Close, result.SmoothedValue),
                bars[last].Close, result.SmoothedValue, 3, 1, 0.02);
            result.DownProjections = Indicators2.SelectSeparatedZones(
                Indicators2.FindRangeClusters(confirmed, result.MeanPrice, result.SmoothedValue),
                bars[last].Close, result.SmoothedValue, 3, 1, 0.02);

            return result;
        }


        /// <summary>
        /// AnalyzeWaves uses these shares. The extended set adds 0.02 and is used for the
        /// swing-based bands in AnalyzeFrom.
        /// </summary>
        public static readonly double[] ReturnLevels = { 0.8, 0.5, 0.2, 0.1, 0.05 };

        public static readonly double[] ExtendedReturnLevels = { 0.8, 0.5, 0.2, 0.1, 0.05, 0.02 };

        public static TrendAnalysis AnalyzeWaves(IReadOnlyList<Bar> bars, int lookback = 200, int[] waveLengths = null, int pivotStrength = 2, int period = 0)
        {
            // A positive period derives the wave lengths and pivot strength from itself. Period 9
            // gives {9,18,45} and a pivot strength of 4.
            if (period > 0)
            {
                if (waveLengths == null)
                    waveLengths = new[] { period, period * 2, period * 5 };
                pivotStrength = Math.Max(2, period / 2);
            }
            if (waveLengths == null)
                waveLengths = new[] { 10, 20, 50 };
            var result = new TrendAnalysis() { WindowLength = period };

            // With fewer than 5 bars, only WindowLength is set and every list stays empty.
            if (bars.Count < 5)
                return result;

            var window = bars.Skip(Math.Max(0, bars.Count - lookback)).ToList();
            result.BarCount = window.Count;
            result.FirstTime = window[0].Time;
            result.LastTime = window[window.Count - 1].Time;

            // Typical price (H+L+C)/3 is weighted by volume, and bars with volume 0 or less weigh
            // 1. A bar with H12 L8 C10 and volume 3 adds 30 to the sum and 3 to the weight.
            double weightedSum = 0, totalWeight = 0;
            foreach (var bar in window)
            {
                var weight = bar.Volume > 0 ? (double)bar.Volume : 1.0;
                weightedSum += (bar.High + bar.Low + bar.Close) / 3.0 * weight;
                totalWeight += weight;
            }
            result.MeanPrice = weightedSum / totalWeight;

            // Distances of highs above the mean and of lows below it are kept only when positive,
            // in ascending order.
            var upReach = window.Select(b => b.High - result.MeanPrice).Where(v => v > 0).OrderBy(v => v).ToList();
            var downReach = window.Select(b => result.MeanPrice - b.Low).Where(v => v > 0).OrderBy(v => v).ToList();

            foreach (var share in ReturnLevels)
            {
                // The rank scales with the whole window size, not with the list size. A 200-bar
                // window at share 0.1 takes the 20th largest reach. If fewer reaches exist,
                // ValueFromTop returns 0 and the band sits at the mean.
                if (upReach.Count > 0) result.Levels.Add(new Band(share, result.MeanPrice + ValueFromTop(upReach, share * window.Count), true));
                if (downReach.Count > 0) result.Levels.Add(new Band(share, result.MeanPrice - ValueFromTop(downReach, share * window.Count), false));
            }

            // This loop walks every bar passed in, so the regression windows can reach before the
            // trailing window. Each point averages the regression end values of the wave lengths
            // that fit. At index 14 with {10,20,50}, only 10 fits. Only points from FirstTime
            // onward are stored.
            for (int index = 0; index < bars.Count; index++)
            {
                double sum = 0;
                int count = 0;
                foreach (int waveLength in waveLengths)
                {
                    if (index + 1 >= waveLength)
                    {
                        sum += RegressionEnd(bars, index - waveLength + 1, waveLength);
                        count++;
                    }
                }
                if (count > 0 && bars[index].Time >= result.FirstTime)
                    result.SmoothedSeries.Add((bars[index].Time, sum / count));
            }

            // A pivot needs a high strictly above, or a low strictly below, every bar within
            // pivotStrength on both sides, so ties disqualify it. The boolean records whether no
            // later bar in the window reached that price.
            for (int pivot = pivotStrength; pivot < window.Count - pivotStrength; pivot++)
            {
                bool isHigh = true, isLow = true;
                for (int other = pivot - pivotStrength; other <= pivot + pivotStrength; other++)
                {
                    if (other != pivot)
                    {
                        if (window[other].High >= window[pivot].High) isHigh = false;
                        if (window[other].Low <= window[pivot].Low) isLow = false;
                    }
                }
                if (isHigh) result.Signals.Add(new Snapshot(window[pivot].High, window[pivot].Time, true, !window.Skip(pivot + 1).Any(b => b.High >= window[pivot].High), window.Count - 1 - pivot));
                if (isLow) result.Signals.Add(new Snapshot(window[pivot].Low, window[pivot].Time, false, !window.Skip(pivot + 1).Any(b => b.Low <= window[pivot].Low), window.Count - 1 - pivot));
            }

            var upRuns = new List<int>();
            var downRuns = new List<int>();
            var allRuns = new List<int>();
            int run = 0, side = 0;
            int smoothing = Math.Max(1, period);

            // Each bar is classified against the mean by its close, or by the trailing simple
            // average of closes over smoothing bars.
            for (int index = 0; index < window.Count; index++)
            {
                var bar = window[index];
                var price = bar.Close;

                if (smoothing > 1)
                {
                    int first = Math.Max(0, index - smoothing + 1);
                    double total = 0;
                    for (int position = first; position <= index; position++)
                        total += window[position].Close;
                    price = total / (index - first + 1);
                }

                int direction = price > result.MeanPrice ? 1 : (price < result.MeanPrice ? -1 : 0);
                // When there is no smoothing, a bar whose range spans the mean ends the current
                // run and resets the side to 0.
                bool touches = smoothing <= 1 && bar.Low <= result.MeanPrice && bar.High >= result.MeanPrice;
                if (direction == side && !touches)
                {
                    run++;
                    continue;
                }
                // Each finished run is recorded. Runs at side 0 are dropped.
                if (side > 0 && run > 0) upRuns.Add(run);
                if (side < 0 && run > 0) downRuns.Add(run);
                if (side != 0 && run > 0) allRuns.Add(run);
                side = touches ? 0 : direction;
                run = touches ? 0 : 1;
            }
            // The open last run joins the up or down list but not allRuns, so MaxFlatRun covers
            // closed runs only.
            if (side > 0 && run > 0) upRuns.Add(run);
            if (side < 0 && run > 0) downRuns.Add(run);

            // Signed length of the current run. Six bars below the mean gives -6.
            result.TrendScore = run * side;
            result.AverageUpRun = upRuns.Count > 0 ? upRuns.Average() : 0;
            result.AverageDownRun = downRuns.Count > 0 ? downRuns.Average() : 0;
            result.AverageFlatRun = allRuns.Count > 0 ? allRuns.Average() : 0;
            result.MaxFlatRun = allRuns.Count > 0 ? allRuns.Max() : 0;

            var low = window.Min(b => b.Low);
            var high = window.Max(b => b.High);
            const int bucketCount = 300;
            // The window's range is split into 300 equal buckets. A flat window has step 0 and
            // gets no profile.
            double step = (high - low) / bucketCount;

            if (step > 0)
            {
                double[] profile = new double[bucketCount];
                foreach (var bar in window)
                {
                    // Each bar spreads a weight of 1 evenly over the buckets its range covers.
                    // With low 100 and step 0.1, a bar from 110 to 110.25 covers buckets 100 to
                    // 102, so each gets 1/3.
                    int fromBucket = Math.Clamp((int)((bar.Low - low) / step), 0, bucketCount - 1);
                    int toBucket = Math.Clamp((int)((bar.High - low) / step), 0, bucketCount - 1);
                    double share = 1.0 / (toBucket - fromBucket + 1);
                    for (int bucket = fromBucket; bucket <= toBucket; bucket++) profile[bucket] += share;
                }

                // Values are divided by the peak so the fullest bucket is 1. Each entry is keyed
                // by its bucket's center price.
                double peak = profile.Max();
                for (int bucket = 0; bucket < bucketCount; bucket++)
                {
                    if (profile[bucket] > 0)
                        result.PriceProfile.Add((low + (bucket + 0.5) * step, profile[bucket] / peak));
                }
            }

            return result;
        }

        /// <summary>
        /// Fits a least-squares line of close against offset 0..length−1 and returns the fitted
        /// value at the last offset. Closes 1, 2, 3 give slope 1, intercept 1 and a result of 3. A
        /// length of 1 makes the denominator 0, so the single close is returned.
        /// </summary>
        private static double RegressionEnd(IReadOnlyList<Bar> bars, int start, int length)
        {
            double sumX = 0, sumY = 0, sumXX = 0, sumXY = 0;
            for (int offset = 0; offset < length; offset++)
            {
                double close = bars[start + offset].Close;
                sumX += offset;
                sumY += close;
                sumXX += offset * offset;
                sumXY += offset * close;
            }
            double denominator = length * sumXX - sumX * sumX;
            double slope = denominator != 0 ? (length * sumXY - sumX * sumY) / denominator : 0;
            return (sumY - slope * sumX) / length + slope * (length - 1);
        }

        public static List<Bar> Resample(IReadOnlyList<Bar> bars, long interval)
        {
            var result = new List<Bar>();
            foreach (var bar in bars)
            {
                // Floors the time to a multiple of interval. The double modulo makes negative
                // times floor downward: −5 with interval 60 gives −60.
                var start = bar.Time - (bar.Time % interval + interval) % interval;
                // Only a bar that follows a bar in the same bucket is merged into it. The bars
                // must therefore be in time order, or the same bucket appears more than once.
                if (result.Count == 0 || result.Last().Time != start)
                {
                    result.Add(new Bar { Time = start, Open = bar.Open, High = bar.High, Low = bar.Low, Close = bar.Close, Volume = bar.Volume });
                    continue;
                }
                // The merged bar keeps its first open, extends high and low, takes the latest
                // close and sums the volume.
                var current = result.Last();
                current.High = Math.Max(current.High, bar.High);
                current.Low = Math.Min(current.Low, bar.Low);
                current.Close = bar.Close;
                current.Volume += bar.Volume;
            }
            return result;
        }

        public List<Band> Levels = new List<Band>();
        public List<(long, double)> SmoothedSeries = new List<(long, double)>();
        public List<Snapshot> Signals = new List<Snapshot>();
        public List<(double, double)> PriceProfile = new List<(double, double)>();
        /// <summary>
        /// Summary and Headline start as the same table text. AnalyzeFrom replaces them only when
        /// swing data allows.
        /// </summary>
        public string Summary = StringTable.GetText038();
        public List<Swing> Swings = new List<Swing>();
        public string Headline = StringTable.GetText038();
        /// <summary>
        /// NaN marks that the ratio was never computed or that its base share was 0.
        /// </summary>
        public double RatioBetween = double.NaN;
        public List<ClusterLevel> UpProjections = new List<ClusterLevel>();
        public List<ClusterLevel> DownProjections = new List<ClusterLevel>();

        /// <summary>
        /// Returns the newest smoothed value, or NaN when the series is empty.
        /// </summary>
        public double LastValue()
        {
            if (SmoothedSeries.Count <= 0) return double.NaN;
            return SmoothedSeries[SmoothedSeries.Count - 1].Item2;
        }

        public bool HasHighWinRate()
        {
            // A null WinRatePercent compares false, so an analysis where it was never set reports
            // false.
            return WinRatePercent >= 80;
        }

        public int BarCount;

        public long FirstTime;

        public long LastTime;

        public double MeanPrice;

        public double AverageUpRun;

        public double AverageDownRun;

        public double AverageFlatRun;

        /// <summary>
        /// This field holds either the longest closed mean-crossing run or the longest breakout
        /// gap, depending on which method filled it.
        /// </summary>
        public int MaxFlatRun;

        public int TrendScore;

        public int WindowLength;

        /// <summary>
        /// Only AnalyzeFrom sets this, marking a result built from a start time.
        /// </summary>
        public bool IsIncomplete;

        public int LastSwingDirection;

        public int BarsSinceSwing;

        public int SwingCount;

        public long LastSwingTime;

        /// <summary>
        /// Stays null unless AnalyzeFrom finds confirmed swings in the last swing's direction.
        /// </summary>
        public double? WinRatePercent;

        public int MedianDuration;

        public int EightyPercentDuration;

        public int NinetyPercentDuration;

        public double MinimumStrength;

        public double UpTarget;

        public double DownTarget;

        public int StrongerSwingCount;

        public double SmoothedValue;
    }
}
