/*
 * Indicator subclasses receive a Bars instance in Calculate, compute full-length series with the
 * Ta helpers, and record what to draw through protected helpers that append records to the
 * instance's Out object. Bars holds parallel per-bar arrays indexed 0..Count-1, plus derived price
 * series and New York session lookups. Ta functions return a new array the same length as their
 * input, using NaN for bars with no value yet. Vwap and optionally Cvd restart their running
 * totals wherever Bars.IsNewSession reports a new New York date.
 */
using System;

namespace Selvolor.Indicators
{
    /// <summary>Base for user indicators. Override Calculate() and call the drawing helpers.
    /// One bar = one row; all series are full-length.</summary>
    public abstract class Indicator
    {
        /// <summary>
        /// Named colour tokens; the helpers store whatever colour string they are given without
        /// checking it, so these can be passed in place of hex values.
        /// </summary>
        public const string Buy = "buy", Sell = "sell", Accent = "accent", Text = "text", Dim = "dim", Warn = "warn";

        /// <summary>
        /// Helper calls made here append to Out, and this class never clears Out, so repeated
        /// Calculate calls on one instance add to what earlier calls recorded.
        /// </summary>
        public abstract void Calculate(Bars bars);

        /// <summary>
        /// Defaults to the runtime type's simple name, so each subclass is named after its own
        /// class unless it overrides this.
        /// </summary>
        public virtual string Name => GetType().Name;
        /// <summary>true = draw in the main chart pane; false = own pane below.</summary>
        public virtual bool Overlay => true;
        /// <summary>Suggested height of the indicator's pane in px.</summary>
        public virtual double PaneHeight => 100;
        /// <summary>Optional y-range hints for the pane: NaN = autoscale.</summary>
        public virtual double PaneMin => double.NaN;
        /// <summary>
        /// PaneMin and PaneMax are separate hints, so one bound can be fixed while the other stays
        /// NaN and autoscales.
        /// </summary>
        public virtual double PaneMax => double.NaN;

        // ---- drawing API ---------------------------------------------------
        protected void Plot(string title, double[] values, string color = "#4FC3F7", double width = 1.5, PlotStyle style = PlotStyle.Line)
            => Out.Plots.Add(new PlotSeries(title, values, color, null, width, style));
        /// <summary>
        /// Stores the per-bar colors array next to the single color, while the overload above
        /// stores null in that slot.
        /// </summary>
        protected void Plot(string title, double[] values, string[] colors, string color = "#4FC3F7", double width = 1.5, PlotStyle style = PlotStyle.Line)
            => Out.Plots.Add(new PlotSeries(title, values, color, colors, width, style));
        /// <summary>Horizontal reference line, e.g. HLine(70,…), HLine(30,…), HLine(0).</summary>
        protected void HLine(double value, string color = "#6E6E6E", string label = null, bool dashed = true)
            => Out.HLines.Add(new HLineDef(value, color, label, dashed));
        /// <summary>Shaded band between two series, e.g. Bollinger bands.</summary>
        protected void Fill(double[] upper, double[] lower, string color = "#4FC3F7", double opacity = .12)
            => Out.Fills.Add(new FillDef(upper, lower, color, opacity));
        /// <summary>Marker on bar i at price.</summary>
        protected void Marker(int bar, double price, MarkerShape shape = MarkerShape.Circle, string color = "#E8E8E8", string text = null)
            => Out.Markers.Add(new MarkerDef(bar, price, shape, color, text));
        /// <summary>
        /// Records one tint entry for a single bar index; shading a range of bars takes one call
        /// per bar.
        /// </summary>
        protected void Background(int bar, string color, double opacity = .12)
            => Out.Backgrounds.Add(new BackgroundDef(bar, color, opacity));

        /// <summary>
        /// Created once per instance and written only by the helpers above; internal, so other code
        /// in this assembly can read the collected output.
        /// </summary>
        internal readonly IndicatorOutput Out = new();
    }

    /// <summary>
    /// Marks a field/property as a configurable input.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class InputAttribute : Attribute
    {
        public string? Label { get; }
        /// <summary>
        /// Label defaults to null when the attribute is used without an argument.
        /// </summary>
        public InputAttribute(string? label = null) => Label = label;
    }

    /// <summary>OHLCV bars + per-bar delta (buy volume − sell volume).
    /// Input to Indicator.Calculate.</summary>
    public sealed class Bars
    {
        /// <summary>
        /// Count is set independently of the arrays, and Hl2, Hlc3, Ohlc4 and the Ta functions
        /// index up to Count-1, so every array must hold at least Count entries.
        /// </summary>
        public int Count { get; init; }
        /// <summary>
        /// TimeNy reads these as Unix milliseconds through DateTimeOffset.FromUnixTimeMilliseconds.
        /// </summary>
        public long[] Time { get; init; } = Array.Empty<long>();      // ms since epoch
        public double[] Open { get; init; } = Array.Empty<double>();
        public double[] High { get; init; } = Array.Empty<double>();
        public double[] Low { get; init; } = Array.Empty<double>();
        public double[] Close { get; init; } = Array.Empty<double>();
        public double[] Volume { get; init; } = Array.Empty<double>();
        public double[] BuyVolume { get; init; } = Array.Empty<double>();
        public double[] SellVolume { get; init; } = Array.Empty<double>();
        public double[] Delta { get; init; } = Array.Empty<double>();
        /// <summary>
        /// Per-bar flag beside Delta; Cvd below adds Delta without consulting it.
        /// </summary>
        public bool[] HasDelta { get; init; } = Array.Empty<bool>();
        public string Symbol { get; init; } = "";
        public double TickSize { get; init; }
        public double TickValue { get; init; }
        public int TimeframeSec { get; init; }

        // derived OHLC price inputs (full-length series ready for the Ta.* functions)
        public double[] Hl2 => Ta.Map(Count, i => (High[i] + Low[i]) / 2);
        /// <summary>
        /// Each read of these properties builds a new Count-length array, so read one once into a
        /// local rather than inside a per-bar loop, as Cci does with Hlc3.
        /// </summary>
        public double[] Hlc3 => Ta.Map(Count, i => (High[i] + Low[i] + Close[i]) / 3);
        public double[] Ohlc4 => Ta.Map(Count, i => (Open[i] + High[i] + Low[i] + Close[i]) / 4);

        /// <summary>New-York (ET; DST-aware) time of bar i as a naive DateTime, for
        /// session/calendar logic (day boundaries, "last day of year", overnight filters…).</summary>
        public DateTime TimeNy(int i) =>
            TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(Time[i]), Ny).DateTime;

        /// <summary>True on the first bar and on each bar whose New-York date differs from the bar before.</summary>
        public bool IsNewSession(int i) => i == 0 || TimeNy(i).Date != TimeNy(i - 1).Date;

        /// <summary>
        /// Resolved once when the type is first used and shared by all Bars instances.
        /// </summary>
        static readonly TimeZoneInfo Ny = FindNy();
        static TimeZoneInfo FindNy()
        {
            // Tries the Windows zone id, then the IANA id; the exception from a failed lookup is
            // discarded.
            try { return TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time"); } catch { }
            try { return TimeZoneInfo.FindSystemTimeZoneById("America/New_York"); } catch { }
            // With the UTC fallback, IsNewSession and the Vwap and Cvd resets fall at UTC midnight
            // instead of New York midnight.
            return TimeZoneInfo.Utc;
        }
    }

    /// <summary>Pure series helpers. NaN = no value (warm-up / undefined).</summary>
    public static class Ta
    {
        public static double[] Map(int n, Func<int, double> f)
        { var r = new double[n]; for (var i = 0; i < n; i++) r[i] = f(i); return r; }
        /// <summary>
        /// Starting arrays as NaN lets each indicator leave its warm-up bars empty simply by not
        /// writing them.
        /// </summary>
        public static double[] Nan(int n) { var r = new double[n]; Array.Fill(r, double.NaN); return r; }

        // ---- averages ---------------------------------------------------------
        public static double[] Sma(double[] src, int len)
        {
            // Keeps a running window sum; NaN inputs are added as 0 but still count toward n, so
            // len 3 over 1,2,3,4 gives NaN, NaN, 2, 3.
            var r = Nan(src.Length); double sum = 0; int n = 0;
            for (var i = 0; i < src.Length; i++)
            {
                sum += Z(src[i]); n++;
                // Once more than len values have entered, the value leaving the window is
                // subtracted.
                if (n > len) { sum -= Z(src[i - len]); }
                if (n >= len) r[i] = sum / len;
            }
            return r;
        }

        /// <summary>
        /// len 9 gives alpha 2/10 = 0.2.
        /// </summary>
        public static double[] Ema(double[] src, int len) =>
            Smooth(src, len, 2.0 / (len + 1));

        /// <summary>Wilder smoothing (TradingView RMA): first value = SMA seed, then
        /// alpha = 1/len.</summary>
        public static double[] Rma(double[] src, int len) =>
            Smooth(src, len, 1.0 / len);

        /// <summary>
        /// Seeds with the plain average of the first len non-NaN inputs, then applies prev = a·x +
        /// (1−a)·prev; with len 3 and a 0.5, inputs 2,4,6,8 give NaN, NaN, 4, 6.
        /// </summary>
        static double[] Smooth(double[] src, int len, double a)
        {
            var r = Nan(src.Length);
            double prev = double.NaN, seed = 0; int n = 0;
            for (var i = 0; i < src.Length; i++)
            {
                // A NaN input repeats the previous output and is not counted, so during warm-up
                // the output stays NaN.
                if (double.IsNaN(src[i])) { r[i] = prev; continue; }
                if (double.IsNaN(prev))
                {
                    seed += src[i];
                    if (++n == len) { prev = seed / len; r[i] = prev; }
                    continue;
                }
                prev = a * src[i] + (1 - a) * prev; r[i] = prev;
            }
            return r;
        }

        public static double[] Wma(double[] src, int len)
        {
            var r = Nan(src.Length);
            // Sum of the weights len..1; len 3 gives 6, with weight 3 on the newest bar.
            var denom = len * (len + 1) / 2.0;
            // The first len-1 outputs stay NaN; NaN inputs inside a window count as 0.
            for (var i = len - 1; i < src.Length; i++)
            {
                double num = 0;
                for (var k = 0; k < len; k++) num += Z(src[i - k]) * (len - k);
                r[i] = num / denom;
            }
            return r;
        }

        /// <summary>Hull Moving Average: WMA(2·WMA(n/2) − WMA(n), √n).</summary>
        public static double[] Hma(double[] src, int len)
        {
            // len 16 averages WMA(8) and WMA(16), then smooths the difference with WMA(4).
            var half = Wma(src, Math.Max(1, len / 2));
            var full = Wma(src, len);
            var diff = Map(src.Length, i => 2 * half[i] - full[i]);
            // The final length is √len rounded, never below 1; len 10 gives 3.
            return Wma(diff, Math.Max(1, (int)Math.Round(Math.Sqrt(len))));
        }

        /// <summary>
        /// Population deviation around the window's SMA, dividing by len rather than len-1.
        /// </summary>
        public static double[] Stdev(double[] src, int len)
        {
            var r = Nan(src.Length); var sma = Sma(src, len);
            for (var i = len - 1; i < src.Length; i++)
            {
                double s = 0;
                for (var k = 0; k < len; k++) { var d = Z(src[i - k]) - sma[i]; s += d * d; }
                r[i] = Math.Sqrt(s / len);
            }
            return r;
        }

        // ---- windows / change -------------------------------------------------
        public static double[] Highest(double[] src, int len) => Window(src, len, Math.Max, double.MinValue);
        public static double[] Lowest(double[] src, int len) => Window(src, len, Math.Min, double.MaxValue);
        /// <summary>
        /// NaN inputs are skipped; a window holding only NaN yields init, which is double.MinValue
        /// for Highest or double.MaxValue for Lowest.
        /// </summary>
        static double[] Window(double[] src, int len, Func<double, double, double> f, double init)
        {
            var r = Nan(src.Length);
            for (var i = len - 1; i < src.Length; i++)
            {
                var m = init;
                for (var k = 0; k < len; k++) if (!double.IsNaN(src[i - k])) m = f(m, src[i - k]);
                r[i] = m;
            }
            return r;
        }
        public static double[] Change(double[] src, int len = 1) =>
            Map(src.Length, i => i >= len ? src[i] - src[i - len] : double.NaN);
        /// <summary>
        /// Percent change over len bars, NaN where the base is zero; 100 to 105 gives 5.
        /// </summary>
        public static double[] Roc(double[] src, int len) =>
            Map(src.Length, i => i >= len && src[i - len] != 0 ? (src[i] - src[i - len]) / src[i - len] * 100 : double.NaN);
        /// <summary>
        /// Running total with no warm-up; NaN inputs add 0.
        /// </summary>
        public static double[] Cum(double[] src)
        {
            var r = new double[src.Length]; double acc = 0;
            for (var i = 0; i < src.Length; i++) { acc += Z(src[i]); r[i] = acc; }
            return r;
        }

        // ---- oscillators ------------------------------------------------------
        public static double[] Rsi(double[] src, int len = 14)
        {
            // Index 0 is NaN in both arrays, so Rma skips it and the first RSI value appears at
            // index len.
            var gain = Map(src.Length, i => i == 0 ? double.NaN : Math.Max(0, src[i] - src[i - 1]));
            var loss = Map(src.Length, i => i == 0 ? double.NaN : Math.Max(0, src[i - 1] - src[i]));
            var ru = Rma(gain, len); var rd = Rma(loss, len);
            // When average loss is 0 the result is 100, including a flat stretch where gain is
            // also 0.
            return Map(src.Length, i => double.IsNaN(ru[i]) ? double.NaN
                : rd[i] == 0 ? 100
                : 100 - 100 / (1 + ru[i] / rd[i]));
        }

        /// <summary>
        /// Bar 0 has no previous close, so its range is just high minus low.
        /// </summary>
        public static double[] Tr(Bars b) => Map(b.Count, i =>
            {
                var h = b.High[i]; var l = b.Low[i];
                return i == 0 ? h - l : Math.Max(h - l, Math.Max(Math.Abs(h - b.Close[i - 1]), Math.Abs(l - b.Close[i - 1])));
            });

        public static double[] Atr(Bars b, int len = 14) => Rma(Tr(b), len);

        /// <summary>
        /// The MACD line is NaN until the slow EMA has seeded; the signal EMA skips those NaNs and
        /// seeds signal bars later.
        /// </summary>
        public static (double[] Macd, double[] Signal, double[] Hist) Macd(double[] src, int fast = 12, int slow = 26, int signal = 9)
        {
            var f = Ema(src, fast); var s = Ema(src, slow);
            var m = Map(src.Length, i => f[i] - s[i]);
            var sg = Ema(m, signal);
            return (m, sg, Map(src.Length, i => m[i] - sg[i]));
        }

        /// <summary>Bollinger: (mid, upper, lower), mult = stdev multiplier.</summary>
        public static (double[] Mid, double[] Upper, double[] Lower) Bollinger(double[] src, int len = 20, double mult = 2)
        {
            var mid = Sma(src, len); var sd = Stdev(src, len);
            return (mid,
                Map(src.Length, i => mid[i] + mult * sd[i]),
                Map(src.Length, i => mid[i] - mult * sd[i]));
        }

        /// <summary>Stochastic %K (smoothK) and %D (smoothD of %K) within 0..100.</summary>
        public static (double[] K, double[] D) Stoch(Bars b, int len = 14, int smoothK = 3, int smoothD = 3)
        {
            // A window with no range yields NaN for raw %K instead of dividing by zero.
            var hh = Highest(b.High, len); var ll = Lowest(b.Low, len);
            var rawK = Map(b.Count, i => hh[i] - ll[i] == 0 ? double.NaN : (b.Close[i] - ll[i]) / (hh[i] - ll[i]) * 100);
            var k = Sma(rawK, smoothK);
            return (k, Sma(k, smoothD));
        }

        /// <summary>
        /// Mean absolute deviation of typical price around its SMA, scaled by the 0.015 constant; a
        /// zero deviation gives 0.
        /// </summary>
        public static double[] Cci(Bars b, int len = 20)
        {
            var tp = b.Hlc3; var sma = Sma(tp, len); var r = Nan(b.Count);
            for (var i = len - 1; i < b.Count; i++)
            {
                double md = 0;
                for (var k = 0; k < len; k++) md += Math.Abs(tp[i - k] - sma[i]);
                md /= len;
                r[i] = md == 0 ? 0 : (tp[i] - sma[i]) / (0.015 * md);
            }
            return r;
        }

        /// <summary>
        /// Starts at 0 and adds, subtracts or ignores each bar's volume by the sign of its
        /// close-to-close change.
        /// </summary>
        public static double[] Obv(Bars b)
        {
            var r = new double[b.Count];
            for (var i = 1; i < b.Count; i++)
                r[i] = r[i - 1] + Math.Sign(b.Close[i] - b.Close[i - 1]) * b.Volume[i];
            return r;
        }

        /// <summary>VWAP: volume-weighted typical price, cumulative, reset on each new session.</summary>
        public static double[] Vwap(Bars b)
        {
            // Each bar uses typical price (H+L+C)/3; before any volume is seen in a session, the
            // bar's typical price is returned.
            var r = new double[b.Count];
            double pv = 0, v = 0;
            for (var i = 0; i < b.Count; i++)
            {
                if (b.IsNewSession(i)) { pv = 0; v = 0; }
                var tp = (b.High[i] + b.Low[i] + b.Close[i]) / 3;
                pv += tp * b.Volume[i]; v += b.Volume[i];
                r[i] = v > 0 ? pv / v : tp;
            }
            return r;
        }

        /// <summary>Cumulative volume delta, optionally reset on each new session.</summary>
        public static double[] Cvd(Bars b, bool sessionReset = true)
        {
            // With sessionReset false this is one running total across all bars.
            var r = new double[b.Count]; double acc = 0;
            for (var i = 0; i < b.Count; i++)
            {
                if (sessionReset && b.IsNewSession(i)) acc = 0;
                acc += b.Delta[i];
                r[i] = acc;
            }
            return r;
        }

        // ---- crossovers --------------------------------------------------------
        public static bool CrossOver(double[] a, double[] b, int i) => i > 0 && a[i] > b[i] && a[i - 1] <= b[i - 1];
        /// <summary>
        /// Crosses need a strict inequality on bar i and at-or-beyond on bar i-1; any NaN makes the
        /// comparisons false, so no cross is reported there.
        /// </summary>
        public static bool CrossUnder(double[] a, double[] b, int i) => i > 0 && a[i] < b[i] && a[i - 1] >= b[i - 1];
        public static bool CrossOver(double[] a, double level, int i) => i > 0 && a[i] > level && a[i - 1] <= level;
        public static bool CrossUnder(double[] a, double level, int i) => i > 0 && a[i] < level && a[i - 1] >= level;

        /// <summary>
        /// Maps NaN to 0 for the sum-based helpers.
        /// </summary>
        static double Z(double v) => double.IsNaN(v) ? 0 : v;
    }
}
